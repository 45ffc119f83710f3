/*
 * Exercises the service's file operations on a temporary folder that the constructor sets as
 * MainMod.FilePath and settingsdir, and Dispose clears and deletes again. Those settings are
 * static, which is why the class sits in the "Settings file" collection: xUnit then runs it apart
 * from the other classes that set them. Each test writes files with Put, calls AndroidImport and
 * checks the "name|size" answers, base64 chunks, deletions and uploads; the last tests check how
 * each operation refuses a name that leads out of the folder.
 */
using System;
using System.IO;
using System.Text;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// Region "TORDAREX Antigo": the file transport every export and import of the devices goes through, on the
    /// service's file folder (MainMod.FilePath, a temporary folder here). SendFileChunk's test goes through the
    /// WCF channel (ServiceContractTests).
    /// </summary>
    [Collection("Settings file")]
    public class FileTransferTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string m_base = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tordarex_ft_" + Guid.NewGuid().ToString("N"))).FullName;

        public FileTransferTests()
        {
            MainMod.FilePath = m_base;
            MainMod.settingsdir = m_base;
        }

        public void Dispose()
        {
            MainMod.FilePath = null;
            MainMod.settingsdir = null;
            // An IOException while deleting, such as a file still held open, is swallowed so
            // clean-up never fails the test.
            try { Directory.Delete(m_base, true); } catch (IOException) { }
        }

        private string Put(string name, string content)
        {
            string full = Path.Combine(m_base, name);
            File.WriteAllText(full, content);
            return full;
        }

        [Fact]
        public void CheckFile_GivesTheNameUnderTheFolderAndTheSize()
        {
            Put("exp1.db3", "0123456789");
            // The call gets a full path with a backslash; the answer is the name below the folder
            // plus "|" and the length, 10 bytes here.
            Assert.Equal("exp1.db3|10", new AndroidImportService.AndroidImport().CheckFile(0, m_base + "\\exp1.db3"));
        }

        [Fact]
        public void CheckFile_New_HandsOverABuildErrorOnceThenAnswersNotReady()
        {
            string fn = m_base + "\\failed.db3";
            // preparedb_erros is a static dictionary keyed by the full file name: the first call
            // hands the stored error over and the second finds nothing and answers "0".
            MainMod.preparedb_erros[fn] = "exp_build failed";
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            Assert.Equal("exp_build failed", svc.CheckFile_New(0, fn));
            Assert.Equal("0", svc.CheckFile_New(0, fn));
        }

        [Fact]
        public void GetFileSize_GivesTheLength()
        {
            Assert.Equal("7", new AndroidImportService.AndroidImport().GetFileSize(Put("s.db3", "1234567")));
        }

        [Fact]
        public void GetFileChunk_CutsTheBase64OfTheWholeFile()
        {
            Put("c.db3", "abcdef"); // base64 "YWJjZGVm"
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // Offset and length count base64 characters of the whole file: "abcdef" encodes to 8
            // characters, so 0..4 gives "YWJj" ("abc") and 4..8 gives "ZGVm" ("def").
            Assert.Equal("YWJj", svc.GetFileChunk("c.db3", 0, 4));
            Assert.Equal("ZGVm", svc.GetFileChunk("c.db3", 4, 4));
        }

        [Fact]
        public void GetFileChunk_New_ReadsByByteOffsetAndPadsTheLastChunk()
        {
            Put("n.db3", "abcde");
            // Here the offset counts bytes: from byte 3 of "abcde" only 'd' and 'e' remain, and
            // the 4-byte chunk is padded with two zero bytes before encoding.
            Assert.Equal(Convert.ToBase64String(new byte[] { (byte)'d', (byte)'e', 0, 0 }), new AndroidImportService.AndroidImport().GetFileChunk_New("n.db3", 3, 4));
        }

        [Fact]
        public void KillFile_DeletesTheFileInTheFolder()
        {
            string full = Put("k.db3", "x");
            new AndroidImportService.AndroidImport().KillFile("k.db3");
            Assert.False(File.Exists(full));
        }

        [Fact]
        public void DeviceDBToSRV_WritesTheUploadedDatabase()
        {
            byte[] data = Encoding.ASCII.GetBytes("SQLite format 3");
            // The bytes are written unchanged under the given name and the answer is "0".
            Assert.Equal("0", new AndroidImportService.AndroidImport().DeviceDBToSRV(451263, "", "", "", "", "dev.db3", data));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_base, "dev.db3")));
        }

        [Fact]
        public void CheckUpdateFile_And_GetUpdateChunk_WorkOnTheFullPathOfADownload()
        {
            // RequestDownload_New answers "OK_<full path>" of the package kept in the settings folder's TempApk.
            Directory.CreateDirectory(Path.Combine(m_base, "TempApk"));
            string apk = Put(Path.Combine("TempApk", "app_1.0.apk"), "PK-apk-bytes");
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // Unlike CheckFile, the answer carries the full path given; the chunk from byte 3, 3
            // long, of "PK-apk-bytes" is "apk".
            Assert.Equal(apk + "|12", svc.CheckUpdateFile(0, apk));
            Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("apk")), svc.GetUpdateChunk(apk, 3, 3));
        }

        // ---------------------------------------------------------------- rules and error paths

        [Fact]
        public void NamesThatLeaveTheFolderAreRefused()
        {
            string outside = Path.Combine(Path.GetDirectoryName(m_base), Path.GetFileName(m_base) + "_out.db3");
            // Files beside the folder with content "keep" show afterwards that no refused call
            // read or overwrote them.
            File.WriteAllText(outside, "keep");
            string outsideApk = Path.ChangeExtension(outside, ".apk");
            File.WriteAllText(outsideApk, "keep");
            try
            {
                string escape = "..\\" + Path.GetFileName(outside);
                AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();

                // The operations refuse in three ways: these answer exp_, KillFile and
                // GetFileChunk throw UnauthorizedAccessException, and DeviceDBToSRV answers with
                // error text other than "0".
                Assert.StartsWith("exp_", svc.SendFileChunk(escape, 0, 1, new byte[] { 65 }));
                Assert.StartsWith("exp_", svc.GetFileChunk_New(escape, 0, 4));
                Assert.StartsWith("exp_", svc.GetFileChunk_New(outsideApk, 0, 4));
                Assert.StartsWith("exp_", svc.GetUpdateChunk(outsideApk, 0, 4));
                Assert.Throws<UnauthorizedAccessException>(() => svc.KillFile(escape));
                Assert.Throws<UnauthorizedAccessException>(() => svc.GetFileChunk(escape, 0, 4));
                string r = svc.DeviceDBToSRV(451263, "", "", "", "", escape, new byte[] { 65 });
                Assert.NotEqual("0", r); // the raw error text
                Assert.Equal("keep", File.ReadAllText(outside));
            }
            finally
            {
                File.Delete(outside);
                File.Delete(outsideApk);
            }
        }

        [Fact]
        public void DeviceDBToSRV_WithAWrongPassPhraseWritesNothing()
        {
            // The first argument 1 still gets "0"; only the missing file shows that nothing was
            // written.
            Assert.Equal("0", new AndroidImportService.AndroidImport().DeviceDBToSRV(1, "", "", "", "", "nopp.db3", new byte[] { 1 }));
            Assert.False(File.Exists(Path.Combine(m_base, "nopp.db3")));
        }
    }
}
