// Stand-in for Microsoft SQL Server: builds TDS response tokens (LOGINACK, ENVCHANGE, COLMETADATA, ROW, DONE, ERROR).
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Построитель ответа TDS 7.4
    /// </summary>
    public class TdsWriter
    {
        /// <summary>
        /// Сопоставление Cyrillic_General_CI_AS (кодовая страница 1251)
        /// </summary>
        public static readonly byte[] Collation = { 0x19, 0x04, 0xD0, 0x00, 0x00 };

        public static readonly Encoding Ansi = Encoding.GetEncoding(1251);

        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        private readonly MemoryStream m_buffer = new MemoryStream();
        private readonly BinaryWriter m_w;

        public TdsWriter()
        {
            m_w = new BinaryWriter(m_buffer, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            m_w.Flush();
            return m_buffer.ToArray();
        }

        #region Служебные токены

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            byte[] n = Encoding.Unicode.GetBytes(newValue), o = Encoding.Unicode.GetBytes(oldValue);
            m_w.Write((byte)0xE3);
            m_w.Write((ushort)(3 + n.Length + o.Length));
            m_w.Write(type);
            m_w.Write((byte)newValue.Length);
            m_w.Write(n);
            m_w.Write((byte)oldValue.Length);
            m_w.Write(o);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            m_w.Write((byte)0xE3);
            m_w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            m_w.Write(type);
            m_w.Write((byte)newValue.Length);
            m_w.Write(newValue);
            m_w.Write((byte)oldValue.Length);
            m_w.Write(oldValue);
        }

        public void LoginAck()
        {
            const string name = "Microsoft SQL Server";
            m_w.Write((byte)0xAD);
            m_w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            m_w.Write((byte)1);
            // The TDS version is always sent as 7.4, while SQL Server acknowledges the lower of
            // its own version and the one the client asked for.
            m_w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            m_w.Write((byte)name.Length);
            m_w.Write(Encoding.Unicode.GetBytes(name));
            m_w.Write(new byte[] { 11, 0, 0x0B, 0xB8 });
        }

        /// <summary>
        /// Токен ERROR (или INFO при уровне не выше 10)
        /// </summary>
        public void Error(int number, string message, byte severity, byte state = 1)
        {
            byte[] msg = Encoding.Unicode.GetBytes(message);
            // The server name is fixed here, while SQL Server sends its own instance name.
            byte[] server = Encoding.Unicode.GetBytes("SQLSTANDIN");
            m_w.Write((byte)(severity > 10 ? 0xAA : 0xAB));
            m_w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length + 1 + server.Length + 1 + 4));
            m_w.Write(number);
            m_w.Write(state);
            m_w.Write(severity);
            m_w.Write((ushort)message.Length);
            m_w.Write(msg);
            m_w.Write((byte)(server.Length / 2));
            m_w.Write(server);
            m_w.Write((byte)0);
            // The line number is always 1 and the procedure name empty, while SQL Server reports
            // where the error was raised.
            m_w.Write(1);
        }

        /// <summary>
        /// Токен DONE (0xFD), DONEPROC (0xFE) или DONEINPROC (0xFF)
        /// </summary>
        public void Done(byte token, ushort status, ushort command, long count)
        {
            m_w.Write(token);
            m_w.Write(status);
            m_w.Write(command);
            m_w.Write(count);
        }

        public void ReturnStatus(int value)
        {
            m_w.Write((byte)0x79);
            m_w.Write(value);
        }

        #endregion

        #region Наборы строк

        /// <summary>
        /// Набор строк: COLMETADATA и строки ROW
        /// </summary>
        public void Result(ResultSet rs)
        {
            m_w.Write((byte)0x81);
            m_w.Write((ushort)rs.Names.Count);
            for (int i = 0; i < rs.Names.Count; i++)
            {
                m_w.Write(0);
                // Every column is flagged nullable, while SQL Server flags each column by its real
                // nullability.
                m_w.Write((ushort)0x0009);
                TypeInfo(rs.Types[i]);
                string name = rs.Names[i] ?? "";
                m_w.Write((byte)name.Length);
                m_w.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (object[] row in rs.Rows)
            {
                m_w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) Value(rs.Types[i], row[i]);
            }
        }

        private static bool IsMax(SqlType t)
        {
            int limit = t.Name.StartsWith("n") ? 4000 : 8000;
            return t.Size <= 0 || t.Size > limit;
        }

        private void TypeInfo(SqlType t)
        {
            // Only the .NET type picks the wire type, so real goes out as 8-byte float and date,
            // smalldatetime and datetime2 as 8-byte datetime, while SQL Server sends each column
            // with its own type.
            Type c = t.ClrType;
            if (c == typeof(int) || c == typeof(long) || c == typeof(short) || c == typeof(byte))
            {
                m_w.Write((byte)0x26);
                m_w.Write((byte)(c == typeof(int) ? 4 : c == typeof(long) ? 8 : c == typeof(short) ? 2 : 1));
            }
            else if (c == typeof(bool)) { m_w.Write((byte)0x68); m_w.Write((byte)1); }
            else if (c == typeof(double)) { m_w.Write((byte)0x6D); m_w.Write((byte)8); }
            else if (c == typeof(DateTime)) { m_w.Write((byte)0x6F); m_w.Write((byte)8); }
            else if (c == typeof(decimal))
            {
                m_w.Write((byte)0x6A);
                m_w.Write((byte)17);
                m_w.Write((byte)Math.Max(t.Precision, (byte)(t.Scale + 1)));
                m_w.Write(t.Scale);
            }
            else if (c == typeof(byte[]))
            {
                m_w.Write((byte)0xA5);
                m_w.Write(IsMax(t) ? (ushort)0xFFFF : (ushort)t.Size);
            }
            else if (t.Name.StartsWith("n"))
            {
                m_w.Write((byte)0xE7);
                m_w.Write(IsMax(t) ? (ushort)0xFFFF : (ushort)(t.Size * 2));
                m_w.Write(Collation);
            }
            else
            {
                m_w.Write((byte)0xA7);
                m_w.Write(IsMax(t) ? (ushort)0xFFFF : (ushort)t.Size);
                // The collation is always the fixed 1251 one, while SQL Server sends each column's
                // own collation.
                m_w.Write(Collation);
            }
        }

        private void Value(SqlType t, object v)
        {
            Type c = t.ClrType;
            if (v != null && v.GetType() != c) v = SqlType.ToClr(v, c);
            if (c == typeof(int) || c == typeof(long) || c == typeof(short) || c == typeof(byte) || c == typeof(bool) ||
                c == typeof(double) || c == typeof(DateTime) || c == typeof(decimal))
            {
                if (v == null)
                {
                    m_w.Write((byte)0);
                    return;
                }
                if (v is int) { m_w.Write((byte)4); m_w.Write((int)v); }
                else if (v is long) { m_w.Write((byte)8); m_w.Write((long)v); }
                else if (v is short) { m_w.Write((byte)2); m_w.Write((short)v); }
                else if (v is byte) { m_w.Write((byte)1); m_w.Write((byte)v); }
                else if (v is bool) { m_w.Write((byte)1); m_w.Write((byte)((bool)v ? 1 : 0)); }
                else if (v is double) { m_w.Write((byte)8); m_w.Write((double)v); }
                else if (v is DateTime)
                {
                    DateTime d = (DateTime)v;
                    m_w.Write((byte)8);
                    m_w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                    m_w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else
                {
                    decimal d = Math.Round((decimal)v, t.Scale, MidpointRounding.AwayFromZero);
                    for (int i = 0; i < t.Scale; i++) d *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(d));
                    m_w.Write((byte)17);
                    m_w.Write((byte)(bits[3] < 0 ? 0 : 1));
                    m_w.Write(bits[0]);
                    m_w.Write(bits[1]);
                    m_w.Write(bits[2]);
                    m_w.Write(0);
                }
                return;
            }
            byte[] data = v == null ? null : v is byte[] ? (byte[])v : t.Name.StartsWith("n") ? Encoding.Unicode.GetBytes((string)v) : Ansi.GetBytes((string)v);
            if (IsMax(t))
            {
                if (data == null)
                {
                    m_w.Write(ulong.MaxValue);
                    return;
                }
                m_w.Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    m_w.Write(data.Length);
                    m_w.Write(data);
                }
                m_w.Write(0);
                return;
            }
            if (data == null)
            {
                m_w.Write((ushort)0xFFFF);
                return;
            }
            m_w.Write((ushort)data.Length);
            m_w.Write(data);
        }

        #endregion
    }
}
