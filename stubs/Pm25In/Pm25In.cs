// Stand-in for the pm25.in web API, which cannot be reached here. Started as
// `mono Pm25In.exe PORT STATIONS_FILE LIMIT`, it serves GET /api/querys/all_cities.json with the
// stations file's bytes, and an error object once a token has made more than LIMIT requests in the
// current clock hour. PM25_in reaches it unchanged with http_proxy=http://127.0.0.1:PORT, so it also
// takes the absolute-URL request line that a proxy gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

static class Pm25In
{
    static void Main(string[] args)
    {
        byte[] stations = File.ReadAllBytes(args[1]);
        int limit = int.Parse(args[2]);
        var requests = new Dictionary<string, int>();
        DateTime hour = DateTime.MinValue;

        var listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Listening on port " + args[0]);

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerResponse response = context.Response;
            byte[] body = new byte[0];
            if (context.Request.Url.AbsolutePath != "/api/querys/all_cities.json")
            {
                response.StatusCode = 404;
            }
            else
            {
                DateTime now = DateTime.Now;
                DateTime thisHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                if (thisHour != hour)
                {
                    hour = thisHour;
                    requests.Clear();
                }
                string token = context.Request.QueryString["token"] ?? "";
                int count;
                requests.TryGetValue(token, out count);
                requests[token] = ++count;
                body = count > limit
                    ? System.Text.Encoding.UTF8.GetBytes("{\"error\":\"Sorry, the hourly request quota of this token is used up.\"}")
                    : stations;
                response.ContentType = "application/json; charset=utf-8";
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
