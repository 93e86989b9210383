// Stand-in for IIS: serves a web application folder with ASP.NET behind an HttpListener on 127.0.0.1 (mono WebHost.exe <port> <web-root-folder>).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>
    /// Веб-сервер: принимает запросы на 127.0.0.1 и передаёт их приложению ASP.NET в указанной папке.
    /// </summary>
    public static class Program
    {
        #region Поля

        private static AspNetHost m_host;
        private static string m_root;

        #endregion

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Использование: mono WebHost.exe <порт> <папка веб-приложения>");
                return 1;
            }
            int port = int.Parse(args[0]);
            m_root = Path.GetFullPath(args[1]);

            StartApplication(m_root);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("WebHost: http://127.0.0.1:" + port + "/ -> " + m_root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(Serve, context);
            }
        }

        /// <summary>
        /// Кладёт сборки приложения и узла в папку bin приложения и создаёт домен приложения ASP.NET.
        /// </summary>
        private static void StartApplication(string root)
        {
            // домен приложения ASP.NET ищет сборки только в папке bin внутри папки приложения
            string bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            // Unlike IIS, which copies nothing, this stub copies the DLLs lying in the application
            // folder itself, plus its own assembly, into bin. Each copy keeps the source's write
            // time, so an unchanged file is not copied again on the next start.
            List<string> assemblies = new List<string>(Directory.GetFiles(root, "*.dll"));
            assemblies.Add(typeof(Program).Assembly.Location);
            foreach (string file in assemblies)
            {
                string copy = Path.Combine(bin, Path.GetFileName(file));
                DateTime written = File.GetLastWriteTimeUtc(file);
                if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) != written)
                {
                    File.Copy(file, copy, true);
                    File.SetLastWriteTimeUtc(copy, written);
                }
            }
            m_host = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", root);
        }

        /// <summary>
        /// Передаёт запрос приложению и пишет его ответ.
        /// </summary>
        private static void Serve(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                Exchange exchange = new Exchange();
                exchange.Verb = request.HttpMethod;
                exchange.Path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                exchange.Query = request.Url.Query.TrimStart('?');
                exchange.Protocol = "HTTP/" + request.ProtocolVersion;
                exchange.RemoteAddress = request.RemoteEndPoint.Address.ToString();
                exchange.LocalPort = request.LocalEndPoint.Port;
                foreach (string name in request.Headers.AllKeys)
                {
                    exchange.RequestHeaders.Add(new KeyValuePair<string, string>(name, request.Headers[name]));
                }
                using (MemoryStream body = new MemoryStream())
                {
                    request.InputStream.CopyTo(body);
                    exchange.RequestBody = body.ToArray();
                }

                AspNetHost host = m_host;
                try
                {
                    exchange = host.Process(exchange);
                }
                catch (AppDomainUnloadedException)
                {
                    // ASP.NET выгружает домен при смене сборок в bin: приложение запускается заново
                    lock (m_root)
                    {
                        if (m_host == host)
                        {
                            StartApplication(m_root);
                        }
                    }
                    exchange = m_host.Process(exchange);
                }

                response.StatusCode = exchange.Status;
                response.StatusDescription = exchange.StatusDescription;
                foreach (KeyValuePair<string, string> header in exchange.ResponseHeaders)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentType = header.Value;
                    }
                    else if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(header.Key, "Connection", StringComparison.OrdinalIgnoreCase))
                    {
                        response.AddHeader(header.Key, header.Value);
                    }
                }
                response.ContentLength64 = exchange.ResponseBody.Length;
                response.OutputStream.Write(exchange.ResponseBody, 0, exchange.ResponseBody.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("WebHost: " + ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}
