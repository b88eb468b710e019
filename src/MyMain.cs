/*
 * Runs forever, pulling one hourly batch of air-quality readings per station from a web service as
 * JSON and appending the new ones to an Access database over OLE DB. Main waits until a scheduled
 * tick count, calls runOnce, then schedules the next run five hours later if runOnce set
 * lastFetchSuccessful, or ten minutes later if not. runOnce opens the shared static connection cn,
 * which InsertSingleStation and Executesql use, so they only work while runOnce holds it open.
 * Each run fetches with up to two tries, parses the array into site objects, marks zero readings
 * as -99, skips stations whose newest stored TimePoint equals the reading's time, and inserts the
 * rest.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Threading;

namespace PM25_in
{
    class MyMain
    {
        /// <summary>
        /// Created and opened at the start of each runOnce and closed on every way out of it; the
        /// insert helpers expect it open.
        /// </summary>
        static OleDbConnection cn = null;
        /// <summary>
        /// Main reads this after each run to choose the delay before the next one.
        /// </summary>
        static bool lastFetchSuccessful = true;
        /// <summary>
        /// When true, Executesql prints each command text with a timestamp before running it.
        /// </summary>
        static bool DEBUG = false;
        static void Main(string[] args)
        {

            Console.Title = "PM25.in";
            // Zero lies in the past, so the first pass skips the wait and runs at once.
            long nextTime = 0;
            while (true)
            {
                
                // Checks once a second; the remaining minutes are cut down by integer division, so
                // 9.5 minutes left shows as 9, and "\r" rewrites the same console line.
                while (DateTime.Now.Ticks < nextTime)
                {
                    Thread.Sleep(1000);
                    Console.Write(string.Format("Wait {0} minutes...\r",(nextTime - DateTime.Now.Ticks) / TimeSpan.TicksPerSecond /60));
                }
                Console.WriteLine(string.Format( "{0}\tStart Job", DateTime.Now));
                runOnce();
                Console.WriteLine(string.Format("{0}\tJob Finished", DateTime.Now));

                if (lastFetchSuccessful)
                    nextTime = DateTime.Now.Ticks + TimeSpan.TicksPerHour * 5;
                else
                    nextTime = DateTime.Now.Ticks + TimeSpan.TicksPerMinute * 10;
            }
        }


        private static void runOnce()
        {
            // Cleared first so every early return leaves the run marked failed and Main retries
            // after ten minutes.
            lastFetchSuccessful = false;
            cn = new OleDbConnection( @"Provider=Microsoft.ACE.OLEDB.12.0;Data Source=D:\pro\pm25.zhb.gov.cn\db.accdb");
            cn.Open();
            string fetchResult = "";
            int count = 0;
            // A good reply is a JSON array, so a body ending in "]" stops the loop; an empty
            // string from GetHttpResponse does not, and at most two requests are made.
            while (!fetchResult.EndsWith("]") && count < 2)
            {
                /* fetch data from  service*/
                fetchResult = Utility.GetHttpResponse("http://pm25.in/api/querys/all_cities.json?city=shanghai&token=YOUR_API_TOKEN");

                // The service answers with an error object instead of an array; the run stops here.
                if (fetchResult.StartsWith("{\"error\":"))
                {
                    Console.WriteLine("we accessed the service too much time in one hour");
                    cn.Close();
                    return;
                }
                count++;
            }

            /* parse the response */
            if (!fetchResult.EndsWith("]"))
            {
                Console.WriteLine("can not get the right json response.");
                cn.Close();
                return;
            }

            // Missing readings come as JSON null; as 0 they deserialize into the double fields and
            // then become -99 below.
            fetchResult = fetchResult.Replace("null", "0");

            List<site> sites;
            try
            {
                // A body that does not fit List<site> is handled like a bad response.
                sites = JSON.parse<List<site>>(fetchResult);
            }
            catch (Exception)
            {
                Console.WriteLine("can not get the right json response.");
                cn.Close();
                return;
            }
            
            // Counts only stations passed to InsertSingleStation, not the ones skipped as already
            // stored.
            int SuccessCount = 0; 
            try
            {
                for (int i = 0; i<sites.Count; i++)
                {
                    // Turns text like "T12:00:00Z" into " 12:00:00 ", so DateTime.Parse keeps the
                    // clock time as written instead of reading it as UTC.
                    sites[i].time_point = sites[i].time_point.Replace("Z", " ").Replace("T", " ");
                    // Zero is stored as -99 to mark a missing reading; only these seven values
                    // reach the database.
                    if (sites[i].aqi == 0)
                        sites[i].aqi = -99;
                    if (sites[i].co == 0)
                        sites[i].co = -99;
                    if (sites[i].no2 == 0)
                        sites[i].no2 = -99;
                    if (sites[i].o3 == 0)
                        sites[i].o3 = -99;
                    if (sites[i].pm10 == 0)
                        sites[i].pm10 = -99;
                    if (sites[i].pm2_5 == 0)
                        sites[i].pm2_5 = -99;
                    if (sites[i].so2 == 0)
                        sites[i].so2 = -99;

                    /*Get max time point*/
                    string sqlCommandText = "select max(TimePoint) from HourData where StationCode=?";//--最后发布时间
                    // OLE DB binds "?" placeholders by position, so the parameter name is only a
                    // label.
                    OleDbCommand cmd = new OleDbCommand(sqlCommandText, cn);
                    cmd.Parameters.AddWithValue("@StationCode", sites[i].station_code ?? "");
                    OleDbDataReader reader = cmd.ExecuteReader();
                    reader.Read();
                    // When the station has no rows, MAX gives NULL, GetDateTime throws, and the
                    // empty catch keeps this 1900 value, which never matches a real reading, so
                    // the row gets inserted.
                    DateTime maxTimePoint = new DateTime(1900, 1, 1);
                    try
                    {
                        maxTimePoint = reader.GetDateTime(0);
                    }
                    catch
                    {

                    }
                    DateTime thisTimePoint = DateTime.Parse(sites[i].time_point);

                    // Only an exact match with the newest stored time skips; any other time,
                    // earlier or later, is inserted.
                    if (maxTimePoint.Equals(thisTimePoint))
                    {
                        reader.Close();
                        continue; /*当前记录已存在*/
                    }
                    else
                    {
                        reader.Close();
                    }

                    // An exception escaping this loop, such as a DateTime.Parse failure, jumps to
                    // the catches below and leaves the remaining stations unprocessed.
                    InsertSingleStation(sites[i]);
                    SuccessCount++;
                }
                // Reached only when no exception escaped the loop; one such error leaves the
                // whole run marked failed.
                lastFetchSuccessful = true;
            }
            catch (OleDbException ex)
            {
                Console.WriteLine("Error: {0}", ex.Errors[0].Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
            }

            // Runs after both catches, so the connection is closed whether or not the loop
            // finished.
            cn.Close();
            Console.WriteLine(string.Format("{0}\t{1} Records Inserted",DateTime.Now,SuccessCount));
        }


        /// <summary>
        /// 继续使用oledb接口，使用插入语法插入到hour表，city由程序调用者来控制
        /// </summary>
        private static void InsertSingleStation(site station)
        {
            try
            {
                // The nine placeholders are filled in the order of the Add calls below, which must
                // follow this column list.
                string sqlCommandText = "insert into HourData(StationCode,AQI,CO,NO2,O3,PM10,PM2_5,SO2,TimePoint) values (?,?,?,?,?,?,?,?,?)";
                OleDbCommand command = new OleDbCommand(sqlCommandText, cn);
                command.Parameters.AddWithValue("@StationCode", station.station_code ?? "");
                command.Parameters.AddWithValue("@AQI", station.aqi);
                command.Parameters.AddWithValue("@CO", station.co);
                command.Parameters.AddWithValue("@NO2", station.no2);
                command.Parameters.AddWithValue("@O3", station.o3);
                command.Parameters.AddWithValue("@PM10", station.pm10);
                command.Parameters.AddWithValue("@PM2_5", station.pm2_5);
                command.Parameters.AddWithValue("@SO2", station.so2);
                // Parsed the same way as in runOnce, and given an explicit Date type, so the
                // stored value lines up with the duplicate check there.
                command.Parameters.Add("@TimePoint", OleDbType.Date).Value = DateTime.Parse(station.time_point);
                // Executesql catches and prints any execution error itself, so a failed insert
                // still returns normally to runOnce.
                Executesql(command);
            }
            catch (OleDbException ex)
            {
                Console.WriteLine("Error: {0}", ex.Errors[0].Message);
            }
        }

        /// <summary>
        /// Wraps raw SQL text in a command on cn, which must already be open.
        /// </summary>
        public static void Executesql(string SQL_COMMAND)
        {
            OleDbCommand command = new OleDbCommand();
            command.Connection = cn;
            command.CommandType = System.Data.CommandType.Text;
            command.CommandText = SQL_COMMAND;
            Executesql(command);
        }

        private static void Executesql(OleDbCommand command)
        {
            if (DEBUG)
                Console.WriteLine(string.Format("{0}\t{1}",DateTime.Now,command.CommandText));
            try
            {
                command.ExecuteNonQuery();

            }
            catch (System.Data.SqlClient.SqlException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }


    }
}
