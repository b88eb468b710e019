/*
 * Makes an HTTP GET and returns the body read as UTF-8, or an empty string when the status is not
 * OK or any exception is raised, so callers must treat an empty result as a failed fetch.
 */
using System;
using System.Text;
using System.ServiceModel.Web;
using System.Net;
using System.IO;

namespace PM25_in
{
    public class Utility
    {
        public static string GetHttpResponse(string url)
        {
            string strResult = "";

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";

                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    // Compares the name of the status enum value, so only 200 counts as success.
                    if (res.StatusCode.ToString() != "OK")
                    {
                        Console.WriteLine(res.StatusDescription);
                        return "";
                    }
                    StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8);

                    strResult = reader.ReadToEnd();
                }
            }
            catch
            {

            }
            return strResult;
        }
    }
}
