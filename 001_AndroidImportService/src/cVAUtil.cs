/*
 * Declares, without creating them, a System.Timers.Timer and a BackgroundWorker as fields of the
 * partial class cVAUtil.
 */
using System.Windows.Forms;
using System.ServiceModel;
using System.Data.SQLite;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Principal;
using System.ComponentModel;
using Ionic.Zip;
using System.Timers;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        #region System Timer
        /// <summary>
        /// Unless SynchronizingObject is set, this timer raises Elapsed on a thread-pool thread.
        /// </summary>
        System.Timers.Timer tmrCheck_VAUTIL_LockUser;
        BackgroundWorker bgwLoadDB;
        #endregion
    }
}
