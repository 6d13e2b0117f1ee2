// Stand-in for the web server that serves the published-version tables: serves the files of a
// folder by URL path on 127.0.0.1, and nothing else. A proxied request's host is ignored, so the
// code's fixed URLs reach it through http_proxy.
// Usage: mono VersionServer.exe folder port
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class VersionServer
{
    static void Main(string[] args)
    {
        var root = Path.GetFullPath(args[0]);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Console.WriteLine("serving " + root + " on 127.0.0.1:" + args[1]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(state => Serve(client, root));
        }
    }

    static void Serve(TcpClient client, string root)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = reader.ReadLine() ?? "";
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }

            var request = requestLine.Split(' ');
            string file = null;
            if (request.Length == 3 && request[0] == "GET")
            {
                var path = new Uri(new Uri("http://127.0.0.1/"), request[1]).AbsolutePath;
                file = Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/'));
            }

            var found = file != null && File.Exists(file);
            var body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("not found\n");
            var status = found ? "200 OK" : "404 Not Found";
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/csv\r\nContent-Length: " +
                body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            Console.WriteLine(requestLine + " -> " + status);
        }
    }
}
