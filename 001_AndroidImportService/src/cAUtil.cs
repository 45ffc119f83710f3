/*
 * Declares two private fields for the partial class cAUtil: a background worker and a
 * System.Timers timer.
 */
using System.ComponentModel;
using System.Timers;

namespace AndroidImportService
{

    public partial class cAUtil
    {
#pragma warning disable CS0169 // The field 'cAUtil.bgwLoadDB' is never used
        private BackgroundWorker bgwLoadDB;
#pragma warning restore CS0169 // The field 'cAUtil.bgwLoadDB' is never used

        /// <summary>
        /// This Timer is System.Timers.Timer, whose Elapsed handlers run on thread-pool threads.
        /// </summary>
        private Timer tmrCheck_AUTIL_LockUser;
    }
}
