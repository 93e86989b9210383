// Stand-in for Microsoft SQL Server: reads TDS RPC requests and their typed parameters.
using System;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Чтение запроса RPC: имя процедуры и параметры с типами TDS
    /// </summary>
    public class TdsReader
    {
        private readonly byte[] m_data;
        private int m_pos;

        public TdsReader(byte[] data, int pos)
        {
            m_data = data;
            m_pos = pos;
        }

        public bool AtEnd
        {
            get { return m_pos >= m_data.Length; }
        }

        /// <summary>
        /// Читает один вызов RPC: возвращает имя процедуры, параметры кладёт в args
        /// </summary>
        public string ReadRpc(ProcArgs args)
        {
            string name;
            ushort len = U16();
            if (len == 0xFFFF)
            {
                ushort id = U16();
                // Only procedure id 10 gets a real name; SQL Server maps the other ids to system
                // procedures such as sp_prepare and sp_execute, which here arrive under a made-up
                // name.
                name = id == 10 ? "sp_executesql" : "sp_id_" + id;
            }
            else
            {
                name = Encoding.Unicode.GetString(m_data, m_pos, len * 2);
                m_pos += len * 2;
            }
            U16();
            while (!AtEnd && m_data[m_pos] != 0x80 && m_data[m_pos] != 0xFF && m_data[m_pos] != 0xFE)
            {
                int nameLen = m_data[m_pos++];
                string pname = Encoding.Unicode.GetString(m_data, m_pos, nameLen * 2);
                m_pos += nameLen * 2;
                // The status byte is skipped, so output parameters are never sent back, unlike SQL
                // Server, which returns them as RETURNVALUE tokens.
                m_pos++;
                SqlType type;
                object value = ReadValue(out type);
                args.Add(pname.Length == 0 ? null : pname, value, type);
            }
            if (!AtEnd) m_pos++;
            return name;
        }

        private object ReadValue(out SqlType type)
        {
            byte t = m_data[m_pos++];
            switch (t)
            {
                case 0x1F: type = SqlType.Parse("int", 0, 0, 0); return null;
                case 0x30: type = SqlType.Parse("tinyint", 0, 0, 0); return m_data[m_pos++];
                case 0x32: type = SqlType.Parse("bit", 0, 0, 0); return m_data[m_pos++] != 0;
                case 0x34: type = SqlType.Parse("smallint", 0, 0, 0); return (short)U16();
                case 0x38: type = SqlType.Parse("int", 0, 0, 0); return Fixed(4);
                case 0x7F: type = SqlType.Parse("bigint", 0, 0, 0); return Fixed(8);
                case 0x3E: type = SqlType.Parse("float", 0, 0, 0); return BitConverter.ToDouble(Bytes(8), 0);
                case 0x3D: type = SqlType.Parse("datetime", 0, 0, 0); return DateTimeValue(8);
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6E:
                case 0x6F:
                {
                    m_pos++;
                    int n = m_data[m_pos++];
                    type = t == 0x68 ? SqlType.Parse("bit", 0, 0, 0) : t == 0x6D ? SqlType.Parse("float", 0, 0, 0) :
                        t == 0x6E ? SqlType.Parse("money", 0, 0, 0) : t == 0x6F ? SqlType.Parse("datetime", 0, 0, 0) :
                        SqlType.Parse(n == 8 ? "bigint" : n == 2 ? "smallint" : n == 1 ? "tinyint" : "int", 0, 0, 0);
                    if (n == 0) return null;
                    if (t == 0x68) return m_data[m_pos++] != 0;
                    if (t == 0x6D) return n == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                    if (t == 0x6F) return DateTimeValue(n);
                    if (t == 0x6E)
                    {
                        long money = n == 4 ? BitConverter.ToInt32(Bytes(4), 0) : ((long)BitConverter.ToInt32(Bytes(4), 0) << 32) | BitConverter.ToUInt32(Bytes(4), 0);
                        return money / 10000m;
                    }
                    return Fixed(n);
                }
                case 0x6A:
                case 0x6C:
                {
                    m_pos++;
                    byte precision = m_data[m_pos++], scale = m_data[m_pos++];
                    type = SqlType.Parse("decimal", precision, scale, 0);
                    int n = m_data[m_pos++];
                    if (n == 0) return null;
                    bool positive = m_data[m_pos++] == 1;
                    byte[] mag = Bytes(n - 1);
                    int[] parts = new int[3];
                    // Only the low 12 bytes of the magnitude are kept, while SQL Server carries
                    // decimals of up to 38 digits in 16 bytes.
                    for (int i = 0; i < Math.Min(12, mag.Length); i++) parts[i / 4] |= mag[i] << (8 * (i % 4));
                    return new decimal(parts[0], parts[1], parts[2], !positive, scale);
                }
                case 0x24:
                {
                    m_pos++;
                    type = SqlType.Parse("uniqueidentifier", 0, 0, 0);
                    int n = m_data[m_pos++];
                    return n == 0 ? null : new Guid(Bytes(16)).ToString().ToUpperInvariant();
                }
                case 0x28:
                {
                    type = SqlType.Parse("date", 0, 0, 0);
                    int n = m_data[m_pos++];
                    return n == 0 ? (object)null : new DateTime(1, 1, 1).AddDays(Days3());
                }
                case 0x2A:
                {
                    byte scale = m_data[m_pos++];
                    type = SqlType.Parse("datetime2", 0, 0, 0);
                    int n = m_data[m_pos++];
                    if (n == 0) return null;
                    byte[] time = Bytes(n - 3);
                    long ticks = 0;
                    for (int i = time.Length - 1; i >= 0; i--) ticks = (ticks << 8) | time[i];
                    for (int i = scale; i < 7; i++) ticks *= 10;
                    return new DateTime(1, 1, 1).AddDays(Days3()).AddTicks(ticks);
                }
                case 0xA7:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                case 0xA5:
                case 0xAD:
                {
                    ushort max = U16();
                    bool text = t != 0xA5 && t != 0xAD, unicode = t == 0xE7 || t == 0xEF;
                    if (text) m_pos += 5;
                    int size = max == 0xFFFF ? -1 : (unicode ? max / 2 : max);
                    type = SqlType.Parse(unicode ? "nvarchar" : text ? "varchar" : "varbinary", size, 0, 0);
                    byte[] data = max == 0xFFFF ? Plp() : Short();
                    if (data == null) return null;
                    if (!text) return data;
                    // Varchar text is always read as code page 1251, while SQL Server decodes it
                    // by the collation sent with the parameter.
                    return unicode ? Encoding.Unicode.GetString(data) : TdsWriter.Ansi.GetString(data);
                }
                case 0x23:
                case 0x63:
                case 0x22:
                {
                    m_pos += 4;
                    if (t != 0x22) m_pos += 5;
                    type = SqlType.Parse(t == 0x22 ? "image" : t == 0x63 ? "ntext" : "text", 0, 0, 0);
                    int ptr = m_data[m_pos++];
                    if (ptr == 0) return null;
                    m_pos += ptr + 8;
                    byte[] data = Bytes((int)Fixed(4));
                    if (t == 0x22) return data;
                    return t == 0x63 ? Encoding.Unicode.GetString(data) : TdsWriter.Ansi.GetString(data);
                }
            }
            // Types not listed above, such as time or datetimeoffset, are refused here, while SQL
            // Server accepts them as RPC parameters.
            throw new SqlError(8009, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Type 0x" + t.ToString("X2") + " is not supported.");
        }

        private byte[] Short()
        {
            ushort n = U16();
            return n == 0xFFFF ? null : Bytes(n);
        }

        private byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(Bytes(8), 0);
            if (total == ulong.MaxValue) return null;
            System.IO.MemoryStream m = new System.IO.MemoryStream();
            while (true)
            {
                int n = BitConverter.ToInt32(Bytes(4), 0);
                if (n == 0) break;
                m.Write(m_data, m_pos, n);
                m_pos += n;
            }
            return m.ToArray();
        }

        private object Fixed(int n)
        {
            byte[] b = Bytes(n);
            switch (n)
            {
                case 1: return b[0];
                case 2: return BitConverter.ToInt16(b, 0);
                case 8: return BitConverter.ToInt64(b, 0);
                default: return BitConverter.ToInt32(b, 0);
            }
        }

        private DateTime DateTimeValue(int n)
        {
            if (n == 4)
            {
                ushort days = U16(), minutes = U16();
                return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
            }
            int d = BitConverter.ToInt32(Bytes(4), 0);
            uint ticks = BitConverter.ToUInt32(Bytes(4), 0);
            return new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(Math.Round(ticks / 0.3));
        }

        private int Days3()
        {
            byte[] b = Bytes(3);
            return b[0] | (b[1] << 8) | (b[2] << 16);
        }

        private ushort U16()
        {
            ushort v = BitConverter.ToUInt16(m_data, m_pos);
            m_pos += 2;
            return v;
        }

        private byte[] Bytes(int n)
        {
            byte[] b = new byte[n];
            Buffer.BlockCopy(m_data, m_pos, b, 0, n);
            m_pos += n;
            return b;
        }
    }
}
