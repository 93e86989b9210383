/*
 * Starts, for the test collection, an SQL server process and a web host under Mono on free
 * loopback ports, and the web host serves a copy of the web application in a new temporary folder.
 * The constructor climbs from the test output directory to the folder holding SmartBudget.sln and
 * copies the service's bin folder. It then merges every database*.xml the SQL process loads into
 * SqlData, and starts the SQL process before the web host. Output of both processes is collected
 * so that a failed start can report it. Dispose kills both processes and deletes the copied
 * folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Запускает из результатов сборки заместитель SQL Server и заместитель IIS со службой (копия папки
    /// веб-приложения во временной папке) на свободных портах 127.0.0.1 и останавливает их.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        #region Поля

        /// <summary>
        /// Both processes' output handlers append here from other threads, so every access takes a
        /// lock on it.
        /// </summary>
        private readonly StringBuilder m_output = new StringBuilder();
        private Process m_sqlServer;
        private Process m_webHost;

        #endregion

        public ServerFixture()
        {
            string repository = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repository, "SmartBudget.sln")))
            {
                // Each pass moves one directory up. The trailing separator is trimmed first,
                // because otherwise GetDirectoryName would return the same directory.
                repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar));
            }
            // A new GUID-named folder for each fixture, so separate runs never share files.
            WebRoot = Path.Combine(Path.GetTempPath(), "sbweb_" + Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(repository, "001_VALSANOWebSmartBudgetServices", "bin"), WebRoot);
            string sqlFolder = Path.Combine(repository, "stubs", "SqlServer", "bin", "Debug", "net48");
            foreach (string file in Directory.GetFiles(sqlFolder, "database*.xml"))
            {
                DataSet part = new DataSet();
                part.ReadXml(file, XmlReadMode.ReadSchema);
                // The files are read with their schemas and merged before the process starts, so
                // SqlData keeps the data as loaded, unaffected by changes tests make on the
                // server.
                SqlData.Merge(part);
            }
            try
            {
                SqlPort = FreePort();
                m_sqlServer = Start(Path.Combine(sqlFolder, "SqlServerStandIn.exe"), SqlPort.ToString(), SqlPort);
                WebPort = FreePort();
                m_webHost = Start(Path.Combine(repository, "stubs", "WebHost", "bin", "Debug", "net48", "WebHost.exe"), WebPort + " \"" + WebRoot + "\"", WebPort);
            }
            catch
            {
                // If either start fails, any process already started is killed and the temporary
                // folder removed before the exception is rethrown, since no fixture object will
                // exist to dispose later.
                Dispose();
                throw;
            }
        }

        #region Свойства

        /// <summary>Порт заместителя SQL Server.</summary>
        public int SqlPort { get; private set; }

        /// <summary>Порт веб-сервера.</summary>
        public int WebPort { get; private set; }

        /// <summary>Данные заместителя SQL Server в том виде, в каком он их загружает (до изменений тестами).</summary>
        public DataSet SqlData { get; } = new DataSet();

        /// <summary>Папка веб-приложения, которую обслуживает веб-сервер.</summary>
        public string WebRoot { get; private set; }

        /// <summary>Адрес веб-службы.</summary>
        public string ServiceUrl
        {
            get { return "http://127.0.0.1:" + WebPort + "/KSSmartService.asmx"; }
        }

        #endregion

        /// <summary>
        /// Свободный порт на 127.0.0.1 (на нём никто не слушает).
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the system choose a free port; the listener is stopped at once
            // so the port is left unused for the caller.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (Process process in new[] { m_webHost, m_sqlServer })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    // Waits up to 10 seconds for each killed process to exit before the folder is
                    // deleted.
                    process.WaitForExit(10000);
                }
            }
            if (Directory.Exists(WebRoot))
            {
                Directory.Delete(WebRoot, true);
            }
        }

        /// <summary>
        /// Запускает программу под Mono и ждёт, пока она не начнёт принимать соединения на порту.
        /// </summary>
        private Process Start(string program, string arguments, int port)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = new Process { StartInfo = info };
            process.OutputDataReceived += OnOutput;
            process.ErrorDataReceived += OnOutput;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 200 ms for up to 60 seconds and stops early if the process exits. A
            // successful TCP connect means the program accepts connections, and that connection is
            // closed at once.
            for (DateTime until = DateTime.Now.AddSeconds(60); DateTime.Now < until && !process.HasExited; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return process;
                    }
                }
                catch (SocketException)
                {
                }
            }
            if (!process.HasExited)
            {
                process.Kill();
            }
            // The message carries all output collected so far from both processes.
            throw new InvalidOperationException(Path.GetFileName(program) + " не принимает соединения на порту " + port + ":\n" + m_output);
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            lock (m_output)
            {
                // e.Data is null when a stream closes; that case appends an empty line.
                m_output.AppendLine(e.Data);
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                // папку bin веб-сервер заполняет сам
                if (Path.GetFileName(folder) != "bin")
                {
                    CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
                }
            }
        }
    }
}
