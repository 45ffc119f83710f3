/*
 * Builds print-ready tax summaries for document or process lines, and fills the related-documents
 * text (Atribuicoes) on customer movements. PrepImpDocImpostosMovProduto reads the tax rows of one
 * document or process and groups them by line Identifica into multi-line strings. It then inserts
 * one ImpDocImpostosMovProduto row per line, and skips the whole job if rows for that key already
 * exist. Assinatura_ActualizaMovCli_Atribuicoes writes MovCliente.Atribuicoes only when it is
 * empty, taking the text from Updates_GetListaAtribuicoes_MovCliente, which tries
 * Updates_GetListaAtribuicoes_MovProduto first for module FC. Both list builders call
 * Wellenor_GetNumDocAT_ for a reference when no stored NumDocAT exists, and Estado "A" switches
 * their first queries to the log_ tables.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows.Forms;
using System.Text;
using System.Threading; //para colocar um thread em sleep
using System.Text.RegularExpressions; //para trabalhar com expressoes regulares

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Reads go through connRead and inserts through connSave. The tax rows of one document
        /// (Tipo of up to 3 characters) or one process (longer Tipo) become one stored row per line
        /// Identifica, and each text column holds one entry per tax, separated by CRLF.
        /// </summary>
        public static void PrepImpDocImpostosMovProduto(SqlConnection connRead, SqlConnection connSave, string CodigoDoc, string Tipo, string Numero, string Ano)
        {
            SqlCommand cmdRead = new SqlCommand();
            SqlCommand cmdSave = new SqlCommand();

            try
            {
                // Both separators start empty so that the culture fallback below applies when
                // CodigoDoc is blank or PCampos has no matching row.
                string SepDec = "", SepMil = "";

                cmdRead.Connection = connRead;
                cmdSave.Connection = connSave;

                // Runs only once per Tipo/Numero/Ano: if any summary row already exists, nothing
                // is recomputed or inserted again. This query is built with String.Format, so
                // apostrophes are doubled by hand.
                if (MainMod.drint(MainMod.GetFieldValue(connRead, String.Format("Select Count(NumRegisto) as Contagem from ImpDocImpostosMovProduto With (NoLock) Where Tipo='{0}' and Numero='{1}' and Ano='{2}' ", Tipo.Replace("'", "''"), Numero.Replace("'", "''"), Ano.Replace("'", "''")))) > 0)
                {
                    return;
                }
                
                // The separator lookup runs only for a non-blank CodigoDoc. Its parameter stays on
                // cmdRead for every later query in this method.
                if (CodigoDoc.Trim().Length > 0)
                {
                    cmdRead.Parameters.Add("@CodigoDoc", SqlDbType.VarChar, 2).Value = CodigoDoc;
                    // Takes the first enabled field definition whose separators are both
                    // non-blank. So when a row is found, both separators come from PCampos.
                    cmdRead.CommandText = "Select top 1 SepDec, SepMil from PCampos With (NoLock) Where CodigoDoc=@CodigoDoc and Tipo = 1 and Align=1 and Enabled = 1 and LTrim(RTrim(SepMil)) <> '' and LTrim(Rtrim(SepDec)) <> '' ";
                    
                    SqlDataReader dr = cmdRead.ExecuteReader();

                    if (dr.Read())
                    {
                        SepDec = dr["SepDec"].ToString();
                        SepMil = dr["SepMil"].ToString();
                    }

                    dr.Close();
                }

                // Each separator falls back to the current culture's currency separator on its
                // own. Because the query above demands both values, in practice both come from
                // PCampos or both come from the culture.
                if (SepDec.Trim().Length == 0)
                {
                    SepDec = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                }

                if (SepMil.Trim().Length == 0)
                {
                    SepMil = CultureInfo.CurrentCulture.NumberFormat.CurrencyGroupSeparator;
                }

                // Accumulates every tax of a line under its Identifica, so all taxes of one line
                // end up in a single inserted row.
                Dictionary<string, ImpDocImpostosMovProduto> Linhas = new Dictionary<string, ImpDocImpostosMovProduto>();

                if (Tipo.Length <= 3) //Documentos
                {
                    // Deci stays 0 when no MovProduto row is found or when CliFor is neither "C"
                    // nor "F". Amounts are then formatted with zero decimals.
                    int Deci = 0;
                    string CliFor = "";
                    string Entidade = "";

                    cmdRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmdRead.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmdRead.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                    // Only one line of the document is read, and its CliFor and Terceiro decide
                    // where the decimal count comes from.
                    cmdRead.CommandText = "Select Top 1 CliFor, Terceiro from MovProduto  with(nolock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";

                    SqlDataReader dr = cmdRead.ExecuteReader();

                    if (dr.Read())
                    {
                        CliFor = dr["CliFor"].ToString();
                        Entidade = dr["Terceiro"].ToString();
                    }

                    dr.Close();

                    // "C" reads DecIvaLin from Clientes and "F" reads it from Fornece. That value
                    // is the decimal count for every amount formatted below.
                    if (CliFor.Equals("C"))
                    {
                        Deci = MainMod.drint(MainMod.GetFieldValue(connRead, String.Format("Select DecIvaLin from Clientes With (NoLock) Where Codigo='{0}'", Entidade.Replace("'", "''"))));
                    }
                    else if (CliFor.Equals("F"))
                    {
                        Deci = MainMod.drint(MainMod.GetFieldValue(connRead, String.Format("Select DecIvaLin from Fornece With (NoLock) Where Codigo='{0}'", Entidade.Replace("'", "''"))));
                    }

                    // One row per tax on each line. The inner join on Identifica keeps only taxes
                    // whose MovProduto line exists. The left join leaves Mencao as '' when the
                    // exemption code has no match. Ordering by NumRegisto fixes the order in which
                    // a line's taxes are concatenated.
                    StringBuilder strSQL = new StringBuilder();
                    strSQL.AppendLine("Select ImpostosMovProduto.CodigoImposto, ImpostosConfig.Descricao,");
                    strSQL.AppendLine("ImpostosMovProduto.Identifica, ImpostosMovProduto.Imposto, ImpostosMovProduto.ValorIVA,ImpostosMovProduto.MotivoIseIva,ImpostosMovProduto.TabIva, MovProduto.CliFor,");
                    strSQL.AppendLine("MovProduto.Terceiro,ImpostosMovProduto.UltValorComIVA, ");
                    strSQL.AppendLine("IsNull(TabMotivosIseIva.Mencao,'') as Mencao ");
                    strSQL.AppendLine("From ImpostosMovProduto With (NoLock) ");
                    strSQL.AppendLine("Inner Join ImpostosConfig With (NoLock) on ImpostosConfig.Codigo = ImpostosMovProduto.CodigoImposto");
                    strSQL.AppendLine("Inner Join MovProduto With (NoLock) on (MovProduto.Tipo = ImpostosMovProduto.Tipo and MovProduto.Numero = ImpostosMovProduto.Numero and MovProduto.Ano = ImpostosMovProduto.Ano and MovProduto.Identifica = ImpostosMovProduto.Identifica) ");
                    strSQL.AppendLine("Left Outer Join TabMotivosIseIva with (NoLock) on TabMotivosIseIva.Codigo = ImpostosMovProduto.MotivoIseIva ");
                    strSQL.AppendLine("Where ImpostosMovProduto.Tipo=@Tipo and ImpostosMovProduto.Numero=@Numero and ImpostosMovProduto.Ano=@Ano ");
                    strSQL.AppendLine(" Order By ImpostosMovProduto.NumRegisto ");

                    cmdRead.CommandText = strSQL.ToString();

                    SqlDataReader dr1 = cmdRead.ExecuteReader();

                    while (dr1.Read())
                    {
                        ImpDocImpostosMovProduto Linha = null;

                        string Identifica = dr1["Identifica"].ToString();

                        if (Linhas.ContainsKey(Identifica))
                        {
                            Linha = Linhas[Identifica];

                            Linha.CodigoImposto.Append("\r\n");
                            Linha.DescricaoImposto.Append("\r\n");
                            Linha.ValorImposto.Append("\r\n");
                            Linha.ValorIva.Append("\r\n");
                            Linha.ValorImpostoIva.Append("\r\n");
                            Linha.UltValorComIVA.Append("\r\n");
                            Linha.Imprime.AppendFormat("\r\n");
                            Linha.ImprimeTal.AppendFormat("\r\n");
                        }
                        else
                        {
                            // The first tax seen for a line creates its entry, and the entry's
                            // builders start empty.
                            Linha = new ImpDocImpostosMovProduto();
                            Linha.Identifica = Identifica;
                            Linhas.Add(Identifica, Linha);
                        }

                        Linha.CodigoImposto.Append(dr1["CodigoImposto"].ToString());
                        Linha.DescricaoImposto.Append(dr1["Descricao"].ToString());
                        // Each amount is formatted by MainMod.FDNum with Deci decimals and the
                        // chosen separators. ValorImpostoIva is Imposto plus ValorIva, e.g. 10 +
                        // 23 = 33.
                        Linha.ValorImposto.Append(MainMod.FDNum(MainMod.drdecimal(dr1["Imposto"]), Deci, SepDec, SepMil));
                        Linha.ValorIva.Append(MainMod.FDNum(MainMod.drdecimal(dr1["ValorIva"]), Deci, SepDec, SepMil));
                        Linha.ValorImpostoIva.Append(MainMod.FDNum((MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"])), Deci, SepDec, SepMil));
                        Linha.UltValorComIVA.Append(MainMod.FDNum((MainMod.drdecimal(dr1["UltValorComIva"])), Deci, SepDec, SepMil));
                        // Imprime labels the combined amount with the tax description, while
                        // ImprimeTal labels the same amount with the tax code.
                        Linha.Imprime.AppendFormat("({0} {1})", dr1["Descricao"].ToString(), MainMod.FDNum((MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"])), Deci, SepDec, SepMil));
                        Linha.ImprimeTal.AppendFormat("({0} {1})", dr1["CodigoImposto"].ToString(), MainMod.FDNum((MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"])), Deci, SepDec, SepMil));
                        
                        // The exemption mention is added only when the tax has no VAT table but
                        // does have an exemption reason. It goes to both print strings on its own
                        // text line.
                        if (dr1["TabIva"].ToString().Trim().Length == 0 && dr1["MotivoIseIva"].ToString().Trim().Length > 0)
                        {
                            Linha.Imprime.AppendFormat("\r\n IVA:[{0}]", dr1["Mencao"].ToString(), Deci, SepDec, SepMil);
                            Linha.ImprimeTal.AppendFormat("\r\n IVA:[{0}]", dr1["Mencao"].ToString(), Deci, SepDec, SepMil);
                        }

                        // Any amount in UltValorComIVA beyond tax plus VAT is printed as a
                        // reduction. E.g. UltValorComIVA 40, Imposto 10 and ValorIva 23 give 7,
                        // which is added. A result of 0 or less adds nothing.
                        Decimal Imposto = MainMod.drdecimal(dr1["UltValorComIVA"]) - (MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"]));

                        if (Imposto > 0)
                        {
                            Linha.Imprime.AppendFormat("\r\n Redução ISP+IVA:[{0}]", MainMod.FDNum(Imposto, Deci, SepDec, SepMil));
                            Linha.ImprimeTal.AppendFormat("\r\n Redução ISP+IVA:[{0}]", MainMod.FDNum(Imposto, Deci, SepDec, SepMil));
                        }
                    }

                    dr1.Close();
                    dr1.Dispose();
                }
                else //Processos
                {
                    int Deci = 0;
                    // For processes, CliFor is set to "C", so Deci is read from Clientes for the
                    // MovProcessos entity.
                    string CliFor = "C";
                    string Entidade = "";

                    // Process keys get wider parameters (10 characters) than the document branch
                    // (3 and 8).
                    cmdRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                    cmdRead.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                    cmdRead.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                    cmdRead.CommandText = "Select Top 1 Entidade from MovProcessos  with(nolock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";

                    SqlDataReader dr = cmdRead.ExecuteReader();

                    if (dr.Read())
                    {
                        Entidade = dr["Entidade"].ToString();
                    }

                    dr.Close();

                    if (CliFor.Equals("C"))
                    {
                        Deci = MainMod.drint(MainMod.GetFieldValue(connRead, String.Format("Select DecIvaLin from Clientes With (NoLock) Where Codigo='{0}'", Entidade.Replace("'", "''"))));
                    }
                    else if (CliFor.Equals("F"))
                    {
                        Deci = MainMod.drint(MainMod.GetFieldValue(connRead, String.Format("Select DecIvaLin from Fornece With (NoLock) Where Codigo='{0}'", Entidade.Replace("'", "''"))));
                    }

                    // Same columns as the document query. Taxes are joined to the process header
                    // by key only, and to MovProcessosLinhas by Identifica, so only taxes whose
                    // process line exists are returned.
                    StringBuilder strSQL = new StringBuilder();
                    strSQL.AppendLine("Select MovProcessosImpostos.CodigoImposto, ImpostosConfig.Descricao,");
                    strSQL.AppendLine("MovProcessosImpostos.Identifica, MovProcessosImpostos.Imposto, MovProcessosImpostos.ValorIVA,MovProcessosImpostos.MotivoIseIva,MovProcessosImpostos.TabIva, ");
                    strSQL.AppendLine("MovProcessos.Entidade,MovProcessosImpostos.UltValorComIVA, ");
                    strSQL.AppendLine("IsNull(TabMotivosIseIva.Mencao,'') as Mencao ");
                    strSQL.AppendLine("From MovProcessosImpostos With (NoLock) ");
                    strSQL.AppendLine("Inner Join ImpostosConfig With (NoLock) on ImpostosConfig.Codigo = MovProcessosImpostos.CodigoImposto");
                    strSQL.AppendLine("Inner Join MovProcessos With (NoLock) on (MovProcessos.Tipo = MovProcessosImpostos.Tipo and MovProcessos.Numero = MovProcessosImpostos.Numero and MovProcessos.Ano = MovProcessosImpostos.Ano) ");
                    strSQL.AppendLine("Inner Join MovProcessosLinhas With (NoLock) on (MovProcessosLinhas.Tipo = MovProcessosImpostos.Tipo and MovProcessosLinhas.Numero = MovProcessosImpostos.Numero and MovProcessosLinhas.Ano = MovProcessosImpostos.Ano and MovProcessosLinhas.Identifica = MovProcessosImpostos.Identifica) ");
                    strSQL.AppendLine("Left Outer Join TabMotivosIseIva with (NoLock) on TabMotivosIseIva.Codigo = MovProcessosImpostos.MotivoIseIva ");
                    strSQL.AppendLine("Where MovProcessosImpostos.Tipo=@Tipo and MovProcessosImpostos.Numero=@Numero and MovProcessosImpostos.Ano=@Ano ");
                    strSQL.AppendLine(" Order By MovProcessosImpostos.NumRegisto ");
                    
                    cmdRead.CommandText = strSQL.ToString();

                    SqlDataReader dr1 = cmdRead.ExecuteReader();

                    // Builds the same per-line layout as the document loop, so both kinds of
                    // source produce columns aligned line by line in the same way.
                    while (dr1.Read())
                    {
                        ImpDocImpostosMovProduto Linha = null;

                        string Identifica = dr1["Identifica"].ToString();

                        if (Linhas.ContainsKey(Identifica))
                        {
                            Linha = Linhas[Identifica];

                            Linha.CodigoImposto.Append("\r\n");
                            Linha.DescricaoImposto.Append("\r\n");
                            Linha.ValorImposto.Append("\r\n");
                            Linha.ValorIva.Append("\r\n");
                            Linha.ValorImpostoIva.Append("\r\n");
                            Linha.UltValorComIVA.Append("\r\n");
                            Linha.Imprime.AppendFormat("\r\n");
                            Linha.ImprimeTal.AppendFormat("\r\n");
                        }
                        else
                        {
                            Linha = new ImpDocImpostosMovProduto();
                            Linha.Identifica = Identifica;
                            Linhas.Add(Identifica, Linha);
                        }

                        Linha.CodigoImposto.Append(dr1["CodigoImposto"].ToString());
                        Linha.DescricaoImposto.Append(dr1["Descricao"].ToString());
                        Linha.ValorImposto.Append(MainMod.FDNum(MainMod.drdecimal(dr1["Imposto"]), Deci, SepDec, SepMil));
                        Linha.ValorIva.Append(MainMod.FDNum(MainMod.drdecimal(dr1["ValorIva"]), Deci, SepDec, SepMil));
                        Linha.ValorImpostoIva.Append(MainMod.FDNum(MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"]), Deci, SepDec, SepMil));
                        Linha.UltValorComIVA.Append(MainMod.FDNum((MainMod.drdecimal(dr1["UltValorComIva"])), Deci, SepDec, SepMil));
                        Linha.Imprime.AppendFormat("({0} {1})", dr1["Descricao"].ToString(), MainMod.FDNum(MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"]), Deci, SepDec, SepMil));
                        Linha.ImprimeTal.AppendFormat("({0} {1})", dr1["CodigoImposto"].ToString(), MainMod.FDNum(MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"]), Deci, SepDec, SepMil));
                        
                        if (dr1["TabIva"].ToString().Trim().Length == 0 && dr1["MotivoIseIva"].ToString().Trim().Length > 0)
                        {
                            Linha.Imprime.AppendFormat("\r\n IVA:[{0}]", dr1["Mencao"].ToString(), Deci, SepDec, SepMil);
                            Linha.ImprimeTal.AppendFormat("\r\n IVA:[{0}]", dr1["Mencao"].ToString(), Deci, SepDec, SepMil);
                        }
                        
                        Decimal Imposto = MainMod.drdecimal(dr1["UltValorComIVA"]) - (MainMod.drdecimal(dr1["Imposto"]) + MainMod.drdecimal(dr1["ValorIva"]));

                        if (Imposto > 0)
                        {
                            Linha.Imprime.AppendFormat("\r\n Redução ISP+IVA:[{0}]", MainMod.FDNum(Imposto, Deci, SepDec, SepMil));
                            Linha.ImprimeTal.AppendFormat("\r\n Redução ISP+IVA:[{0}]", MainMod.FDNum(Imposto, Deci, SepDec, SepMil));
                        }
                    }

                    dr1.Close();
                    dr1.Dispose();
                }

                // The save command's parameters are declared once, and only their values change
                // per line. Tipo and Numero are sized 10 so that keys from both branches fit.
                cmdSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                cmdSave.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                cmdSave.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                // Identifica and the text columns get their values inside the loop below. Text is
                // used because a line with many taxes can make long strings.
                cmdSave.Parameters.Add("@Identifica", SqlDbType.VarChar, 40);
                cmdSave.Parameters.Add("@CodigoImposto", SqlDbType.Text);
                cmdSave.Parameters.Add("@DescricaoImposto", SqlDbType.Text);
                cmdSave.Parameters.Add("@ValorImposto", SqlDbType.Text);
                cmdSave.Parameters.Add("@ValorIva", SqlDbType.Text);
                cmdSave.Parameters.Add("@ValorImpostoIva", SqlDbType.Text);
                cmdSave.Parameters.Add("@StringImprime", SqlDbType.Text);
                cmdSave.Parameters.Add("@StringImprimeTal", SqlDbType.Text);
                cmdSave.Parameters.Add("@UltValorComIVA", SqlDbType.Text);

                StringBuilder strSQL2 = new StringBuilder();
                strSQL2.AppendLine("Insert Into ImpDocImpostosMovProduto (");
                strSQL2.AppendLine("Tipo, Numero, Ano, Identifica, CodigoImposto, DescricaoImposto, ValorImposto, ValorIva, ValorImpostoIva, StringImprime, StringImprimeTal,UltValorComIVA");
                strSQL2.AppendLine(") values(");
                strSQL2.AppendLine("@Tipo, @Numero, @Ano, @Identifica, @CodigoImposto, @DescricaoImposto, @ValorImposto, @ValorIva, @ValorImpostoIva, @StringImprime, @StringImprimeTal, @UltValorComIVA ");
                strSQL2.AppendLine(") ");

                cmdSave.CommandText = strSQL2.ToString();

                // Inserts one row per distinct Identifica. If no tax rows were read, nothing is
                // inserted, so the existence check at the top lets a later call try again.
                foreach (ImpDocImpostosMovProduto Linha in Linhas.Values)
                {
                    cmdSave.Parameters["@Identifica"].Value = Linha.Identifica;
                    cmdSave.Parameters["@CodigoImposto"].Value = Linha.CodigoImposto.ToString();
                    cmdSave.Parameters["@DescricaoImposto"].Value = Linha.DescricaoImposto.ToString();
                    cmdSave.Parameters["@ValorImposto"].Value = Linha.ValorImposto.ToString();
                    cmdSave.Parameters["@ValorIva"].Value = Linha.ValorIva.ToString();
                    cmdSave.Parameters["@ValorImpostoIva"].Value = Linha.ValorImpostoIva.ToString();
                    cmdSave.Parameters["@StringImprime"].Value = Linha.Imprime.ToString();
                    cmdSave.Parameters["@StringImprimeTal"].Value = Linha.ImprimeTal.ToString();
                    cmdSave.Parameters["@UltValorComIVA"].Value = Linha.UltValorComIVA.ToString();
                    cmdSave.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                // Rethrows the original exception, and the finally block still disposes both
                // commands.
                throw;
            }
            finally
            {
                cmdRead.Dispose();
                cmdSave.Dispose();
            }
        }
        /// <summary>
        /// Fills MovCliente.Atribuicoes with the list of related documents, plus any extra text,
        /// but only when the movement's Afecta is not "D+" or "S+" and the field is still empty.
        /// </summary>
        public static void Assinatura_ActualizaMovCli_Atribuicoes(SqlConnection conn, string Tipo, string Numero, string Ano, string AtribuicoesAdicionais)
        {
            // The extra text is trimmed once here, so blank extra text counts as none below.
            AtribuicoesAdicionais = AtribuicoesAdicionais.Trim();

            SqlCommand cmd = new SqlCommand();

            try
            {
                string Atribuicoes = "", Afecta = "", Estado = "", Modulo = "";

                cmd.Connection = conn;

                // IsNull turns a missing Atribuicoes into '' and a missing Estado into 'N'. When
                // no MovCliente row exists, all four variables stay empty strings.
                cmd.CommandText = "Select MAtribuicoes=IsNull(Atribuicoes,''),Afecta,MEstado=IsNull(Estado,'N'),Modulo from MovCliente With (NoLock) where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";

                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    Atribuicoes = dr["MAtribuicoes"].ToString();
                    Afecta = dr["Afecta"].ToString();
                    Estado = dr["MEstado"].ToString();
                    Modulo = dr["Modulo"].ToString();
                }

                dr.Close();
                dr.Dispose();

                // Movements whose Afecta is "D+" or "S+" are left untouched.
                if (Afecta.Equals("D+") || Afecta.Equals("S+"))
                {
                    return;
                }

                // An existing list is never overwritten, so the field is filled only once.
                if (Atribuicoes.Trim().Length > 0)
                {
                    return;
                }

                // Estado "A" makes the builder read log tables. Modulo "FC" makes it try the
                // product-level return keys first.
                Atribuicoes = Updates_GetListaAtribuicoes_MovCliente(conn, Tipo, Numero, Ano, Estado, Modulo);

                Atribuicoes = Atribuicoes.Trim();

                // Removes one trailing semicolon after trimming. E.g. "FT 1/2023; " from the
                // not-found branch of the product list becomes "FT 1/2023".
                if (Atribuicoes.Trim().EndsWith(";"))
                {
                    Atribuicoes = Atribuicoes.Trim().Substring(0, Atribuicoes.Length - 1);
                }

                // Extra text is joined with ";" and no space, e.g. "A 1/2023; B 2/2023" plus "X"
                // gives "A 1/2023; B 2/2023;X". When both parts are empty, '' is written.
                if (AtribuicoesAdicionais.Length > 0)
                {
                    if (Atribuicoes.Length == 0)
                    {
                        Atribuicoes = AtribuicoesAdicionais;
                    }
                    else
                    {
                        Atribuicoes = String.Format("{0};{1}", Atribuicoes, AtribuicoesAdicionais);
                    }
                }

                // Reuses the three key parameters from the select above. With no matching
                // MovCliente row, the update changes nothing.
                cmd.Parameters.Add("@Atribuicoes", SqlDbType.Text).Value = Atribuicoes;

                cmd.CommandText = "Update MovCliente Set Atribuicoes=@Atribuicoes Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                cmd.Dispose();
            }
        }
        /// <summary>
        /// Builds a "; "-separated list of the documents referenced by the ChaveDevolucao keys on
        /// the lines of one product document. Returns '' when no line has a key.
        /// </summary>
        public static string Updates_GetListaAtribuicoes_MovProduto(SqlConnection conn, string Tipo, string Numero, string Ano, string Estado)
        {
            StringBuilder Atribuicoes = new StringBuilder();
            SqlCommand cmd = new SqlCommand();

            try
            {

                StringBuilder strSQL1 = new StringBuilder();
                // DISTINCT makes each referenced document appear once, and empty or null keys are
                // excluded.
                strSQL1.AppendLine("Select DISTINCT Movproduto.ChaveDevolucao ");
                strSQL1.AppendLine(" from Movproduto With (NoLock) ");
                strSQL1.AppendLine(" Where MovProduto.Tipo=@Tipo and MovProduto.Numero=@Numero and MovProduto.Ano=@Ano ");
                strSQL1.AppendLine(" and IsNull(MovProduto.ChaveDevolucao,'')<>'' ");

                string SQL1 = strSQL1.ToString();

                // Lower-casing first lets a single Replace catch every spelling of the table name,
                // such as Movproduto and MovProduto, before pointing the query at log_movproduto.
                if (Estado.Equals("A"))
                {
                    SQL1 = SQL1.ToLower();
                    SQL1 = SQL1.Replace("movproduto", "log_movproduto");
                }

                cmd.Connection = conn;
                cmd.CommandText = SQL1;

                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                // Fill loads all keys into memory before the loop. The same command and connection
                // can then run one lookup reader per key without another reader still open.
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataTable dt = new DataTable();

                da.Fill(dt);

                foreach (DataRow dr in dt.Rows)
                {
                    // A key is split as 4 characters of year, 8 of number, then the type. E.g.
                    // "2023" + "00000123" + "AB" gives Ano1 "2023", Numero1 "00000123" and Tipo1
                    // "AB". A key shorter than 12 characters makes Substring throw.
                    string Ano1 = dr["ChaveDevolucao"].ToString().Substring(0, 4);
                    string Numero1 = dr["ChaveDevolucao"].ToString().Substring(4, 8);
                    string Tipo1 = dr["ChaveDevolucao"].ToString().Substring(12);

                    StringBuilder strSQL2 = new StringBuilder();
                    strSQL2.AppendLine("Select MovCliente.SerieRecuperado, MovCliente.NumeroRecuperado,MovCliente.TipoMovClassifica,NumDocAt=IsNull(MovCliente.NumDocAt,'') ");
                    strSQL2.AppendLine(",TabTipoMov.CopiaDocumentoOriginal, TabTipoMov.TipoMovClassifica, TabTipoMov.CopiaDocumentoOriginal_Integrado, TabTipoMov.CopiaDocumentoOriginal_Manual ");
                    strSQL2.AppendLine("From MovCliente With (NoLock) ");
                    strSQL2.AppendLine("Inner Join TabTipoMov With (NoLock)  on TabTipoMov.Codigo = MovCliente.Tipo");
                    strSQL2.AppendLine("Where MovCliente.Tipo=@Tipo and MovCliente.Numero=@Numero and MovCliente.Ano=@Ano ");

                    // The key parameters added for the first query are reused with each referenced
                    // document's values.
                    cmd.Parameters["@Tipo"].Value = Tipo1;
                    cmd.Parameters["@Numero"].Value = Numero1;
                    cmd.Parameters["@Ano"].Value = Ano1;
                    cmd.CommandText = strSQL2.ToString();

                    SqlDataReader dr1 = cmd.ExecuteReader();

                    if (dr1.Read())
                    {
                        // "; " is placed before every entry except the first.
                        if (Atribuicoes.Length > 0)
                        {
                            Atribuicoes.Append("; ");
                        }

                        // For generic types, the stored NumDocAt is used when it is non-empty.
                        // Otherwise a reference is built from the classification and the key
                        // parts.
                        if (MainMod.drint(dr1["CopiaDocumentoOriginal"]) == 0) //Genérico
                        {
                            if (dr1["NumDocAt"].ToString().Length > 0)
                            {
                                Atribuicoes.Append(dr1["NumDocAt"].ToString());
                            }
                            else
                            {
                                Atribuicoes.Append(Wellenor_GetNumDocAT_(dr1["TipoMovClassifica"].ToString(), Tipo1, Numero1, Ano1));
                            }
                        }
                        else  //Documento de Retificação
                        {
                            // Manual rectification gives class + "M", and any other value gives
                            // class + "D", each followed by the recovered series and number. E.g.
                            // class X, series S and number 9 give "XM S /9".
                            if (MainMod.drint(dr1["CopiaDocumentoOriginal_Manual"]) == 1) //Documento de Retificação Manual
                            {
                                Atribuicoes.AppendFormat("{0}M {1} /{2}", dr1["TipoMovClassifica"].ToString(), dr1["SerieRecuperado"].ToString(), dr1["NumeroRecuperado"].ToString());
                            }
                            else //Documento de Retificação Automatica
                            {
                                Atribuicoes.AppendFormat("{0}D {1} /{2}", dr1["TipoMovClassifica"].ToString(), dr1["SerieRecuperado"].ToString(), dr1["NumeroRecuperado"].ToString());
                            }
                        }

                    }
                    else
                    {
                        // A key without a matching MovCliente is listed as "Tipo Numero/Ano; ",
                        // carrying its own trailing separator.
                        Atribuicoes.AppendFormat("{0} {1}/{2}; ", Tipo1, Numero1, Ano1);
                    }

                    dr1.Close();
                    dr1.Dispose();
                }

            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {

            }
            // Returns the accumulated text, which is '' when no return keys were found.
            return Atribuicoes.ToString();
        }
        /// <summary>
        /// Builds the "; "-separated list of documents linked to one customer movement through
        /// Atribui, in both directions. For module "FC", a non-empty product-level list is returned
        /// instead.
        /// </summary>
        public static string Updates_GetListaAtribuicoes_MovCliente(SqlConnection conn, string Tipo, string Numero, string Ano, string Estado, string Modulo)
        {
            // The product-level list wins only when it has content. An empty result falls through
            // to the Atribui query below.
            if (Modulo.Equals("FC"))
            {
                string Resultado = Updates_GetListaAtribuicoes_MovProduto(conn, Tipo, Numero, Ano, Estado);
                if (Resultado.Trim().Length > 0)
                {
                    return Resultado;
                }
            }

            StringBuilder Atribuicoes = new StringBuilder();
            SqlCommand cmd = new SqlCommand();

            try
            {
                cmd.Connection = conn;

                // The first half lists documents this one points to (Tipo0 side) and needs matches
                // in both TabTipoMov and MovCliente. The second half lists documents pointing to
                // this one and uses outer joins, so such links appear even without a MovCliente
                // row. UNION drops identical rows, and NumRegisto orders the merged result.
                StringBuilder strSQL = new StringBuilder();
                strSQL.AppendLine("Select Atribui.NumRegisto as NumRegisto,  Atribui.Terceiro,");
                strSQL.AppendLine("Atribui.Tipo1 as AtribTipo, Atribui.Num1 as AtribNum, Atribui.Ano1 as AtribAno,");
                strSQL.AppendLine("MovCliente.SerieRecuperado, MovCliente.NumeroRecuperado,NumDocAT=IsNull(MovCliente.NumDocAT,''), ");
                strSQL.AppendLine("TabTipoMov.CopiaDocumentoOriginal, TabTipoMov.TipoMovClassifica, TabTipoMov.CopiaDocumentoOriginal_Integrado, TabTipoMov.CopiaDocumentoOriginal_Manual ");
                strSQL.AppendLine("From Atribui With (NoLock) ");
                strSQL.AppendLine("Inner Join TabTipoMov With (NoLock)  on TabTipoMov.Codigo = Atribui.Tipo1");
                strSQL.AppendLine("Inner Join MovCliente With (NoLock)  on MovCliente.Tipo = Atribui.Tipo1 and MovCliente.Numero = Atribui.Num1 and MovCliente.Ano = Atribui.Ano1");
                strSQL.AppendLine("Where Atribui.Tipo0=@Tipo and Atribui.Num0=@Numero and Atribui.Ano0=@Ano ");
                strSQL.AppendLine("Union");
                strSQL.AppendLine("Select Atribui.NumRegisto as NumRegisto, Atribui.Terceiro,");
                strSQL.AppendLine("Atribui.Tipo0 as AtribTipo, Atribui.Num0 as AtribNum, Atribui.Ano0 as AtribAno,");
                strSQL.AppendLine("MovCliente.SerieRecuperado, MovCliente.NumeroRecuperado,NumDocAT=IsNull(MovCliente.NumDocAT,''), ");
                strSQL.AppendLine("TabTipoMov.CopiaDocumentoOriginal, TabTipoMov.TipoMovClassifica, TabTipoMov.CopiaDocumentoOriginal_Integrado, TabTipoMov.CopiaDocumentoOriginal_Manual ");
                strSQL.AppendLine("From Atribui With (NoLock) ");
                strSQL.AppendLine("Left Outer Join TabTipoMov With (NoLock)  on TabTipoMov.Codigo = Atribui.Tipo0");
                strSQL.AppendLine("Left Outer Join MovCliente With (NoLock)  on MovCliente.Tipo = Atribui.Tipo0 and MovCliente.Numero = Atribui.Num0 and MovCliente.Ano = Atribui.Ano0");
                strSQL.AppendLine("Where Atribui.Tipo1=@Tipo and Atribui.Num1=@Numero and Atribui.Ano1=@Ano");
                strSQL.AppendLine(" Order By NumRegisto");

                // For Estado "A", the whole text is lower-cased and both table names are
                // redirected to their log_ tables. This also rewrites the table qualifiers in
                // every column reference.
                if (Estado.Equals("A"))
                {
                    string SQL = strSQL.ToString();

                    SQL = SQL.ToLower();
                    SQL = SQL.Replace("atribui", "log_atribui");
                    SQL = SQL.Replace("movcliente", "log_movcliente");

                    strSQL = new StringBuilder();
                    strSQL.Append(SQL);
                }

                cmd.CommandText = strSQL.ToString();

                // The parameters are added after CommandText is set, which is fine because they
                // are only needed when ExecuteReader runs.
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                SqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    if (Atribuicoes.Length > 0)
                    {
                        Atribuicoes.Append("; ");
                    }

                    // Uses the same formatting rules as the product-level list: stored NumDocAT
                    // first, then a built reference, or the M/D rectification form.
                    if (MainMod.drint(dr["CopiaDocumentoOriginal"]) == 0) //Genérico
                    {
                        if (dr["NumDocAt"].ToString().Trim().Length > 0)
                        {
                            Atribuicoes.Append(dr["NumDocAT"].ToString());
                        }
                        else
                        {
                            // AtribTipo, AtribNum and AtribAno hold the other document's key,
                            // whichever side of the link it was on.
                            Atribuicoes.Append(Wellenor_GetNumDocAT_(dr["TipoMovClassifica"].ToString(), dr["AtribTipo"].ToString(), dr["AtribNum"].ToString(), dr["AtribAno"].ToString()));
                        }
                    }
                    else  //Documento de Retificação
                    {
                        if (MainMod.drint(dr["CopiaDocumentoOriginal_Manual"]) == 1) //Documento de Retificação Manual
                        {
                            Atribuicoes.AppendFormat("{0}M {1} /{2}", dr["TipoMovClassifica"].ToString(), dr["SerieRecuperado"].ToString(), dr["NumeroRecuperado"].ToString());
                        }
                        else //Documento de Retificação Automatica
                        {
                            Atribuicoes.AppendFormat("{0}D {1} /{2}", dr["TipoMovClassifica"].ToString(), dr["SerieRecuperado"].ToString(), dr["NumeroRecuperado"].ToString());
                        }
                    }
                }

                dr.Close();
                dr.Dispose();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {

            }
            // Returns '' when the movement has no Atribui links.
            return Atribuicoes.ToString();
        }
        /// <summary>
        /// Formats a document reference from its type, number and year, and adds the classification
        /// prefix only for years from 2022 on.
        /// </summary>
        public static string Wellenor_GetNumDocAT_(string TipoMovClassifica, string Tipo, string Numero, string Ano)
        {
            string Result = "";

            // This is a string comparison, which orders four-digit years the same way as numbers.
            // E.g. Ano "2021" gives the plain form "FT 5/2021".
            if (Ano.CompareTo("2022") < 0)
            {
                Result = String.Format("{0} {1}/{2}", Tipo, Numero, Ano);
            }
            else
            {
                // From 2022 on, the classification prefix appears only when the classification is
                // neither empty nor "@@@". Otherwise the plain form is used.
                if (TipoMovClassifica.Equals("") || TipoMovClassifica.Equals("@@@"))
                {
                    Result = String.Format("{0} {1}/{2}", Tipo, Numero, Ano);
                }
                else
                {
                    // No space separates Tipo and Numero here. E.g. class "X", Tipo "FT", Numero
                    // "5" and Ano "2023" give "X FT5/2023".
                    Result = String.Format("{0} {1}{2}/{3}", TipoMovClassifica, Tipo, Numero, Ano);
                }
            }

            return Result;
        }

    }

}
