/*
 * Emulates SQL Server's value and function rules on top of SQLite. Values converts between
 * SQLite's storage forms, SQL Server types, text and dates, and Functions.Register binds T-SQL
 * built-ins to a SQLite connection as tsql_* scalar functions, together with a case-insensitive
 * SQLSRV collation. Each function runs inside Fn, which returns DBNull when the function throws
 * and keeps only the first such error in Engine.PendingError. tsql_undo passes its arguments on to
 * the engine's RecordUndo.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>An error as SQL Server reports it (number, class, state, message).</summary>
    public class SqlError : Exception
    {
        public readonly int Number, Class, State;
        public SqlError(int number, string message, int cls = 16, int state = 1) : base(message) { Number = number; Class = cls; State = state; }
    }

    /// <summary>Values between SQLite's storage (long, double, string, byte[]) and SQL Server's types, with
    /// SQL Server's conversion rules and styles.</summary>
    public static class Values
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>A client value (parameter, bulk row) in the form SQLite stores.</summary>
        public static object ToStorage(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case DBNull _: return v;
                case DateTime d: return d.ToString(DateFormat, Inv);
                case decimal m: return decimal.Truncate(m) == m && Math.Abs(m) < long.MaxValue ? (object)(long)m : (double)m;
                case bool b: return b ? 1L : 0L;
                case byte _: case short _: case int _: return Convert.ToInt64(v);
                case float f: return (double)f;
                default: return v;
            }
        }

        public static bool TryDate(string s, out DateTime d, int style = 0)
        {
            s = s.Trim();
            string[] f = style == 103 ? new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss" } : style == 104 ? new[] { "dd.MM.yyyy" } : style == 105 ? new[] { "dd-MM-yyyy" }
                : style == 101 ? new[] { "MM/dd/yyyy" } : new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fff",
                    "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss.ff", "yyyy-MM-dd HH:mm:ss.f",
                    "HH:mm:ss", "HH:mm", "MMM d yyyy h:mmtt", "yyyy-MM-dd HH:mm:ss.fffffff", "dd/MM/yyyy", "dd-MM-yyyy", "yyyy/MM/dd" };
            if (DateTime.TryParseExact(s, f, Inv, DateTimeStyles.AllowWhiteSpaces, out d))
            {
                if (d.Year == 1 && s.IndexOf('-') < 0 && s.IndexOf('/') < 0 && s.Length <= 8) d = new DateTime(1900, 1, 1) + d.TimeOfDay;
                return true;
            }
            return false;
        }

        static SqlError ConvErr(object v, SqlType from, SqlType to)
        {
            if (to.IsDate) return new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            if (to.IsExactNumeric && to.Name != "money" || to.Name == "float" || to.Name == "real")
                return new SqlError(8114, $"Error converting data type {from?.Name ?? "varchar"} to {to.Name}.");
            if (to.Name == "money") return new SqlError(235, $"Cannot convert a char value to money. The char value has incorrect syntax.");
            return new SqlError(245, $"Conversion failed when converting the {from?.Name ?? "varchar"} value '{v}' to data type {to.Name}.");
        }

        /// <summary>A stored value as the CLR object of its SQL Server type (what goes on the wire).</summary>
        public static object ToClr(object v, SqlType t, SqlType from = null)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            // System.Data.SQLite already reads some declared types as CLR values.
            if (v is DateTime dtv) { if (t.IsDate) return dtv; v = dtv.ToString(DateFormat, Inv); }
            if (v is decimal dec) v = decimal.Truncate(dec) == dec && Math.Abs(dec) < long.MaxValue ? (object)(long)dec : (double)dec;
            if (v is bool bv) v = bv ? 1L : 0L;
            if (v is short || v is byte || v is int || v is float) v = ToStorage(v);
            try
            {
                switch (t.Name)
                {
                    case "tinyint": case "smallint": case "int": case "bigint":
                        {
                            if (v is string s)
                            {
                                s = s.Trim(); if (s == "") return 0L;
                                if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out long l)) return l;
                                throw ConvErr(v, from, t);
                            }
                            if (v is double dd) return (long)Math.Truncate(dd);
                            if (v is byte[]) throw ConvErr(v, from, t);
                            return Convert.ToInt64(v);
                        }
                    case "bit":
                        // Only 'true' or an integer string converts here, so 'false' raises a
                        // conversion error, whereas SQL Server converts the string 'FALSE' to 0.
                        if (v is string bs) return bs.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || (long.TryParse(bs, out long bl) ? bl != 0 : throw ConvErr(v, from, t));
                        return Convert.ToDouble(v) != 0;
                    case "money": case "smallmoney": case "decimal": case "numeric":
                        {
                            decimal d;
                            if (v is string s)
                            {
                                // An empty string is 0 as money, an error as decimal.
                                if (s.Trim() == "" && t.Name.EndsWith("money")) d = 0;
                                else if (!decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out d)) throw ConvErr(v, from, t);
                            }
                            else if (v is double dbl) d = (decimal)dbl;
                            else d = Convert.ToDecimal(v);
                            int scale = t.Name.EndsWith("money") ? 4 : t.Scale;
                            return Math.Round(d, scale, MidpointRounding.AwayFromZero);
                        }
                    case "float": case "real":
                        if (v is string fs) return fs.Trim() == "" ? 0.0 : double.TryParse(fs.Trim(), NumberStyles.Float, Inv, out double fd) ? fd : throw ConvErr(v, from, t);
                        return Convert.ToDouble(v);
                    case "datetime": case "smalldatetime": case "date":
                        {
                            if (v is string s)
                            {
                                if (s.Trim() == "") return new DateTime(1900, 1, 1); // '' is 1900-01-01
                                if (TryDate(s, out DateTime d)) return t.Name == "date" ? d.Date : d; throw ConvErr(v, from, t);
                            }
                            if (v is double || v is long) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
                            throw ConvErr(v, from, t);
                        }
                    case "image": case "varbinary": case "binary": case "timestamp":
                        return v is byte[] ? v : Encoding.GetEncoding(1252).GetBytes(ToText(v, from));
                    default:
                        {
                            string s = v is byte[] b ? Encoding.GetEncoding(1252).GetString(b) : ToText(v, from);
                            if ((t.Name == "char" || t.Name == "nchar") && t.Length > 0 && s.Length < t.Length) s = s.PadRight(t.Length);
                            return s;
                        }
                }
            }
            catch (SqlError) { throw; }
            catch (Exception) { throw ConvErr(v, from, t); }
        }

        /// <summary>A stored value as text, the way SQL Server converts its type to varchar (style 0).</summary>
        public static string ToText(object v, SqlType from, int style = 0)
        {
            if (from != null && from.IsDate && v is string ds && TryDate(ds, out DateTime dt)) return DateText(dt, style);
            if (v is double d)
            {
                if (from != null && (from.IsExactNumeric)) return ((decimal)d).ToString("F" + (from.Name.EndsWith("money") ? 2 : from.Scale), Inv);
                if (from != null && from.IsInteger) return ((long)d).ToString(Inv);
                // Float and real come out at round-trip precision, so 1234567.0 gives '1234567',
                // whereas SQL Server's style 0 keeps at most six digits and gives '1.23457e+006'.
                return d.ToString("R", Inv);
            }
            if (v is long l && from != null && from.IsExactNumeric) return ((decimal)l).ToString("F" + (from.Name.EndsWith("money") ? 2 : from.Scale), Inv);
            if (v is byte[] b) return Encoding.GetEncoding(1252).GetString(b);
            return Convert.ToString(v, Inv);
        }

        public static string DateText(DateTime d, int style) => style switch
        {
            8 or 108 => d.ToString("HH:mm:ss", Inv),
            23 => d.ToString("yyyy-MM-dd", Inv),
            20 or 120 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            21 or 25 or 121 => d.ToString(DateFormat, Inv),
            126 or 127 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv),
            112 => d.ToString("yyyyMMdd", Inv),
            12 => d.ToString("yyMMdd", Inv),
            101 => d.ToString("MM/dd/yyyy", Inv), 103 => d.ToString("dd/MM/yyyy", Inv), 104 => d.ToString("dd.MM.yyyy", Inv),
            105 => d.ToString("dd-MM-yyyy", Inv), 1 => d.ToString("MM/dd/yy", Inv), 3 => d.ToString("dd/MM/yy", Inv),
            111 => d.ToString("yyyy/MM/dd", Inv), 114 => d.ToString("HH:mm:ss:fff", Inv),
            _ => d.ToString("MMM ", Inv) + d.Day.ToString(Inv).PadLeft(2) + d.ToString(" yyyy ", Inv) + d.ToString("h:mmtt", Inv).PadLeft(7),
        };

        /// <summary>CONVERT(type, value, style) with SQL Server's rules, back in storage form.</summary>
        public static object Convert_(SqlType to, object v, SqlType from, int style)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (to.IsString)
            {
                string s;
                if (style != 0 && v is string sd && TryDate(sd, out DateTime dt) && (from == null || from.IsDate)) s = DateText(dt, style);
                else s = ToText(v, from);
                if (to.Length > 0 && s.Length > to.Length)
                {
                    if (from != null && from.IsNumeric && !from.IsExactNumeric && to.Length < s.Length) return "*";
                    s = s.Substring(0, to.Length);
                }
                return s;
            }
            if (to.IsDate && v is string str && str.Trim() != "")
            {
                if (TryDate(str, out DateTime d, style)) return d.ToString(Values.DateFormat, Inv);
                throw ConvErr(v, from, to);
            }
            object c = ToClr(v, to, from);
            return ToStorage(c);
        }

        public static double? Num(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is string s) return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out double d) ? d : (double?)null;
            if (v is byte[]) return null;
            return Convert.ToDouble(v, Inv);
        }
        public static DateTime? Date(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is string s) return TryDate(s, out DateTime d) ? d : throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
        }
        public static string Str(object v) => v == null || v is DBNull ? null : v is byte[] b ? Encoding.GetEncoding(1252).GetString(b) : Convert.ToString(v, Inv);

        static readonly ConcurrentDictionary<string, Regex> likeCache = new ConcurrentDictionary<string, Regex>();
        /// <summary>T-SQL LIKE: % _ [set] [^set], case-insensitive, optional escape character.</summary>
        public static bool Like(string text, string pattern, string esc)
        {
            var re = likeCache.GetOrAdd(pattern + "\u0001" + esc, _ =>
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];
                    if (esc != null && esc.Length > 0 && c == esc[0] && i + 1 < pattern.Length) { sb.Append(Regex.Escape(pattern[++i].ToString())); continue; }
                    if (c == '%') sb.Append(".*");
                    else if (c == '_') sb.Append('.');
                    else if (c == '[')
                    {
                        int j = pattern.IndexOf(']', i + 1);
                        if (j < 0) { sb.Append("\\["); continue; }
                        string set = pattern.Substring(i + 1, j - i - 1);
                        bool neg = set.StartsWith("^"); if (neg) set = set.Substring(1);
                        sb.Append('[').Append(neg ? "^" : "").Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                        i = j;
                    }
                    else sb.Append(Regex.Escape(c.ToString()));
                }
                sb.Append(" *$");
                return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            });
            return re.IsMatch(text);
        }

        public static int DateDiff(string part, DateTime a, DateTime b)
        {
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return b.Year - a.Year;
                case "month": case "mm": case "m": return (b.Year - a.Year) * 12 + b.Month - a.Month;
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return (int)(b.Date - a.Date).TotalDays;
                case "week": case "wk": case "ww": return (int)((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
                case "hour": case "hh": return (int)((Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours);
                case "minute": case "mi": case "n": return (int)((Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes);
                case "second": case "ss": case "s": return (int)((Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds);
                // Quarter and any other part not listed above fall through to here and count
                // milliseconds, whereas SQL Server's DATEDIFF(quarter, ...) counts quarter
                // boundaries.
                default: return (int)(b - a).TotalMilliseconds;
            }
        }
        static DateTime Trunc(DateTime d, long unit) => new DateTime(d.Ticks - d.Ticks % unit);
        public static DateTime DateAdd(string part, double n, DateTime d)
        {
            int i = (int)n;
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return d.AddYears(i);
                case "month": case "mm": case "m": return d.AddMonths(i);
                case "week": case "wk": case "ww": return d.AddDays(7 * i);
                case "hour": case "hh": return d.AddHours(i);
                case "minute": case "mi": case "n": return d.AddMinutes(i);
                case "second": case "ss": case "s": return d.AddSeconds(i);
                case "millisecond": case "ms": return d.AddMilliseconds(i);
                // Quarter and any other part not listed above add days here, whereas SQL Server's
                // DATEADD(quarter, ...) adds three months per unit.
                default: return d.AddDays(i);
            }
        }
    }

    /// <summary>A SQLite scalar function written as a lambda.</summary>
    class Fn : SQLiteFunction
    {
        readonly Func<object[], object> f;
        public Fn(Func<object[], object> f) { this.f = f; }
        public override object Invoke(object[] args)
        {
            // SQLite's callback swallows exceptions: the error is kept and raised after the statement.
            try { return f(args) ?? DBNull.Value; }
            catch (SqlError e) { Engine.PendingError ??= e; return DBNull.Value; }
            catch (Exception e) { Engine.PendingError ??= new SqlError(8115, e.Message); return DBNull.Value; }
        }
    }

    /// <summary>SQL Server's default comparison: case-insensitive, trailing spaces ignored.</summary>
    class CiCollation : SQLiteFunction
    {
        public override int Compare(string a, string b) =>
            string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
    }

    static class Functions
    {
        static void Bind(SQLiteConnection c, string name, int args, Func<object[], object> f) =>
            c.BindFunction(new SQLiteFunctionAttribute(name, args, FunctionType.Scalar), new Fn(f));
        static bool N(object o) => o == null || o is DBNull;

        public static void Register(SQLiteConnection c, Engine e)
        {
            c.BindFunction(new SQLiteFunctionAttribute("SQLSRV", 0, FunctionType.Collation), new CiCollation());
            var inv = CultureInfo.InvariantCulture;
            Bind(c, "tsql_getdate", 0, a => DateTime.Now.ToString(Values.DateFormat, inv));
            Bind(c, "tsql_convert", 4, a => Values.Convert_(SqlType.Parse((string)a[0]), a[1], SqlType.Parse(a[2] as string), N(a[3]) ? 0 : Convert.ToInt32(a[3])));
            Bind(c, "tsql_len", 1, a => N(a[0]) ? null : (object)(long)Values.Str(a[0]).TrimEnd(' ').Length);
            Bind(c, "tsql_left", 2, a => N(a[0]) || N(a[1]) ? null : Left(Values.Str(a[0]), Convert.ToInt32(a[1])));
            Bind(c, "tsql_right", 2, a =>
            {
                // A negative length is clamped to 0 and gives '', whereas SQL Server's RIGHT
                // raises an invalid length error, as Left below does here.
                if (N(a[0]) || N(a[1])) return null; string s = Values.Str(a[0]); int n = Math.Max(0, Convert.ToInt32(a[1]));
                return n >= s.Length ? s : s.Substring(s.Length - n);
            });
            Bind(c, "tsql_substring", 3, a =>
            {
                if (N(a[0]) || N(a[1]) || N(a[2])) return null;
                string s = Values.Str(a[0]); long st = Convert.ToInt64(a[1]), len = Convert.ToInt64(a[2]);
                if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                long from = Math.Max(st, 1), to = Math.Min(st + len, s.Length + 1);
                return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
            });
            Bind(c, "tsql_charindex", 3, a =>
            {
                if (N(a[0]) || N(a[1])) return null;
                string n = Values.Str(a[0]), h = Values.Str(a[1]); int st = N(a[2]) ? 1 : Math.Max(1, Convert.ToInt32(a[2]));
                if (n.Length == 0 || st > h.Length) return 0L;
                return (long)(inv.CompareInfo.IndexOf(h, n, st - 1, CompareOptions.IgnoreCase) + 1);
            });
            Bind(c, "tsql_replace", 3, a =>
            {
                if (N(a[0]) || N(a[1]) || N(a[2])) return null;
                string s = Values.Str(a[0]), f = Values.Str(a[1]); if (f.Length == 0) return s;
                return Regex.Replace(s, Regex.Escape(f), Values.Str(a[2]).Replace("$", "$$"), RegexOptions.IgnoreCase);
            });
            Bind(c, "tsql_upper", 1, a => N(a[0]) ? null : Values.Str(a[0]).ToUpperInvariant());
            Bind(c, "tsql_lower", 1, a => N(a[0]) ? null : Values.Str(a[0]).ToLowerInvariant());
            Bind(c, "tsql_datepart", 2, a =>
            {
                var d = Values.Date(a[1]); if (d == null) return null;
                switch (((string)a[0]).ToLowerInvariant())
                {
                    case "year": case "yy": case "yyyy": return (long)d.Value.Year;
                    case "month": case "mm": case "m": return (long)d.Value.Month;
                    case "hour": case "hh": return (long)d.Value.Hour;
                    case "minute": case "mi": case "n": return (long)d.Value.Minute;
                    case "second": case "ss": case "s": return (long)d.Value.Second;
                    // The numbering is fixed at Sunday = 1 and ignores SET DATEFIRST, which SQL
                    // Server's weekday part follows.
                    case "weekday": case "dw": return (long)d.Value.DayOfWeek + 1;
                    case "dayofyear": case "dy": case "y": return (long)d.Value.DayOfYear;
                    // Week, quarter and any other part not listed above return the day of the
                    // month here, unlike SQL Server's DATEPART.
                    default: return (long)d.Value.Day;
                }
            });
            Bind(c, "tsql_datediff", 3, a =>
            {
                var x = Values.Date(a[1]); var y = Values.Date(a[2]); if (x == null || y == null) return null;
                return (long)Values.DateDiff((string)a[0], x.Value, y.Value);
            });
            Bind(c, "tsql_dateadd", 3, a =>
            {
                var d = Values.Date(a[2]); var n = Values.Num(a[1]); if (d == null || n == null) return null;
                return Values.DateAdd((string)a[0], n.Value, d.Value).ToString(Values.DateFormat, inv);
            });
            Bind(c, "tsql_isnumeric", 1, a =>
            {
                if (N(a[0])) return 0L; if (!(a[0] is string s)) return 1L;
                // '.', '+' and '-' give 0 here, whereas SQL Server's ISNUMERIC returns 1 for each
                // of them.
                s = s.Trim(); if (s.Length == 0 || s == "." || s == "+" || s == "-") return 0L;
                return decimal.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, inv, out _) ? 1L : 0L;
            });
            Bind(c, "tsql_round", 3, a =>
            {
                if (N(a[0]) || N(a[1])) return null;
                int n = Convert.ToInt32(a[1]); bool trunc = !N(a[2]) && Convert.ToInt32(a[2]) != 0;
                if (a[0] is long l && n >= 0) return l;
                decimal d = Convert.ToDecimal(Values.Num(a[0]) ?? 0), p = (decimal)Math.Pow(10, Math.Abs(n));
                decimal r = n >= 0 ? (trunc ? decimal.Truncate(d * p) / p : Math.Round(d, n, MidpointRounding.AwayFromZero))
                    : (trunc ? decimal.Truncate(d / p) * p : Math.Round(d / p, 0, MidpointRounding.AwayFromZero) * p);
                return (double)r;
            });
            Bind(c, "tsql_like", 3, a => N(a[0]) || N(a[1]) ? null : (object)(Values.Like(Values.Str(a[0]), Values.Str(a[1]), a[2] as string) ? 1L : 0L));
            Bind(c, "tsql_num", 1, a => N(a[0]) ? null : a[0] is string s ? Values.ToStorage(Values.ToClr(s, SqlType.Float)) : a[0]);
            Bind(c, "tsql_undo", -1, a => { e.RecordUndo(a); return null; });
        }
        static string Left(string s, int n) => n < 0 ? throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.") : n >= s.Length ? s : s.Substring(0, n);
    }
}
