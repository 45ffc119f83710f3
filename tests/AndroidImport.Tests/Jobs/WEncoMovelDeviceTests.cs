using System.IO;
using System.Reflection;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// The device imports of TORDAREX VENDEDORES (cWEncoMovel) stand behind the WelraNor licence, which refuses here
    /// (LicenceGateTests). Past it each joins the device's file name to the service's folder and refuses a name that
    /// resolves outside it; that check is run here as the imports run it.
    /// </summary>
    public class WEncoMovelDeviceTests : JobTestBase
    {
        public WEncoMovelDeviceTests(SqlServerFixture fx) : base(fx, "wencodevice") { }

        static bool Check(string method, string folder, string file) =>
            (bool)typeof(cWEncoMovel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { folder, file });

        [Theory]
        [InlineData("FicheiroDentroDaPasta")] // WEncoMovel_DeviceToSQL
        [InlineData("PathInBaseFolder")] // WEncoMovelInv_DeviceToSQL, DeviceToSQLInv
        public void TheDeviceImportsTakeAFileInsideTheServiceFolderAndRefuseOneOutside(string check)
        {
            string folder = MainMod.GetServerBasePath();
            Assert.True(Check(check, folder, folder + "\\" + "inv.db3"));
            Assert.False(Check(check, folder, folder + "\\" + "..\\" + Path.GetFileName(folder) + "_out.db3"));
            Assert.False(Check(check, folder, folder + "\\"));
        }
    }

    /// <summary>The images export (cWEncoMovel.SQLToSQLite_WEncoMovelImg) on a company database whose name holds a hyphen.</summary>
    [Collection("Settings file")]
    public class WEncoMovelImgDatabaseNameTests : JobTestBase
    {
        public WEncoMovelImgDatabaseNameTests(SqlServerFixture fx) : base(fx, "Loja-2") { }

        [Fact]
        public void SQLToSQLite_WEncoMovelImg_BuildsTheFileForADatabaseNameWithAHyphen()
        {
            ExportJob("G3", "INSERT INTO PDA_Config (Vendedor, NomeEmpresa, VendedorDescricao, DecimaisPreco) VALUES ('G3', 'Shop G3', 'Seller G3', 2)");
            string path = svc.SQLToSQLite_WEncoMovelImg("142536", "G3", "", S, db, U, P);
            Assert.StartsWith(path.Substring(basePath.Length + 1) + "|", WaitExport(path));
        }
    }
}
