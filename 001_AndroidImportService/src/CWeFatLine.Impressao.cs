using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Printing and reports: the pre-print checks of the business class, the print dialog data,
    /// the server's printers, and the data of the statement, daily journal, accountability and
    /// product history reports ("iERRO>sERRO~cabecalho¿linhas"). Output (a PDF, a printer, direct
    /// printing, mail) is made by the report program, LaunchPrintDocs.exe beside the service.
    /// </summary>
    public partial class CWeFatLine
    {
        /// <summary>
        /// Pre-print checks of a closed document (Assinatura_ImprimeDoc: year, layout, signature,
        /// AT code, hash, exemptions, QR code). Answers "" when it may print, otherwise the
        /// business class's "exp_"/"exi_" message.
        /// </summary>
        public string WeFatLine_VerificacoesImpressao(string pp, string s, string db, string u, string p, string utilizador, string tipo, string numero, string ano, string papel, bool ignoraavisos)
        {
            return Executa(pp, s, db, u, p, conn => VerificaImpressao(conn, tipo, numero, ano, papel, ignoraavisos));
        }

        private static string VerificaImpressao(SqlConnection conn, string tipo, string numero, string ano, string papel, bool ignoraavisos)
        {
            try
            {
                return FenraTroGest.Assinatura_ImprimeDoc(conn, tipo, numero, ano, papel, ignoraavisos) ? "" : "exp_O documento não pode ser impresso!";
            }
            catch (Exception ex)
            {
                return ex.Message.StartsWith("ex") ? ex.Message : string.Format("exp_{0}", ex.Message);
            }
        }

        /// <summary>
        /// Data of the print dialog: the print layouts (PDocumentos) and the customer's latest
        /// documents of the type. Answers JSON {Papeis, Documentos}.
        /// </summary>
        public string WeFatLine_GetDadosPrintDialog(string pp, string s, string db, string u, string p, string db3_prefix, string tipo, string cliente)
        {
            return Executa(pp, s, db, u, p, conn =>
            {
                Dictionary<string, object> res = new Dictionary<string, object>();
                List<string> papeis = new List<string>();
                foreach (DataRow dr in LeTabela(conn, null, "Select Codigo from PDocumentos with (nolock) Order By Codigo").Rows)
                {
                    papeis.Add(dr["Codigo"].ToString());
                }
                res["Papeis"] = papeis;
                res["Documentos"] = ParaLista(LeTabela(conn, null, "Select Top 20 Tipo, Numero, Ano, Data, TotalDoc from MovCliente with (nolock) Where Tipo=@tipo and Codigo=@cliente Order By Data Desc, Numero Desc",
                    Par("@tipo", SqlDbType.VarChar, 3, tipo), Par("@cliente", SqlDbType.VarChar, 10, cliente)));
                return ParaJson(res);
            });
        }

        /// <summary>
        /// Print of a closed document: runs the pre-print checks (warnings accepted), has the report
        /// program print it (GARRITIX, for printername or directprinter) and mail it (WEGSENDMAIL to the
        /// customer's Email, for sendmail), and records the print on the header (DataPrint,
        /// TotalDocPrint). Answers "" or "exp_".
        /// </summary>
        public string WeFatLine_PrintPDFDoc(string pp, string s, string db, string u, string p, string utilizador, string tipo, string numero, string data, string cliente,
            string papel, string printername, bool directprinter, bool sendmail, string cambio)
        {
            return Executa(pp, s, db, u, p, conn =>
            {
                string ano = AnoDe(data);
                string r = VerificaImpressao(conn, tipo, numero, ano, papel, true);
                if (r.Length == 0 && ((printername ?? "").Trim().Length > 0 || directprinter))
                {
                    r = LancaImpressao("GARRITIX", "", "pdf", cliente, tipo, data, data, "", papel, "", "", "", "", "", "", "", "", "", cambio, "");
                }
                if (r.Length == 0 && sendmail)
                {
                    string email = Convert.ToString(LeValor(conn, null, "Select Email from Clientes with (nolock) Where Codigo=@cliente", Par("@cliente", SqlDbType.VarChar, 10, cliente)));
                    r = LancaImpressao("WEGSENDMAIL", "", "pdf", cliente, tipo, data, data, email, "", "", numero);
                }
                if (r.Length > 0)
                {
                    return r;
                }
                ExecutaSQL(conn, null, "Update MovCliente Set DataPrint=getdate(), TotalDocPrint=TotalDoc Where Tipo=@tipo and Numero=@numero and Ano=@ano and Codigo=@cliente",
                    Par("@tipo", SqlDbType.VarChar, 3, tipo), Par("@numero", SqlDbType.VarChar, 8, numero), Par("@ano", SqlDbType.VarChar, 4, ano), Par("@cliente", SqlDbType.VarChar, 10, cliente));
                return "";
            });
        }

        /// <summary>The printers installed on the server, as a JSON list.</summary>
        public string WeFatLine_GetPrinters(string pp)
        {
            if (!PassaPP(pp))
            {
                return "exp_invalid";
            }
            List<string> lista = new List<string>();
            try
            {
                foreach (string impressora in PrinterSettings.InstalledPrinters)
                {
                    lista.Add(impressora);
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            return ParaJson(lista);
        }

        /// <summary>
        /// Runs a report query and answers it as a list with its header, after the report program's
        /// run with the fields of impressao (none when null); its error answers RespostaErro.
        /// </summary>
        private static string Relatorio(string pp, string s, string db, string u, string p, string utilizador, string[] impressao, Func<SqlConnection, FenraTroGest, Dictionary<string, object>, DataTable> trabalho)
        {
            return ExecutaLista(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                Dictionary<string, object> cab = new Dictionary<string, object>();
                DataTable linhas = trabalho(conn, eg, cab);
                string erro = LancaImpressao(impressao);
                return erro.Length > 0 ? RespostaErro(erro) : RespostaLista(0, "", cab, linhas);
            });
        }

        /// <summary>
        /// The fields of a report's run when output is asked for (createpdf, printername or
        /// directprinter), else null: the command, Sistema (empty), Extensao ("pdf" for createpdf)
        /// and the report's own fields.
        /// </summary>
        private static string[] Impressao(bool createpdf, string printername, bool directprinter, string comando, params string[] campos)
        {
            if (!createpdf && !directprinter && (printername ?? "").Trim().Length == 0)
            {
                return null;
            }
            List<string> lista = new List<string> { comando, "", createpdf ? "pdf" : "" };
            lista.AddRange(campos);
            return lista.ToArray();
        }

        /// <summary>
        /// Runs the report program (LaunchPrintDocs.exe beside the service) with the fields, the
        /// first the command, as one Base64 argument of the fields joined by "&lt;@§£&gt;", and waits
        /// for it. Answers "" (also for null fields), or "exp_" with what it wrote (it writes only
        /// its error), its exit code, or the error starting it.
        /// </summary>
        private static string LancaImpressao(params string[] campos)
        {
            if (campos == null)
            {
                return "";
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaunchPrintDocs.exe"),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("<@§£>", campos))))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process prc = Process.Start(psi))
                {
                    System.Threading.Tasks.Task<string> erros = prc.StandardError.ReadToEndAsync();
                    string texto = (prc.StandardOutput.ReadToEnd() + erros.Result).Trim();
                    prc.WaitForExit();
                    return prc.ExitCode == 0 && texto.Length == 0 ? "" : string.Format("exp_{0}", texto.Length > 0 ? texto : "LaunchPrintDocs exit code " + prc.ExitCode);
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
        }

        /// <summary>
        /// Customer statement: cabecalho holds the balance before dataini (CalcSaldoAnt) when
        /// impsaldoper, linhas the documents of the period with Debito/Credito by their account
        /// effect (D+/D-/C+/C-/S+/S-). excvendapronto leaves out the cash sales (S+/S-).
        /// </summary>
        public string WeFatLine_GetDadosExtracto(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, bool createpdf, bool filltables,
            string cliente, string dataini, string datafim, bool impsaldoper, bool excvendapronto, string printername, bool directprinter)
        {
            return Relatorio(pp, s, db, u, p, utilizador, Impressao(createpdf, printername, directprinter, "WEGEXTCLI", cliente, "", dataini, datafim, "", "", "", "", ""), (conn, eg, cab) =>
            {
                string di = MainMod.PData(dataini);
                string df = MainMod.PData(datafim);
                string semPronto = excvendapronto ? " and Afecta not in ('S+','S-') " : "";
                decimal saldo = 0;
                if (impsaldoper)
                {
                    FenraTroGest.SaldoAnt sa = eg.CalcSaldoAnt(conn, cliente, di, df, semPronto);
                    cab["SaldoAnt_Debito"] = sa.DA;
                    cab["SaldoAnt_Credito"] = sa.CA;
                    cab["SaldoAnt"] = sa.Saldo;
                    saldo = sa.Saldo;
                }
                cab["Cliente"] = cliente;
                cab["DataIni"] = di;
                cab["DataFim"] = df;
                DataTable dt = LeTabela(conn, null, "Select Tipo, Numero, Ano, Data, DataVenc, Afecta, TotalDoc, SaldoDoc, ObservaExt from MovCliente with (nolock) " +
                    "Where Codigo=@cliente and Data>=@dataini and Data<=@datafim and Estado<>'A' and ISNull(SoParaAtrib,0)=0 " + semPronto + "Order By Data, NumRegisto",
                    Par("@cliente", SqlDbType.VarChar, 10, cliente), Par("@dataini", SqlDbType.VarChar, 10, di), Par("@datafim", SqlDbType.VarChar, 10, df));
                dt.Columns.Add("Debito", typeof(decimal));
                dt.Columns.Add("Credito", typeof(decimal));
                dt.Columns.Add("Saldo", typeof(decimal));
                foreach (DataRow dr in dt.Rows)
                {
                    decimal v = MainMod.drdecimal(dr["TotalDoc"]);
                    string af = dr["Afecta"].ToString();
                    decimal deb = af.Equals("D+") || af.Equals("S+") ? v : (af.Equals("D-") || af.Equals("S-") ? -v : 0);
                    decimal cred = af.Equals("C+") || af.Equals("S+") ? v : (af.Equals("C-") || af.Equals("S-") ? -v : 0);
                    saldo += deb - cred;
                    dr["Debito"] = deb;
                    dr["Credito"] = cred;
                    dr["Saldo"] = saldo;
                }
                cab["SaldoFinal"] = saldo;
                return dt;
            });
        }

        /// <summary>
        /// Daily journal: the customer documents of the type (all when empty) between the dates,
        /// only the user's when somovsutil; cabecalho holds the totals.
        /// </summary>
        public string WeFatLine_GetDadosDiario(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, bool createpdf, bool filltables,
            string tipo, string dataini, string datafim, bool somovsutil, string printername, bool directprinter)
        {
            return Relatorio(pp, s, db, u, p, utilizador, Impressao(createpdf, printername, directprinter, "WEGDIAMOVCLI", "", tipo, dataini, datafim, "", "", "", ""), (conn, eg, cab) =>
            {
                string sql = "Select Tipo, Numero, Ano, Data, Codigo, Descricao, PagaComo, Valor, Iva, TotalDoc, Utilizador from MovCliente with (nolock) " +
                    "Where Data>=@dataini and Data<=@datafim and Estado<>'A' " + ((tipo ?? "").Trim().Length > 0 ? "and Tipo=@tipo " : "") +
                    (somovsutil ? "and Utilizador=@util " : "") + "Order By Data, Tipo, Numero";
                DataTable dt = LeTabela(conn, null, sql, Par("@dataini", SqlDbType.VarChar, 10, MainMod.PData(dataini)), Par("@datafim", SqlDbType.VarChar, 10, MainMod.PData(datafim)),
                    Par("@tipo", SqlDbType.VarChar, 3, tipo ?? ""), Par("@util", SqlDbType.VarChar, 2, utilizador));
                decimal valor = 0, iva = 0, total = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    valor += MainMod.drdecimal(dr["Valor"]);
                    iva += MainMod.drdecimal(dr["Iva"]);
                    total += MainMod.drdecimal(dr["TotalDoc"]);
                }
                cab["Valor"] = valor;
                cab["Iva"] = iva;
                cab["TotalDoc"] = total;
                return dt;
            });
        }

        /// <summary>
        /// Accountability report: quantities and values sold (closed customer lines) per product
        /// between the dates, filtered by group, family and subfamily, only the user's when
        /// somovsutil; cabecalho holds the totals.
        /// </summary>
        public string WeFatLine_GetDadosPrestaContas(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, bool createpdf, bool filltables,
            string grupo, string familia, string subfamilia, string dataini, string datafim, bool somovsutil, string printername, bool directprinter)
        {
            return Relatorio(pp, s, db, u, p, utilizador, Impressao(createpdf, printername, directprinter, "WEGPRESTACONTAS", "", "", dataini, datafim, "", "", "", "", "", ""), (conn, eg, cab) =>
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Select MovProduto.Codigo, Max(MovProduto.Descricao) as Descricao, Sum(MovProduto.QuantNormal) as Quantidade, ");
                sb.Append("Sum(MovProduto.ValorIliq - MovProduto.TotalDesconto) as Valor, Sum(MovProduto.ValorIva) as Iva from MovProduto with (nolock) ");
                sb.Append("Inner Join Produtos with (nolock) on Produtos.Codigo=MovProduto.Codigo ");
                sb.Append("Where MovProduto.CliFor='C' and MovProduto.Fechado='S' and IsNull(MovProduto.Numero,'')<>'' and MovProduto.Data>=@dataini and MovProduto.Data<=@datafim ");
                if ((grupo ?? "").Trim().Length > 0) sb.Append("and Produtos.Grupo=@grupo ");
                if ((familia ?? "").Trim().Length > 0) sb.Append("and Produtos.Familia=@familia ");
                if ((subfamilia ?? "").Trim().Length > 0) sb.Append("and Produtos.SubFamilia=@subfamilia ");
                if (somovsutil) sb.Append("and MovProduto.Utilizador=@util ");
                sb.Append("Group By MovProduto.Codigo Order By MovProduto.Codigo");
                DataTable dt = LeTabela(conn, null, sb.ToString(), Par("@dataini", SqlDbType.VarChar, 10, MainMod.PData(dataini)), Par("@datafim", SqlDbType.VarChar, 10, MainMod.PData(datafim)),
                    Par("@grupo", SqlDbType.VarChar, 3, grupo ?? ""), Par("@familia", SqlDbType.VarChar, 3, familia ?? ""), Par("@subfamilia", SqlDbType.VarChar, 3, subfamilia ?? ""),
                    Par("@util", SqlDbType.VarChar, 2, utilizador));
                decimal valor = 0, iva = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    valor += MainMod.drdecimal(dr["Valor"]);
                    iva += MainMod.drdecimal(dr["Iva"]);
                }
                cab["Valor"] = valor;
                cab["Iva"] = iva;
                cab["Total"] = valor + iva;
                return dt;
            });
        }

        /// <summary>
        /// Product history of a customer: its closed lines (of the product, when given) between
        /// the dates, only the user's when somovsutilact.
        /// </summary>
        public string WeFatLine_GetDadosHistMovProCli(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, bool createpdf, bool filltables,
            string cliente, string produto, string dataini, string datafim, bool somovsutilact, string printername, bool directprinter)
        {
            return Relatorio(pp, s, db, u, p, utilizador, Impressao(createpdf, printername, directprinter, "WEGMOVPROCLI", cliente, "", dataini, datafim, "", "", "", "", ""), (conn, eg, cab) =>
            {
                cab["Cliente"] = cliente;
                cab["Produto"] = produto ?? "";
                string sql = "Select Tipo, Numero, Ano, Data, Codigo, Descricao, QuantNormal, Preco, DescontoPer1, DescontoPer2, DescontoPer3, ValorIliq, TotalDesconto, ValorIva " +
                    "from MovProduto with (nolock) Where Terceiro=@cliente and CliFor='C' and Fechado='S' and IsNull(Numero,'')<>'' and Data>=@dataini and Data<=@datafim " +
                    ((produto ?? "").Trim().Length > 0 ? "and Codigo=@produto " : "") + (somovsutilact ? "and Utilizador=@util " : "") + "Order By Data Desc, Tipo, Numero";
                return LeTabela(conn, null, sql, Par("@cliente", SqlDbType.VarChar, 10, cliente), Par("@dataini", SqlDbType.VarChar, 10, MainMod.PData(dataini)),
                    Par("@datafim", SqlDbType.VarChar, 10, MainMod.PData(datafim)), Par("@produto", SqlDbType.VarChar, 15, produto ?? ""), Par("@util", SqlDbType.VarChar, 2, utilizador));
            });
        }
    }
}
