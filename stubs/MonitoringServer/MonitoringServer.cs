// Stand-in for the monitoring server that 066 Watchman reports to (its ReportAddress, over http
// when UseHTTP is 1): plain HTTP on 127.0.0.1.
//   POST /<name>  stores the body as <folder>/<name>/<time>-<n>.json (reports, beacons)
//   GET  /<path>  answers with the file <folder>/<path> (status.json, branding/icon.ico), else 404
// Start: mono MonitoringServer.exe <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Threading;

static class MonitoringServer
{
    static int count;

    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Monitoring server stand-in on 127.0.0.1:" + args[0] + ", folder " + folder);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Answer(context, folder); });
        }
    }

    static void Answer(HttpListenerContext context, string folder)
    {
        HttpListenerRequest request = context.Request;
        string name = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
        string path = Path.Combine(folder, name);
        try
        {
            if (request.HttpMethod == "POST")
            {
                Directory.CreateDirectory(path);
                string file = Path.Combine(path, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref count) + ".json");
                using (FileStream f = File.Create(file + ".part"))
                    request.InputStream.CopyTo(f);
                File.Move(file + ".part", file);
                Console.WriteLine("Stored " + file);
            }
            else if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                context.Response.OutputStream.Write(data, 0, data.Length);
                Console.WriteLine("Served " + path);
            }
            else
            {
                context.Response.StatusCode = 404;
                Console.WriteLine("Not found: " + path);
            }
        }
        catch (Exception e)
        {
            context.Response.StatusCode = 500;
            Console.WriteLine(request.HttpMethod + " " + name + " failed: " + e.Message);
        }
        context.Response.Close();
    }
}
