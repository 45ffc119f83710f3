/*
 * Loads a licence from an XML file or string, passes its payload to
 * EncDec.clsEncriptaClass.Desencripta, and parses the resulting XML into a Licenca. That Licenca
 * holds header values, switch values, licensed applications and three lists of tax IDs.
 * Licenca_File keeps both the outer XML text and the parsed Licenca. Licenca can then recount each
 * application's online seats from the names of temporary objects found through a SQL connection.
 * It also answers lookups by application ID and device identifier. Parse errors inside Licenca are
 * swallowed field by field, so a partly read licence keeps the defaults of the fields it did not
 * reach.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Xml;
using System.Text;
using System.Windows.Forms;

namespace LicencasMan
{
    /// <summary>
    /// One tax ID entry, built from the id and data attributes of a licence element.
    /// </summary>
    public class Contribuinte
    {
        public string Contrib;
        public string Data;
    }

    /// <summary>
    /// One seat in use: the machine name and the formatted login time, both derived from a
    /// temporary object name in ActualizaContagem.
    /// </summary>
    public class MachineLogin
    {
        public string machinename;
        public string logintime;
    }

    /// <summary>
    /// One licensed application. PostosOnline and machines are not read from the licence;
    /// ActualizaContagem resets and refills them.
    /// </summary>
    public class Aplicacao
    {
        private string strid;
        private string strdescricao;
        private int intpostos;
        private string strversao;
        private string strexpiracao;
        private string strcontrato;
        private string strdatainicontrato;
        private string strdatafimcontrato;
        private int intpostosonline = 0;
        private int maxempresas = 0;
        /// <summary>
        /// Device identifiers joined by "§"; ExisteImeiApp splits this string to look one up.
        /// </summary>
        private string strImeis = "";

        public string Id { get { return strid; } set { strid = value; } }
        public string Descricao { get { return strdescricao; } set { strdescricao = value; } }
        public int Postos { get { return intpostos; } set { intpostos = value; } }
        public string Versao { get { return strversao; } set { strversao = value; } }
        public string Expiracao { get { return strexpiracao; } set { strexpiracao = value; } }
        public string Contrato { get { return strcontrato; } set { strcontrato = value; } }
        public int PostosOnline { get { return intpostosonline; } set { intpostosonline = value; } }
        public string DataIniContrato { get { return strdatainicontrato; } set { strdatainicontrato = value; } }
        public string DataFimContrato { get { return strdatafimcontrato; } set { strdatafimcontrato = value; } }
        public int MaxEmpresas { get { return maxempresas; } set { maxempresas = value; } }
        public string Imeis { get { return strImeis; } set { strImeis = value; } }

        public List<MachineLogin> machines = new List<MachineLogin>();
    }

    /// <summary>
    /// Wraps the outer licence XML. The id, ver and data elements are read, and the decrypted
    /// payload is handed to Licenca.
    /// </summary>
    public class Licenca_File
    {
        private Licenca m_Licenca;

        /// <summary>
        /// Returns true once the outer XML is read, decrypted and handed to Licenca. Licenca
        /// swallows its own parse errors, so true does not prove the inner payload was complete. On
        /// failure the error goes to the event log, and m_Licenca keeps whatever an earlier
        /// successful load set, because the new one is assigned only at the end.
        /// </summary>
        public bool LoadFile(string filename, string connstrTempDB)
        {
            bool bRet = false;
            XmlDocument xDoc = new XmlDocument();

            try
            {
                xDoc.Load(filename);

                XmlNode node = xDoc.SelectSingleNode("Licenca/id");
                m_id = node.InnerText;

                node = xDoc.SelectSingleNode("Licenca/ver");
                // A missing or non-numeric ver throws here, so LoadFile returns false before
                // decryption is tried.
                m_ver = Convert.ToInt32(node.InnerText);

                node = xDoc.SelectSingleNode("Licenca/data");
                m_data = node.InnerText;

                EncDec.clsEncriptaClass Enc = new EncDec.clsEncriptaClass();

                // The numeric ver value is cast directly to the encryption type enum, so the
                // stored number must match one of that enum's values.
                EncDec.TipoEnc Enctipo = (EncDec.TipoEnc)m_ver;
                string dados = Enc.Desencripta(Enctipo, m_id, m_data, 475869);

                m_Licenca = new Licenca(dados, connstrTempDB);

                // InnerXml keeps the whole outer document as text, so strLic can hand out the
                // licence exactly as it was loaded.
                m_Lic_str = xDoc.InnerXml;

                bRet = true;

            }
            catch (Exception err)
            {
                LogEvent("Licence_File - LoadFile - " + err.Message, EventLogEntryType.Error);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Same steps as LoadFile, but it parses XML text already in memory instead of a file path.
        /// </summary>
        public bool LoadBuffer(string buffer, string connstrTempDB)
        {
            bool bRet = false;
            XmlDocument xDoc = new XmlDocument();

            try
            {
                xDoc.LoadXml(buffer);

                XmlNode node = xDoc.SelectSingleNode("Licenca/id");
                m_id = node.InnerText;

                node = xDoc.SelectSingleNode("Licenca/ver");
                m_ver = Convert.ToInt32(node.InnerText);

                node = xDoc.SelectSingleNode("Licenca/data");
                m_data = node.InnerText;

                EncDec.clsEncriptaClass Enc = new EncDec.clsEncriptaClass();

                EncDec.TipoEnc Enctipo = (EncDec.TipoEnc)m_ver;
                string dados = Enc.Desencripta(Enctipo, m_id, m_data, 475869);

                m_Licenca = new Licenca(dados, connstrTempDB);

                m_Lic_str = xDoc.InnerXml;

                bRet = true;

            }
            catch (Exception err)
            {
                LogEvent("Licence_File - LoadBuffer - " + err.Message, EventLogEntryType.Error);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Returns "" until a load succeeds, because m_Lic_str is set only after parsing and
        /// decryption succeed.
        /// </summary>
        public string strLic()
        {
            return m_Lic_str;
        }


        public Licenca Lic
        {
            get
            {
                return m_Licenca;
            }
        }

        /// <summary>
        /// Writes to the Windows event log under a fixed source name. Any failure, such as a source
        /// that is not registered or lacks rights, is ignored so logging never breaks a load.
        /// </summary>
        private void LogEvent(string sEvent, EventLogEntryType tipo)
        {
            try
            {
                string source = "Licenças JALRIDOR";
                string log = "Application";

                EventLog.WriteEntry(source, sEvent, tipo);
            }
            catch { }
        }

        private int m_ver = 0;
        private string m_id = "";
        private string m_data = "";
        private string m_Lic_str = "";
    }


    /// <summary>
    /// Parsed licence payload. Fields that are read inside their own try blocks are optional and
    /// fall back to the default shown in the code. The other header fields are required: a missing
    /// one throws into the outer catch, which stops parsing at that point.
    /// </summary>
    public class Licenca
    {
        private string strContribuinte;
        private string strNomeCabecalho;
        private string strObservacoes;
        private string strCliente;
        private string strDataCriacao;
        private string strTipoHasp;
        private string strHaspID;
        private int intBloqueado;
        private int intBloqueadoDownload;
        private int intAutorizaTodosContribuintes = 0;
        private string h_vc = "";
        private string strParceiro;
        public List<Aplicacao> Aplicacoes = new List<Aplicacao>();
        public List<Contribuinte> Contribuintes = new List<Contribuinte>();
        public List<Contribuinte> Contribuintes_WEBS = new List<Contribuinte>();
        public List<Contribuinte> Contribuintes_DIGF = new List<Contribuinte>();
        /// <summary>
        /// These starting values are kept only if parsing stops before the field is reached. Once
        /// reached, each optional switch sets its own fallback in its catch block.
        /// </summary>
        private int intMedic = 1;
        private int intTabaco = 1;
        private int intLogAcesso = 1;
        private int intMVO = 1;
        private int intMVOVersao = 0;
        private int intServicos = 0;

        private string connstrTempDB = "";

        /// <summary>
        /// Parses the payload XML. Errors are never thrown to the caller, so a malformed payload
        /// still yields an object. In that case the object has null strings, the starting values
        /// above and empty lists.
        /// </summary>
        public Licenca(string xml, string connectionTempDB)
        {
            connstrTempDB = connectionTempDB;

            XmlDocument xDoc = new XmlDocument();
            // XML does not allow NUL characters and LoadXml would reject them, so each is replaced
            // with a space before parsing.
            string xmlclean = xml.Replace('\0', ' ');
            try
            {
                xDoc.LoadXml(xmlclean);

                // cliente, observacoes, datacriacao, tipohasp, haspid, bloqueado and
                // bloqueadodownload have no local catch. For example, if bloqueado is missing, the
                // constructor stops here and bloqueadodownload, the switches, the applications and
                // the tax IDs are never read.
                XmlNode node = xDoc.SelectSingleNode("ELSIFLIC/cliente");
                strCliente = node.InnerText;

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/contribuinte");
                    strContribuinte = node.InnerText;
                }
                catch
                {
                }

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/nomecabecalho");
                    strNomeCabecalho = node.InnerText;
                }
                catch
                {
                }

                node = xDoc.SelectSingleNode("ELSIFLIC/observacoes");
                strObservacoes = node.InnerText;

                node = xDoc.SelectSingleNode("ELSIFLIC/datacriacao");
                strDataCriacao = node.InnerText;

                node = xDoc.SelectSingleNode("ELSIFLIC/tipohasp");
                strTipoHasp = node.InnerText;

                node = xDoc.SelectSingleNode("ELSIFLIC/haspid");
                strHaspID = node.InnerText;

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/haspp3");
                    h_vc = node.InnerText;
                }
                catch
                {

                }


                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/autorizatodoscontribuintes");
                    // A missing node or non-numeric text falls back to 0, the same value as the
                    // field's starting value.
                    intAutorizaTodosContribuintes = Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    intAutorizaTodosContribuintes = 0;
                }

                node = xDoc.SelectSingleNode("ELSIFLIC/bloqueado");
                intBloqueado = Convert.ToInt32(node.InnerText);

                node = xDoc.SelectSingleNode("ELSIFLIC/bloqueadodownload");
                intBloqueadoDownload = Convert.ToInt32(node.InnerText);

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/medic");
                    intMedic = Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    intMedic = 1;
                }

                // The two mvo values are read only when medic is 1. Otherwise MVO is forced to 0
                // and MVOVersao keeps its starting 0. Once this step is reached, MVO ends as the
                // parsed number or 0.
                if (intMedic == 1)
                {
                    try
                    {
                        node = xDoc.SelectSingleNode("ELSIFLIC/mvo");
                        intMVO = Convert.ToInt32(node.InnerText);
                    }
                    catch
                    {
                        intMVO = 0;
                    }

                    try
                    {
                        node = xDoc.SelectSingleNode("ELSIFLIC/mvoversao");
                        intMVOVersao = Convert.ToInt32(node.InnerText);
                    }
                    catch
                    {
                        intMVOVersao = 0;
                    }
                }
                else
                {
                    intMVO = 0;
                }

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/tabaco");
                    intTabaco = Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    intTabaco = 1;
                }

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/logacessoativo");
                    intLogAcesso = Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    intLogAcesso = 1;
                }

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/servicos");
                    intServicos = Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    intServicos = 0;
                }

                try
                {
                    node = xDoc.SelectSingleNode("ELSIFLIC/parceiro");
                    strParceiro = node.InnerText;
                }
                catch
                {

                }

                // Each aplicacoes element is one application. The attributes id, descricao,
                // postos, versao, expiracao, contrato and imeis are required: a missing one throws
                // into the outer catch. That keeps the applications added so far and skips all
                // three tax ID lists.
                foreach (XmlNode item in xDoc.SelectNodes("ELSIFLIC/aplicacoes"))
                {
                    node = item;

                    Aplicacao app = new Aplicacao();
                    app.Id = node.Attributes["id"].Value.ToString();
                    app.Descricao = node.Attributes["descricao"].Value.ToString();
                    app.Postos = Convert.ToInt32(node.Attributes["postos"].Value.ToString());
                    app.PostosOnline = 0;
                    app.Versao = node.Attributes["versao"].Value.ToString();
                    app.Expiracao = node.Attributes["expiracao"].Value.ToString();
                    app.Contrato = node.Attributes["contrato"].Value.ToString();
                    app.Imeis = node.Attributes["imeis"].Value.ToString();

                    // maxempresas, datainicontrato and datafimcontrato are optional per
                    // application and default to 0, "" and "" when absent or invalid.
                    try
                    {
                        app.MaxEmpresas = Convert.ToInt32(node.Attributes["maxempresas"].Value.ToString());
                    }
                    catch (Exception err)
                    {
                        string errs = err.Message;
                        app.MaxEmpresas = 0;
                    }

                    try
                    {
                        app.DataIniContrato = node.Attributes["datainicontrato"].Value.ToString();
                    }
                    catch (Exception err)
                    {
                        string errs = err.Message;
                        app.DataIniContrato = "";
                    }

                    try
                    {
                        app.DataFimContrato = node.Attributes["datafimcontrato"].Value.ToString();
                    }
                    catch (Exception err)
                    {
                        string errs = err.Message;
                        app.DataFimContrato = "";
                    }

                    Aplicacoes.Add(app);
                }

                // Each tax ID list has its own try. A bad entry ends only that list, keeping the
                // entries before it, and the next list is still read.
                try
                {
                    foreach (XmlNode item in xDoc.SelectNodes("ELSIFLIC/clicontrib"))
                    {
                        node = item;

                        Contribuinte cont = new Contribuinte();
                        cont.Contrib = node.Attributes["id"].Value.ToString();
                        cont.Data = node.Attributes["data"].Value.ToString();

                        Contribuintes.Add(cont);
                    }
                }
                catch (Exception err)
                {
                    string errStr = err.Message;
                }
                try
                {
                    foreach (XmlNode item in xDoc.SelectNodes("ELSIFLIC/websclicontrib"))
                    {
                        node = item;

                        Contribuinte cont = new Contribuinte();
                        cont.Contrib = node.Attributes["id"].Value.ToString();
                        cont.Data = node.Attributes["data"].Value.ToString();

                        Contribuintes_WEBS.Add(cont);
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    foreach (XmlNode item in xDoc.SelectNodes("ELSIFLIC/digfclicontrib"))
                    {
                        node = item;

                        Contribuinte cont = new Contribuinte();
                        cont.Contrib = node.Attributes["id"].Value.ToString();
                        cont.Data = node.Attributes["data"].Value.ToString();

                        Contribuintes_DIGF.Add(cont);
                    }
                }
                catch (Exception)
                {
                }
            }



            catch (Exception err)
            {
                string errStr = err.Message;
            }


        }

        private void LogEvent(string sEvent, EventLogEntryType tipo)
        {
            try
            {

                string source = "Licenças JALRIDOR";
                string log = "Application";

                EventLog.WriteEntry(source, sEvent, tipo);
            }
            catch { }
        }

        /// <summary>
        /// Recounts the seats in use for every application from the sysobjects rows of the database
        /// that connstrTempDB opens, taking the rows whose name starts with "#WELIC". Each name
        /// encodes an application ID, a login time and a machine name. Any failure ends the scan
        /// silently, leaving the counts reached so far.
        /// </summary>
        public void ActualizaContagem()
        {
            try
            {
                SqlConnection conn = new SqlConnection(connstrTempDB);
                conn.Open();

                StringBuilder sb = new StringBuilder();
                // SQL SUBSTRING is 1-based. Characters 1-6 hold the "#WELIC" prefix, 7-12 the
                // six-character application ID, 13-26 the fourteen-digit login time, and from 27
                // up to fifty characters of the machine name.
                sb.Append("Select substring(Name,7,6) as name,");
                sb.Append("substring(name,13,14) as LoginTime,");
                sb.Append("substring(name,27,50) as machinename from sysobjects With (NoLock)  ");
                sb.Append("Where Substring(name,1,6)='#WELIC' ");

                SqlCommand command = new SqlCommand(sb.ToString(), conn);

                SqlDataReader reader = command.ExecuteReader();

                int x;

                // Counts and machine lists are cleared before reading, so repeated calls replace
                // the previous totals instead of adding to them.
                for (x = 0; x <= Aplicacoes.Count - 1; x++)
                {
                    Aplicacoes[x].PostosOnline = 0;
                    Aplicacoes[x].machines.Clear();
                }

                while (reader.Read())
                {
                    string appname = reader["name"].ToString();
                    string LoginTime = reader["logintime"].ToString();
                    string machinename = reader["machinename"].ToString();

                    for (x = 0; x <= Aplicacoes.Count - 1; x++)
                    {
                        // The match ignores case, while GetAplicacao compares IDs exactly; an ID
                        // differing only in case is counted here but not found there.
                        if (Aplicacoes[x].Id.ToUpper() == appname.ToUpper())
                        {
                            Aplicacoes[x].PostosOnline += 1;

                            MachineLogin ml = new MachineLogin();
                            // A temporary object's stored name is padded with underscores. Turning
                            // them into spaces and trimming removes the padding, but it also turns
                            // underscores inside the machine name into spaces; for example,
                            // "PC_01____" becomes "PC 01".
                            ml.machinename = machinename.Replace('_', ' ').Trim();

                            // The fourteen digits are read as year (4), month, day, hour, minute
                            // and second (2 each). Non-digits or an impossible date throw here and
                            // end the whole scan.
                            int yy = Convert.ToInt32(LoginTime.Substring(0, 4));
                            int mm = Convert.ToInt32(LoginTime.Substring(4, 2));
                            int dd = Convert.ToInt32(LoginTime.Substring(6, 2));
                            int hh = Convert.ToInt32(LoginTime.Substring(8, 2));
                            int mi = Convert.ToInt32(LoginTime.Substring(10, 2));
                            int ss = Convert.ToInt32(LoginTime.Substring(12, 2));

                            DateTime dt = new DateTime(yy, mm, dd, hh, mi, ss);

                            // The long date and time formats follow the current culture, so the
                            // text of logintime depends on the machine's regional settings.
                            ml.logintime = string.Format("{0} às {1}", dt.ToLongDateString(), dt.ToLongTimeString());



                            Aplicacoes[x].machines.Add(ml);

                            // A row is counted for the first matching application only.
                            break;
                        }
                    }

                }

                reader.Close();
                reader.Dispose();
                conn.Close();
                conn.Dispose();
            }
            catch
            { }

        }

        /// <summary>
        /// Returns true only when the application exists and its "§"-separated list holds the exact
        /// identifier, with case and spaces significant. For example, Imeis "111§222§" splits into
        /// "111" and "222", and the empty piece after the last separator is dropped.
        /// </summary>
        public bool ExisteImeiApp(string appID, string Imei)
        {
            Aplicacao elem = GetAplicacao(appID);
            if (elem == null)
            {
                return false;
            }

            string imeis = elem.Imeis;
            string[] separator = { "§" };
            string[] strlist = imeis.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            foreach (var item in strlist)
            {
                if (Imei.Equals(item))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first application whose Id equals AppID exactly, or null when none matches;
        /// ExisteImeiApp relies on that null to return false.
        /// </summary>
        public Aplicacao GetAplicacao(string AppID)
        {
            Aplicacao result = null;
            foreach (Aplicacao apl in Aplicacoes)
            {
                if (apl.Id == AppID)
                {
                    result = apl;
                    break;
                }

            }
            return result;
        }

        public string Observacoes
        {
            get
            {
                return strObservacoes;
            }
            set
            {
                strObservacoes = value;
            }
        }

        public string Cliente
        {
            get
            {
                return strCliente;
            }
            set
            {
                strCliente = value;
            }
        }

        public string NomeCabecalho
        {
            get
            {
                return strNomeCabecalho;
            }
            set
            {
                strNomeCabecalho = value;
            }
        }

        public string Contribuinte
        {
            get
            {
                return strContribuinte;
            }
            set
            {
                strContribuinte = value;
            }
        }

        public string DataCriacao
        {
            get
            {
                return strDataCriacao;
            }
            set
            {
                strDataCriacao = value;
            }
        }

        public string TipoHasp
        {
            get
            {
                return strTipoHasp;
            }
            set
            {
                strTipoHasp = value;
            }
        }

        public string HaspId
        {
            get
            {
                return strHaspID;
            }
            set
            {
                strHaspID = value;
            }
        }

        public int Bloqueado
        {
            get
            {
                return intBloqueado;
            }
            set
            {
                intBloqueado = value;
            }
        }

        public int BloqueadoDownload
        {
            get
            {
                return intBloqueadoDownload;
            }
            set
            {
                intBloqueadoDownload = value;
            }
        }
        public int AutorizaTodosContribuintes
        {
            get
            {
                return intAutorizaTodosContribuintes;
            }
            set
            {
                intAutorizaTodosContribuintes = value;
            }
        }

        public string VC
        {
            get
            {
                return h_vc;
            }
        }

        public string Parceiro
        {
            get { return strParceiro; }
            set { strParceiro = value; }
        }

        public int Medic
        {
            get { return intMedic; }
            set { intMedic = value; }
        }

        public int MVO
        {
            get { return intMVO; }
            set { intMVO = value; }
        }

        public int MVOVersao
        {
            get { return intMVOVersao; }
            set { intMVOVersao = value; }
        }

        public int Tabaco
        {
            get { return intTabaco; }
            set { intTabaco = value; }
        }

        public int LogAcessoAtivo
        {
            get { return intLogAcesso; }
            set { intLogAcesso = value; }
        }

        public int Servicos
        {
            get { return intServicos; }
            set { intServicos = value; }
        }
    }
}
