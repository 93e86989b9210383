// Stand-in for Microsoft SQL Server: the program; listens on 127.0.0.1:<port> and serves TDS clients.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Точка входа: SqlServerStandIn.exe &lt;порт&gt; [файл данных]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Использование: mono SqlServerStandIn.exe <порт> [файл данных]");
                return 1;
            }
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database.xml");
            Database db = new Database(file);
            // Binds only to the loopback address, while SQL Server listens on the interfaces it is
            // configured for.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in: 127.0.0.1:{0}, data {1}", port, file);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Thread t = new Thread(() => new TdsSession(client, db).Run()) { IsBackground = true };
                t.Start();
            }
        }
    }
}
