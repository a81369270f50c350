// Stand-in for the vendor's licence server (https://license.vendor.example/api.ashx), which can't be
// had here. It answers every POST the way the product's LicenseApiClient expects, and always refuses:
// {"success":true,"message":"...","validity":false}. It keeps the request bodies it got.
// Run: mono LicenceServer.exe <port>  and point HKLM\Software\MiteTia\LicenseServer at
// http://127.0.0.1:<port>/api.ashx
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public class LicenceServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();

        public LicenceServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (Requests) Requests.Add(body);
                Console.WriteLine(body);
                byte[] answer = Encoding.UTF8.GetBytes("{\"success\":true,\"message\":\"licence refused\",\"validity\":false}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (new LicenceServer(args.Length > 0 ? int.Parse(args[0]) : 8443))
            {
                Console.WriteLine("licence server stand-in listening; Ctrl+C ends it");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
