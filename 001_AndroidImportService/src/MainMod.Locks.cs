using System;
using System.Collections.Generic;

namespace AndroidImportService
{
    public static partial class MainMod
    {
        private static readonly object m_lockLocks = new object();

        /// <summary>
        /// Locks of the mobile invoicing devices, keyed by the lock's key (CLock.chave). A lock
        /// registers itself once it holds its table and removes itself when deleted.
        /// </summary>
        public static Dictionary<string, CLock> dic_locks = new Dictionary<string, CLock>();

        /// <summary>
        /// Registers a lock that now holds its table, under its key.
        /// </summary>
        public static void Regista_Lock(CLock lk)
        {
            lock (m_lockLocks)
            {
                dic_locks[lk.chave] = lk;
            }
        }

        /// <summary>
        /// The licence held by the registered lock of a user; null when the user holds none, so
        /// a licence check made with it fails.
        /// </summary>
        public static FenraTroLic get_LIC_utilizador(string utilizador)
        {
            lock (m_lockLocks)
            {
                foreach (CLock lk in dic_locks.Values)
                {
                    if (lk.LIC != null && string.Equals(lk.Utilizador, utilizador, StringComparison.OrdinalIgnoreCase))
                    {
                        return lk.LIC;
                    }
                }
            }
            return null;
        }
    }
}
