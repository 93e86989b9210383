// Stand-in for IIS: the worker request through which ASP.NET reads a listener's request and writes its answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>
    /// Запрос ASP.NET, читающий данные запроса слушателя и собирающий ответ в памяти.
    /// </summary>
    public class ListenerWorkerRequest : SimpleWorkerRequest
    {
        #region Поля

        private readonly Exchange m_exchange;
        private readonly ManualResetEvent m_done;
        private readonly MemoryStream m_body = new MemoryStream();
        private readonly string m_filePath;
        private readonly string m_pathInfo = string.Empty;

        #endregion

        public ListenerWorkerRequest(Exchange exchange, ManualResetEvent done)
            : base(exchange.Path.TrimStart('/'), exchange.Query, TextWriter.Null)
        {
            m_exchange = exchange;
            m_done = done;
            // путь делится на файл и дополнительный путь после него (например, KSSmartService.asmx/GetToolbar)
            m_filePath = exchange.Path;
            for (int slash = exchange.Path.IndexOf('/', 1); slash > 0; slash = exchange.Path.IndexOf('/', slash + 1))
            {
                if (File.Exists(Path.Combine(HttpRuntime.AppDomainAppPath, exchange.Path.Substring(1, slash - 1))))
                {
                    m_filePath = exchange.Path.Substring(0, slash);
                    m_pathInfo = exchange.Path.Substring(slash);
                    break;
                }
            }
        }

        /// <summary>
        /// Переносит собранное тело ответа в обмен.
        /// </summary>
        public void Complete()
        {
            m_exchange.ResponseBody = m_body.ToArray();
        }

        #region Запрос

        public override string GetUriPath()
        {
            return m_exchange.Path;
        }

        public override string GetFilePath()
        {
            return m_filePath;
        }

        public override string GetPathInfo()
        {
            return m_pathInfo;
        }

        public override string GetFilePathTranslated()
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, m_filePath.TrimStart('/'));
        }

        public override string GetHttpVerbName()
        {
            return m_exchange.Verb;
        }

        public override string GetHttpVersion()
        {
            return m_exchange.Protocol;
        }

        public override string GetRemoteAddress()
        {
            return m_exchange.RemoteAddress;
        }

        public override string GetLocalAddress()
        {
            return "127.0.0.1";
        }

        public override int GetLocalPort()
        {
            return m_exchange.LocalPort;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            foreach (KeyValuePair<string, string> header in m_exchange.RequestHeaders)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> headers = new List<string[]>();
            foreach (KeyValuePair<string, string> header in m_exchange.RequestHeaders)
            {
                if (GetKnownRequestHeaderIndex(header.Key) < 0)
                {
                    headers.Add(new[] { header.Key, header.Value });
                }
            }
            return headers.ToArray();
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return m_exchange.RequestBody;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override int GetTotalEntityBodyLength()
        {
            return m_exchange.RequestBody.Length;
        }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            // This stub always reports 0 bytes here because the whole body is handed over
            // preloaded, unlike IIS, which can leave part of a large body to be read through this
            // call.
            return 0;
        }

        #endregion

        #region Ответ

        public override void SendStatus(int statusCode, string statusDescription)
        {
            m_exchange.Status = statusCode;
            m_exchange.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            m_exchange.ResponseHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            m_body.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                if (length < 0)
                {
                    length = file.Length - offset;
                }
                byte[] data = new byte[length];
                file.Position = offset;
                int read = file.Read(data, 0, data.Length);
                m_body.Write(data, 0, read);
            }
        }

        /// <summary>
        /// This stub does nothing here, unlike IIS, which sends buffered output to the client on a
        /// flush; the body stays in memory until Complete copies it into the exchange.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            m_done.Set();
        }

        #endregion
    }
}
