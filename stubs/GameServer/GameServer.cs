// Stand-in for the game's server, a host this machine lacks: on loopback only, it serves the files
// of the resources folder beside it over HTTP and answers the Flash socket-policy request on the
// game port. It runs until it is stopped. Usage: GameServer.exe [gamePort] [httpPort]; the defaults
// match src/client-config.json.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class GameServer {
    public static void Main(string[] args) {
        int gamePort = args.Length > 0 ? int.Parse(args[0]) : 7000;
        int httpPort = args.Length > 1 ? int.Parse(args[1]) : 7080;
        TcpListener policy = new TcpListener(IPAddress.Loopback, gamePort);
        policy.Start();
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        http.Start();
        new Thread(() => ServeFiles(http)) { IsBackground = true }.Start();
        while (true) {
            TcpClient client = policy.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(state => AnswerPolicy(client, gamePort));
        }
    }

    static void ServeFiles(HttpListener http) {
        string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources");
        while (true) {
            HttpListenerContext context = http.GetContext();
            string file = Path.Combine(resources, context.Request.Url.AbsolutePath.TrimStart('/'));
            if (File.Exists(file)) {
                byte[] body = File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            } else {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    static void AnswerPolicy(TcpClient client, int gamePort) {
        using (client) {
            try {
                NetworkStream stream = client.GetStream();
                // The request ends with a zero byte; the answer is sent only once it has arrived.
                while (stream.ReadByte() > 0) { }
                byte[] answer = Encoding.ASCII.GetBytes("<cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"" + gamePort + "\"/></cross-domain-policy>\0");
                stream.Write(answer, 0, answer.Length);
            } catch (IOException) {
                // A client that hangs up early must not stop the server.
            }
        }
    }
}
