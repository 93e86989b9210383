// Stand-in for IIS: the object living in the web application's domain that hands requests to ASP.NET.
using System;
using System.Threading;
using System.Web;

namespace WebHost
{
    /// <summary>
    /// Объект в домене веб-приложения: передаёт запросы среде ASP.NET и ждёт их завершения.
    /// </summary>
    public class AspNetHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Выполняет запрос и возвращает его вместе с ответом.
        /// </summary>
        public Exchange Process(Exchange exchange)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                ListenerWorkerRequest request = new ListenerWorkerRequest(exchange, done);
                HttpRuntime.ProcessRequest(request);
                done.WaitOne();
                request.Complete();
            }
            return exchange;
        }
    }
}
