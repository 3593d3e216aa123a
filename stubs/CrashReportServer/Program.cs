/*
 * Stand-in for the crash-report server that CrashUploader posts minidumps to. Usage:
 *   CrashReportServer.exe <port> <folder>
 * It listens on 127.0.0.1 at the port, saves the file of each multipart POST into the folder,
 * prints the other form fields with the saved file's path as one JSON line, and answers 200.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CrashReportServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args[1];
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Receive(context, folder));
            }
        }

        static async Task Receive(HttpListenerContext context, string folder)
        {
            var request = new StreamContent(context.Request.InputStream);
            request.Headers.ContentType = MediaTypeHeaderValue.Parse(context.Request.ContentType);
            var report = new JObject();
            foreach (HttpContent part in (await request.ReadAsMultipartAsync()).Contents)
            {
                var disposition = part.Headers.ContentDisposition;
                string name = disposition.Name.Trim('"');
                if (disposition.FileName == null)
                {
                    report[name] = await part.ReadAsStringAsync();
                    continue;
                }
                string path = Path.Combine(folder, Path.GetRandomFileName() + "-" + disposition.FileName.Trim('"'));
                File.WriteAllBytes(path, await part.ReadAsByteArrayAsync());
                report[name] = path;
            }
            Console.WriteLine(report.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = 200;
            context.Response.Close();
        }
    }
}
