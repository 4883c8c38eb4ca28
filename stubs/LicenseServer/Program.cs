// Stand-in for the PrilaRel licence server. It holds no keys and no signing key, so it always
// refuses: every trial and activation request gets a LicenseResponse JSON with Ok false.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        /// <summary>mono LicenseServer.exe PORT — слушает http://127.0.0.1:PORT/ до остановки процесса.</summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            Start(port);
            Console.WriteLine("Заглушка сервера лицензий на http://127.0.0.1:{0}/ отказывает во всех запросах.", port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Начинает отвечать на 127.0.0.1:port; Stop/Close слушателя прекращает работу.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Refuse(context);
                }
                catch (Exception e) when (e is IOException || e is HttpListenerException || e is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>Пробный период не выдаётся, ключ не найден; прочие адреса — неверный запрос.</summary>
        private static void Refuse(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                reader.ReadToEnd();
            }
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var error = context.Request.HttpMethod != "POST" ? "bad_request"
                : path == "api/v1/trial" ? "trial_unavailable"
                : path == "api/v1/activate" ? "key_not_found"
                : "bad_request";
            var body = Encoding.UTF8.GetBytes("{\"Ok\":false,\"Error\":\"" + error
                + "\",\"Message\":\"Сервер лицензий отказал в запросе.\",\"License\":null}");
            context.Response.StatusCode = error == "bad_request" ? 400 : 403;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
