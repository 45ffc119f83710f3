/*
 * Checks that a zipped export from cAUtil, once unzipped, yields one SQLite file holding the
 * seeded client, and that unzipping without overwrite leaves an existing file untouched. Both
 * tests share the SQL Server fixture through JobTestBase and the AUtil collection.
 */
using System.IO;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests
{
    /// <summary>An export the device asks zipped (GetTabelasLista's zip, cAUtil.TabelasListaDevolucoes.cs) leaves the service as the zip of its database.</summary>
    [Collection("AUtil")]
    public class ZipTests : JobTestBase
    {
        public ZipTests(SqlServerFixture fx) : base(fx, "autil_zip") { }

        [Fact]
        public void AZippedExportUnzipsToTheDeviceDatabase()
        {
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('B', '1'); INSERT INTO Clientes (Codigo, Descricao, Situacao) VALUES ('Z1', 'Zoe', 'B')");
            // The table list ";clientes;" asks only for the clients table, and the returned string
            // is the zip's path.
            string path = (string)Invoke(new cAUtil(), "SQLToSQLite_AUtil_OL_GetTabelasLista_AposLicenca", "<ACCESS_CODE>", S, db, U, P, ";clientes;", "", "", "", "op1", "1");
            Assert.Contains("|", WaitExport(path));
            string outDir = Directory.CreateDirectory(Path.Combine(basePath, "out")).FullName;
            // No method follows the initializer, so extraction runs while these properties are
            // set.
            new JalridorUnzip { ZipFile = path, Destination = outDir, FileSpec = "*", OverwriteFlag = true, ActionDZ = JalridorUnzip.def_DZ_UNZIP };
            // Exactly one file must come out of the zip, and it is queried as the database for
            // Z1's name.
            Assert.Equal("Zoe", One(Assert.Single(Directory.GetFiles(outDir, "*", SearchOption.AllDirectories)), "Select Descricao from Clientes where Codigo='Z1'"));
        }

        [Fact]
        public void UnzipWithoutOverwriteKeepsAnExistingFile()
        {
            string zip = Path.Combine(basePath, "a.zip");
            using (Ionic.Zip.ZipFile z = new Ionic.Zip.ZipFile(zip))
            {
                z.AddEntry("a.txt", "new");
                z.Save();
            }
            string outDir = Directory.CreateDirectory(Path.Combine(basePath, "out")).FullName;
            File.WriteAllText(Path.Combine(outDir, "a.txt"), "old");
            // With OverwriteFlag false, the clash with the existing a.txt must raise an exception
            // of any type.
            Assert.ThrowsAny<System.Exception>(() => new JalridorUnzip { ZipFile = zip, Destination = outDir, FileSpec = "*", OverwriteFlag = false, ActionDZ = JalridorUnzip.def_DZ_UNZIP });
            Assert.Equal("old", File.ReadAllText(Path.Combine(outDir, "a.txt")));
        }
    }
}
