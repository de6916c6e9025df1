// Stand-in for Microsoft SQL Server: TDS 7.4 packets, tokens and data types, written from MS-TDS.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>The types results come back as: those of the columns the scripts create, and of computed values.</summary>
    internal enum SqlType
    {
        Bit, Int, BigInt, Float, NVarChar, VarBinary, DateTime2, DateTimeOffset
    }

    /// <summary>
    /// Type names outside the eight listed, such as tinyint, decimal or uniqueidentifier, come back
    /// as nvarchar here, whereas SQL Server returns them as their own types.
    /// </summary>
    internal static class ColumnType
    {
        /// <summary>The result type for a T-SQL type name as declared, cast to or sent ("nvarchar(256)", "[bit]"); null for none.</summary>
        public static SqlType? FromName(string? name) => name == null ? null : Regex.Match(name.ToLowerInvariant(), @"\w+").Value switch
        {
            "bit" => SqlType.Bit, "int" => SqlType.Int, "bigint" => SqlType.BigInt, "float" => SqlType.Float, "varbinary" => SqlType.VarBinary,
            "datetime2" => SqlType.DateTime2, "datetimeoffset" => SqlType.DateTimeOffset, _ => SqlType.NVarChar,
        };
    }

    /// <summary>Reads the payload of one client message.</summary>
    internal sealed class TdsReader(byte[] data)
    {
        private static readonly DateTime Base1900 = new(1900, 1, 1);

        public int Pos { get; set; }

        public bool End => Pos >= data.Length;
        public int Remaining => data.Length - Pos;
        public byte Peek() => data[Pos];
        public byte Byte() => data[Pos++];
        public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
        public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
        public long Long() => BinaryPrimitives.ReadInt64LittleEndian(Bytes(8));

        public ReadOnlySpan<byte> Bytes(int n)
        {
            Pos += n;
            return data.AsSpan(Pos - n, n);
        }

        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public string BVarChar() => Unicode(Byte());

        public void SkipAllHeaders() => Pos += BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Pos, 4));

        /// <summary>Reads TYPE_INFO and a value; returns the .NET value and the T-SQL type name.</summary>
        public (object? Value, string TypeName) TypedValue()
        {
            byte t = Byte();
            if (t == 0x1F)
                return (null, "int");
            if (t is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF)
            {
                int max = UShort();
                bool isChar = t is 0xA7 or 0xAF or 0xE7 or 0xEF;
                if (isChar)
                    Bytes(5);
                byte[]? raw = max == 0xFFFF ? Plp() : ReadShortLen();
                string name = t switch { 0xE7 or 0xEF => "nvarchar", 0xA7 or 0xAF => "varchar", _ => "varbinary" };
                if (raw == null || !isChar)
                    return (raw, name);
                // varchar values are decoded as Latin-1 whatever collation the client sent, while
                // SQL Server decodes them with the code page of that collation.
                return (t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw), name);
            }
            byte maxLen = t is 0x28 or 0x29 or 0x2A or 0x2B ? (byte)0 : Byte();
            byte precision = 0, scale = 7;
            if (t is 0x6A or 0x6C)
            {
                precision = Byte();
                scale = Byte();
            }
            else if (t is 0x29 or 0x2A or 0x2B)
                scale = Byte();
            int len = Byte();
            // Types not listed here, such as money, text or xml, throw in this stub, whereas SQL
            // Server accepts them as parameters.
            string typeName = t switch
            {
                0x26 => maxLen switch { 1 => "tinyint", 2 => "smallint", 4 => "int", _ => "bigint" },
                0x68 => "bit", 0x6D => "float", 0x6F => "datetime", 0x24 => "uniqueidentifier",
                0x6A or 0x6C => $"decimal({precision},{scale})", 0x28 => "date", 0x29 => "time",
                0x2A => "datetime2", 0x2B => "datetimeoffset",
                _ => throw new NotSupportedException($"TDS type 0x{t:X2} is not supported by the stand-in"),
            };
            if (len == 0)
                return (null, typeName);
            object value = t switch
            {
                0x26 => len switch { 1 => (object)Byte(), 2 => (short)UShort(), 4 => Int(), _ => Long() },
                0x68 => Byte() != 0,
                0x6D => len == 4 ? BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble(Long()),
                0x6F => Base1900.AddDays(Int()).AddMilliseconds(Math.Round((uint)Int() / 0.3)),
                0x24 => new Guid(Bytes(16)),
                0x6A or 0x6C => Decimal(len, scale),
                0x28 => DateTime.MinValue.AddDays(UInt(3)),
                0x29 => TimeSpan.FromTicks(Time(len, scale)),
                0x2A => DateTime.MinValue.AddTicks(Time(len - 3, scale)).AddDays(UInt(3)),
                _ => DateTimeOffset(len, scale),
            };
            return (value, typeName);
        }

        private long UInt(int n)
        {
            long v = 0;
            var b = Bytes(n);
            for (int i = n - 1; i >= 0; i--)
                v = (v << 8) | b[i];
            return v;
        }

        private long Time(int n, int scale) => UInt(n) * (long)Math.Pow(10, 7 - scale);

        private object DateTimeOffset(int len, int scale)
        {
            var utc = DateTime.MinValue.AddTicks(Time(len - 5, scale)).AddDays(UInt(3));
            var offset = TimeSpan.FromMinutes((short)UShort());
            return new DateTimeOffset(utc.Add(offset).Ticks, offset);
        }

        private decimal Decimal(int len, int scale)
        {
            bool positive = Byte() == 1;
            var mag = new BigInteger(Bytes(len - 1), isUnsigned: true);
            decimal v = (decimal)mag / (decimal)Math.Pow(10, scale);
            return positive ? v : -v;
        }

        private byte[]? ReadShortLen()
        {
            int n = UShort();
            return n == 0xFFFF ? null : Bytes(n).ToArray();
        }

        private byte[]? Plp()
        {
            ulong total = (ulong)Long();
            if (total == ulong.MaxValue)
                return null;
            var ms = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int())
                ms.Write(Bytes(chunk));
            return ms.ToArray();
        }
    }

    /// <summary>Builds a server response and sends it cut into packets.</summary>
    internal sealed class TdsWriter
    {
        private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
        private readonly MemoryStream ms = new();
        public void Byte(byte b) => ms.WriteByte(b);
        public void Bytes(ReadOnlySpan<byte> b) => ms.Write(b);
        public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public void Long(long v) => Bytes(BitConverter.GetBytes(v));

        public void BVarChar(string s)
        {
            Byte((byte)s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void Send(Stream stream, int packetSize)
        {
            var data = ms.ToArray();
            int pos = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - pos);
                var packet = new byte[n + 8];
                // The SPID in bytes 4 and 5 stays zero here, whereas SQL Server puts the session's
                // process ID there.
                packet[0] = 4;
                packet[1] = (byte)(pos + n >= data.Length ? 1 : 0);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
                packet[6] = id++;
                data.AsSpan(pos, n).CopyTo(packet.AsSpan(8));
                stream.Write(packet);
                pos += n;
            }
            while (pos < data.Length);
            stream.Flush();
            ms.SetLength(0);
        }

        /// <summary>Writes a token whose body starts with its own USHORT length.</summary>
        private void Sized(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            Byte(token);
            UShort((int)inner.ms.Length);
            Bytes(inner.ms.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, w =>
        {
            w.Byte(type);
            w.BVarChar(newValue);
            w.BVarChar(oldValue);
        });

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue) => Sized(0xE3, w =>
        {
            w.Byte(type);
            w.Byte((byte)newValue.Length);
            w.Bytes(newValue);
            w.Byte((byte)oldValue.Length);
            w.Bytes(oldValue);
        });

        /// <summary>
        /// The same fixed collation is announced every time, whereas SQL Server sends the collation
        /// of the current database.
        /// </summary>
        public void Collate() => EnvChangeBytes(7, Collation, []);

        /// <summary>
        /// The acknowledgement is fixed, with the same TDS version, product name and server version
        /// whatever the client asked for, unlike SQL Server, which reports the negotiated version
        /// and its own build.
        /// </summary>
        public void LoginAck() => Sized(0xAD, w =>
        {
            w.Byte(1);
            w.Bytes([0x74, 0x00, 0x00, 0x04]);
            w.BVarChar("Microsoft SQL Server");
            w.Bytes([16, 0, 0x03, 0xE8]);
        });

        public void Error(int number, byte cls, string text) => Sized(0xAA, w =>
        {
            w.Int(number);
            w.Byte(1);
            w.Byte(cls);
            w.UShort(text.Length);
            w.Bytes(Encoding.Unicode.GetBytes(text));
            // The server name is a fixed string, the procedure name is empty and the line number
            // is always 1, where SQL Server reports the real server, procedure and line.
            w.BVarChar("standin");
            w.BVarChar("");
            w.Int(1);
        });

        public void Done(byte token, int status, long count, int command = 0xC1)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        public void ColMetadata(IReadOnlyList<(string Name, SqlType Type)> columns)
        {
            Byte(0x81);
            UShort(columns.Count);
            foreach (var (name, type) in columns)
            {
                // Every column goes out with user type 0 and flags 1, so all are nullable and none
                // is marked identity or read-only, unlike SQL Server, which sets these per column.
                Int(0);
                UShort(1);
                TypeInfo(type);
                BVarChar(name);
            }
        }

        public void ReturnValue(int ordinal, string name, SqlType type, object? value)
        {
            Byte(0xAC);
            UShort(ordinal);
            BVarChar(name);
            Byte(1);
            Int(0);
            UShort(1);
            TypeInfo(type);
            Value(type, value);
        }

        private void TypeInfo(SqlType type)
        {
            switch (type)
            {
                case SqlType.Bit: Bytes([0x68, 1]); break;
                case SqlType.Int: Bytes([0x26, 4]); break;
                case SqlType.BigInt: Bytes([0x26, 8]); break;
                case SqlType.Float: Bytes([0x6D, 8]); break;
                // Text and binary always go out as nvarchar(max) and varbinary(max), and datetime2
                // at scale 7, whatever length or scale was declared, which SQL Server would report
                // instead.
                case SqlType.NVarChar: Bytes([0xE7, 0xFF, 0xFF]); Bytes(Collation); break;
                case SqlType.VarBinary: Bytes([0xA5, 0xFF, 0xFF]); break;
                case SqlType.DateTime2: Bytes([0x2A, 7]); break;
                case SqlType.DateTimeOffset: Bytes([0x2B, 7]); break;
            }
        }

        /// <summary>Writes a value held by SQLite (long, double, string, byte[] or null) as the column's type.</summary>
        public void Value(SqlType type, object? v)
        {
            bool plp = type is SqlType.NVarChar or SqlType.VarBinary;
            if (v is null or DBNull)
            {
                Bytes(plp ? [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF] : [0]);
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case SqlType.Bit: Bytes([1, (byte)(Convert.ToDouble(v, inv) != 0 ? 1 : 0)]); break;
                case SqlType.Int: Byte(4); Int(Convert.ToInt32(v, inv)); break;
                case SqlType.BigInt: Byte(8); Long(Convert.ToInt64(v, inv)); break;
                case SqlType.Float: Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, inv))); break;
                case SqlType.NVarChar or SqlType.VarBinary:
                    var bytes = v as byte[] ?? (type == SqlType.NVarChar ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(v, inv)!);
                    Long(bytes.Length);
                    if (bytes.Length > 0)
                    {
                        Int(bytes.Length);
                        Bytes(bytes);
                    }
                    Int(0);
                    break;
                case SqlType.DateTime2: Byte(8); DateTime2(DateTime.Parse(Convert.ToString(v, inv)!, inv)); break;
                case SqlType.DateTimeOffset:
                    var dto = DateTimeOffset.Parse(Convert.ToString(v, inv)!, inv, DateTimeStyles.AssumeUniversal);
                    Byte(10);
                    DateTime2(dto.UtcDateTime);
                    UShort((short)dto.Offset.TotalMinutes);
                    break;
            }
        }

        /// <summary>Time of day in 100 ns units (5 bytes), then days since 0001-01-01 (3 bytes).</summary>
        private void DateTime2(DateTime dt)
        {
            Bytes(BitConverter.GetBytes(dt.TimeOfDay.Ticks).AsSpan(0, 5));
            Bytes(BitConverter.GetBytes((int)(dt.Ticks / TimeSpan.TicksPerDay)).AsSpan(0, 3));
        }
    }

    /// <summary>Converts between client values, SQLite values and text.</summary>
    internal static class Values
    {
        public static object? ToSqlite(object? v) => v switch
        {
            null or DBNull => null,
            bool b => b ? 1L : 0L,
            byte or short or int or long => Convert.ToInt64(v, CultureInfo.InvariantCulture),
            float or double or decimal => Convert.ToDouble(v, CultureInfo.InvariantCulture),
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
            TimeSpan t => t.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture),
            Guid g => g.ToString().ToUpperInvariant(),
            _ => v,
        };
    }
}
