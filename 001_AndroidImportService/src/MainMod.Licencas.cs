using System;
using System.Collections.Generic;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// Licences held by the devices, one per terminal. The licence code adds an entry only
        /// after the licence check passes, and the licence timer removes it when the terminal
        /// stops checking in. Nothing is put here beforehand.
        /// </summary>
        public static List<ListaLics> m_listaLics = new List<ListaLics>();

        /// <summary>
        /// A licence held by a terminal, with the time of its last check-in.
        /// </summary>
        public class ListaLics
        {
            public FenraTroLic lic;
            public string id;
            public DateTime lastCheckin;

            public ListaLics(FenraTroLic lic, string id)
            {
                this.lic = lic;
                this.id = id;
                this.lastCheckin = DateTime.Now;
            }
        }
    }
}
