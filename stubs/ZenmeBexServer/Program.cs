// Stand-in for the ZenmeBex accounting server, which can't be had here. It listens on the
// address given as its argument, takes the LocalMonitorData JSON that the print monitor
// service posts to LocalMonitor/Account, keeps each as a line of ZenmeBexServer.dat beside
// the program, prints it and answers with the record's number. Anything else gets 404.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenmeBex.Server
{
    static class Program
    {
        static void Main(string[] args)
        {
            string store = AppDomain.CurrentDomain.BaseDirectory + "ZenmeBexServer.dat";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("ZenmeBex server stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string answer = "";

                if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("LocalMonitor/Account"))
                {
                    response.StatusCode = 404;
                }
                else
                {
                    try
                    {
                        JObject data;
                        using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            data = JObject.Parse(reader.ReadToEnd());
                        }
                        File.AppendAllText(store, data.ToString(Formatting.None) + Environment.NewLine);
                        answer = File.ReadAllLines(store).Length.ToString();

                        string line = "#" + answer + " " + data["Login"] + " " + data["Device"]["Name"] + " \"" + data["Job"]["Title"] + "\"";
                        foreach (JToken accounting in data["Job"]["Accountings"])
                        {
                            line += " | " + accounting["Format"] + " sheets " + accounting["Sheets"] +
                                " bw " + accounting["BlackwhiteImpression"] +
                                " reduced colour " + accounting["ReducedColourImpression"] +
                                " colour " + accounting["StandardColourImpression"];
                        }
                        Console.WriteLine(line);
                        response.ContentType = "application/json";
                    }
                    catch (Exception ex)
                    {
                        response.StatusCode = 400;
                        answer = ex.Message;
                    }
                }

                byte[] body = Encoding.UTF8.GetBytes(answer);
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }
    }
}
