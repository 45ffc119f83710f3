using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        System.Timers.Timer tmrCheck_AUTIL_LockProcesso = null;

        /// <summary>
        /// Registers the quantity in chunks of at most quantMult, one
        /// AUtil_ConfDocCli_RegistaLinha_int call per chunk, and returns each chunk's result on its
        /// own line; a quantity of zero or less registers nothing and returns an empty string.
        /// </summary>
        public string AUtil_ConfDocCli_RegistaLinha(string i_pp, string i_ser, string i_db, string i_l, string i_p, string util, string prefac_tipo, string prefac_numero, string prefac_ano, string pro_arm, string pro_loc, string produto, decimal quantrecolher, string lote, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string fornece, string saft_serialnumber, string udi, string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional, decimal quantMult)
        {
            StringBuilder _ret = new StringBuilder();

            Decimal quantPorRegistar = quantrecolher;
            while (quantPorRegistar > 0)
            {
                Decimal quantserie = quantMult;
                // A non-positive quantMult registers everything at once, and a short last chunk
                // takes the remainder: 10 with quantMult 4 gives 4, 4, then 2.
                if (quantserie <= 0 || quantPorRegistar - quantserie < 0)
                {
                    quantserie = quantPorRegistar;
                }
                
                string iret = AUtil_ConfDocCli_RegistaLinha_int(i_pp, i_ser, i_db, i_l, i_p, util, prefac_tipo, prefac_numero, prefac_ano, pro_arm, pro_loc, produto, quantserie, lote, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornece, saft_serialnumber, udi, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional);
                // A result starting with "exp_" or "exi_" undoes every chunk already registered,
                // and the method returns only that result.
                if (iret.StartsWith("exp_") || iret.StartsWith("exi_"))
                {
                    string[] separatingStrings = { "\r\n", "\n" };
                    string[] split_iret = _ret.ToString().Split(separatingStrings, System.StringSplitOptions.RemoveEmptyEntries);
                    for (int s = 0; s < split_iret.Length; s++)
                    {
                        if (split_iret[s].Length > 0)
                        {
                            // The text after the first ':' of each earlier result is passed as the
                            // line to delete; a result without ':' is passed whole, since IndexOf
                            // gives -1.
                            string itemsn = split_iret[s].Substring(split_iret[s].IndexOf(":") + 1);
                            AUtil_ConfDocCli_EliminaLinha(i_pp, i_ser, i_db, i_l, i_p, util, prefac_tipo, prefac_numero, prefac_ano, itemsn);
                        }
                    }
                    _ret = new StringBuilder();
                    _ret.Append(iret);
                    break;
                }
                // One result per line is what lets the rollback above split them back apart.
                _ret.AppendLine(iret);
                quantPorRegistar -= quantserie;
            }

            return _ret.ToString();
        }
    }
}
