// Part of the SQL Server stand-in (see TdsServer.cs): the one type codec. It maps the SQL types the
// program creates to TDS TYPE_INFO and writes and reads their values in both directions.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class TdsType
    {
        const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimeN = 0x6F, DateN = 0x28, BigBinary = 0xAD, NVarChar = 0xE7;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        byte code;
        int length;
        byte precision, scale;
        bool plp;

        /// <summary>
        /// The TDS type for a declared SQL type such as "decimal (10, 2)"; every nvarchar goes as
        /// nvarchar(max), so no length limit is announced.
        /// </summary>
        public static TdsType FromDeclared(string declared)
        {
            // Names not listed below, such as varchar, text, money or datetime2, fall to the
            // default and are announced as nvarchar(max). SQL Server reports the column's own
            // type.
            var m = Regex.Match(declared.ToLowerInvariant(), @"^\s*(\w*)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
            int size = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            switch (m.Groups[1].Value)
            {
                case "bigint": return new TdsType { code = IntN, length = 8 };
                case "int":
                case "integer": return new TdsType { code = IntN, length = 4 };
                case "smallint": return new TdsType { code = IntN, length = 2 };
                case "tinyint": return new TdsType { code = IntN, length = 1 };
                case "bit": return new TdsType { code = BitN, length = 1 };
                case "float":
                case "real": return new TdsType { code = FltN, length = 8 };
                case "decimal":
                case "numeric": return new TdsType { code = DecimalN, length = 17, precision = (byte)(size > 0 ? size : 18), scale = m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0 };
                case "datetime": return new TdsType { code = DateTimeN, length = 8 };
                case "date": return new TdsType { code = DateN };
                case "binary": return new TdsType { code = BigBinary, length = size };
                default: return new TdsType { code = NVarChar, plp = true };
            }
        }

        /// <summary>
        /// The TDS type for a column with no declared type (an expression), from its first value.
        /// </summary>
        public static TdsType FromValue(object value)
        {
            // SQL Server describes an expression column by its computed type. Here only a long or
            // a double keeps a numeric type, and anything else, including a null first value from
            // an empty result, is announced as nvarchar.
            return FromDeclared(value is long ? "bigint" : value is double ? "float" : "nvarchar");
        }

        /// <summary>
        /// Reads a TYPE_INFO as the client sends it in RPC parameters and bulk-load metadata.
        /// </summary>
        public static TdsType Read(BinaryReader reader)
        {
            var type = new TdsType { code = reader.ReadByte() };
            switch (type.code)
            {
                case IntN:
                case BitN:
                case FltN:
                case DateTimeN:
                    type.length = reader.ReadByte();
                    break;
                case DecimalN:
                case NumericN:
                    type.length = reader.ReadByte();
                    type.precision = reader.ReadByte();
                    type.scale = reader.ReadByte();
                    break;
                case DateN:
                    break;
                case BigBinary:
                    type.length = reader.ReadUInt16();
                    break;
                case NVarChar:
                    type.length = reader.ReadUInt16();
                    reader.ReadBytes(Collation.Length);
                    type.plp = type.length == 0xFFFF;
                    break;
                default:
                    // Parameter and bulk-load types outside this list, such as varchar, datetime2
                    // or uniqueidentifier, throw here, while SQL Server accepts them.
                    throw new NotSupportedException($"TDS type 0x{type.code:X2} is not supported");
            }
            return type;
        }

        public void WriteInfo(BinaryWriter writer)
        {
            writer.Write(code);
            switch (code)
            {
                case DecimalN:
                    writer.Write((byte)length);
                    writer.Write(precision);
                    writer.Write(scale);
                    break;
                case DateN:
                    break;
                case BigBinary:
                    writer.Write((ushort)length);
                    break;
                case NVarChar:
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                    break;
                default:
                    writer.Write((byte)length);
                    break;
            }
        }

        /// <summary>
        /// Writes a value read from SQLite, converting it to this type first.
        /// </summary>
        public void WriteValue(BinaryWriter writer, object value)
        {
            if (value == null || value is DBNull)
            {
                if (code == NVarChar)
                    writer.Write(ulong.MaxValue);
                else if (code == BigBinary)
                    writer.Write((ushort)0xFFFF);
                else
                    writer.Write((byte)0);
                return;
            }
            switch (code)
            {
                case IntN:
                    writer.Write((byte)length);
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value, Invariant)), 0, length);
                    break;
                case BitN:
                    writer.Write((byte)1);
                    writer.Write(Convert.ToBoolean(value, Invariant));
                    break;
                case FltN:
                    writer.Write((byte)8);
                    writer.Write(Convert.ToDouble(value, Invariant));
                    break;
                case DecimalN:
                    decimal number = Math.Round(Convert.ToDecimal(value, Invariant), scale);
                    decimal magnitude = Math.Abs(number);
                    for (int i = 0; i < scale; i++)
                        magnitude *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(magnitude));
                    writer.Write((byte)17);
                    writer.Write((byte)(number < 0 ? 0 : 1));
                    writer.Write(bits[0]);
                    writer.Write(bits[1]);
                    writer.Write(bits[2]);
                    writer.Write(0);
                    break;
                case DateTimeN:
                    DateTime time = Convert.ToDateTime(value, Invariant);
                    writer.Write((byte)8);
                    writer.Write((time.Date - SqlEpoch).Days);
                    writer.Write((uint)Math.Round(time.TimeOfDay.Ticks * 3 / 100000.0));
                    break;
                case DateN:
                    int days = (Convert.ToDateTime(value, Invariant).Date - DateTime.MinValue).Days;
                    writer.Write((byte)3);
                    writer.Write(BitConverter.GetBytes(days), 0, 3);
                    break;
                case BigBinary:
                    byte[] padded = new byte[length];
                    Array.Copy((byte[])value, padded, Math.Min(length, ((byte[])value).Length));
                    writer.Write((ushort)length);
                    writer.Write(padded);
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, Invariant));
                    writer.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        writer.Write(text.Length);
                        writer.Write(text);
                    }
                    writer.Write(0);
                    break;
            }
        }

        /// <summary>
        /// Reads a value the client sends; NULL comes back as DBNull.
        /// </summary>
        public object ReadValue(BinaryReader reader)
        {
            if (code == BigBinary || (code == NVarChar && !plp))
            {
                int size = reader.ReadUInt16();
                if (size == 0xFFFF)
                    return DBNull.Value;
                byte[] data = reader.ReadBytes(size);
                return code == BigBinary ? (object)data : Encoding.Unicode.GetString(data);
            }
            if (code == NVarChar)
            {
                if (reader.ReadUInt64() == ulong.MaxValue)
                    return DBNull.Value;
                var text = new MemoryStream();
                for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                    text.Write(reader.ReadBytes(chunk), 0, chunk);
                return Encoding.Unicode.GetString(text.ToArray());
            }

            int count = reader.ReadByte();
            if (count == 0)
                return DBNull.Value;
            byte[] b = reader.ReadBytes(count);
            Array.Resize(ref b, Math.Max(count, 17));
            switch (code)
            {
                case IntN:
                    return count == 1 ? b[0] : count == 2 ? BitConverter.ToInt16(b, 0) : count == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                case BitN:
                    return b[0] != 0;
                case FltN:
                    return count == 4 ? BitConverter.ToSingle(b, 0) : (object)BitConverter.ToDouble(b, 0);
                case DecimalN:
                case NumericN:
                    return new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, scale);
                case DateTimeN:
                    return SqlEpoch.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * 100000.0 / 3));
                default:
                    return DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16);
            }
        }
    }
}
