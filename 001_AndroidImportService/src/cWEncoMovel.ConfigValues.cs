using System;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// One UtilConfig_Div setting (Chave, Conteudo, TipoConteudo) of the frmPDA_JOBS form.
        /// Value holds Conteudo converted by its TipoConteudo tag, in the same way as
        /// FenraTroGest.UtilConfig_Div_Retorna_var: "Integer" gives an int, "Long" a long,
        /// "Currency" a decimal, "Single"/"Double" a double, "Boolean" a bool, anything else the
        /// text as it is.
        /// </summary>
        private class ConfigValues
        {
            private readonly string mKey;
            private readonly object mValue;

            public ConfigValues(string chave, string conteudo, string tipoConteudo)
            {
                mKey = chave;

                switch (tipoConteudo)
                {
                    case "Currency":
                        mValue = MainMod.drdecimal(conteudo);
                        break;
                    case "Integer":
                        mValue = MainMod.drint(conteudo);
                        break;
                    case "Long":
                        mValue = MainMod.drlong(conteudo);
                        break;
                    case "Single":
                    case "Double":
                        mValue = MainMod.drdouble(conteudo);
                        break;
                    case "Boolean":
                        mValue = Convert.ToBoolean(conteudo);
                        break;
                    default:
                        mValue = Convert.ToString(conteudo);
                        break;
                }
            }

            /// <summary>
            /// The setting's Chave as stored (original case).
            /// </summary>
            public string Key
            {
                get { return mKey; }
            }

            public object Value
            {
                get { return mValue; }
            }
        }
    }
}
