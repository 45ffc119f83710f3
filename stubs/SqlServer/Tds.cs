/*
 * Maps SQL Server types to their TDS wire forms and catalog facts, reads client request bodies
 * (ALL_HEADERS, TYPE_INFO, parameter and bulk-row values) and builds the token stream the server
 * sends back. The reader refuses any TDS type outside those listed in TypeInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A SQL Server column or parameter type: name as SQL Server spells it, length in characters or bytes
    /// (-1 = max), precision and scale.</summary>
    public class SqlType
    {
        public string Name; public int Length; public byte Precision; public byte Scale;
        public SqlType(string name, int length = 0, byte prec = 0, byte scale = 0)
        { Name = name.ToLowerInvariant(); Length = length; Precision = prec; Scale = scale; Fill(); }

        public static readonly SqlType Int = new SqlType("int"), BigInt = new SqlType("bigint"), Float = new SqlType("float"),
            DateTime = new SqlType("datetime"), Money = new SqlType("money"), Bit = new SqlType("bit"),
            VarChar = new SqlType("varchar", 8000), NVarChar = new SqlType("nvarchar", 4000), VarBinary = new SqlType("varbinary", 8000),
            SysName = new SqlType("nvarchar", 128), Numeric38 = new SqlType("numeric", 0, 38, 0);

        void Fill()
        {
            if (Name == "sysname") { Name = "nvarchar"; Length = 128; }
            if (Name == "numeric" || Name == "decimal") { if (Precision == 0) Precision = 18; }
            if (IsString && Length == 0) Length = Name == "text" || Name == "ntext" ? int.MaxValue : 1;
            if ((Name == "varbinary" || Name == "binary") && Length == 0) Length = 1;
        }
        public bool IsString => Name == "varchar" || Name == "nvarchar" || Name == "char" || Name == "nchar" || Name == "text" || Name == "ntext";
        public bool IsUnicode => Name[0] == 'n' && IsString;
        public bool IsBinary => Name == "varbinary" || Name == "binary" || Name == "image" || Name == "timestamp";
        public bool IsInteger => Name == "int" || Name == "smallint" || Name == "tinyint" || Name == "bigint" || Name == "bit";
        public bool IsExactNumeric => Name == "decimal" || Name == "numeric" || Name == "money" || Name == "smallmoney";
        public bool IsNumeric => IsInteger || IsExactNumeric || Name == "float" || Name == "real";
        public bool IsDate => Name == "datetime" || Name == "smalldatetime" || Name == "date";
        public bool IsLob => Name == "text" || Name == "ntext" || Name == "image";

        /// <summary>Parses "varchar(50)", "numeric (18, 0)", "money", as in a declared type.</summary>
        public static SqlType Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim().Trim('[', ']').ToLowerInvariant();
            int p = s.IndexOf('(');
            string name = (p < 0 ? s : s.Substring(0, p)).Trim().Trim('[', ']');
            if (name == "integer") name = "int";
            if (!Known.Contains(name)) return null;
            if (p < 0) return new SqlType(name);
            string[] a = s.Substring(p + 1).TrimEnd(')', ' ').Split(',');
            int len = a[0].Trim() == "max" ? -1 : int.Parse(a[0].Trim(), CultureInfo.InvariantCulture);
            if (name == "decimal" || name == "numeric")
                return new SqlType(name, 0, (byte)len, a.Length > 1 ? byte.Parse(a[1].Trim(), CultureInfo.InvariantCulture) : (byte)0);
            return new SqlType(name, len);
        }
        static readonly HashSet<string> Known = new HashSet<string> { "int", "smallint", "tinyint", "bigint", "bit", "money", "smallmoney",
            "float", "real", "datetime", "smalldatetime", "date", "decimal", "numeric", "varchar", "nvarchar", "char", "nchar", "text", "ntext",
            "image", "varbinary", "binary", "sysname", "uniqueidentifier", "timestamp" };

        public override string ToString()
        {
            if (Name == "decimal" || Name == "numeric") return $"{Name}({Precision},{Scale})";
            if ((IsString && !IsLob) || Name == "varbinary" || Name == "binary") return Length < 0 ? Name + "(max)" : $"{Name}({Length})";
            return Name;
        }

        /// <summary>Catalog facts as SQL Server's systypes/syscolumns give them: xtype, length in bytes, precision, scale.</summary>
        public byte XType => Name switch
        {
            "image" => 34, "text" => 35, "uniqueidentifier" => 36, "date" => 40, "tinyint" => 48, "smallint" => 52, "int" => 56,
            "smalldatetime" => 58, "real" => 59, "money" => 60, "datetime" => 61, "float" => 62, "ntext" => 99, "bit" => 104,
            "decimal" => 106, "numeric" => 108, "smallmoney" => 122, "bigint" => 127, "varbinary" => 165, "varchar" => 167,
            "binary" => 173, "char" => 175, "timestamp" => 189, "nvarchar" => 231, "nchar" => 239, _ => 167
        };
        public int ByteLength => Name switch
        {
            "int" => 4, "smallint" => 2, "tinyint" => 1, "bigint" => 8, "bit" => 1, "money" => 8, "smallmoney" => 4, "float" => 8,
            "real" => 4, "datetime" => 8, "smalldatetime" => 4, "date" => 3, "text" => 16, "ntext" => 16, "image" => 16,
            "uniqueidentifier" => 16, "timestamp" => 8,
            "decimal" or "numeric" => Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17,
            "nvarchar" or "nchar" => Length < 0 ? -1 : Length * 2,
            _ => Length
        };
        public int CatalogPrecision => Name switch
        {
            "int" => 10, "smallint" => 5, "tinyint" => 3, "bigint" => 19, "bit" => 1, "money" => 19, "smallmoney" => 10, "float" => 53,
            "real" => 24, "datetime" => 23, "smalldatetime" => 16, "decimal" or "numeric" => Precision, "text" or "ntext" or "image" => 0,
            "date" => 10, _ => Length
        };
        public int CatalogScale => Name switch { "money" or "smallmoney" => 4, "datetime" => 3, "decimal" or "numeric" => Scale, _ => 0 };
    }

    /// <summary>Reads a TDS message body (little-endian) as the client sent it.</summary>
    public class TdsReader
    {
        public readonly byte[] B; public int Pos;
        public TdsReader(byte[] b, int pos = 0) { B = b; Pos = pos; }
        public bool Eof => Pos >= B.Length;
        public byte U8() => B[Pos++];
        public ushort U16() { var v = BitConverter.ToUInt16(B, Pos); Pos += 2; return v; }
        public int I32() { var v = BitConverter.ToInt32(B, Pos); Pos += 4; return v; }
        public uint U32() { var v = BitConverter.ToUInt32(B, Pos); Pos += 4; return v; }
        public long I64() { var v = BitConverter.ToInt64(B, Pos); Pos += 8; return v; }
        public ulong U64() { var v = BitConverter.ToUInt64(B, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(B, Pos, r, 0, n); Pos += n; return r; }
        public string UStr(int chars) { var s = Encoding.Unicode.GetString(B, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() => UStr(U8());
        public string UsVarChar() => UStr(U16());

        /// <summary>Skips ALL_HEADERS and returns the transaction descriptor it carries (0 if none).</summary>
        public long AllHeaders()
        {
            int start = Pos; uint total = U32(); long tx = 0;
            while (Pos < start + total)
            {
                int hs = Pos; uint len = U32(); ushort type = U16();
                if (type == 2) tx = I64();
                Pos = hs + (int)len;
            }
            Pos = start + (int)total;
            return tx;
        }

        /// <summary>Reads a TYPE_INFO (RPC parameter or bulk-load COLMETADATA).</summary>
        public SqlType TypeInfo(bool bulk = false)
        {
            byte t = U8();
            switch (t)
            {
                case 0x30: return new SqlType("tinyint"); case 0x34: return new SqlType("smallint"); case 0x38: return SqlType.Int;
                case 0x7F: return SqlType.BigInt; case 0x32: return SqlType.Bit; case 0x3C: return SqlType.Money;
                case 0x7A: return new SqlType("smallmoney"); case 0x3E: return SqlType.Float; case 0x3B: return new SqlType("real");
                case 0x3D: return SqlType.DateTime; case 0x3A: return new SqlType("smalldatetime");
                case 0x26: { int n = U8(); return new SqlType(n == 1 ? "tinyint" : n == 2 ? "smallint" : n == 4 ? "int" : "bigint"); }
                case 0x68: U8(); return SqlType.Bit;
                case 0x6E: return new SqlType(U8() == 4 ? "smallmoney" : "money");
                case 0x6D: return new SqlType(U8() == 4 ? "real" : "float");
                case 0x6F: return new SqlType(U8() == 4 ? "smalldatetime" : "datetime");
                case 0x28: return new SqlType("date");
                case 0x24: U8(); return new SqlType("uniqueidentifier");
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                    { U8(); byte p = U8(), s = U8(); return new SqlType(t == 0x6A || t == 0x37 ? "decimal" : "numeric", 0, p, s); }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int len = U16(); Pos += 5;
                        string n = t == 0xA7 ? "varchar" : t == 0xAF ? "char" : t == 0xE7 ? "nvarchar" : "nchar";
                        return new SqlType(n, len == 0xFFFF ? -1 : n[0] == 'n' ? len / 2 : len);
                    }
                case 0xA5: case 0xAD: { int len = U16(); return new SqlType(t == 0xA5 ? "varbinary" : "binary", len == 0xFFFF ? -1 : len); }
                case 0x23: case 0x63: case 0x22:
                    {
                        I32(); if (t != 0x22) Pos += 5;
                        if (bulk) { UsVarChar(); }
                        return new SqlType(t == 0x23 ? "text" : t == 0x63 ? "ntext" : "image");
                    }
                // xml (0xF1) is read as nvarchar(max), where SQL Server keeps it a distinct xml
                // type.
                case 0xF1: { byte schema = U8(); if (schema != 0) { BVarChar(); BVarChar(); UsVarChar(); } return new SqlType("nvarchar", -1); }
                // time, datetime2, datetimeoffset, sql_variant and UDT parameters end here with
                // NotSupportedException, though SQL Server accepts them.
                default: throw new NotSupportedException("TDS type 0x" + t.ToString("X2"));
            }
        }

        /// <summary>Reads one value of the given type as the client sent it; returns DBNull for NULL.</summary>
        public object Value(SqlType t, Encoding ansi, bool row = false)
        {
            switch (t.Name)
            {
                case "tinyint": case "smallint": case "int": case "bigint": case "bit":
                case "money": case "smallmoney": case "float": case "real": case "datetime": case "smalldatetime": case "date":
                case "uniqueidentifier":
                    {
                        int n = U8(); if (n == 0) return DBNull.Value;
                        int st = Pos; Pos += n;
                        switch (t.Name)
                        {
                            case "bit": return B[st] != 0;
                            case "float": case "real": return n == 4 ? (double)BitConverter.ToSingle(B, st) : BitConverter.ToDouble(B, st);
                            case "money": case "smallmoney":
                                return n == 4 ? BitConverter.ToInt32(B, st) / 10000m
                                    : (((long)BitConverter.ToInt32(B, st) << 32) | BitConverter.ToUInt32(B, st + 4)) / 10000m;
                            case "datetime": case "smalldatetime":
                                if (n == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(B, st)).AddMinutes(BitConverter.ToUInt16(B, st + 2));
                                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(B, st)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(B, st + 4) * 10 / 3.0));
                            case "date": return new DateTime(1, 1, 1).AddDays(B[st] | B[st + 1] << 8 | B[st + 2] << 16);
                            case "uniqueidentifier": return new Guid(Sub(st, 16)).ToString();
                            default: return n == 1 ? B[st] : n == 2 ? BitConverter.ToInt16(B, st) : n == 4 ? BitConverter.ToInt32(B, st) : BitConverter.ToInt64(B, st);
                        }
                    }
                case "decimal": case "numeric":
                    {
                        int n = U8(); if (n == 0) return DBNull.Value;
                        int sign = U8(); var mag = new System.Numerics.BigInteger(Bytes(n - 1).AsSpanConcat(new byte[] { 0 }));
                        decimal d = (decimal)mag; for (int i = 0; i < t.Scale; i++) d /= 10;
                        return sign == 0 ? -d : d;
                    }
                case "text": case "ntext": case "image":
                    {
                        // In a row (bulk load) a text pointer and timestamp come first; as an RPC parameter only the length.
                        if (row) { int pl = U8(); if (pl == 0) return DBNull.Value; Pos += pl + 8; }
                        int len = I32(); if (len == -1) return DBNull.Value; byte[] b = Bytes(len);
                        return t.Name == "image" ? (object)b : t.Name == "ntext" ? Encoding.Unicode.GetString(b) : ansi.GetString(b);
                    }
                default:
                    {
                        byte[] b;
                        if (t.Length < 0) { b = Plp(); if (b == null) return DBNull.Value; }
                        else { int len = U16(); if (len == 0xFFFF) return DBNull.Value; b = Bytes(len); }
                        if (t.IsBinary) return b;
                        return t.IsUnicode ? Encoding.Unicode.GetString(b) : ansi.GetString(b);
                    }
            }
        }
        byte[] Sub(int st, int n) { var r = new byte[n]; Buffer.BlockCopy(B, st, r, 0, n); return r; }
        byte[] Plp()
        {
            ulong total = U64(); if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (uint len; (len = U32()) != 0;) { ms.Write(B, Pos, (int)len); Pos += (int)len; }
            return ms.ToArray();
        }
    }

    static class ByteExt
    {
        public static byte[] AsSpanConcat(this byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }
    }

    /// <summary>Builds the server's token stream.</summary>
    public class TdsWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        public readonly MemoryStream S = new MemoryStream();
        readonly Encoding ansi;
        public TdsWriter(Encoding ansi) { this.ansi = ansi; }
        public void U8(int v) => S.WriteByte((byte)v);
        public void U16(int v) { S.WriteByte((byte)v); S.WriteByte((byte)(v >> 8)); }
        public void I32(int v) => Raw(BitConverter.GetBytes(v));
        public void I64(long v) => Raw(BitConverter.GetBytes(v));
        public void Raw(byte[] b) => S.Write(b, 0, b.Length);
        public void BVarChar(string s) { s ??= ""; U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(int type, string newV, string oldV)
        {
            var b = new TdsWriter(ansi); b.U8(type); b.BVarChar(newV); b.BVarChar(oldV);
            U8(0xE3); U16((int)b.S.Length); Raw(b.S.ToArray());
        }
        public void EnvChangeBytes(int type, byte[] newV, byte[] oldV)
        {
            U8(0xE3); U16(3 + newV.Length + oldV.Length); U8(type); U8(newV.Length); Raw(newV); U8(oldV.Length); Raw(oldV);
        }
        public void Message(bool error, int number, int state, int cls, string msg, string proc = "", int line = 1)
        {
            var b = new TdsWriter(ansi); b.I32(number); b.U8(state); b.U8(cls); b.UsVarChar(msg); b.BVarChar(Server.ServerName); b.BVarChar(proc); b.I32(line);
            U8(error ? 0xAA : 0xAB); U16((int)b.S.Length); Raw(b.S.ToArray());
        }
        public void Done(int token, int status, long rows, int curcmd = 0xC1)
        {
            U8(token); U16(status | (rows >= 0 ? 0x10 : 0)); U16(curcmd); I64(Math.Max(rows, 0));
        }

        public void ColMetadata(IList<Col> cols)
        {
            U8(0x81); U16(cols.Count);
            foreach (var c in cols)
            {
                I32(0); U16(c.Identity ? 0x10 : 0x09); // identity, or nullable + updateable unknown
                // A column that is not nullable is read by the client in its fixed-length form (INT4, not INTN).
                if (Fixed(c)) U8(c.Type.Name switch { "tinyint" => 0x30, "smallint" => 0x34, "int" => 0x38, _ => 0x7F });
                else TypeInfo(c.Type);
                if (c.Type.IsLob) { U8(1); UsVarChar("t"); }
                BVarChar(c.Name);
            }
        }
        public static bool Fixed(Col c) => c.Identity && c.Type.IsInteger && c.Type.Name != "bit";
        /// <summary>A row's value of a column: fixed-length types without their length byte.</summary>
        public void Value(Col c, object v)
        {
            if (!Fixed(c) || v == null || v is DBNull) { Value(c.Type, v); return; }
            long l = Convert.ToInt64(v); int n = c.Type.ByteLength;
            if (n == 1) U8((byte)l); else if (n == 2) U16((int)l); else if (n == 4) I32((int)l); else I64(l);
        }
        public void TypeInfo(SqlType t)
        {
            switch (t.Name)
            {
                case "tinyint": U8(0x26); U8(1); break; case "smallint": U8(0x26); U8(2); break;
                case "int": U8(0x26); U8(4); break; case "bigint": U8(0x26); U8(8); break;
                case "bit": U8(0x68); U8(1); break;
                case "money": U8(0x6E); U8(8); break; case "smallmoney": U8(0x6E); U8(4); break;
                case "float": U8(0x6D); U8(8); break; case "real": U8(0x6D); U8(4); break;
                // A date column goes out as an 8-byte DATETIMN, so the client reads it as a
                // datetime at midnight. SQL Server sends date as its own 3-byte type (0x28).
                case "datetime": case "date": U8(0x6F); U8(8); break; case "smalldatetime": U8(0x6F); U8(4); break;
                case "decimal": case "numeric": U8(t.Name == "decimal" ? 0x6A : 0x6C); U8(17); U8(t.Precision); U8(t.Scale); break; // SQL Server gives the longest length
                case "text": U8(0x23); I32(int.MaxValue); Raw(Collation); break;
                case "ntext": U8(0x63); I32(int.MaxValue - 1); Raw(Collation); break;
                case "image": U8(0x22); I32(int.MaxValue); break;
                // uniqueidentifier is described as varbinary(16) here. SQL Server describes it as
                // GUIDTYPE (0x24), which a client reads as a Guid.
                case "varbinary": case "binary": case "timestamp": case "uniqueidentifier":
                    U8(t.Name == "binary" ? 0xAD : 0xA5); U16(t.Length < 0 ? 0xFFFF : Math.Min(Math.Max(t.ByteLength, 1), 8000)); break;
                default:
                    {
                        byte code = t.Name switch { "char" => 0xAF, "nvarchar" => 0xE7, "nchar" => 0xEF, _ => 0xA7 };
                        int len = t.Length < 0 ? 0xFFFF : t.IsUnicode ? (t.Length > 4000 ? 8000 : t.Length * 2) : (t.Length > 8000 ? 8000 : t.Length);
                        U8(code); U16(Math.Max(len, 1)); Raw(Collation); break;
                    }
            }
        }

        /// <summary>Writes a value in the wire form of its column type (the value already converted by Values.ToClr).</summary>
        public void Value(SqlType t, object v)
        {
            bool nul = v == null || v is DBNull;
            switch (t.Name)
            {
                case "tinyint": case "smallint": case "int": case "bigint":
                    {
                        int n = t.ByteLength; if (nul) { U8(0); return; }
                        long l = Convert.ToInt64(v); U8(n);
                        if (n == 1) U8((byte)l); else if (n == 2) U16((int)l); else if (n == 4) I32((int)l); else I64(l); return;
                    }
                case "bit": if (nul) U8(0); else { U8(1); U8(Convert.ToBoolean(v) ? 1 : 0); } return;
                case "money": case "smallmoney":
                    {
                        if (nul) { U8(0); return; }
                        long m = (long)decimal.Round(Convert.ToDecimal(v) * 10000m);
                        if (t.Name == "smallmoney") { U8(4); I32((int)m); } else { U8(8); I32((int)(m >> 32)); I32((int)(m & 0xFFFFFFFF)); }
                        return;
                    }
                case "float": if (nul) U8(0); else { U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v))); } return;
                case "real": if (nul) U8(0); else { U8(4); Raw(BitConverter.GetBytes(Convert.ToSingle(v))); } return;
                case "datetime": case "date": case "smalldatetime":
                    {
                        if (nul) { U8(0); return; }
                        var d = (DateTime)v; var b = new DateTime(1900, 1, 1);
                        if (t.Name == "smalldatetime") { U8(4); U16((d.Date - b).Days); U16((int)d.TimeOfDay.TotalMinutes); return; }
                        U8(8); I32((d.Date - b).Days); I32((int)Math.Round(d.TimeOfDay.Ticks / 10000.0 * 0.3)); return;
                    }
                case "decimal": case "numeric":
                    {
                        if (nul) { U8(0); return; }
                        decimal d = Math.Round(Convert.ToDecimal(v), t.Scale, MidpointRounding.AwayFromZero);
                        var mag = System.Numerics.BigInteger.Abs(new System.Numerics.BigInteger(d * Pow10(t.Scale)));
                        int n = t.ByteLength - 1; byte[] mb = mag.ToByteArray(); byte[] o = new byte[n];
                        Buffer.BlockCopy(mb, 0, o, 0, Math.Min(mb.Length, n));
                        U8(n + 1); U8(d < 0 ? 0 : 1); Raw(o); return;
                    }
                case "text": case "ntext": case "image":
                    {
                        if (nul) { U8(0); return; }
                        byte[] b = v is byte[] bb ? bb : t.Name == "ntext" ? Encoding.Unicode.GetBytes(v.ToString()) : ansi.GetBytes(v.ToString());
                        U8(16); Raw(new byte[16]); Raw(new byte[8]); I32(b.Length); Raw(b); return;
                    }
                default:
                    {
                        if (nul) { if (t.Length < 0) I64(-1); else U16(0xFFFF); return; }
                        byte[] b = v is byte[] bb ? bb : t.IsUnicode ? Encoding.Unicode.GetBytes(v.ToString()) : ansi.GetBytes(v.ToString());
                        if (t.Length < 0) { I64(b.Length); if (b.Length > 0) { I32(b.Length); Raw(b); } I32(0); return; } // (max): PLP, one chunk
                        if (b.Length > 8000) Array.Resize(ref b, 8000);
                        U16(b.Length); Raw(b); return;
                    }
            }
        }
        static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }
    }
}
