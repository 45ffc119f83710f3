using System.IO;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests
{
    /// <summary>The device databases leave the service zipped (cAUtil.32) and come back to be unzipped.</summary>
    public class ZipTests
    {
        [Fact]
        public void ZipThenUnzipGivesBackTheDatabaseFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ziptest_" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string db3 = Path.Combine(dir, "device.db3");
            File.WriteAllText(db3, "SQLite format 3 and some rows");

            JalridorZip zip = new JalridorZip();
            zip.ZipFile = db3 + ".zip";
            zip.ItemList = db3;
            zip.ActionDZ = JalridorZip.def_DZ_ZIP;
            Assert.True(File.Exists(db3 + ".zip"));

            string outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            JalridorUnzip unzip = new JalridorUnzip();
            unzip.ZipFile = db3 + ".zip";
            unzip.Destination = outDir;
            unzip.FileSpec = "*";
            unzip.OverwriteFlag = true;
            unzip.ActionDZ = JalridorUnzip.def_DZ_UNZIP;

            Assert.Equal("SQLite format 3 and some rows", File.ReadAllText(Path.Combine(outDir, "device.db3")));
        }
    }
}
