using System;
using System.Collections.Generic;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// Verba licences held by the devices, one per terminal, filled only by the licence code
        /// once a licence check passes, and emptied by its timer.
        /// </summary>
        public static List<ListaLicsVerba> m_listaLics_Verba = new List<ListaLicsVerba>();

        /// <summary>
        /// A Verba licence held by a terminal, with the time of its last check-in.
        /// </summary>
        public class ListaLicsVerba
        {
            public CVerbaLic lic;
            public string id;
            public DateTime lastCheckin;

            public ListaLicsVerba(CVerbaLic lic, string id)
            {
                this.lic = lic;
                this.id = id;
                this.lastCheckin = DateTime.Now;
            }
        }
    }
}
