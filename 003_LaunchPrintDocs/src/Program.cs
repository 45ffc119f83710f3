/*
 * Decodes a single Base64 command-line argument as UTF-8 text, splits it into fields on a fixed
 * separator, and uses the first field as a command name to pick one cPrintDocs operation. The
 * remaining fields are copied by position into local strings, and some are parsed as booleans,
 * before that one method is called with them. Each command reads its own fixed layout of
 * positions, so the sender must order fields exactly as the matching branch expects. Only failures
 * inside the dispatch are caught and reported by printing the exception message to the console.
 */
using System;
using System.Text;

namespace LaunchPrintDocs
{
    class Program
    {
        /// <summary>
        /// Literal separator placed between fields in the decoded payload; the sender must join its
        /// fields with exactly this string.
        /// </summary>
        private static string mSepConsola = "<@§£>";

        static void Main(string[] args)
        {
            string pData = "";
            // The first argument must be present; with no arguments this indexing throws before
            // the try block, so the console handler below never sees it.
            pData = args[0];

            // Invalid Base64 throws a FormatException here, which is also outside the try block.
            byte[] decodedBytes = System.Convert.FromBase64String(pData);
            string decodedString = System.Text.Encoding.UTF8.GetString(decodedBytes);

            string[] lADados;
            string lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim, lRepasse, lURLHomo, lURLProd;
            string lPapvalbeNia, lPapelCartao, lFormatVia, lFormatSegViaAposExp, lSegViaMesmo, lOrdenado, lUsaHomo;
            string lNomeArq;

            string lConsolida, lTipoOpe;
            string lNaoDataProcessamento, lNaoCnab;
            string lCodigoFed, lGerarLan, lTaxaForcada;
            string lCarteira, lNossoNumero;
            Boolean lBool, lBoolX, lBoolY;
            GARRITIX_PrintDocs.cPrintDocs oCPrintDocs;

            // StringSplitOptions.None keeps empty fields, so positions stay fixed even when a
            // value is blank; for example, "A<@§£><@§£>B" yields three fields with an empty middle
            // one.
            lADados = decodedString.Split(new string[] { mSepConsola }, StringSplitOptions.None);
            lSystem = ""; lExtensao = ""; lParceiro = ""; lTipo = ""; lDataIni = ""; lDataFim = "";
            lURLHomo = ""; lURLProd = ""; lConsolida = ""; lTipoOpe = ""; lNaoDataProcessamento = ""; lTaxaForcada = "";
            lGerarLan = ""; lNossoNumero = ""; lNaoCnab = ""; lCodigoFed = "";
            lNomeArq = ""; lRepasse = ""; lCarteira = "";
            lPapvalbeNia = ""; lPapelCartao = ""; lUsaHomo = "";
            lFormatVia = "";
            lFormatSegViaAposExp = "";
            lSegViaMesmo = "";
            lOrdenado = "";
            // The flag defaults to false, and any branch that does not parse it leaves it that
            // way.
            lBool = false;
            try
            {
                // The command comparison upper-cases the first field, so "garritix" also matches;
                // this layout reads indices 0 to 19, so it needs at least 20 fields, and any extra
                // fields are ignored.
                if (lADados[0].ToUpper().Equals("GARRITIX"))
                {
                    lSystem = lADados[1];
                    lExtensao = lADados[2];
                    lParceiro = lADados[3];
                    lTipo = lADados[4];
                    lDataIni = lADados[5];
                    lDataFim = lADados[6];
                    lPapvalbeNia = lADados[7];
                    lPapelCartao = lADados[8];
                    lRepasse = lADados[9];
                    lURLHomo = lADados[10];
                    lURLProd = lADados[11];
                    lConsolida =  lADados[12];
                    lTipoOpe = lADados[13];
                    lNaoDataProcessamento = lADados[14];
                    lNaoCnab = lADados[15];
                    lGerarLan = lADados[16];
                    // TryParse accepts "true" or "false" in any letter case, and sets the flag to
                    // false for anything else, such as "1" or an empty field.
                    bool.TryParse(lADados[17], out lBool);
                    lTaxaForcada = lADados[18];
                    bool.TryParse(lADados[19], out lBoolX);
                    // A fresh cPrintDocs instance is created for each call, so no state is carried
                    // between commands in this program.
                    oCPrintDocs = new GARRITIX_PrintDocs.cPrintDocs();

                    oCPrintDocs.ImpDoc(lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim
                        , lPapvalbeNia, lPapelCartao, lRepasse, lURLHomo, lURLProd, lConsolida, lTipoOpe, lNaoDataProcessamento
                        , lNaoCnab, lGerarLan, lBool, lTaxaForcada, lBoolX);
                }
                else if (lADados[0].ToUpper().Equals("WEGSENDMAIL"))
                {
                    // This mail command reads indices 1 to 10, so the payload needs at least 11
                    // fields.
                    lSystem = lADados[1];
                    lExtensao = lADados[2];
                    lParceiro = lADados[3];
                    lTipo = lADados[4];
                    lDataIni = lADados[5];
                    lDataFim = lADados[6];
                    lCarteira = lADados[7];
                    lNomeArq = lADados[8];
                    lCodigoFed = lADados[9];
                    lNossoNumero = lADados[10];

                    oCPrintDocs = new GARRITIX_PrintDocs.cPrintDocs();
                    oCPrintDocs.SendMail(lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim
                                        , lCarteira, lNomeArq, lCodigoFed, lNossoNumero);
                }
                else if (lADados[0].ToUpper().Equals("WEGEXTCLI"))
                {
                    // This layout reads up to index 11, so it needs at least 12 fields; two
                    // booleans come from indices 10 and 11.
                    lSystem = lADados[1];
                    lExtensao = lADados[2];
                    lParceiro = lADados[3];
                    lTipo = lADados[4];
                    lDataIni = lADados[5];
                    lDataFim = lADados[6];
                    lPapvalbeNia = lADados[7];
                    lConsolida =  lADados[8];
                    lUsaHomo = lADados[9];
                    bool.TryParse(lADados[10], out lBool);
                    bool.TryParse(lADados[11], out lBoolX);
                    oCPrintDocs = new GARRITIX_PrintDocs.cPrintDocs();
                    oCPrintDocs.ImpExtracto(lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim
                                        , lPapvalbeNia, lConsolida, lUsaHomo, lBool, lBoolX);
                }
                else if (lADados[0].ToUpper().Equals("WEGDIAMOVCLI"))
                {
                    // This layout needs at least 11 fields, with the only boolean taken from index
                    // 10.
                    lSystem = lADados[1];
                    lExtensao = lADados[2];
                    lParceiro = lADados[3];
                    lTipo = lADados[4];
                    lDataIni = lADados[5];
                    lDataFim = lADados[6];
                    lCarteira = lADados[7];
                    lConsolida =  lADados[8];
                    lUsaHomo = lADados[9];
                    bool.TryParse(lADados[10], out lBoolY);
                    oCPrintDocs = new GARRITIX_PrintDocs.cPrintDocs();
                    oCPrintDocs.ImpDiario(lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim
                                        , lCarteira, lConsolida, lUsaHomo, lBoolY);
                }
                else if (lADados[0].ToUpper().Equals("WEGPRESTACONTAS"))
                {
                    // This layout needs at least 13 fields; indices 7 to 9 hold the three format
                    // values that only this branch reads.
                    lSystem = lADados[1];
                    lExtensao = lADados[2];
                    lParceiro = lADados[3];
                    lTipo = lADados[4];
                    lDataIni = lADados[5];
                    lDataFim = lADados[6];
                    lFormatVia = lADados[7];
                    lFormatSegViaAposExp = lADados[8];
                    lSegViaMesmo = lADados[9];
                    lConsolida = lADados[10];
                    lUsaHomo = lADados[11];
                    bool.TryParse(lADados[12], out lBoolY);
                    oCPrintDocs = new GARRITIX_PrintDocs.cPrintDocs();
                    oCPrintDocs.ImpPrestacaoContas(lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim
                                        , lFormatVia, lFormatSegViaAposExp, lSegViaMesmo, lConsolida, lUsaHomo, lBoolY);
                }
                else if (lADados[0].ToUpper().Equals("WEGMOVPROCLI"))
                {
                    // This layout needs at least 12 fields, with the ordering value at index 8 and
                    // the boolean at index 11.
                    lSystem = lADados[1];
                    lExtensao = lADados[2];
                    lParceiro = lADados[3];
                    lTipo = lADados[4];
                    lDataIni = lADados[5];
                    lDataFim = lADados[6];
                    lPapvalbeNia = lADados[7];
                    lOrdenado = lADados[8];
                    lConsolida =  lADados[9];
                    lUsaHomo = lADados[10];
                    bool.TryParse(lADados[11], out lBoolY);
                    oCPrintDocs = new GARRITIX_PrintDocs.cPrintDocs();
                    oCPrintDocs.ImpHistProCli(lSystem, lExtensao, lParceiro, lTipo, lDataIni, lDataFim
                                        , lPapvalbeNia, lOrdenado, lConsolida, lUsaHomo, lBoolY);
                }
            }
            catch (Exception e)
            {
                // A payload with too few fields for its command ends up here as an
                // index-out-of-range message; an unknown command matches no branch and produces no
                // output at all.
                Console.WriteLine(e.Message);
            }
        }
    }
}
