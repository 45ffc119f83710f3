/*
 * Declares a BackgroundWorker field shared across this partial class's other declarations.
 */
using System.ComponentModel;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class cMobilVet
    {
        private BackgroundWorker bgwLoadDB;
    }
}
