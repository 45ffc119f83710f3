/*
 * Finds or creates a settings folder under the machine-wide application data folder, and keeps
 * AndroidImportConfig.xml inside it. ReadConfig loads the host, port, file path, URL, two server
 * lists and three version strings from that file into out parameters. When the file lacks the
 * ConvertSQLServers marker, ReadConfig copies its WelraNor servers into the update list and
 * rewrites the file through SaveConfigura. SaveConfigura builds the whole document again from its
 * arguments, so anything not passed to it is dropped. Both methods call GetSettingsDir, so reads
 * and writes resolve to the same folder.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace AndroidImportService
{
    public static class ServiceConfig
    {

        /// <summary>
        /// Returns the full path of the AndroidImport subfolder and creates the parent and child
        /// folders when they are not found. Any exception from listing or creating folders makes it
        /// return "", and ReadConfig treats that as failure before it touches the file.
        /// </summary>
        private static string GetSettingsDir()
        {
            string dir = "";

            System.IO.DirectoryInfo pdir = new System.IO.DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            System.IO.DirectoryInfo di = null;
            System.IO.DirectoryInfo di2 = null;

            try
            {
                IEnumerable<System.IO.DirectoryInfo> diar1 = pdir.GetDirectories();
                System.IO.DirectoryInfo di3 = null;
                // Every subfolder is checked and no loop exits early, so if several names match,
                // the last one found is used.
                foreach (var item in diar1)
                {
                    di3 = item;
                    // The comparison lowercases the folder name, so a folder called "Jalridor" in
                    // any letter case is reused instead of being created again.
                    if (di3.Name.ToLower() == "jalridor")
                    {
                        di = di3; //pasta 
                    }
                }

                if (di == null)
                {
                    di = pdir.CreateSubdirectory("Jalridor");
                    dir = di.FullName; //pasta
                }

                IEnumerable<System.IO.DirectoryInfo> diar = di.GetDirectories();
                foreach (var item in diar)
                {
                    di3 = item;
                    if (di3.Name.ToLower() == "AndroidImport")
                    {
                        di2 = di3; //pasta
                    }
                }

                if (di2 == null)
                {
                    di2 = di.CreateSubdirectory("AndroidImport");
                }
                dir = di2.FullName; //pasta
            }
            catch
            {
                dir = "";
            }
          
            
            return dir;
        }

        /// <summary>
        /// Returns false when the settings folder cannot be resolved, the file is missing or
        /// malformed, or HostName, portnumber or FilePath is absent. A missing node gives a null
        /// InnerText access, which the outer catch turns into false. All out parameters are
        /// assigned first, so even a false result leaves callers with "", 0 and empty dictionaries
        /// rather than unassigned values. Optional parts (URL, server lists, versions) fall back to
        /// those defaults.
        /// </summary>
        public static bool ReadConfig(out string SettingsDir, out string HostName, out int PortNumber, out string FilePath, out string JalridorURL, out Dictionary<string, WelraNorServer> ConfigServers, out Dictionary<string, UpdateSQLServer> UpdateServers, out string updWEGVersion, out string updPOCVersion, out string updVRBVersion)
        {
            Boolean bConvert2XML = false;

            SettingsDir = "";
            HostName = "";
            PortNumber = 0;
            FilePath = "";
            JalridorURL = "";
            updWEGVersion = "";
            updPOCVersion = "";
            updVRBVersion = "";

            ConfigServers = new Dictionary<string, WelraNorServer>();
            UpdateServers = new Dictionary<string, UpdateSQLServer>(); //ATENÇÃO: só vai ser preenchido se existir no XML, caso contrario ficam vazios para usar em memória os das config (q e alimentda mais a baixo 

            SettingsDir = GetSettingsDir();

            if (SettingsDir.Trim().Length == 0)
            {
                return false;
            }

            try
            {
                XmlDocument XML = new XmlDocument();
                XML.Load(SettingsDir + "\\AndroidImportConfig.xml");

                XmlNode Node = XML.SelectSingleNode("Config/HostName");
                HostName = Node.InnerText;

                Node = XML.SelectSingleNode("Config/portnumber");
                PortNumber = MainMod.drint(Node.InnerText);

                Node = XML.SelectSingleNode("Config/FilePath");
                FilePath = Node.InnerText;

                // JalridorURL is optional. A missing node raises a null reference here, which is
                // swallowed so JalridorURL stays empty.
                try
                {
                    Node = XML.SelectSingleNode("Config/JalridorURL");
                    JalridorURL = Node.InnerText;
                }
                catch
                {
                }

                XmlNode Node2;
                WelraNorServer srv;
                String pwdEnc;
                String pwd;
                Byte[] pwdb;

                // An error escaping this block, such as a duplicate ID in the Add below, ends the
                // WelraNor list at that entry; the servers read before it are kept and the
                // remaining ones are skipped.
                try
                {
                    Node = XML.SelectSingleNode("Config/WelraNorServers");
                    if (Node != null)
                    {
                        foreach (XmlNode item in Node.ChildNodes)
                        {
                            Node2 = item;
                            srv = new WelraNorServer();
                            // Children are read in order and any failure stops the rest silently.
                            // For example, an entry whose SQLPwd is not valid Base64 keeps ID,
                            // Server and Login, but Pwd, CodEmpresa and Vendedor stay "". It is
                            // still added below because its Server is non-empty.
                            try
                            {
                                srv.ID = Node2.SelectSingleNode("ID").InnerText;
                                srv.Server = Node2.SelectSingleNode("SQLServer").InnerText;
                                srv.Login = Node2.SelectSingleNode("SQLLogin").InnerText;
                                pwdEnc = Node2.SelectSingleNode("SQLPwd").InnerText;
                                pwd = "";
                                // Passwords are stored as the Base64 of their UTF-8 bytes;
                                // SaveConfigura writes them with the reverse steps, so the text
                                // survives a round trip.
                                pwdb = Convert.FromBase64String(pwdEnc);
                                pwd = System.Text.Encoding.UTF8.GetString(pwdb);
                                srv.Pwd = pwd;
                                srv.CodEmpresa = Node2.SelectSingleNode("CodEmpresa").InnerText;
                                srv.Vendedor = Node2.SelectSingleNode("Vendedor").InnerText;
                            }
                            catch
                            {
                            }
                            // Entries without a server name are dropped, including entries whose
                            // SQLServer child was missing.
                            if (srv.Server.Trim().Length > 0)
                            {
                                ConfigServers.Add(srv.ID, srv);
                            }
                        }
                    }
                }
                catch
                {
                }

                //NOVO, copiar servers da config para a lista q ira ser usada para as actualizações, caso não exista a lista no XML atributo 
                try{
                    Node = XML.SelectSingleNode("Config/UpdateSQLServers");
                    if (Node != null)
                    {
                        foreach (XmlNode item in Node.ChildNodes)
                        {
                            Node2 = item;
                            UpdateSQLServer srv2 = new UpdateSQLServer();
                            try
                            {
                                srv2.Server = Node2.SelectSingleNode("SQLServer").InnerText;
                                srv2.Login = Node2.SelectSingleNode("SQLLogin").InnerText;
                                pwdEnc = Node2.SelectSingleNode("SQLPwd").InnerText;
                                pwd = "";
                                pwdb = Convert.FromBase64String(pwdEnc);
                                pwd = System.Text.Encoding.UTF8.GetString(pwdb);
                                srv2.Pwd = pwd;
                            }
                            catch
                            {
                            }
                            if (srv2.Server.Trim().Length > 0)
                            {
                                // Update servers are keyed by their trimmed, lowercased name, so "
                                // SRV1" and "srv1" count as the same server. A second such entry
                                // makes Add throw, which lands in the catch below. That catch also
                                // skips the marker check, so no migration or rewrite happens on
                                // that read.
                                UpdateServers.Add(srv2.Server.Trim().ToLower(), srv2);
                            }
                        }
                    }

                    // ConvertSQLServers is written only by SaveConfigura, so its absence marks a
                    // file that has not yet been rewritten in the current layout. In that case
                    // every WelraNor server not already present is copied into the update list,
                    // using the same key form, and the file is rewritten.
                    Node = XML.SelectSingleNode("Config/ConvertSQLServers");
                    if (Node == null)
                    {
                        bConvert2XML = true; //se nao existir atributo actualiza ficheiro
                        
                        //copiar servidores
                        foreach (WelraNorServer v in ConfigServers.Values)
                        {
                            // Servers already listed under UpdateSQLServers keep their own login
                            // and password; only names not yet present are copied.
                            if (!UpdateServers.ContainsKey(v.Server.Trim().ToLower()))
                            {
                                UpdateSQLServer s = new UpdateSQLServer();
                                s.Server = v.Server;
                                s.Login = v.Login;
                                s.Pwd = v.Pwd;
                                UpdateServers.Add(v.Server.Trim().ToLower(), s);
                            }
                        }
                    }
                }
                catch
                {
                    bConvert2XML = false; //caso acontecer fallback nao faz grande coisa
                }

                // Each version string is optional and stays "" when its node is absent.
                try
                {
                    Node = XML.SelectSingleNode("Config/updWEGVersion");
                    if (Node != null)
                    {
                        updWEGVersion = Node.InnerText;
                    }
                }
                catch 
                {
                }

                try
                {
                    Node = XML.SelectSingleNode("Config/updPOCVersion");
                    if (Node != null)
                    {
                        updPOCVersion = Node.InnerText;
                    }
                }
                catch 
                {
                }

                try
                {
                    Node = XML.SelectSingleNode("Config/updVRBVersion");
                    if (Node != null)
                    {
                        updVRBVersion = Node.InnerText;
                    }
                }
                catch 
                {
                }

                // The rewrite runs only after every value has been read, so the new file carries
                // them all plus the marker, and the next read skips the migration. If saving
                // throws, the outer catch makes ReadConfig return false even though every value
                // was read.
                if (bConvert2XML)
                {
                    SaveConfigura(HostName, PortNumber, FilePath, JalridorURL, ConfigServers, UpdateServers, updWEGVersion, updPOCVersion, updVRBVersion);
                }
                
                XML = null;
            }
            catch (Exception)
            {
                return false;
            }


            // A non-empty URL always ends up with exactly one trailing "/" added when it is
            // missing. For example, "svc" becomes "svc/" and "svc/" stays as it is. An empty URL
            // stays empty and does not become "/".
            if (JalridorURL.Trim().Length > 0)
            {
                if (! JalridorURL.EndsWith("/"))
                {
                    JalridorURL = JalridorURL + "/";
                }

                
            }
            
            return true;
        }

        /// <summary>
        /// Writes the full configuration again, overwriting AndroidImportConfig.xml. The elsifurl
        /// argument is stored as the JalridorURL element. Each server list element is written only
        /// when its dictionary has entries. ConvertSQLServers is always written, which is the
        /// marker ReadConfig checks. A null Pwd on any server would make Encoding.GetBytes throw
        /// before the file is saved.
        /// </summary>
        public static void SaveConfigura(
            string hostname, 
            int portnumber, 
            string filepath,
            string elsifurl, 
            Dictionary<string, WelraNorServer> WelraNorServers,
            Dictionary<string, UpdateSQLServer> UpdateSQLServers,
            string updWEGVersion,
            string updPOCVersion,
            string updVRBVersion)
        {
            // The document is built fresh in memory, so elements that exist in the current file
            // but have no parameter here are not kept.
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldcl;
            xmldcl = doc.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
            doc.AppendChild(xmldcl);

            XmlElement Config;
            Config = (XmlElement)doc.AppendChild(doc.CreateElement("Config"));

            XmlNode Node;


            
            Node = Config.AppendChild(doc.CreateElement("HostName"));
            Node.InnerText = hostname;
            Config.AppendChild(Node);

            Node = (XmlElement)Config.AppendChild(doc.CreateElement("portnumber"));
            Node.InnerText = portnumber.ToString();
            Config.AppendChild(Node);

            Node = (XmlElement)Config.AppendChild(doc.CreateElement("FilePath"));
            Node.InnerText = filepath;
            Config.AppendChild(Node);

            Node = (XmlElement)Config.AppendChild(doc.CreateElement("JalridorURL"));
            Node.InnerText = elsifurl;
            Config.AppendChild(Node);

            XmlElement WEGElement;
            XmlElement ServerElement;
            XmlNode subnode;
            String pwdEnc;
            Byte[] pwdb;
            if (WelraNorServers.Values.Count > 0)
            {
                WEGElement = (XmlElement)Config.AppendChild(doc.CreateElement("WelraNorServers"));
                Config.AppendChild(WEGElement);

                foreach (WelraNorServer server in WelraNorServers.Values)
                {
                    // This is the inverse of ReadConfig's decoding: the UTF-8 bytes are written as
                    // Base64 text.
                    pwdb = System.Text.Encoding.UTF8.GetBytes(server.Pwd);
                    pwdEnc = System.Convert.ToBase64String(pwdb);
                    ServerElement = (XmlElement)WEGElement.AppendChild(doc.CreateElement("Server"));
                    
                    subnode = ServerElement.AppendChild(doc.CreateElement("ID"));
                    subnode.InnerText = server.ID;
                    subnode = ServerElement.AppendChild(doc.CreateElement("SQLServer"));
                    subnode.InnerText = server.Server;
                    subnode = ServerElement.AppendChild(doc.CreateElement("SQLLogin"));
                    subnode.InnerText = server.Login;
                    subnode = ServerElement.AppendChild(doc.CreateElement("SQLPwd"));
                    subnode.InnerText = pwdEnc;
                    subnode = ServerElement.AppendChild(doc.CreateElement("CodEmpresa"));
                    subnode.InnerText = server.CodEmpresa;
                    subnode = ServerElement.AppendChild(doc.CreateElement("Vendedor"));
                    subnode.InnerText = server.Vendedor;
                    
                }
            }

            //UpdateSQLServers
            if (UpdateSQLServers.Values.Count > 0)
            {
                // Only Server, Login and Pwd are written for update servers. The dictionary keys
                // (lowercased names) are not stored, and ReadConfig builds them again from
                // SQLServer.
                WEGElement = (XmlElement)Config.AppendChild(doc.CreateElement("UpdateSQLServers"));
                Config.AppendChild(WEGElement);

                foreach (UpdateSQLServer server in UpdateSQLServers.Values)
                {
                    pwdb = System.Text.Encoding.UTF8.GetBytes(server.Pwd);
                    pwdEnc = System.Convert.ToBase64String(pwdb);
                    ServerElement = (XmlElement)WEGElement.AppendChild(doc.CreateElement("Server"));

                    subnode = ServerElement.AppendChild(doc.CreateElement("SQLServer"));
                    subnode.InnerText = server.Server;
                    subnode = ServerElement.AppendChild(doc.CreateElement("SQLLogin"));
                    subnode.InnerText = server.Login;
                    subnode = ServerElement.AppendChild(doc.CreateElement("SQLPwd"));
                    subnode.InnerText = pwdEnc;
                }
            }

            Node = Config.AppendChild(doc.CreateElement("ConvertSQLServers"));
            Node.InnerText = "true";

            Node = Config.AppendChild(doc.CreateElement("updWEGVersion"));
            Node.InnerText = updWEGVersion;
            
            Node = Config.AppendChild(doc.CreateElement("updPOCVersion"));
            Node.InnerText = updPOCVersion;

            Node = Config.AppendChild(doc.CreateElement("updVRBVersion"));
            Node.InnerText = updVRBVersion;

            // The path is resolved again here and is not passed in, so saving can create the
            // settings folders just as reading does.
            doc.Save(GetSettingsDir() + "\\AndroidImportConfig.xml");
        }
    }

    /// <summary>
    /// One SQL server entry from the WelraNorServers list. All fields default to "" so trimming
    /// and encoding never meet null unless a caller assigns it.
    /// </summary>
    public class WelraNorServer
    {
        string id = "";
        string server = "";
        string login = "";
        string pwd = "";
        string codempresa = "";
        string vendedor = "";

        public WelraNorServer()
        {
        }

        public string ID { get { return id; } set { id = value; } }
        public string Server { get { return server; } set { server = value; } }
        public string Login { get { return login; } set { login = value; } }
        public string Pwd { get { return pwd; } set { pwd = value; } }
        public string CodEmpresa { get { return codempresa; } set { codempresa = value; } }
        public string Vendedor { get { return vendedor; } set { vendedor = value; } }
    }

    /// <summary>
    /// Plain holder for one update server. Its fields default to "", so the Trim and GetBytes calls
    /// in this file do not meet null unless a caller assigns it.
    /// </summary>
    public class UpdateSQLServer
    {
        string server = "";
        string login = "";
        string pwd = "";

        public string Server { get { return server; } set { server = value; } }
        public string Login { get { return login; } set { login = value; } }
        public string Pwd { get { return pwd; } set { pwd = value; } }
    }
}
