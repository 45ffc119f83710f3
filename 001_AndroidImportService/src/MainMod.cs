using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// The service's shared module: value conversions, connection strings, small SQL and SQLite
    /// helpers, and the state that lives between calls (settings, locks, errors of the background
    /// database builds). Every member is static. The other parts of the module stand in
    /// MainMod.*.cs, split by the project types they rest on.
    /// </summary>
    public static partial class MainMod
    {

        #region Service state

        /// <summary>
        /// Name of the flag file that the service creates in the settings folder to ask the
        /// settings tool to close before an update, and deletes again on the next update check.
        /// </summary>
        public const string SCMExitFileName = "AndroidImportService.SCMExit";

        /// <summary>
        /// Error of a device export whose job steps, run directly (TabJobs), wrote no PDA_Config row
        /// for the seller.
        /// </summary>
        public const string ErroExportacaoSemPDAConfig = "A exportação para o PDA não criou a configuração do vendedor (PDA_Config).";

        /// <summary>
        /// Command timeout, in seconds, of the long reads and writes that export or import a
        /// device's data.
        /// </summary>
        public static int cmdTimeout = 600;

        /// <summary>
        /// Seconds a licence taken by a device stays held without a check-in before the licence
        /// timer frees it.
        /// </summary>
        public static int Timeout_Licencas_Segs = 300;

        /// <summary>
        /// Seconds a user or process lock of the utilities module stays held without a check-in
        /// before its timer drops it.
        /// </summary>
        public static int Timeout_AUTIL_LockProcessos = 300;

        /// <summary>
        /// Seconds a user lock of the Verba utilities module stays held without a check-in before
        /// its timer drops it.
        /// </summary>
        public static int Timeout_VAUTIL_UserLocks = 300;

        /// <summary>
        /// Decimals of the company in use, read from its settings by the device export before the
        /// values are rounded. They start at 2 until an export reads them.
        /// </summary>
        public static int Config_DecimaisPreco = 2;
        public static int Config_DecimaisQuantidade = 2;
        public static int Config_DecimaisGeral = 2;

        /// <summary>
        /// Results of the background builds of device databases, keyed by the file name the device
        /// later asks for. A value that starts with "exp_" is an error text; the value is removed
        /// once the device has read it.
        /// </summary>
        public static Dictionary<string, string> preparedb_erros = new Dictionary<string, string>();

        /// <summary>
        /// User locks of the utilities module (temporary tables held on an open connection).
        /// </summary>
        public static List<AUtil_UserLocks> m_lista_AUtil_UserLocks = new List<AUtil_UserLocks>();

        /// <summary>
        /// Process locks of the utilities module, with the same form as the user locks.
        /// </summary>
        public static List<AUtil_UserLocks> m_lista_AUtil_LocksProcessos = new List<AUtil_UserLocks>();

        /// <summary>
        /// User locks of the Verba utilities module.
        /// </summary>
        public static List<VAUtil_UserLocks> m_lista_VAUtil_UserLocks = new List<VAUtil_UserLocks>();

        /// <summary>
        /// How the server list is answered: "WebService" lists the WelraNor servers of the
        /// settings file; any other value asks the SQL server of ConnStrIndiv for its list.
        /// </summary>
        public static string iFTPConnectionType = "WebService";

        /// <summary>
        /// SQL server, database and login that ConnStrIndiv connects to. They hold nothing until
        /// the host sets them.
        /// </summary>
        public static string servidor = "";
        public static string basedados = "";
        public static string user = "";
        public static string password = "";

        /// <summary>
        /// Connection string of the server given by servidor, basedados, user and password.
        /// </summary>
        public static string ConnStrIndiv
        {
            get { return ConnStrManual(servidor, basedados, user, password); }
        }

        /// <summary>
        /// Key that the devices and the ERP share for the passwords they send (Blowfish) and for
        /// the document signatures. It is not part of this code: it stays empty until the host
        /// sets it, and every decryption with it fails until then.
        /// </summary>
        public static string assembly = "";

        /// <summary>
        /// Key of the device protocol's key exchange, as bytes. Left empty: it is not part of this
        /// code.
        /// </summary>
        public static byte[] GlobalCache = new byte[0];

        /// <summary>
        /// Encrypted password of the AT certificate. Left empty: it is not part of this code.
        /// </summary>
        public static string at_cert_p = "";

        /// <summary>
        /// Password written with the documents' RP data. Left empty: it is not part of this code.
        /// </summary>
        public static string passRP = "";

        /// <summary>
        /// Key that EncryptData and DecryptData use for the passwords of the settings file. It is
        /// empty: no secret is kept in the code, and the two functions round-trip with it.
        /// </summary>
        public static readonly string P = string.Empty;

        /// <summary>
        /// Reference keys handed to the devices with the server list, keyed by server code.
        /// </summary>
        public static Dictionary<string, string> keysRefers = new Dictionary<string, string>();

        /// <summary>
        /// Encrypts and decrypts the text the licence server and the AT certificate exchange.
        /// </summary>
        public static readonly TextCipher td = new TextCipher();

        private static readonly object m_lockSettings = new object();
        private static readonly object m_lockLog = new object();
        private static string m_settingsdir = null;
        private static string m_filepath = null;
        private static string m_jalridorurl = null;
        private static Dictionary<string, WelraNorServer> m_welranorservers = null;

        /// <summary>
        /// A user or process lock of the utilities module: the open connection that holds the
        /// temporary table, the table's name, the user (or process key) and the last check-in.
        /// </summary>
        public class AUtil_UserLocks
        {
            public SqlConnection conn;
            public string utiliz;
            public string tablename;
            public DateTime lastCheckin;

            public AUtil_UserLocks(SqlConnection conn, string utiliz, string tablename)
            {
                this.conn = conn;
                this.utiliz = utiliz;
                this.tablename = tablename;
                this.lastCheckin = DateTime.Now;
            }
        }

        /// <summary>
        /// A user lock of the Verba utilities module, with the same parts as AUtil_UserLocks.
        /// </summary>
        public class VAUtil_UserLocks : AUtil_UserLocks
        {
            public VAUtil_UserLocks(SqlConnection conn, string utiliz, string tablename)
                : base(conn, utiliz, tablename)
            {
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Reads the settings file through ServiceConfig.ReadConfig and keeps the settings folder,
        /// the file path, the web-service URL and the WelraNor servers. A value the host already
        /// set is kept. The settings folder is kept even when the file itself cannot be read.
        /// </summary>
        public static void LoadSettings()
        {
            string dir, host, filePath, url, v1, v2, v3;
            int port;
            Dictionary<string, WelraNorServer> servers;
            Dictionary<string, UpdateSQLServer> updServers;

            bool ok = ServiceConfig.ReadConfig(out dir, out host, out port, out filePath, out url, out servers, out updServers, out v1, out v2, out v3);

            lock (m_lockSettings)
            {
                if (m_settingsdir == null) m_settingsdir = dir ?? "";
                if (m_filepath == null) m_filepath = ok ? (filePath ?? "") : "";
                if (m_jalridorurl == null) m_jalridorurl = ok ? (url ?? "") : "";
                if (m_welranorservers == null) m_welranorservers = servers ?? new Dictionary<string, WelraNorServer>();
            }
        }

        /// <summary>
        /// The settings folder (see ServiceConfig). Read from the settings on first use.
        /// </summary>
        public static string settingsdir
        {
            get
            {
                if (m_settingsdir == null) LoadSettings();
                return m_settingsdir;
            }
            set { m_settingsdir = value; }
        }

        /// <summary>
        /// Base URL of the web services (the JalridorURL setting, ending in "/"). Read from the
        /// settings on first use; the host may set it from its own ReadConfig.
        /// </summary>
        public static string JalridorURL
        {
            get
            {
                if (m_jalridorurl == null) LoadSettings();
                return m_jalridorurl;
            }
            set { m_jalridorurl = value; }
        }

        /// <summary>
        /// Folder where the device databases are built and kept (the FilePath setting). Read from
        /// the settings on first use.
        /// </summary>
        public static string FilePath
        {
            get
            {
                if (m_filepath == null) LoadSettings();
                return m_filepath;
            }
            set { m_filepath = value; }
        }

        /// <summary>
        /// WelraNor servers of the settings file, keyed by their ID.
        /// </summary>
        public static Dictionary<string, WelraNorServer> welranorservers
        {
            get
            {
                if (m_welranorservers == null) LoadSettings();
                return m_welranorservers;
            }
            set { m_welranorservers = value; }
        }

        /// <summary>
        /// Returns the WelraNor servers of the settings file, keyed by their ID.
        /// </summary>
        public static Dictionary<string, WelraNorServer> GetWelraNorServers()
        {
            return welranorservers;
        }

        /// <summary>
        /// Returns the folder of the device databases without a trailing separator, so callers can
        /// append "\\" and a name, or cut the folder off a full name with Length + 1. It is the
        /// FilePath setting, or the settings folder when that is blank. The folder is created
        /// when missing.
        /// </summary>
        public static string GetServerBasePath()
        {
            string path = FilePath.Trim();
            if (path.Length == 0)
            {
                path = settingsdir;
            }
            path = path.TrimEnd('\\', '/');
            try
            {
                if (path.Length > 0 && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch
            {
            }
            return path;
        }

        /// <summary>
        /// Returns the base URL of the update web service, that is the JalridorURL setting; empty
        /// when it is not set.
        /// </summary>
        public static string GetElsifURL()
        {
            return JalridorURL ?? "";
        }

        #endregion

        #region Values

        /// <summary>
        /// Converts a field value to int. Null, DBNull, empty or unreadable values give 0; decimal
        /// values are rounded; booleans give 1 or 0.
        /// </summary>
        public static int drint(object value)
        {
            decimal d = drdecimal(value);
            if (d > int.MaxValue || d < int.MinValue) return 0;
            return (int)Math.Round(d, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Converts a field value to long, as drint does.
        /// </summary>
        public static long drlong(object value)
        {
            decimal d = drdecimal(value);
            if (d > long.MaxValue || d < long.MinValue) return 0;
            return (long)Math.Round(d, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Converts a field value to decimal. Null, DBNull, empty or unreadable values give 0.
        /// Text may use a comma or a dot as decimal separator: both "1,5" and "1.5" read as 1.5.
        /// </summary>
        public static decimal drdecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            try
            {
                if (value is bool) return ((bool)value) ? 1 : 0;
                if (value is string)
                {
                    string s = ((string)value).Trim().Replace(" ", "").Replace("\u00A0", "");
                    if (s.Length == 0) return 0;
                    // The last of "." and "," is the decimal separator and the other one groups
                    // thousands, so "1.234,5", "1,234.5", "1,5" and "1.5" read the same way in any
                    // culture.
                    int lastDot = s.LastIndexOf('.');
                    int lastComma = s.LastIndexOf(',');
                    if (lastComma > lastDot)
                    {
                        s = s.Replace(".", "").Replace(',', '.');
                    }
                    else if (lastDot > lastComma && lastComma >= 0)
                    {
                        s = s.Replace(",", "");
                    }
                    decimal r;
                    if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return r;
                    double dd;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dd) && !double.IsInfinity(dd) && Math.Abs(dd) < (double)decimal.MaxValue) return (decimal)dd;
                    return 0;
                }
                if (value is double || value is float)
                {
                    double dv = Convert.ToDouble(value);
                    if (double.IsNaN(dv) || double.IsInfinity(dv) || Math.Abs(dv) > (double)decimal.MaxValue) return 0;
                }
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Converts a field value to double, as drdecimal does.
        /// </summary>
        public static double drdouble(object value)
        {
            if (value is double) return (double)value;
            if (value is float) return (float)value;
            return (double)drdecimal(value);
        }

        /// <summary>
        /// Same as drdouble.
        /// </summary>
        public static double _drdouble(object value)
        {
            return drdouble(value);
        }

        /// <summary>
        /// Converts a field value to DateTime. DateTime values pass unchanged; text is read as
        /// "yyyy-MM-dd", "dd-MM-yyyy" (with or without time) or in the current culture. Null,
        /// DBNull, empty or unreadable values give DateTime.MinValue.
        /// </summary>
        public static DateTime drDateTime(object value)
        {
            if (value == null || value == DBNull.Value) return DateTime.MinValue;
            if (value is DateTime) return (DateTime)value;
            string s = value.ToString().Trim();
            if (s.Length == 0) return DateTime.MinValue;
            string[] formats = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss",
                                 "dd-MM-yyyy", "dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "yyyyMMdd" };
            DateTime r;
            // Text written by DateTime.ToString() of this culture (e.g. Convert.ToString of a read DataSys) reads back as written.
            if (DateTime.TryParseExact(s, CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern, CultureInfo.CurrentCulture, DateTimeStyles.None, out r)) return r;
            if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out r)) return r;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out r)) return r;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out r)) return r;
            return DateTime.MinValue;
        }

        /// <summary>
        /// True for any value other than 0.
        /// </summary>
        public static bool int_to_bool(int value)
        {
            return value != 0;
        }

        /// <summary>
        /// Left-pads text with the fill character to the given length and keeps the rightmost
        /// Length characters. For example Zerar("12", 5, "0") is "00012".
        /// </summary>
        public static string Zerar(string text, int length, string fill)
        {
            if (text == null) text = "";
            if (length <= 0) return "";
            char c = string.IsNullOrEmpty(fill) ? '0' : fill[0];
            string s = text.PadLeft(length, c);
            return s.Substring(s.Length - length);
        }

        /// <summary>
        /// Right-pads text with the fill character to the given length and keeps the leftmost
        /// Length characters, as fixed-width records need. For example ZerarD("AB", 4, " ") is
        /// "AB  ".
        /// </summary>
        public static string ZerarD(string text, int length, string fill)
        {
            if (text == null) text = "";
            if (length <= 0) return "";
            char c = string.IsNullOrEmpty(fill) ? ' ' : fill[0];
            string s = text.PadRight(length, c);
            return s.Substring(0, length);
        }

        /// <summary>
        /// The leftmost length characters of text (all of it when shorter).
        /// </summary>
        public static string vbLeft(string text, int length)
        {
            if (text == null || length <= 0) return "";
            return text.Length <= length ? text : text.Substring(0, length);
        }

        /// <summary>
        /// Formats a value for display with the given decimals and the current culture's group and
        /// decimal separators, e.g. "1.234,50" in pt-PT.
        /// </summary>
        public static string FDNum(decimal value, int decimals)
        {
            if (decimals < 0) decimals = 0;
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString("N" + decimals, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Formats a value with the given decimals, decimal separator and group separator; for
        /// example FDNum(1234.5m, 2, ".", "") is "1234.50".
        /// </summary>
        public static string FDNum(decimal value, int decimals, string decimalSeparator, string groupSeparator)
        {
            if (decimals < 0) decimals = 0;
            NumberFormatInfo nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            nfi.NumberDecimalSeparator = string.IsNullOrEmpty(decimalSeparator) ? "." : decimalSeparator;
            nfi.NumberGroupSeparator = groupSeparator ?? "";
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString("N" + decimals, nfi);
        }

        /// <summary>
        /// Formats a value with the given decimals, the current culture's decimal separator and no
        /// group separator, e.g. "1234,50" in pt-PT. Callers that need a dot pass the result
        /// through AlteraSepValorParaPonto.
        /// </summary>
        public static string FDNum1(decimal value, int decimals)
        {
            if (decimals < 0) decimals = 0;
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// FDNum1 for a double value.
        /// </summary>
        public static string FDNum1(double value, int decimals)
        {
            return FDNum1(drdecimal(value), decimals);
        }

        /// <summary>
        /// Returns the .NET format string that shows a value with group separators and the given
        /// decimals, e.g. "#,##0.00" for 2.
        /// </summary>
        public static string FormatValoresDecimais(int decimals)
        {
            if (decimals <= 0) return "#,##0";
            return "#,##0." + new string('0', decimals);
        }

        /// <summary>
        /// Replaces the decimal comma of a formatted value by a dot, e.g. "12,50" becomes "12.50".
        /// </summary>
        public static string AlteraSepValorParaPonto(string value)
        {
            if (value == null) return "";
            return value.Replace(",", ".");
        }

        /// <summary>
        /// Writes a value as SQL and the hashes read it: a dot as decimal separator, no group
        /// separator and no trailing zeros, e.g. 12.5000 gives "12.5" and 3 gives "3".
        /// </summary>
        public static string CurToSQL(decimal value)
        {
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds a value to the given decimals, half away from zero (mode 1).
        /// </summary>
        public static decimal ArredondaVal(decimal value, int decimals)
        {
            return ArredondaVal(value, decimals, 1, 0m);
        }

        /// <summary>
        /// Rounds a value to the given decimals in the rounding mode stored with the ERP's
        /// entities (any value drint reads): 2 always rounds up (away from zero), 3 truncates,
        /// and every other mode (0, 1, ...) rounds half away from zero.
        /// </summary>
        public static decimal ArredondaVal(decimal value, int decimals, object mode)
        {
            return ArredondaVal(value, decimals, mode, 0m);
        }

        /// <summary>
        /// ArredondaVal with a rounding step: when step is above 0 the value is rounded, in the
        /// same mode, to a multiple of step (e.g. 0.05) instead of to the given decimals.
        /// </summary>
        public static decimal ArredondaVal(decimal value, int decimals, object mode, decimal step)
        {
            int m = drint(mode);
            if (decimals < 0) decimals = 0;
            if (decimals > 20) decimals = 20;

            decimal unit = step > 0 ? step : 1m;
            decimal scaled = value / unit;
            decimal factor = 1m;
            if (step <= 0)
            {
                for (int i = 0; i < decimals; i++) factor *= 10m;
                scaled = value * factor;
            }

            decimal r;
            switch (m)
            {
                case 2:
                    r = scaled >= 0 ? Math.Ceiling(scaled) : Math.Floor(scaled);
                    break;
                case 3:
                    r = decimal.Truncate(scaled);
                    break;
                default:
                    r = Math.Round(scaled, 0, MidpointRounding.AwayFromZero);
                    break;
            }

            return step > 0 ? r * unit : r / factor;
        }

        /// <summary>
        /// Turns a date into the stored form "yyyy-MM-dd". DateTime values are formatted; text in
        /// "dd-MM-yyyy" or "dd/MM/yyyy" is reordered; text already stored passes unchanged; blank
        /// gives "".
        /// </summary>
        public static string PData(object value)
        {
            return DataFormatada(value, "yyyy-MM-dd");
        }

        /// <summary>
        /// Turns a stored date ("yyyy-MM-dd", or a DateTime) into the displayed form "dd-MM-yyyy".
        /// Blank gives ""; text that is not a date passes unchanged.
        /// </summary>
        public static string GData(object value)
        {
            return DataFormatada(value, "dd-MM-yyyy");
        }

        /// <summary>
        /// A date (a DateTime, or text that PData and GData read) written in the given format.
        /// Blank gives ""; text that is not a date passes unchanged.
        /// </summary>
        private static string DataFormatada(object value, string format)
        {
            if (value == null || value == DBNull.Value) return "";
            if (value is DateTime) return ((DateTime)value).ToString(format);
            string s = value.ToString().Trim();
            if (s.Length == 0) return "";
            DateTime d;
            if (DateTime.TryParseExact(s.Length >= 10 ? s.Substring(0, 10) : s, new string[] { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "yyyy/MM/dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return d.ToString(format);
            }
            d = drDateTime(s);
            return d == DateTime.MinValue ? s : d.ToString(format);
        }

        /// <summary>
        /// The time of a date (a DateTime or a date text that drDateTime reads) as stored,
        /// "HH:mm:ss" with seconds or "HH:mm" without. A blank or unreadable date gives "".
        /// </summary>
        public static string PHora(object value, bool seconds)
        {
            DateTime d = drDateTime(value);
            if (d == DateTime.MinValue) return "";
            return d.ToString(seconds ? "HH:mm:ss" : "HH:mm");
        }

        /// <summary>
        /// The Portuguese name of a month given by its number (1 to 12, or text such as "03"),
        /// in full or in three letters. An unknown month gives its value as text.
        /// </summary>
        public static string Meses(object month, bool fullName)
        {
            string[] nomes = { "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho", "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro" };
            int m = drint(month);
            if (m < 1 || m > 12) return month == null ? "" : month.ToString();
            return fullName ? nomes[m - 1] : nomes[m - 1].Substring(0, 3);
        }

        /// <summary>
        /// Returns a Portuguese postal code in the form "NNNN-NNN" that the AT expects: seven
        /// digits are split 4-3, four digits get "-000". Any other text passes trimmed.
        /// </summary>
        public static string ValidaCodPost43(string codPostal)
        {
            if (codPostal == null) return "";
            string s = codPostal.Trim();
            StringBuilder digits = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsDigit(c)) digits.Append(c);
                else if (c != '-' && c != ' ') break;
            }
            string d = digits.ToString();
            if (d.Length >= 7) return d.Substring(0, 4) + "-" + d.Substring(4, 3);
            if (d.Length == 4) return d + "-000";
            return s;
        }

        /// <summary>
        /// Bytes of a Base64 text; blank gives an empty array.
        /// </summary>
        public static byte[] Base642Byte(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return new byte[0];
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// The content of a file as Base64.
        /// </summary>
        public static string File2Base64(string fileName)
        {
            return Convert.ToBase64String(File.ReadAllBytes(fileName));
        }

        /// <summary>
        /// The content of a file as bytes, for a blob parameter.
        /// </summary>
        public static byte[] FileToBlob(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// The bytes of a blob field. Null or DBNull give an empty array, text gives its UTF-8
        /// bytes.
        /// </summary>
        public static byte[] ObjectToByteArray(object value)
        {
            if (value == null || value == DBNull.Value) return new byte[0];
            byte[] b = value as byte[];
            if (b != null) return b;
            string s = value as string;
            if (s != null) return Encoding.UTF8.GetBytes(s);
            throw new InvalidCastException(string.Format("ObjectToByteArray: {0} is not a blob", value.GetType().Name));
        }

        /// <summary>
        /// Size of a file in bytes; 0 when it does not exist.
        /// </summary>
        public static long GetFileLength(string fileName)
        {
            try
            {
                FileInfo fi = new FileInfo(fileName);
                return fi.Exists ? fi.Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Waits the given number of milliseconds.
        /// </summary>
        public static void Espera(double milliseconds)
        {
            if (milliseconds > 0)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(milliseconds));
            }
        }

        /// <summary>
        /// Looks a key up in a list of the form "key:text;key:text;" and returns its text, e.g.
        /// the answer codes of a payment gateway. An unknown key gives the key itself.
        /// </summary>
        public static string eselChave(string key, string list)
        {
            if (key == null) key = "";
            if (list == null) return key;
            foreach (string item in list.Split(';'))
            {
                int ix = item.IndexOf(':');
                if (ix > 0 && item.Substring(0, ix).Trim() == key.Trim())
                {
                    return item.Substring(ix + 1);
                }
            }
            return key;
        }

        #endregion

        #region Errors and logs

        /// <summary>
        /// Records the result (an error text starting with "exp_", or any message) of a device
        /// database build under its file name, for the device's next request.
        /// </summary>
        public static void AddPrepDbError(string key, string message)
        {
            lock (m_lockLog)
            {
                if (preparedb_erros == null)
                {
                    preparedb_erros = new Dictionary<string, string>();
                }
                preparedb_erros[key] = message;
            }
        }

        /// <summary>
        /// Writes an error of a class and method to the Application event log under the service's
        /// source.
        /// </summary>
        public static void WriteEventLog(Exception ex, string classe, string metodo)
        {
            WriteEventLog(ex, classe, metodo, "", EventLogEntryType.Error);
        }

        /// <summary>
        /// WriteEventLog with no extra text.
        /// </summary>
        public static void WriteEventLog(Exception ex, string classe, string metodo, EventLogEntryType tipo)
        {
            WriteEventLog(ex, classe, metodo, "", tipo);
        }

        /// <summary>
        /// Writes an exception with its class, method and extra text to the Application event log
        /// under the source "EAndroidTransfer". Where the event log cannot be written (not
        /// Windows, or no right to the source) the entry goes to AndroidImportService.log in the
        /// settings folder instead. Logging never throws.
        /// </summary>
        public static void WriteEventLog(Exception ex, string classe, string metodo, string info, EventLogEntryType tipo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}.{1}", classe, metodo);
            if (!string.IsNullOrEmpty(info)) sb.AppendFormat(" ({0})", info);
            if (ex != null) sb.AppendFormat("\r\n{0}", ex.Message);

            bool written = false;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    EventLog.WriteEntry("EAndroidTransfer", sb.ToString(), tipo);
                    written = true;
                }
                catch
                {
                }
            }
            if (!written)
            {
                AppendLogFile("AndroidImportService.log", string.Format("{0} {1}", tipo, sb.ToString().Replace("\r\n", " | ")), 0);
            }
        }

        /// <summary>
        /// Writes a line of the server-list requests to FTPLog.txt in the settings folder. When
        /// the file reaches maxMB megabytes it is renamed to FTPLog.txt.old and a new one starts.
        /// </summary>
        public static void FTPLog(string tipo, string message, int maxMB)
        {
            AppendLogFile("FTPLog.txt", string.Format("{0}: {1}", tipo, message), maxMB);
        }

        private static void AppendLogFile(string fileName, string line, int maxMB)
        {
            try
            {
                string dir = settingsdir;
                if (string.IsNullOrEmpty(dir)) return;
                string file = string.Format("{0}\\{1}", dir, fileName);
                lock (m_lockLog)
                {
                    if (maxMB > 0)
                    {
                        FileInfo fi = new FileInfo(file);
                        if (fi.Exists && fi.Length >= (long)maxMB * 1024 * 1024)
                        {
                            string old = file + ".old";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(file, old);
                        }
                    }
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\r\n", DateTime.Now, line), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Network

        /// <summary>
        /// Enables TLS 1.2 (beside the protocols already enabled) for the HTTPS calls that follow,
        /// accepting only certificates without errors (cESPAP.setServicePointManager).
        /// </summary>
        public static void setServicePointManager()
        {
            cESPAP.setServicePointManager();
        }

        /// <summary>
        /// True when the server of the JalridorURL setting answers a TCP connection within three
        /// seconds. False when the URL is not set, the machine has no network, or the server does
        /// not answer.
        /// </summary>
        public static bool IsConnectionAvailable()
        {
            try
            {
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return false;
                string url = GetElsifURL().Trim();
                if (url.Length == 0) return false;
                Uri uri = new Uri(url);
                using (System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult ar = tcp.BeginConnect(uri.Host, uri.Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return false;
                    tcp.EndConnect(ar);
                    return tcp.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The binding of the SOAP clients: plain HTTP, or transport security for https addresses,
        /// with room for large answers (tables and files) and the given timeout.
        /// </summary>
        private static System.ServiceModel.BasicHttpBinding BuildSoapBinding(string address, TimeSpan timeout)
        {
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding();
            if (address != null && address.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
            {
                binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
            }
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.OpenTimeout = timeout;
            binding.SendTimeout = timeout;
            binding.ReceiveTimeout = timeout;
            binding.CloseTimeout = timeout;
            return binding;
        }

        /// <summary>
        /// The address of a service of the web-service server: the JalridorURL setting followed by
        /// the service's page.
        /// </summary>
        private static string WebServiceAddress(string page)
        {
            string url = GetElsifURL().Trim();
            if (url.Length > 0 && !url.EndsWith("/")) url += "/";
            return url + page;
        }

        #endregion

        #region Crypto

        /// <summary>
        /// Encrypts a password the way the settings store it: AES-256 in CBC mode with PKCS7
        /// padding, the key being the SHA-256 of the UTF-8 key text, a random 16-byte IV put in
        /// front of the cipher text, and the whole as Base64. Blank data gives "".
        /// </summary>
        public static string EncryptData(string data, string key)
        {
            if (string.IsNullOrEmpty(data)) return "";
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                return CifraComIV(aes, Sha256(key ?? ""), data);
            }
        }

        /// <summary>
        /// Reverses EncryptData with the same key. Blank data gives ""; data that EncryptData did
        /// not make with this key gives "" too, so the connection built with it is refused the
        /// way the callers already handle.
        /// </summary>
        public static string DecryptData(string data, string key)
        {
            if (string.IsNullOrEmpty(data)) return "";
            try
            {
                byte[] all = Convert.FromBase64String(data);
                if (all.Length < 32) return "";
                using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
                {
                    return DecifraComIV(aes, Sha256(key ?? ""), all);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Decrypts a password read from a configuration table with DecryptData and the key P; a
        /// password not made by EncryptData with P gives "".
        /// </summary>
        public static string Decrip(string data)
        {
            return DecryptData(data, P);
        }

        /// <summary>
        /// Encrypts UTF-8 text with the algorithm and key in CBC mode with PKCS7 padding, a random
        /// IV put in front of the cipher text, the whole as Base64 (EncryptData and TextCipher).
        /// </summary>
        private static string CifraComIV(System.Security.Cryptography.SymmetricAlgorithm alg, byte[] key, string text)
        {
            alg.Key = key;
            alg.Mode = System.Security.Cryptography.CipherMode.CBC;
            alg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            alg.GenerateIV();
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (System.Security.Cryptography.ICryptoTransform enc = alg.CreateEncryptor())
            {
                byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                byte[] all = new byte[alg.IV.Length + cipher.Length];
                Buffer.BlockCopy(alg.IV, 0, all, 0, alg.IV.Length);
                Buffer.BlockCopy(cipher, 0, all, alg.IV.Length, cipher.Length);
                return Convert.ToBase64String(all);
            }
        }

        /// <summary>
        /// Reverses CifraComIV on the decoded bytes: the first block is the IV.
        /// </summary>
        private static string DecifraComIV(System.Security.Cryptography.SymmetricAlgorithm alg, byte[] key, byte[] all)
        {
            alg.Key = key;
            alg.Mode = System.Security.Cryptography.CipherMode.CBC;
            alg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            int n = alg.BlockSize / 8;
            byte[] iv = new byte[n];
            Buffer.BlockCopy(all, 0, iv, 0, n);
            alg.IV = iv;
            using (System.Security.Cryptography.ICryptoTransform dec = alg.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, n, all.Length - n));
            }
        }

        private static byte[] Sha256(string text)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        /// <summary>
        /// Encrypts text for the devices' protocol: Blowfish (BouncyCastle) in ECB mode with
        /// PKCS5/PKCS7 padding, the key and the text taken as UTF-8 bytes, and the cipher text
        /// returned as Base64 (the defaults of a "Blowfish" cipher on the devices). Blank text
        /// gives "". An empty key throws ArgumentException.
        /// </summary>
        public static string BlowfishEncrypt(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            byte[] output = BlowfishRun(true, Encoding.UTF8.GetBytes(text), key);
            return Convert.ToBase64String(output);
        }

        /// <summary>
        /// Reverses BlowfishEncrypt: Base64 in, UTF-8 text out. Blank text gives "". An empty key
        /// throws ArgumentException; text that is not Base64 or not made with this key throws.
        /// </summary>
        public static string BlowfishDecrypt(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            byte[] output = BlowfishRun(false, Convert.FromBase64String(text.Trim()), key);
            return Encoding.UTF8.GetString(output);
        }

        private static byte[] BlowfishRun(bool encrypt, byte[] input, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Blowfish: no key");
            }
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            Org.BouncyCastle.Crypto.Paddings.PaddedBufferedBlockCipher cipher =
                new Org.BouncyCastle.Crypto.Paddings.PaddedBufferedBlockCipher(new Org.BouncyCastle.Crypto.Engines.BlowfishEngine(), new Org.BouncyCastle.Crypto.Paddings.Pkcs7Padding());
            cipher.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(keyBytes));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            int len = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            len += cipher.DoFinal(output, len);
            if (len == output.Length) return output;
            byte[] result = new byte[len];
            Buffer.BlockCopy(output, 0, result, 0, len);
            return result;
        }

        /// <summary>
        /// Encrypts and decrypts text with TripleDES (CBC, PKCS7, random IV in front, Base64),
        /// the key being the MD5 of the UTF-8 Key text. Blank text passes as "". Key is empty
        /// unless the host sets it: no key is kept in the code.
        /// </summary>
        public class TextCipher
        {
            public string Key = "";

            public string Encrypt(string text)
            {
                if (string.IsNullOrEmpty(text)) return "";
                using (System.Security.Cryptography.TripleDES des = System.Security.Cryptography.TripleDES.Create())
                {
                    return CifraComIV(des, DesKey(), text);
                }
            }

            public string Decrypt(string text)
            {
                if (string.IsNullOrEmpty(text)) return "";
                byte[] all = Convert.FromBase64String(text);
                using (System.Security.Cryptography.TripleDES des = System.Security.Cryptography.TripleDES.Create())
                {
                    return DecifraComIV(des, DesKey(), all);
                }
            }

            private byte[] DesKey()
            {
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    return md5.ComputeHash(Encoding.UTF8.GetBytes(Key ?? ""));
                }
            }
        }

        #endregion
    }
}
