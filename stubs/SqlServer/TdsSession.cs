// Stand-in for Microsoft SQL Server: one TDS connection (PRELOGIN, LOGIN7, SQL batches, RPC, transactions).
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Соединение TDS с клиентом: чтение пакетов, вход, выполнение запросов и отправка ответов
    /// </summary>
    public class TdsSession
    {
        #region Поля

        private const byte PacketBatch = 1, PacketRpc = 3, PacketReply = 4, PacketAttention = 6,
            PacketTransaction = 14, PacketLogin = 16, PacketPrelogin = 18;

        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly Database m_db;
        private readonly Engine m_engine;
        private int m_packetSize = 4096;
        private bool m_loggedIn;
        private long m_transaction;

        #endregion

        public TdsSession(TcpClient client, Database db)
        {
            m_client = client;
            m_stream = client.GetStream();
            m_db = db;
            m_engine = new Engine(db);
        }

        /// <summary>
        /// Обслуживает соединение до его закрытия клиентом
        /// </summary>
        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while (ReadMessage(out type, out status, out message))
                {
                    if ((status & 0x18) != 0) m_engine.Reset();
                    switch (type)
                    {
                        case PacketPrelogin: Send(Prelogin()); break;
                        case PacketLogin: Send(Login(message)); break;
                        case PacketBatch:
                        case PacketRpc:
                        case PacketTransaction:
                            if (!m_loggedIn) return;
                            Send(Request(type, message));
                            break;
                        case PacketAttention:
                        {
                            TdsWriter w = new TdsWriter();
                            w.Done(0xFD, TdsWriter.DoneAttention, 0, 0);
                            Send(w.ToArray());
                            break;
                        }
                        default: return;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                // Нарушение протокола клиентом закрывает только его соединение
                Console.Error.WriteLine(e);
            }
            finally
            {
                m_client.Close();
            }
        }

        #region Пакеты

        private bool ReadMessage(out byte type, out byte status, out byte[] message)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadExactly(header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                status |= header[1];
                int length = (header[2] << 8) | header[3];
                byte[] payload = new byte[length - 8];
                if (!ReadExactly(payload, payload.Length))
                {
                    message = null;
                    return false;
                }
                data.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            message = data.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = m_stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] data)
        {
            int chunk = m_packetSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(offset + n >= data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Bytes 4 and 5 of the header, the server process id, stay zero, while SQL Server
                // fills them with the session's id.
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                m_stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        #endregion

        #region Вход

        /// <summary>
        /// Because encryption is answered as not supported, clients that require encryption cannot
        /// connect, while SQL Server can negotiate TLS.
        /// </summary>
        private static byte[] Prelogin()
        {
            // VERSION, ENCRYPTION (2 - не поддерживается), INSTOPT, THREADID, MARS; затем данные
            byte[][] data =
            {
                new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 }
            };
            MemoryStream m = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                m.WriteByte((byte)i);
                m.WriteByte((byte)(offset >> 8));
                m.WriteByte((byte)offset);
                m.WriteByte(0);
                m.WriteByte((byte)data[i].Length);
                offset += data[i].Length;
            }
            m.WriteByte(0xFF);
            foreach (byte[] d in data) m.Write(d, 0, d.Length);
            return m.ToArray();
        }

        private byte[] Login(byte[] m)
        {
            int requested = BitConverter.ToInt32(m, 8);
            string user = LoginString(m, 40);
            string password = LoginString(m, 44, true);
            string database = LoginString(m, 68);
            TdsWriter w = new TdsWriter();
            if (!m_db.CheckLogin(user, password))
            {
                w.Error(18456, "Login failed for user '" + user + "'.", 14);
                w.Done(0xFD, TdsWriter.DoneError, 0, 0);
                return w.ToArray();
            }
            m_loggedIn = true;
            m_engine.UserName = user;
            if (requested >= 512 && requested <= 32767) m_packetSize = requested;
            // Without a database in the login a fixed name is used, while SQL Server switches to
            // the login's default database.
            w.EnvChange(1, string.IsNullOrEmpty(database) ? "SmartBudget" : database, "master");
            w.Error(5701, "Changed database context to '" + (string.IsNullOrEmpty(database) ? "SmartBudget" : database) + "'.", 0);
            w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            w.EnvChange(4, m_packetSize.ToString(), m_packetSize.ToString());
            w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        private static string LoginString(byte[] m, int at, bool password = false)
        {
            int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2) * 2;
            byte[] b = new byte[length];
            Buffer.BlockCopy(m, offset, b, 0, length);
            if (password)
            {
                for (int i = 0; i < b.Length; i++)
                {
                    int x = b[i] ^ 0xA5;
                    b[i] = (byte)(((x & 0x0F) << 4) | (x >> 4));
                }
            }
            return Encoding.Unicode.GetString(b);
        }

        #endregion

        #region Запросы

        private byte[] Request(byte type, byte[] m)
        {
            TdsWriter w = new TdsWriter();
            int pos = (int)BitConverter.ToUInt32(m, 0);
            byte done = type == PacketRpc ? (byte)0xFF : (byte)0xFD;
            m_engine.Output.Clear();
            try
            {
                if (type == PacketBatch)
                {
                    m_engine.ExecuteBatch(Encoding.Unicode.GetString(m, pos, m.Length - pos));
                }
                else if (type == PacketTransaction)
                {
                    Transaction(w, BitConverter.ToUInt16(m, pos));
                }
                else
                {
                    TdsReader r = new TdsReader(m, pos);
                    while (!r.AtEnd)
                    {
                        ProcArgs args = new ProcArgs();
                        string name = r.ReadRpc(args);
                        m_engine.Call(name, args);
                        WriteOutput(w, done);
                        m_engine.Output.Clear();
                        // The return status is always 0, while SQL Server sends the value the
                        // procedure returned.
                        w.ReturnStatus(0);
                        w.Done(0xFE, r.AtEnd ? (ushort)0 : TdsWriter.DoneMore, 0xE0, 0);
                    }
                    return w.ToArray();
                }
                WriteOutput(w, done);
                w.Done(0xFD, 0, 0, 0);
            }
            catch (SqlError e)
            {
                WriteOutput(w, done);
                w.Error(e.Number, e.Message, e.Severity);
                w.Done(type == PacketRpc ? (byte)0xFE : (byte)0xFD, TdsWriter.DoneError, 0, 0);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                WriteOutput(w, done);
                w.Error(50000, e.Message, 16);
                w.Done(type == PacketRpc ? (byte)0xFE : (byte)0xFD, TdsWriter.DoneError, 0, 0);
            }
            return w.ToArray();
        }

        private void WriteOutput(TdsWriter w, byte done)
        {
            foreach (object o in m_engine.Output)
            {
                ResultSet rs = o as ResultSet;
                if (rs != null)
                {
                    w.Result(rs);
                    w.Done(done, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, rs.Rows.Count);
                }
                else
                {
                    w.Done(done, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC3, (int)o);
                }
            }
            m_engine.Output.Clear();
        }

        private void Transaction(TdsWriter w, ushort request)
        {
            // 5 - начало транзакции, 7 - фиксация, 8 - откат; прочие запросы принимаются без действия
            if (request == 5)
            {
                m_transaction++;
                w.EnvChangeBytes(8, BitConverter.GetBytes(m_transaction), new byte[0]);
            }
            else if (request == 7 || request == 8)
            {
                w.EnvChangeBytes((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(m_transaction));
            }
        }

        #endregion
    }
}
