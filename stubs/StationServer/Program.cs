// Stand-in for the local server CyveRel.StationServer.exe, written from the launcher's calls only
// (CyveRelStation/src). It is not the product's server: it serves the routes the launcher's core
// calls, keeps its state as JSON in a data folder, renders layouts with bin/CyveRel.PrintPrototype.exe,
// and stands in for printers and the cloud cabinet with local folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyveRel.StationServer
{
    sealed class ApiError : Exception
    {
        public readonly int Status;
        public ApiError(int status, string message) : base(message) { Status = status; }
    }

    sealed class Reply
    {
        public byte[] Bytes;
        public string ContentType;
    }

    static class Program
    {
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        internal const string Busy = "Дождитесь завершения текущей операции.";
        static string key, origin;

        internal static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        static int Main(string[] args)
        {
            Station.Load();
            int port;
            string setting = Environment.GetEnvironmentVariable("CYVEREL_STATION_PORT");
            if (!int.TryParse(setting, out port) || port <= 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            key = RandomKey(32);
            origin = "http://127.0.0.1:" + port;
            Station.StartWorker();
            Console.Out.WriteLine("CyveRel: http://127.0.0.1:" + port + "/#" + key);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        static string RandomKey(int length)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            var text = new StringBuilder();
            foreach (var b in bytes) text.Append(alphabet[b % alphabet.Length]);
            return text.ToString();
        }

        static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 200;
            Reply reply;
            bool exit = false;
            try
            {
                if (request.Headers["X-Print-Key"] != key) throw new ApiError(403, "Откройте страницу по ссылке из запуска модуля.");
                string requestOrigin = request.Headers["Origin"];
                if (requestOrigin != null && requestOrigin != origin) throw new ApiError(403, "Недопустимый источник запроса.");
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                Dictionary<string, object> data = new Dictionary<string, object>();
                if (body.Trim().Length > 0)
                {
                    object parsed;
                    try { parsed = Json().DeserializeObject(body); }
                    catch (ArgumentException) { throw new ApiError(400, "Ожидался JSON-объект."); }
                    data = parsed as Dictionary<string, object>;
                    if (data == null) throw new ApiError(400, "Ожидался JSON-объект.");
                }
                string path = request.Url.AbsolutePath;
                if (request.HttpMethod == "POST" && path == "/api/shutdown") { exit = true; reply = JsonReply(new Dictionary<string, object> { { "ok", true } }); }
                else reply = Routes.Dispatch(request.HttpMethod, path, request.QueryString, data);
            }
            catch (ApiError error) { status = error.Status; reply = JsonReply(new Dictionary<string, object> { { "error", error.Message } }); }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                status = 500;
                reply = JsonReply(new Dictionary<string, object> { { "error", "Внутренняя ошибка станции: " + error.Message } });
            }
            try
            {
                response.StatusCode = status;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Bytes.Length;
                response.OutputStream.Write(reply.Bytes, 0, reply.Bytes.Length);
                response.OutputStream.Close();
            }
            catch (Exception error) { Console.Error.WriteLine(error.Message); }
            if (exit)
            {
                Station.Shutdown();
                Environment.Exit(0);
            }
        }

        internal static Reply JsonReply(object value)
        {
            return new Reply { Bytes = Utf8.GetBytes(Json().Serialize(value)), ContentType = "application/json; charset=utf-8" };
        }

        internal static Reply FileReply(string file)
        {
            if (file == null || !File.Exists(file)) throw new ApiError(404, "Изображение недоступно.");
            return new Reply { Bytes = File.ReadAllBytes(file), ContentType = file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png" };
        }
    }
}
