using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PM25_in;
using Xunit;

/// <summary>
/// Runs the built PM25_in.exe under mono as a user does, in a fresh folder, against the pm25.in
/// stand-in of stubs/Pm25In reached through http_proxy.
/// </summary>
public class CollectorTests
{
    /// <summary>
    /// Off Windows the backslashes are not path separators, so this whole string names one file
    /// inside the test folder, both in Path.Combine and as the relative path given to sqlite3
    /// running in that folder.
    /// </summary>
    const string Database = @"D:\pro\pm25.zhb.gov.cn\db.accdb";
    /// <summary>
    /// The first station has every pollutant, with o3 at 0; the second has only nulls, to show how
    /// missing readings are stored.
    /// </summary>
    const string TwoStations = "[" +
        "{\"aqi\":113,\"co\":1.2,\"no2\":60,\"o3\":0,\"pm10\":120,\"pm2_5\":85.5,\"so2\":12,\"station_code\":\"1141A\",\"time_point\":\"2014-01-01T10:00:00Z\"}," +
        "{\"aqi\":null,\"co\":null,\"no2\":null,\"o3\":null,\"pm10\":null,\"pm2_5\":null,\"so2\":null,\"station_code\":\"1142A\",\"time_point\":\"2014-01-01T11:00:00Z\"}]";
    /// <summary>
    /// Folder of the test assembly, where PM25_in.exe, Pm25In.exe and HourData.sql are looked up.
    /// </summary>
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    [Fact]
    public void CollectorInsertsEachStationsNewHourOnce()
    {
        string folder = NewFolder(true);
        int port = FreePort();
        using (StandIn(port, folder, 10))
        {
            string output = RunCollector(folder, port);
            Assert.Contains("\t2 Records Inserted", output);
            Assert.EndsWith("Wait 299 minutes...\r", output);
            // sqlite3's default list mode joins columns with |. The expected rows show nulls and
            // the 0 of o3 both stored as -99.0.
            Assert.Equal("1141A|113.0|1.2|60.0|-99.0|120.0|85.5|12.0|2014-01-01 10:00:00\n" +
                         "1142A|-99.0|-99.0|-99.0|-99.0|-99.0|-99.0|-99.0|2014-01-01 11:00:00\n",
                Sqlite(folder, "select * from HourData order by StationCode;"));

            // The second run is served the same hours again, so nothing new is inserted and the
            // table keeps two rows.
            Assert.Contains("\t0 Records Inserted", RunCollector(folder, port));
            Assert.Equal("2\n", Sqlite(folder, "select count(*) from HourData;"));
        }
    }

    [Fact]
    public void FailedRunsPrintWhyStoreNothingAndRetryInTenMinutes()
    {
        string folder = NewFolder(true);
        int port = FreePort();
        using (StandIn(port, folder, 0))
            AssertFailedRun(RunCollector(folder, port), "we accessed the service too much time in one hour");
        AssertFailedRun(RunCollector(folder, port), "can not get the right json response.");
        File.WriteAllText(Path.Combine(folder, "stations.json"), "[{\"aqi\":\"-\"}]");
        using (StandIn(port, folder, 10))
            AssertFailedRun(RunCollector(folder, port), "can not get the right json response.");
        // A time_point that is not a date gets past that check and is reported on an Error: line
        // instead.
        File.WriteAllText(Path.Combine(folder, "stations.json"), "[{\"aqi\":113,\"time_point\":\"-\"}]");
        using (StandIn(port, folder, 10))
            AssertFailedRun(RunCollector(folder, port), "\nError: ");
        // None of the failed runs stored a row.
        Assert.Equal("0\n", Sqlite(folder, "select count(*) from HourData;"));

        // This database has no HourData table, so the run fails as well.
        folder = NewFolder(false);
        using (StandIn(port, folder, 10))
            AssertFailedRun(RunCollector(folder, port), "\nError: ");
    }

    [Fact]
    public void GetHttpResponseGivesTheBodyOrEmptyOnFailure()
    {
        string folder = NewFolder(true);
        int port = FreePort();
        using (StandIn(port, folder, 10))
        {
            string url = "http://127.0.0.1:" + port;
            Assert.Equal(TwoStations, Utility.GetHttpResponse(url + "/api/querys/all_cities.json?token=t"));
            // Any other path gets a 404 with an empty body, and an empty string is expected.
            Assert.Equal("", Utility.GetHttpResponse(url + "/api/querys/other.json"));
        }
    }

    static void AssertFailedRun(string output, string reason)
    {
        Assert.Contains(reason, output);
        // Every failed run, whatever the cause, ends by waiting 9 minutes.
        Assert.EndsWith("Wait 9 minutes...\r", output);
    }

    static string NewFolder(bool withTable)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "stations.json"), TwoStations);
        // Created empty so that opening it, which fails when the file is missing, succeeds even
        // without a table.
        File.WriteAllText(Path.Combine(folder, Database), "");
        if (withTable)
            Sqlite(folder, File.ReadAllText(Path.Combine(Here, "HourData.sql")));
        return folder;
    }

    static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port, read back before the listener is
        // released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process Start(string file, string arguments, string folder, string proxy = null)
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        if (proxy != null)
            start.EnvironmentVariables["http_proxy"] = proxy;
        return Process.Start(start);
    }

    /// <summary>Kills the stand-in when disposed.</summary>
    sealed class Server : IDisposable
    {
        public Process Process;
        public void Dispose() { Process.Kill(); Process.WaitForExit(); }
    }

    static Server StandIn(int port, string folder, int limit)
    {
        var server = new Server { Process = Start("mono", "\"" + Path.Combine(Here, "Pm25In.exe") + "\" " + port + " stations.json " + limit, folder) };
        Assert.StartsWith("Listening", server.Process.StandardOutput.ReadLine());
        return server;
    }

    /// <summary>One run of the collector: its output up to the first "Wait ... minutes...", then it is ended.</summary>
    static string RunCollector(string folder, int port)
    {
        using (Process process = Start("mono", "\"" + Path.Combine(Here, "PM25_in.exe") + "\"", folder, "http://127.0.0.1:" + port))
        {
            var output = new StringBuilder();
            Task reading = Task.Run(() =>
            {
                int c;
                // Reads one char at a time and stops at the first "...\r", the end of the wait
                // message, or at the end of output.
                while ((c = process.StandardOutput.Read()) >= 0 && output.Append((char)c).ToString().IndexOf("...\r") < 0) { }
            });
            // The collector keeps waiting after that message, so it is killed either way; the
            // timeout makes a hung run fail with what it printed so far.
            bool waited = reading.Wait(TimeSpan.FromSeconds(60));
            process.Kill();
            process.WaitForExit();
            Assert.True(waited, output.ToString());
            return output.ToString();
        }
    }

    static string Sqlite(string folder, string input)
    {
        using (Process process = Start("sqlite3", "\"" + Database + "\"", folder))
        {
            process.StandardInput.Write(input);
            // Closing stdin ends sqlite3's input so it exits after running the statements.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
