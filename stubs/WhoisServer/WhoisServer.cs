// Stand-in for a whois server (RFC 3912), for the whois client of 041: listens on 127.0.0.1 and
// answers each query from a folder of records, one file per query, named <query>.txt.
// Usage: WhoisServer.exe <port> <records folder>   (port 0 picks a free one; the port is printed)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

static class WhoisServer
{
    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port);
        while (true)
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                // A query is one line, ended by CR LF; the answer ends when the connection closes.
                // Like a real server, one that sends no line end within 5 s is closed unanswered.
                stream.ReadTimeout = 5000;
                var line = new StringBuilder();
                try
                {
                    for (int b; (b = stream.ReadByte()) != '\n';)
                        line.Append(b < 0 ? throw new IOException("closed") : (char) b);
                }
                catch (IOException)
                {
                    Console.WriteLine("query \"" + line + "\" not ended by CR LF: closed unanswered");
                    continue;
                }
                string query = line.ToString().Trim();
                string file = Path.Combine(args[1], query.ToLowerInvariant() + ".txt");
                string answer = File.Exists(file) ? File.ReadAllText(file) : "No match for \"" + query + "\".\r\n";
                Console.WriteLine("query \"" + query + "\": " + (File.Exists(file) ? file : "no match"));
                byte[] bytes = Encoding.ASCII.GetBytes(answer);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
