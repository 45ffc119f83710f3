/*
 * A ComboBox that cannot be typed into, filled from one key:text string, which exposes the
 * selected key and reports it to subscribers. Setting Lista splits the string into parallel key
 * and text lists, shows the texts and selects the first key. Chave maps between keys and the
 * selected index, and every selection change raises onSelClick with the key.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AndroidImportService
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class eCombo : System.Windows.Forms.ComboBox
    {
        private string mLista = "";

        public eCombo()
        {
            InitializeComponent();

            this.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            // 
            // eCombo
            // 

            this.SuspendLayout();
            this.SelectedIndexChanged += this.eCombo_SelectedIndexChanged;

            this.ResumeLayout(false);

        }

        private List<string> aChaves;
        private List<string> aTextos;

        /// <summary>
        /// The whole list is rebuilt each time this is set. For example, "1:Sim;2:Nao;" gives keys
        /// ["1","2"] and texts ["Sim","Nao"], and "1" is then selected.
        /// </summary>
        public string Lista
        {
            get { return mLista; }
            set
            {
                mLista = value;

                initCombo();
            }
        }

        public string Chave
        {
            get 
            {
                string s = "";
                if (aChaves != null)
                {
                    if (aChaves.Count > 0)
                    {
                        // aChaves and Items are filled from the same loop, so SelectedIndex points
                        // at the matching key in both.
                        s = aChaves[this.SelectedIndex];
                    }
                }
                return s;
            }
            set
            {
                int i = -1;

                if (aChaves != null)
                {
                    for (int k = 0; k < aChaves.Count; k++)
                    {
                        // Matching trims and lowercases both sides, so " ABC" finds key "abc". If
                        // no key matches, the current selection stays as it is.
                        if (aChaves[k].Trim().ToLower().Equals(value.Trim().ToLower()) == true)
                        {
                            i = k;
                            break;
                        }
                    }
                }

                if (i >= 0) 
                {
                    try
                    {
                        this.SelectedIndex = i;

                        if (bs != null)
                        {
                            // If the index changes, SelectedIndexChanged has already called the
                            // handlers, so this call passes the same key to them a second time.
                            bs(this, aChaves[i]);
                        }
                    }
                    catch { }
                }
            }
        }

        public string Texto
        {
            get
            {
                return this.Text;
            }
        }


        private void initCombo()
        {
            try
            {
                aChaves = new List<string>();
                aTextos = new List<string>();

                string[] cs;
                foreach (string ss in mLista.Split(';'))
                {
                    if (ss.Trim().Length == 0) continue;

                    // Only the first two parts are used, so "a:b:c" gives key "a" and text "b". An
                    // entry without ':' throws, the catch below ends parsing, and the old Items
                    // remain.
                    cs = ss.Split(':');
                    aChaves.Add(cs[0]);
                    aTextos.Add(cs[1]);
                }
                this.Items.Clear();
                this.Items.AddRange(aTextos.ToArray());
                // An empty Lista makes aChaves[0] throw after Items has been cleared, so the combo
                // is left empty with nothing selected.
                this.Chave = aChaves[0];
            }
            catch { }
        }

        private void eCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (bs != null)
            {
                bs(this, aChaves[this.SelectedIndex]);
            }
        }

        public delegate void onSelClickEventHandler(object Sender, string Chave);
        private onSelClickEventHandler bs;
        public event onSelClickEventHandler onSelClick
        {
            add { bs += value; }
            remove { bs -= value; }
        }

    }
}
