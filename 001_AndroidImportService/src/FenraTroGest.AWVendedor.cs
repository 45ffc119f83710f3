/*
 * Computes sale and purchase prices and line totals for documents, and checks transport-guide and
 * top-up conditions for a salesperson user, by querying the SQL Server database with nolock reads.
 * GetPrecosProdutos decides, from the user's UtilConfGeral row or the client's record, which
 * numbered PrecoVenda column of Produtos to read through GetPrecoPro, then passes the price
 * through TaxaAgravamento. CalculaValoresLinha takes a line that already has a price and derives,
 * in order, the net value, discounts, IVA, total, IRS and extra taxes, each step using the result
 * of the one before as rounded by Arredonda_Valores. The query helpers that take a SqlCommand
 * reuse the caller's command and its connection, overwriting its text and parameters. The two
 * AWVendedor_GeraGTR overloads only forward to AWVendedor_GeraGTR_0.
 */
using System;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using SQLite = System.Data.SQLite;
using System.ServiceModel;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Web;
using System.Net.Http;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Obter os preços de venda de um produto (sem Iva)
        /// </summary>
        public static decimal GetPrecosProdutos(SqlConnection conn, string Utilizador, string CliFor, string Entidade, string Produto, out int RetPrecario)
        {
            // Returns 0 when CliFor is neither "C" nor "F" or when the user's price mode is "D".
            // RetPrecario reports which PrecoVenda column number was used, and stays 0 on the
            // supplier path.
            decimal retVal = 0;
            RetPrecario = 0;
            try
            {
                SqlCommand cmdSql = new SqlCommand();
                cmdSql.Connection = conn;
                StringBuilder comandoSQL = new StringBuilder();

                if (CliFor == "C")
                {
                    bool lbPrecoOferta = false;

                    #region Se Utilizador sem Codigo de Agente não vai á Tabela PrecoOfertas
                    if (!lbPrecoOferta)
                    {
                        cmdSql.Parameters.Clear();
                        // Gives the user's price mode. Precario picks the source ("D" no price,
                        // "P" the user's own column, "C" the client's column), and PVP holds the
                        // column number used in "P" mode.
                        comandoSQL.Append("Select Precario, PVP from UtilConfGeral  with(nolock) Where Utilizador=@Utilizador");
                        cmdSql.CommandText = comandoSQL.ToString();
                        cmdSql.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;

                        string PrecarioCab = "";
                        // The reader must be closed before the next ExecuteReader on the same
                        // connection. If the user is absent, PrecarioCab stays empty, so no branch
                        // below sets a price and retVal is still 0 when it reaches
                        // TaxaAgravamento.
                        SqlDataReader dread = cmdSql.ExecuteReader();
                        if (dread.Read())
                        {
                            PrecarioCab = dread["Precario"].ToString();
                            RetPrecario = MainMod.drint(dread["PVP"]);
                        }
                        dread.Close(); dread.Dispose();

                        // Mode "D" returns at once, so TaxaAgravamento is skipped, and it resets
                        // the RetPrecario value that was read from PVP.
                        if (PrecarioCab == "D")
                        {
                            cmdSql.Dispose();
                            RetPrecario = 0;
                            return 0;
                        }
                        else if (PrecarioCab == "P")
                        {
                            // The user's PVP value selects the column, e.g. 2 reads PrecoVenda2.
                            retVal = GetPrecoPro(conn, Produto, RetPrecario);

                        }
                        else if (PrecarioCab == "C")
                        {
                            // ver prvCliente
                            if (Entidade.Trim() == "")
                            {
                                // With no client code, price column 1 is used.
                                RetPrecario = 1;
                                retVal = GetPrecoPro(conn, Produto, RetPrecario);
                            }
                            else
                            {
                                // The client's PrecoStock names the column. If the client is not
                                // found, RetPrecario keeps the user's PVP value read above.
                                cmdSql.Parameters.Clear();
                                cmdSql.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Entidade;

                                comandoSQL = new StringBuilder();
                                comandoSQL.Append("Select PrecoStock from Clientes  with(nolock) Where Codigo=@Cliente");
                                cmdSql.CommandText = comandoSQL.ToString();
                                SqlDataReader drc = cmdSql.ExecuteReader();
                                if (drc.Read())
                                {
                                    RetPrecario = MainMod.drint(drc["PrecoStock"]);
                                }
                                drc.Close(); drc.Dispose();
                                retVal = GetPrecoPro(conn, Produto, RetPrecario);
                            }
                        }
                        // This runs after each "P" and "C" lookup, and also for any other mode
                        // value, in which case it receives the unpriced 0 along with Entidade.
                        retVal = TaxaAgravamento(conn, Entidade, retVal);
                    }
                    #endregion
                }
                else if (CliFor == "F")
                {
                    comandoSQL = new StringBuilder();
                    cmdSql.Parameters.Clear();
                    // The supplier side ignores the user's configuration and returns the product's
                    // last purchase price, leaving RetPrecario at 0.
                    cmdSql.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    comandoSQL.Append("Select UltPrecoCompra from Produtos  with(nolock) Where Codigo=@Produto");
                    cmdSql.CommandText = comandoSQL.ToString();
                    SqlDataReader drp = cmdSql.ExecuteReader();
                    if (drp.Read())
                    {
                        retVal = MainMod.drdecimal(drp["UltPrecoCompra"]);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return retVal;
        }

        /// <summary>
        /// Reads one price column chosen by number: RetPrecario 3 builds "Select PrecoVenda3 as
        /// Preco ...". The number goes into the SQL text, so it must match an existing PrecoVenda
        /// column or the query fails. A product that is not found gives 0.
        /// </summary>
        private static decimal GetPrecoPro(SqlConnection conn, string Produto, int RetPrecario)
        {
            decimal preco = 0;
            StringBuilder comandoSQL = new StringBuilder();
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;

            cmdSql.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            comandoSQL.AppendFormat("Select PrecoVenda{0} as Preco from Produtos  with(nolock) Where Codigo=@Produto", RetPrecario.ToString());
            cmdSql.CommandText = comandoSQL.ToString();
            SqlDataReader drp = cmdSql.ExecuteReader();
            if (drp.Read())
            {
                preco = MainMod.drdecimal(drp["Preco"]);
            }
            drp.Close(); drp.Dispose();

            return preco;
        }

        /// <summary>
        /// Calcula os Valores da linha, retorna a linha so com os valores calculados
        /// </summary>
        public ValoresDaLinha CalculaValoresLinha(SqlConnection conn, ValoresDaLinha valIni, int CasaDecPreco, int CasaDecGeral)
        {
            // Discounts, IVA, the total and the taxes below all read ValorIliq, so it must be
            // computed and rounded first.
            ValoresDaLinha retVal = valIni;

            #region Preco e Preco Aplicado

            retVal.PrecoAplicado = valIni.PrecoAplicado;

            retVal.ValorIliq = 0;
            // With IVA included, PrecoAplicado is the gross price: 12.30 at IvaTaxa 23 gives Preco
            // 12.30 / 1.23 = 10.00. Otherwise an existing Preco is kept, and PrecoAplicado is used
            // only when Preco is 0.
            if (retVal.IvaIncluido == 1)
            {
                retVal.Preco = retVal.PrecoAplicado / (1 + retVal.IvaTaxa / 100);
            }
            else
            {
                if (retVal.Preco == 0)
                {
                    retVal.Preco = retVal.PrecoAplicado;
                }
            }

            // The unit price is rounded before it is multiplied by the quantity, so ValorIliq is
            // QuantNormal times the rounded price, e.g. 3 × 0.81 = 2.43 rather than 3 × 0.813.
            retVal.Preco = MainMod.ArredondaVal(retVal.Preco, CasaDecPreco);


            retVal.ValorIliq = retVal.QuantNormal * retVal.Preco;

            #region Arredondamento
            // Arredonda_Valores applies the rounding set for client "C" and the line's Terceiro.
            // The same call recurs for each amount with its own TipoArredondamento.
            retVal.ValorIliq = Arredonda_Valores(conn, "C", retVal.Terceiro, retVal.ValorIliq, TipoArredondamento.ValorProdutos_Iliquido);

            #endregion
            #endregion



            #region Descontos
            decimal ValDesconto1 = 0;
            decimal ValDesconto2 = 0;
            decimal ValDesconto3 = 0;

            // The three discount amounts come back through out parameters, computed from ValorIliq
            // and the three percentages. Their sum is then rounded once as TotalDesconto.
            CalculaValoresDescontos(retVal.ValorIliq, CasaDecGeral, retVal.DescontoPer1, retVal.DescontoPer2, retVal.DescontoPer3, out ValDesconto1, out ValDesconto2, out ValDesconto3);

            #region Passa Valores Calculados
            retVal.ValDesconto1 = ValDesconto1;
            retVal.ValDesconto2 = ValDesconto2;
            retVal.ValDesconto3 = ValDesconto3;

            retVal.TotalDesconto = ValDesconto1 + ValDesconto2 + ValDesconto3;
            #region Arredondamento
            retVal.TotalDesconto = Arredonda_Valores(conn, "C", retVal.Terceiro, retVal.TotalDesconto, TipoArredondamento.ValorProdutos_Desconto);
            #endregion
            #endregion


            #endregion



            #region Iva
            // IVA is charged on the discounted net value: ValorIliq 100, TotalDesconto 10 and
            // IvaTaxa 23 give 90 × 0.23 = 20.70.
            retVal.IvaValor = (retVal.ValorIliq - retVal.TotalDesconto) * (retVal.IvaTaxa / 100);

            #region Arredondamento
            retVal.IvaValor = Arredonda_Valores(conn, "C", retVal.Terceiro, retVal.IvaValor, TipoArredondamento.ValorProdutos_IVA);
            #endregion

            //Acerto Vendas em Iva Incluido sem desconto 
            if (retVal.IvaIncluido == 1)
            {
                // Recomputes the net value and IVA from the gross line total so that their sum
                // equals PrecoAplicado × QuantNormal. With two-decimal rounding, PrecoAplicado
                // 1.00, quantity 3 and IvaTaxa 23 first gave 2.43 + 0.56 = 2.99; here 3.00 / 1.23
                // rounds to 2.44 and IVA becomes 0.56, for a total of 3.00. When there is a
                // discount, this step is skipped.
                if (retVal.TotalDesconto == 0)
                {
                    decimal ValorIvaIncl = retVal.PrecoAplicado * retVal.QuantNormal;
                    retVal.ValorIliq = ValorIvaIncl / (1 + retVal.IvaTaxa / 100);

                    #region Arredondamento
                    retVal.ValorIliq = Arredonda_Valores(conn, "C", retVal.Terceiro, retVal.ValorIliq, TipoArredondamento.ValorProdutos_Iliquido);
                    #endregion

                    retVal.IvaValor = ValorIvaIncl - retVal.ValorIliq;

                    #region Arredondamento
                    retVal.IvaValor = Arredonda_Valores(conn, "C", retVal.Terceiro, retVal.IvaValor, TipoArredondamento.ValorProdutos_IVA);
                    #endregion
                }
            }


            #endregion

            #region Total
            // IRS and the extra taxes below are not part of ValorTotal.
            retVal.ValorTotal = retVal.ValorIliq - retVal.TotalDesconto + retVal.IvaValor;
            #endregion

            #region Irs
            // When IrsTaxa is 0, IrsIncide and IrsValor keep whatever valIni carried. IRS is
            // rounded with the IVA rounding type.
            if (retVal.IrsTaxa != 0)
            {
                retVal.IrsIncide = retVal.ValorIliq - retVal.TotalDesconto;
                retVal.IrsValor = retVal.IrsIncide * (retVal.IrsTaxa / 100);
                #region Arredondamento
                retVal.IrsValor = Arredonda_Valores(conn, "C", retVal.Terceiro, retVal.IrsValor, TipoArredondamento.ValorProdutos_IVA);
                #endregion
            }
            #endregion

            #region IMPOSTOS

            #region Preenche Valores
            // Each tax line is computed in one of three ways: a fixed amount per unit when
            // ValorUnitario is positive, a percentage of the net value when an incidence flag is
            // set, or a multiple of the quantity when neither flag is set.
            for (int i = 0; i < retVal.ImpostosMovProduto.Count; i++)
            {
                ProdutosImpostos linimp = retVal.ImpostosMovProduto[i];
                if (linimp.ValorUnitario > 0)
                {
                    // Per-unit case: ValorUnitario 0.20 and quantity 10 give ValorImposto 2.00.
                    // Here Incidencia holds the unit amount, not a base value.
                    linimp.Incidencia = linimp.ValorUnitario;
                    linimp.ValorImposto = linimp.ValorUnitario * retVal.QuantNormal;
                }
                else
                {
                    if ((linimp.Incid_Iliqido != 0) || (linimp.Incid_Desconto != 0))
                    {
                        if (linimp.Incid_Iliqido == 1)
                        {
                            // Incidencia is reset only here. With Incid_Iliqido 0 and
                            // Incid_Desconto 1, the discount is subtracted from whatever
                            // Incidencia the tax line already had.
                            linimp.Incidencia = retVal.ValorIliq;
                        }

                        if (linimp.Incid_Desconto == 1)
                        {
                            linimp.Incidencia = linimp.Incidencia - retVal.TotalDesconto;
                        }

                        // Factors chain as percentages: Incidencia 100 with Factor1 10 gives 10,
                        // and then Factor2 50 gives 5. A zero factor is skipped, so when Factor1
                        // is 0, Factor2 scales the ValorImposto the line already had.
                        if (linimp.Factor1 != 0)
                        {
                            linimp.ValorImposto = linimp.Incidencia * (linimp.Factor1 / 100);
                        }

                        if (linimp.Factor2 != 0)
                        {
                            linimp.ValorImposto = linimp.ValorImposto * (linimp.Factor2 / 100);
                        }
                        if (linimp.Factor3 != 0)
                        {
                            linimp.ValorImposto = linimp.ValorImposto * (linimp.Factor3 / 100);
                        }
                    }

                    if ((linimp.Incid_Iliqido == 0) && (linimp.Incid_Desconto == 0))
                    {
                        // Quantity case: zero factors are overwritten with 1 on the tax line
                        // itself before multiplying. QuantNormal 10 with Factor1 0.5 and Factor2
                        // and Factor3 at 0 gives 10 × 0.5 × 1 × 1 = 5. If no factor is positive,
                        // ValorImposto is left unchanged.
                        if ((linimp.Factor1 > 0) || (linimp.Factor2 > 0) || linimp.Factor3 > 0)
                        {
                            if (linimp.Factor1 == 0)
                            {
                                linimp.Factor1 = 1;
                            }
                            if (linimp.Factor2 == 0)
                            {
                                linimp.Factor2 = 1;
                            }
                            if (linimp.Factor3 == 0)
                            {
                                linimp.Factor3 = 1;
                            }

                            linimp.ValorImposto = retVal.QuantNormal * linimp.Factor1;
                            linimp.ValorImposto = linimp.ValorImposto * linimp.Factor2;
                            linimp.ValorImposto = linimp.ValorImposto * linimp.Factor3;
                        }
                    }
                }

                // IVA is charged on the tax amount itself, at the line's IvaTaxa, only when the
                // tax line is flagged as subject to IVA.
                if (linimp.ValorResulSujeitoIva == 1)
                {
                    linimp.ValorIva = linimp.ValorImposto * (retVal.IvaTaxa / 100);
                }
                else
                {
                    linimp.ValorIva = 0;
                }

                // Acertos
                //se Preco = 0 e o imposto nao conta para este caso nao considero imposto na soma 
                //porque senao tenho de tirar o preco = 0 no grid verificando sempre tb se tem imposto 
                if (linimp.CalculaPrecoZero == 0)
                {
                    // This runs after ValorIva is set, so both results are cleared. Lines with
                    // CalculaPrecoZero other than 0 keep their tax even at price 0.
                    if (retVal.Preco == 0)
                    {
                        linimp.ValorImposto = 0;
                        linimp.ValorIva = 0;
                    }
                }

                #region Arredondamento
                linimp.ValorImposto = Arredonda_Valores(conn, "C", retVal.Terceiro, linimp.ValorImposto, TipoArredondamento.ValorProdutos_IVA);
                linimp.ValorIva = Arredonda_Valores(conn, "C", retVal.Terceiro, linimp.ValorIva, TipoArredondamento.ValorProdutos_IVA);
                #endregion


            }
            #endregion

            #endregion



            return retVal;
        }

        /// <summary>
        /// Obter a Data da ultima alteraçao da Iva (para decidir se pode enviar ou não a tabela de Iva para o Vendedor)
        /// </summary>
        /// <returns>Retorna a data da 1ª alteração encontrada</returns>
        public string GetDataAltIva(SqlCommand cmdSQL)
        {
            // The adapter holds cmdSQL itself, so Fill runs the text set below, and cmdSQL must
            // already carry a connection. Pending changes from both tables are sorted ascending,
            // so the earliest unexecuted date is returned as text, or an empty string when nothing
            // is pending.
            string retVal = "";
            DataTable from = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmdSQL);
            cmdSQL.Parameters.Clear();
            StringBuilder comandoSQL = new StringBuilder();
            comandoSQL.Append(" select DataExecucao from Tabiva_Alteracoes  with(nolock) Where isnull(JaExecutado,0)=0 ");
            comandoSQL.Append(" union ");
            comandoSQL.Append(" select DataExecucao from Tabiva_AlteracoesProdutos  with(nolock) Where isnull(JaExecutado,0)=0 ");
            comandoSQL.Append(" Order by DataExecucao");
            cmdSQL.CommandText = comandoSQL.ToString();
            da.Fill(from);
            if (from.Rows.Count > 0)
            {
                retVal = from.Rows[0]["DataExecucao"].ToString();
            }


            return retVal;
        }

        // metodo que verifica se é necessário gerar uma guia de transporte
        public bool GeraGuiaTransporte(SqlCommand cmdSQL, string utilizador)
        {
            // Returns true when the user's warehouse has no earlier document of type
            // VendedorGTransp, or when a 'TRA' movement with a higher NumRegisto and a date on or
            // after that document exists. Otherwise it returns false.
            bool retVal = false;

            DataTable from = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmdSQL);
            // The parameters are not cleared first, so cmdSQL must arrive without an @utilizador
            // parameter. The user also needs a row with VendDef 'U' and both warehouse fields
            // filled, because Rows[0] is read without checking the count.
            cmdSQL.CommandText = "Select Armazem,VendedorGTransp from UtilConfGeral  with(nolock) Where Utilizador=@utilizador and VendDef='U' and len(ArmazemVendedor)>0 and len(Armazem)>0";
            cmdSQL.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            da.Fill(from);
            string tempVendedor = from.Rows[0]["VendedorGTransp"].ToString();
            string tempArmazem = from.Rows[0]["Armazem"].ToString();

            DataTable from2 = new DataTable();
            da = new SqlDataAdapter(cmdSQL);
            cmdSQL.Parameters.Clear();
            // VendedorGTransp serves as the document Tipo, to find the latest such document in the
            // user's warehouse.
            cmdSQL.CommandText = "Select Top 1 NumRegisto,Data from MovProduto  with(nolock) Where armazem=@armazem and Tipo=@tipo order by NumRegisto desc ";
            cmdSQL.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = tempArmazem;
            cmdSQL.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tempVendedor;
            da.Fill(from2);
            if (from2.Rows.Count > 0)
            {
                int numReg = MainMod.drint(from2.Rows[0]["NumRegisto"]);
                string data = from2.Rows[0]["Data"].ToString();

                DataTable from3 = new DataTable();
                da = new SqlDataAdapter(cmdSQL);
                cmdSQL.Parameters.Clear();
                // A transfer in the same warehouse after that last document means a new guide is
                // needed.
                cmdSQL.CommandText = "Select Top 1 NumRegisto from MovProduto  with(nolock) Where NumRegisto>@tempnumreg and Tipo='TRA' and Data>=@data and armazem=@armazem ";
                cmdSQL.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = tempArmazem;
                cmdSQL.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = data;
                cmdSQL.Parameters.Add("@tempnumreg", SqlDbType.Int).Value = numReg;
                da.Fill(from3);

                if (from3.Rows.Count > 0)
                {
                    retVal = true;
                }
            }
            else
            {
                retVal = true;
            }
            return retVal;
        }


        #region VENDEDOR
        public string AWVendedor_VerificaProdutosReforco(SqlCommand cmdSQL, string utilizador)
        {
            // An empty string means the top-up may go ahead. Any error text starts with "exp_".
            string retVal = ""; //nao há erro

            DataTable from = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmdSQL);
            cmdSQL.CommandText = "Select Armazem, VendedorUtil from UtilConfGeral  with(nolock) Where Utilizador=@utilizador";
            // The parameters are not cleared before this add, and Rows[0] is read without checking
            // the count, so the user must exist in UtilConfGeral.
            cmdSQL.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            da.Fill(from);
            string tempArmazem = from.Rows[0]["Armazem"].ToString();
            string tempVendedor = from.Rows[0]["VendedorUtil"].ToString();

            StringBuilder comandoSQL = new StringBuilder();
            StringBuilder comandoSQLWhere = new StringBuilder();

            //Caso para produtos que nao exigem referencia
            comandoSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Lote, '' as Estacao, '' as Sexo, ");
            comandoSQL.AppendLine("'' as Referencia, '' as Modelo, '' as Cor, '' as Tamanho, '' as Comprimento, '' as Fornece ");
            // The first branch covers products with Referencia '0' that moved stock in the
            // warehouse and have no AndroidImport_ProdutosEquipamento row for the same product and
            // lot. Its blank columns line up with the second branch for the Union.
            comandoSQL.AppendLine("from Produtos  with(nolock) ");
            comandoSQL.AppendLine("Inner Join MovProduto  with(nolock) on MovProduto.Codigo = Produtos.Codigo ");
            comandoSQL.AppendLine("Left Outer Join AndroidImport_ProdutosEquipamento  with(nolock)  ");
            comandoSQL.AppendLine("on AndroidImport_ProdutosEquipamento.Produto = MovProduto.Codigo ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Lote = MovProduto.Lote ");
            comandoSQL.AppendLine("Where MovProduto.Armazem=@Armazem ");
            comandoSQL.AppendLine("and MovProduto.AfectaSTK<>'NA'  and Produtos.Referencia = '0' ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.NumRegisto Is Null ");

            //Caso para produtos que exigem referencia
            comandoSQL.AppendLine("Union ");
            // The second branch covers products with Referencia '1' and a non-empty Chave, matched
            // on Armazem, Localizacao, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho,
            // Comprimento and Fornece. Any combination missing from the equipment table is
            // returned.
            comandoSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Lote, MovProduto.Estacao, MovProduto.Sexo, ");
            comandoSQL.AppendLine("MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, MovProduto.Comprimento, MovProduto.Fornece ");
            comandoSQL.AppendLine("from Produtos  with(nolock) ");
            comandoSQL.AppendLine("Inner Join MovProduto  with(nolock) on MovProduto.Codigo = Produtos.Codigo ");
            comandoSQL.AppendLine("Left Outer Join AndroidImport_ProdutosEquipamento  with(nolock)  ");
            comandoSQL.AppendLine("on AndroidImport_ProdutosEquipamento.Produto = MovProduto.Codigo ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Armazem = MovProduto.Armazem  ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Localizacao = MovProduto.Localizacao ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Estacao = MovProduto.Estacao ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Sexo = MovProduto.Sexo ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Referencia = MovProduto.Referencia ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Modelo = MovProduto.Modelo ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Cor = MovProduto.Cor ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Tamanho = MovProduto.Tamanho ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Comprimento = MovProduto.Comprimento ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.Fornece = MovProduto.Fornece ");
            comandoSQL.AppendLine("Where MovProduto.Armazem=@Armazem ");
            comandoSQL.AppendLine("and MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and Produtos.Referencia = '1' ");
            comandoSQL.AppendLine("and AndroidImport_ProdutosEquipamento.NumRegisto Is Null ");


            // Any returned row is a stocked item that was not in the initial import, and it blocks
            // the top-up.
            cmdSQL.Parameters.Clear();
            cmdSQL.Parameters.Add("@Armazem", SqlDbType.VarChar, 5).Value = tempArmazem;
            cmdSQL.CommandText = comandoSQL.ToString();
            try
            {
                da = new SqlDataAdapter(cmdSQL);
                DataTable fromArm = new DataTable();
                da.Fill(fromArm);

                if (fromArm.Rows.Count > 0)
                {
                    cmdSQL.Parameters.Clear();
                    retVal = "exp_Não é possível efectuar reforço.\nExistem Produtos no reforço que não foram na importação inicial.\nTem que exportar e importar novamente todos os dados.";
                }

                fromArm.Dispose();
            }
            catch (Exception ex)
            {

                // The parameters are cleared on every exit so the caller's command can be reused.
                // A failure is returned as text instead of being thrown.
                cmdSQL.Parameters.Clear();
                return string.Format("exp_{0} {1}", "VerificaProdutosReforco", ex.Message);
            }


            cmdSQL.Parameters.Clear();
            return retVal;
        }

        public string AWVendedor_GeraGTR(string server, string db, string uid, string pwd,
            string utilizador, SQLiteConnection connDBVendas, bool WMobilVet,
            string WMobilVet_vendedor, string licsrv, string licuid, string licpwd, bool excSrvPortes)
        {
            // Forwards all arguments unchanged to AWVendedor_GeraGTR_0.
            return AWVendedor_GeraGTR_0(server, db, uid, pwd, utilizador, connDBVendas, WMobilVet,
                WMobilVet_vendedor, licsrv, licuid, licpwd, excSrvPortes);
        }

        public string AWVendedor_GeraGTR(string server, string db, string uid, string pwd,
            string utilizador, SQLiteConnection connDBVendas, string licsrv, string licuid, string licpwd, bool excSrvPortes)
        {
            // This overload has no WMobilVet options, so it passes false and an empty salesperson
            // code.
            return AWVendedor_GeraGTR_0(server, db, uid, pwd, utilizador, connDBVendas, false, "",
                    licsrv, licuid, licpwd, excSrvPortes);
        }
        #endregion

    }

}
