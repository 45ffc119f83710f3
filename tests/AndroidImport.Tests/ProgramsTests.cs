/*
 * Runs the service host and the settings screen through their own private members, reached by
 * reflection, on the real settings file. The constructor keeps that file's bytes and Dispose puts
 * them back, or deletes the file if it did not exist. Both clear MainMod's cached settings so that
 * no test sees another's. Each test writes its own file first with WriteSettings. Screen tests run
 * on an STA thread, and the modal dialogs a click opens are answered by a timer set up with
 * WhenOpen before the click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AndroidImportConfig;
using AndroidImportService;
using AndroidImport.Tests.Support;
using EAndroidTransfer;
using Xunit;

namespace AndroidImport.Tests
{
    /// <summary>
    /// 002 (the service host) and 004 (the settings screen) through their own code, on the settings file in
    /// ServiceConfig's folder (/usr/share/Jalridor/AndroidImport under Mono), which each test writes and puts back.
    /// The screen's tests need a display (xvfb-run).
    /// </summary>
    [Collection("Settings file")]
    public class ProgramsTests : IDisposable
    {
        /// <summary>
        /// Lets Field and Call reach private fields and event handlers as well as public ones.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly string m_dir;
        private readonly string m_file;
        /// <summary>
        /// Null when there was no settings file before the test; Dispose then deletes the one the
        /// test wrote.
        /// </summary>
        private readonly byte[] m_saved;

        public ProgramsTests()
        {
            ForgetMainModSettings();
            // Only the settings folder is kept; the host and port are thrown away.
            ReadSettings(out m_dir, out _, out _);
            m_file = m_dir + "\\AndroidImportConfig.xml"; // the name ServiceConfig reads and writes
            m_saved = File.Exists(m_file) ? File.ReadAllBytes(m_file) : null;
        }

        public void Dispose()
        {
            // The file is put back before the cache is cleared, so the next reader of the settings
            // loads the original. Temp folders are deleted as far as possible: a folder still in
            // use stays behind instead of failing the test.
            if (m_saved != null) File.WriteAllBytes(m_file, m_saved); else File.Delete(m_file);
            ForgetMainModSettings();
            foreach (string d in m_temp) try { Directory.Delete(d, true); } catch (IOException) { }
        }

        /// <summary>The temporary folders the test made (FilePath folders, the update server's data).</summary>
        private readonly List<string> m_temp = new List<string>();

        private string TempDir(string prefix)
        {
            // The random part makes each folder new even when a prefix is used twice in one test.
            // Recording it here lets Dispose delete it.
            string d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + Path.GetRandomFileName())).FullName;
            m_temp.Add(d);
            return d;
        }

        /// <summary>The service hands its settings to MainMod, and job tests set them: let MainMod read the file again when next asked.</summary>
        private static void ForgetMainModSettings()
        {
            // With these null, the next caller makes MainMod load the file again instead of using
            // the values an earlier test left.
            MainMod.settingsdir = null;
            MainMod.FilePath = null;
            MainMod.JalridorURL = null;
            MainMod.welranorservers = null;
        }

        // ---------------------------------------------------------------- 004, AndroidImportConfig

        [Fact]
        public void ConfigScreenOpensOnTheSettingsFile()
        {
            // The folder returned is the FilePath written to the file, which the screen must show.
            string files = WriteSettings(8123, "http://127.0.0.1:1/pda/", "SRV1");
            OnUiThread(() =>
            {
                using (frmConfigura f = new frmConfigura())
                {
                    Assert.Equal("127.0.0.1", Field<TextBox>(f, "txtHostName").Text);
                    Assert.Equal("8123", Field<TextBox>(f, "txtPortNumber").Text);
                    Assert.Equal(files, Field<TextBox>(f, "txtFilePath").Text);
                    Assert.Equal("http://127.0.0.1:1/pda/", Field<TextBox>(f, "txtJalridorURL").Text);
                    ListViewItem weg = Field<ListView>(f, "lvwWEGEmpresas").Items[0];
                    // Columns are the ID, then server, login, password, company code and seller.
                    // Column 3 holds the password and is checked apart below.
                    Assert.Equal(new[] { "E1", "SRV1", "sa", "7", "3" }, new[] { weg.Text, weg.SubItems[1].Text, weg.SubItems[2].Text, weg.SubItems[4].Text, weg.SubItems[5].Text });
                    // The file holds the password base64-wrapped. The list holds the form
                    // DecryptData takes, so the screen unwraps it on loading.
                    Assert.Equal("pw1", MainMod.DecryptData(weg.SubItems[3].Text, MainMod.P.ToString()));
                    Assert.Equal("SRV1", Field<ListView>(f, "lvwUpdServers").Items[0].SubItems[1].Text);
                }
            });
        }

        [Fact]
        public void ConfigScreenAddsEditsAndRemovesRows()
        {
            WriteSettings(8123, "", "SRV1");
            OnUiThread(() =>
            {
                using (frmConfigura f = new frmConfigura())
                {
                    // A list's selection needs its window, and the edit handler below works on the
                    // selected row.
                    f.Show(); // a list's selection needs its window
                    ListView upd = Field<ListView>(f, "lvwUpdServers");
                    ListView weg = Field<ListView>(f, "lvwWEGEmpresas");

                    // The dialog opens modally, so Click does not return until it closes. The
                    // timer must be set up before the click so that it ticks inside the dialog's
                    // loop and saves it.
                    WhenOpen(d => d is frmConfiguraIns, d => Save(d, "txtServer", "SRV2", "txtLogin", "u2", "txtPwd", "pw2"));
                    Click(f, "butUpdAdicionar_Click");
                    ListViewItem added = upd.Items[1];
                    // The row's key is the server name in lower case ("SRV2" gives "srv2"), the
                    // same key ReadConfig uses below.
                    Assert.Equal(new[] { "srv2", "SRV2", "u2" }, new[] { added.Text, added.SubItems[1].Text, added.SubItems[2].Text });
                    Assert.Equal("pw2", MainMod.DecryptData(added.SubItems[3].Text, MainMod.P.ToString()));

                    string shownPwd = null;
                    // The edit dialog opens with the row's password filled in, and only the login
                    // is changed.
                    WhenOpen(d => d is frmConfiguraIns, d => { shownPwd = Field<TextBox>(d, "txtPwd").Text; Save(d, "txtLogin", "u3"); });
                    Click(f, "butUpdAlterar_Click"); // the added row is the selected one
                    Assert.Equal("pw2", shownPwd);
                    Assert.Equal("u3", upd.Items[1].SubItems[2].Text);
                    // Still two rows: editing replaced the selected row instead of adding one.
                    Assert.Equal(2, upd.Items.Count);

                    WhenOpen(d => d is frmConfiguraIns, d => Save(d, "txtID", "E2", "txtServer", "SRV3", "txtLogin", "u4", "txtPwd", "pw4", "txtCodEmpresa", "8", "txtVendedor", "4"));
                    Click(f, "butWEGAdicionar_Click");
                    ListViewItem company = weg.Items[1];
                    Assert.Equal(new[] { "E2", "SRV3", "u4", "8", "4" }, new[] { company.Text, company.SubItems[1].Text, company.SubItems[2].Text, company.SubItems[4].Text, company.SubItems[5].Text });
                    Assert.Equal("pw4", MainMod.DecryptData(company.SubItems[3].Text, MainMod.P.ToString()));

                    upd.Items[0].Selected = true;
                    // The confirmation box is matched by its form's type name and answered OK, so
                    // the row is removed.
                    WhenOpen(m => m.GetType().Name == "MessageBoxForm", m => m.DialogResult = DialogResult.OK); // "Confirme a eliminação"
                    Click(f, "butUpdEliminar_Click");
                    Assert.Single(upd.Items);
                    // Only the row added above remains, so the removal took the selected first
                    // row.
                    Assert.Equal("srv2", upd.Items[0].Text);
                }
            });
        }

        [Fact]
        public void ConfigScreenSavesTheFileTheServiceReads()
        {
            WriteSettings(8123, "", "SRV1");
            string files = TempDir("aic_");
            OnUiThread(() =>
            {
                using (frmConfigura f = new frmConfigura())
                {
                    Field<TextBox>(f, "txtHostName").Text = "localhost";
                    Field<TextBox>(f, "txtPortNumber").Text = "8124";
                    Field<TextBox>(f, "txtFilePath").Text = files;
                    Field<TextBox>(f, "txtJalridorURL").Text = "http://127.0.0.1:1/upd";
                    // Saving writes the settings file, which ReadConfig reads back below exactly
                    // as the service does.
                    Click(f, "butGravar_Click");
                }
            });

            Assert.True(ServiceConfig.ReadConfig(out _, out string host, out int port, out string path, out string url,
                out Dictionary<string, WelraNorServer> weg, out Dictionary<string, UpdateSQLServer> upd, out _, out _, out _));
            // A trailing slash is added to the URL on saving or reading ("…/upd" comes back as
            // "…/upd/").
            Assert.Equal(new[] { "localhost", "8124", files, "http://127.0.0.1:1/upd/" }, new[] { host, port.ToString(), path, url });
            Assert.Equal("SRV1", weg["E1"].Server);
            // The company and update server loaded from the file are written back, and both
            // passwords still decrypt to pw1.
            Assert.Equal("pw1", MainMod.DecryptData(weg["E1"].Pwd, MainMod.P.ToString()));
            Assert.Equal("pw1", MainMod.DecryptData(upd["srv1"].Pwd, MainMod.P.ToString()));
        }

        [Fact]
        public void ConfigScreenLanguageSwitchRelabelsTheScreen()
        {
            WriteSettings(8123, "", "SRV1");
            OnUiThread(() =>
            {
                using (frmConfigura f = new frmConfigura())
                {
                    ComboBox lang = Field<ComboBox>(f, "cmbLang");
                    // Setting the selection relabels the screen at once, and relabelling is
                    // checked in both directions.
                    lang.SelectedItem = "EN";
                    Assert.Equal("&Save", Field<Button>(f, "butGravar").Text);
                    Assert.Equal("Host :", Field<Label>(f, "lblHost").Text);
                    Assert.Equal("Database Code", Field<ListView>(f, "lvwWEGEmpresas").Columns[4].Text);
                    lang.SelectedItem = "PT";
                    Assert.Equal("&Gravar", Field<Button>(f, "butGravar").Text);
                    Assert.Equal("Anfitrião :", Field<Label>(f, "lblHost").Text);
                }
            });
        }

        [Fact]
        public void ConfigScreenClosesOnTheServiceExitFile()
        {
            WriteSettings(8123, "", "SRV1");
            // Created in the settings folder, where the screen looks for it.
            string exitFile = m_dir + "\\" + MainMod.SCMExitFileName; // where the service creates it
            OnUiThread(() =>
            {
                frmConfigura f = new frmConfigura();
                bool closed = false;
                f.FormClosed += (s, e) => closed = true;
                f.Show();
                File.Create(exitFile).Close();
                Stopwatch sw = Stopwatch.StartNew();
                // No Application.Run pumps this thread, so DoEvents lets the screen's timer and
                // its closing run. Waiting 20 s covers two of its 10 s looks.
                while (!closed && sw.Elapsed < TimeSpan.FromSeconds(20)) // its timer looks every 10 s
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                // A form that never closed is disposed here so its window does not outlive the
                // test.
                if (!closed) f.Dispose();
                Assert.True(closed);
            });
            // The file is gone after the screen closes, so the screen removed it.
            Assert.False(File.Exists(exitFile));
        }

        // ---------------------------------------------------------------- 002, EAndroidTransfer

        [Fact]
        public void ServiceOpensTheHostWithItsWsdl()
        {
            // A free port keeps the host from colliding with anything else listening.
            int port = StandIn.FreePort();
            WriteSettings(port, "", "SRV1");
            string address = "http://127.0.0.1:" + port + "/AndroidImportService";
            // A ?wsdl asked as soon as the host answers, while OnStart runs, is answered in full too.
            string first = null;
            // OnStart runs on this thread while this thread asks for the description at the same
            // time.
            Thread early = new Thread(() =>
            {
                int wait = 5000;
                // The wait doubles up to 20 s (5, 10, 20, 20, …). The loop ends once an answer
                // arrives or 240 s have passed.
                for (DateTime end = DateTime.Now.AddSeconds(240); first == null && DateTime.Now < end; wait = Math.Min(2 * wait, 20000))
                {
                    // Each try waits a few seconds, longer than the one before (at most 20), so one that gets no answer is
                    // asked again and a slow machine still has the time to open the host and write the description. A refused
                    // connection is asked again after a pause: thousands of refused tries in a row starve the host opening in this process.
                    HttpWebRequest q = (HttpWebRequest)WebRequest.Create(address + "?wsdl");
                    // Timeout bounds getting the response, and ReadWriteTimeout bounds reading its
                    // body.
                    q.Timeout = q.ReadWriteTimeout = wait;
                    try { using (WebResponse a = q.GetResponse()) first = new StreamReader(a.GetResponseStream()).ReadToEnd(); }
                    catch (WebException e) { if (e.Response != null) first = e.Message; else if (e.Status == WebExceptionStatus.ConnectFailure) Thread.Sleep(100); }
                    catch (IOException) { } // the answer's body stopped coming
                }
            });
            early.Start();
            EAndroidTransf svc = new EAndroidTransf();
            // OnStart is not public, so it is called by reflection with no start arguments.
            Call(svc, "OnStart", new object[] { new string[0] });
            try
            {
                early.Join();
                Assert.Contains("IAndroidImport_ServiceVersion_InputMessage", first);
                string wsdl = new WebClient().DownloadString(address + "?wsdl");
                Assert.Contains("IAndroidImport_ServiceVersion_InputMessage", wsdl);
                ChannelFactory<IAndroidImport> cf = new ChannelFactory<IAndroidImport>(new BasicHttpBinding(), address);
                // A client over the plain HTTP binding must get the same version as an in-process
                // instance of the service.
                Assert.Equal(new AndroidImportService.AndroidImport().ServiceVersion(), cf.CreateChannel().ServiceVersion());
                cf.Close();
            }
            finally
            {
                // In finally so the host closes and frees the port even when an assertion fails.
                Call(svc, "OnStop", null);
            }
        }

        [Fact]
        public void ServiceUpdateCheckFetchesANewerPackage()
        {
            string data = TempDir("upd_");
            string www = Directory.CreateDirectory(Path.Combine(data, "www", "pda", "Android", "AndroidImportService")).FullName;
            Directory.CreateDirectory(Path.Combine(data, "services"));
            Directory.CreateDirectory(Path.Combine(data, "packages"));
            File.WriteAllText(Path.Combine(data, "services", "AndroidImportService.txt"), "ServiceVersion=99991231");
            File.WriteAllText(Path.Combine(data, "packages", "pt.test.app.txt"), "PackageVersion=1.0.0\nParent=WelraNor\nParentVersion=2026.1.1\n");
            File.WriteAllText(Path.Combine(www, "SetupAndroidImportService-Silent.exe"), "setup package");
            string setup = m_dir + "\\ServiceUpdate\\SetupAndroidImportService-Silent.exe"; // where the service puts it
            // Deleting the service's copy first means the assertion below can only pass on a fresh
            // download.
            File.Delete(setup);

            Process updateServer = StandIn.UpdateServer(data, out string url);
            try
            {
                // The update servers' SQL server answers nowhere: the check stops there, after the download.
                WriteSettings(StandIn.FreePort(), url, "127.0.0.1," + StandIn.FreePort());
                EAndroidTransf svc = new EAndroidTransf();
                // The first check runs inside OnStart, so by the time OnStop is called it has
                // already fetched the package.
                Call(svc, "OnStart", new object[] { new string[0] }); // the first check runs inside OnStart
                Call(svc, "OnStop", null);
            }
            finally
            {
                updateServer.Kill();
            }

            Assert.Equal("setup package", File.ReadAllText(setup));
            File.Delete(setup);
            Assert.True(ServiceConfig.ReadConfig(out _, out _, out _, out _, out _, out _, out _, out string updWEGVersion, out _, out _));
            // The parent version from the package file (2026.1.1) is written into the settings.
            Assert.Equal("2026.1.1", updWEGVersion);
        }

        // ---------------------------------------------------------------- helpers

        private static void ReadSettings(out string dir, out string host, out int port)
        {
            ServiceConfig.ReadConfig(out dir, out host, out port, out _, out _, out _, out _, out _, out _, out _);
        }

        /// <summary>Writes the settings file: one company E1 and one update server on sqlServer, both with password pw1
        /// stored as the settings screen stores it. Returns the (new) FilePath folder.</summary>
        private string WriteSettings(int port, string url, string sqlServer)
        {
            string files = TempDir("aic_");
            // The same form the screen stores: the encrypted text, UTF-8 encoded, then base64.
            string pwd = Convert.ToBase64String(Encoding.UTF8.GetBytes(MainMod.EncryptData("pw1", MainMod.P.ToString())));
            // One company E1 and one update server, both on sqlServer with login sa. No value is
            // escaped, so the arguments must not hold XML markup.
            File.WriteAllText(m_file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Config><HostName>127.0.0.1</HostName><portnumber>" + port
                + "</portnumber><FilePath>" + files + "</FilePath><JalridorURL>" + url + "</JalridorURL>"
                + "<WelraNorServers><Server><ID>E1</ID><SQLServer>" + sqlServer + "</SQLServer><SQLLogin>sa</SQLLogin><SQLPwd>" + pwd
                + "</SQLPwd><CodEmpresa>7</CodEmpresa><Vendedor>3</Vendedor></Server></WelraNorServers><UpdateSQLServers><Server><SQLServer>"
                + sqlServer + "</SQLServer><SQLLogin>sa</SQLLogin><SQLPwd>" + pwd + "</SQLPwd></Server></UpdateSQLServers>"
                + "<ConvertSQLServers>true</ConvertSQLServers></Config>");
            return files;
        }

        private static T Field<T>(object o, string name)
        {
            // GetField returns null for a name that does not exist, so a wrong name fails here
            // with a NullReferenceException.
            return (T)o.GetType().GetField(name, Members).GetValue(o);
        }

        private static object Call(object o, string method, object[] args)
        {
            // Invoke wraps any exception the method throws in a TargetInvocationException.
            return o.GetType().GetMethod(method, Members).Invoke(o, args);
        }

        /// <summary>Clicks a button through its handler (some of the screen's buttons are hidden).</summary>
        private static void Click(Form f, string handler)
        {
            // Handlers are called with a null sender and empty event arguments, which reaches
            // buttons that are hidden as well.
            Call(f, handler, new object[] { null, EventArgs.Empty });
        }

        /// <summary>Fills the dialog's text boxes (name, value pairs) and clicks its Save button.</summary>
        private static void Save(Form dialog, params string[] values)
        {
            // Values come in name, value pairs; an odd count fails on the missing value.
            for (int i = 0; i < values.Length; i += 2)
                Field<TextBox>(dialog, values[i]).Text = values[i + 1];
            Click(dialog, "butGravar_Click");
        }

        /// <summary>Acts once on the next form that opens modally and matches (a Forms timer runs in its loop).</summary>
        private static void WhenOpen(Func<Form, bool> match, Action<Form> act)
        {
            // A Forms timer ticks on the thread's message loop, including a modal dialog's loop,
            // and this one looks every 100 ms.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (match(f))
                    {
                        // Stopped and disposed before acting: act can block in another modal loop,
                        // where a still-running timer would tick and act twice.
                        t.Stop();
                        t.Dispose();
                        act(f);
                        return;
                    }
                }
            };
            t.Start();
        }

        private static void OnUiThread(Action body)
        {
            Exception error = null;
            // Windows Forms needs an STA thread, and this thread is its UI thread for the whole
            // test.
            Thread t = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // Rethrown on the test's own thread with its first stack trace, so xUnit reports the
            // failure. An exception left on the other thread would not reach xUnit.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
