/*
 * Stand-in for the ad servers appsrv1.service-a/b/c.example: an ad service, not rebuilt. A small
 * HTTP server on 127.0.0.1 that AdView reaches through the http_proxy setting. It answers the
 * register request (GET http://HOST/cs2/APP_ID?pos=...&fv=...) with "name: value" lines: the ad
 * page url http://HOST/ad/POS (444 for a --never position, 000 for a --none one), spc, and the
 * frame when started with --frame and the request's fv differs. A --down host answers 503. Every
 * request is written on standard output as its full URL.
 *
 * Usage: AdServer PORT [--never POS] [--none POS] [--down HOST] [--frame VERSION TEXT]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelraLor.AdServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("ad server on 127.0.0.1:" + Start(args));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves in the background; gives the port, a free one for PORT 0.</summary>
        public static int Start(string[] args)
        {
            List<string> never = new List<string>(), none = new List<string>(), down = new List<string>();
            string[] frame = null;
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--never": never.Add(args[++i]); break;
                    case "--none": none.Add(args[++i]); break;
                    case "--down": down.Add(args[++i]); break;
                    case "--frame": frame = new[] { args[++i], args[++i] }; break;
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(o => Answer(client, never, none, down, frame));
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Answer(TcpClient client, List<string> never, List<string> none, List<string> down, string[] frame)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream);
                Uri url = new Uri(reader.ReadLine().Split(' ')[1]);
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                Console.WriteLine(url);

                string status = "200 OK", body = string.Empty;
                if (down.Contains(url.Host))
                {
                    status = "503 Service Unavailable";
                }
                else
                {
                    var query = System.Web.HttpUtility.ParseQueryString(url.Query);
                    string pos = query["pos"];
                    string page = never.Contains(pos) ? "444" : none.Contains(pos) ? "000" : "http://" + url.Host + "/ad/" + pos;
                    body = "url: " + page + "\r\nspc: 1\r\n";
                    if (frame != null && query["fv"] != frame[0]) body += "fwv: " + frame[0] + "\r\nfw: " + frame[1] + "\r\n";
                }

                byte[] content = Encoding.UTF8.GetBytes(body);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/plain\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
        }
    }
}
