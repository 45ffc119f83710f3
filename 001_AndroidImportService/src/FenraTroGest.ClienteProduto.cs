using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using EncDec;                   

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Certifica se cliente pode consumir produto
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strCliente"></param>
        /// <param name="strProduto"></param>
        /// <returns></returns>
        public bool MovimentaProdutoCliente(SqlConnection conn, string strCliente, string strProduto)
        {
            // Returns true when the customer has no restriction rows for this product, or when a
            // second query finds the product in a group/family/subfamily listed for the customer.
            // Returns false when the product is listed by code, or when restriction rows exist but
            // none of their group filters match.
            bool funcionou = true;
            StringBuilder strSqlp = new StringBuilder();
            StringBuilder strSql = new StringBuilder();
            List<KeyValuePair<string, string>> parametrosp = new List<KeyValuePair<string, string>>();
            int nConsulta = 0;
            // Rows with an empty Produto are group/family/subfamily rules. ORDER BY puts them
            // first, so every rule row is read before any row that names the product itself.
            strSql.AppendFormat("Select Distinct " +
                "Produto,Grupo,Familia,SubFamilia " +
                "from ProdutosCliente with (NoLock) Where Cliente=@cliente and (Produto=@produto or Produto='') order by Produto,Grupo,Familia,SubFamilia "
                );

            SqlCommand cmdp = new SqlCommand();
            cmdp.Connection = conn;
            cmdp.CommandText = strSql.ToString();
            cmdp.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto;
            cmdp.Parameters.Add("@cliente", SqlDbType.VarChar).Value = strCliente;
            SqlDataReader drcmdp = cmdp.ExecuteReader();
                          
            while (drcmdp.Read())
            {
                string c_Produto = drcmdp["Produto"].ToString();
                string c_Grupo = drcmdp["Grupo"].ToString();
                string c_Familia = drcmdp["Familia"].ToString();
                string c_Subfamilia = drcmdp["Subfamilia"].ToString();
                // A row naming this exact product ends the scan with false. Any partial UNION
                // built so far is discarded and the second query is skipped.
                if (c_Produto.Equals(strProduto))
                {
                    //Localizou produto da lista de produtos do cliente
                    strSqlp = new StringBuilder();
                    funcionou = false;
                    break;
                }
                else
                {
                    // Each rule row becomes one SELECT filtered by code plus whichever of
                    // grupo/familia/subfamilia is non-blank. A rule with all three blank matches
                    // the product unconditionally.
                    StringBuilder strP = new StringBuilder();
                    strP.Append("Select Codigo from produtos with (NoLock) where Codigo=@produto");
                    if (c_Grupo.Trim().Length > 0)
                    {
                        // The numeric suffix keeps parameter names unique across the UNION
                        // branches. For example, the second rule yields @grupo1 and @familia1.
                        strP.AppendFormat(" and grupo=@grupo{0} ", nConsulta);
                        parametrosp.Add(new KeyValuePair<string, string>("@grupo" + nConsulta, c_Grupo));
                    }
                    if (c_Familia.Trim().Length > 0)
                    {
                        strP.AppendFormat(" and familia=@familia{0} ", nConsulta);
                        parametrosp.Add(new KeyValuePair<string, string>("@familia" + nConsulta, c_Familia));
                    }
                    if (c_Subfamilia.Trim().Length > 0)
                    {
                        strP.AppendFormat(" and subfamilia=@subfamilia{0} ", nConsulta);
                        parametrosp.Add(new KeyValuePair<string, string>("@subfamilia" + nConsulta, c_Subfamilia));
                    }
                    // The counter advances for every rule row, even when no filter was appended,
                    // so suffixes stay aligned with row order.
                    nConsulta++;
                    if (strSqlp.Length == 0)
                    {
                        strSqlp.Append(strP);
                    }
                    else
                    {
                        strSqlp.AppendFormat(" UNION \r{0}", strP.ToString());
                    }

                }
            }
            // The reader must be closed before the same command and connection run the second
            // query.
            drcmdp.Close();
            drcmdp.Dispose();
            if (strSqlp.Length > 0)
            {
                // The parameters from the first query are cleared and @produto is re-added,
                // because the UNION uses only @produto and the suffixed rule parameters.
                cmdp.Parameters.Clear();
                cmdp.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto;
                foreach (KeyValuePair<string, string> parametro in parametrosp)
                {
                    cmdp.Parameters.Add(parametro.Key, SqlDbType.VarChar).Value = parametro.Value;
                }
                cmdp.CommandText = strSqlp.ToString();
                drcmdp = cmdp.ExecuteReader();
                // No row from any UNION branch means the product falls under none of the
                // customer's rules.
                if (!drcmdp.Read())
                {
                    funcionou = false;
                }
                drcmdp.Close();
            }
            return funcionou;
        }

        /// <summary>
        /// strCliForPro is tested only by its first letter: C reads Clientes, F reads Fornece and P
        /// reads Produtos. Any other letter, or a blank argument, yields an empty string. A
        /// non-null result gets a trailing newline.
        /// </summary>
        public string Ver_Observacoes_Terceiro(SqlConnection conn, string strEntidade,string strCliForPro)
        {
            StringBuilder strObs = new StringBuilder();
            if (strCliForPro.Trim().Length == 0)
                return "";
            if (strEntidade.Trim().Length == 0)
                return "";

            Object obj;
            if (strCliForPro.StartsWith("C"))
            {
                obj = ResultaCampo("Clientes", "Observa", "Codigo", strEntidade, "", conn);
                if (obj != null)
                {
                    strObs.AppendLine(obj.ToString());
                }
            }
            if (strCliForPro.StartsWith("F"))
            {
                obj = ResultaCampo("Fornece", "Observa", "Codigo", strEntidade, "", conn);
                if (obj != null)
                {
                    strObs.AppendLine(obj.ToString());
                }
            }
            if (strCliForPro.StartsWith("P"))
            {
                obj = ResultaCampo("Produtos", "Observa", "Codigo", strEntidade, "", conn);
                if (obj != null)
                {
                    strObs.AppendLine(obj.ToString());
                }
            }

            return strObs.ToString();
        }

        /// <summary>
        /// Actualiza preço de venda de um lote conforme preço confirmado nas guias de transporte
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strProduto"></param>
        /// <param name="strLote"></param>
        /// <returns></returns>
        public bool PrecoLote(SqlConnection conn, string strProduto, string strLote)
        {
            // Returns true only when at least one stored product price differs from the lot's
            // Act_PVPn/Act_* values and the product rows were therefore rewritten.
            bool precodiferente = false; //se true, foi actualizado preco
            DataTable dtProdutoLotePreco = new DataTable();
            DataTable dtProdutos = new DataTable();
            SqlCommand cmdp = new SqlCommand();
            cmdp.Connection = conn;
            cmdp.CommandText = "Select * from TabProdutoLotePreco With (NoLock) Where Produto=@pro and Lote=@lote and Act_Activa=1";
            cmdp.Parameters.Add("@pro", SqlDbType.VarChar).Value = strProduto;
            cmdp.Parameters.Add("@lote", SqlDbType.VarChar).Value = strLote;
            
            SqlDataAdapter dap = new SqlDataAdapter(cmdp);
            // Only the first active price row for the product and lot is used. Without such a row
            // nothing is compared or updated.
            dap.Fill(dtProdutoLotePreco);
            if (dtProdutoLotePreco.Rows.Count > 0)
            {
                DataRow dr = dtProdutoLotePreco.Rows[0];
                cmdp.Parameters.Clear();
                cmdp.Parameters.Add("@pro", SqlDbType.VarChar).Value = strProduto;
                cmdp.CommandText = "Select PrecoVenda1,PrecoVenda2,PrecoVenda3,PrecoVenda4,PrecoVenda5,PrecoVenda6,PrecoVenda7," +
                    "PrecoVendaArm,PrecoVendaArmPVP,PrecoVendaArmPVPMax from produtos With (NoLock) Where Codigo=@pro";
                // The adapter still holds cmdp, so this Fill runs the new product SELECT with the
                // reset parameters.
                dap.Fill(dtProdutos);
                if (dtProdutos.Rows.Count > 0)
                {
                    DataRow drp = dtProdutos.Rows[0];
                    // The comparison and the updates below use the same Act_ columns.
                    if (MainMod.drdecimal(drp["PrecoVenda1"]) != MainMod.drdecimal(dr["Act_PVP1"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVenda2"]) != MainMod.drdecimal(dr["Act_PVP2"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVenda3"]) != MainMod.drdecimal(dr["Act_PVP3"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVenda4"]) != MainMod.drdecimal(dr["Act_PVP4"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVenda5"]) != MainMod.drdecimal(dr["Act_PVP5"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVenda6"]) != MainMod.drdecimal(dr["Act_PVP6"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVenda7"]) != MainMod.drdecimal(dr["Act_PVP7"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVendaArm"]) != MainMod.drdecimal(dr["Act_PrecoVendaArm"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVendaArmPVP"]) != MainMod.drdecimal(dr["Act_PrecoVendaArmPVP"]))
                        precodiferente = true;
                    if (MainMod.drdecimal(drp["PrecoVendaArmPVPMax"]) != MainMod.drdecimal(dr["Act_PrecoVendaArmPVPMax"]))
                        precodiferente = true;
                }
                // All ten prices are rewritten as soon as any single one differs, not only the
                // ones that changed.
                if (precodiferente)
                {
                    cmdp.Parameters.Clear();
                    cmdp.Parameters.Add("@pro", SqlDbType.VarChar).Value = strProduto;
                    // One Money parameter is reused for every statement. Only its value and the
                    // command text change between executions.
                    cmdp.Parameters.Add("@pv", SqlDbType.Money);
                    
                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda1=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP1"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda2=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP2"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda3=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP3"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda4=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP4"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda5=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP5"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda6=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP6"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVenda7=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PVP7"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVendaArm=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PrecoVendaArm"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVendaArmPVP=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PrecoVendaArmPVP"];
                    cmdp.ExecuteNonQuery();

                    cmdp.CommandText = "UPDATE Produtos SET PrecoVendaArmPVPMax=@pv  WHERE Codigo=@pro ";
                    cmdp.Parameters["@pv"].Value = dr["Act_PrecoVendaArmPVPMax"];
                    cmdp.ExecuteNonQuery();
                }
            }
            return precodiferente;
        }

       
        /// <summary>
        /// Recupera valores do cliente
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strCliente"></param>
        /// <param name="strProduto"></param>
        /// <param name="strRET_Condicao"></param>
        /// <param name="curRET_Preco"></param>
        /// <param name="retD1"></param>
        /// <param name="retD2"></param>
        /// <param name="retD3"></param>
        /// <returns></returns>
        public bool GET_ClienteProdutoValores(SqlConnection conn, string strCliente, string strProduto, ref string strRET_Condicao, ref decimal curRET_Preco, ref decimal retD1, ref decimal retD2, ref decimal retD3)
        {
            // The outputs are zeroed first, so callers see 0 for any price or discount the
            // condition does not supply, even when false is returned.
            curRET_Preco = 0;
            retD1 = 0;
            retD2 = 0;
            retD3 = 0;
            bool retorno = false;

            SqlCommand cmdp = new SqlCommand();
            cmdp.Connection = conn;
            cmdp.CommandText = "Select Condicao,Preco,Desc1,Desc2,Desc3 from ClienteProdutoValores With (NoLock) Where Cliente=@cli and produto=@pro";
            // The sizes 10 and 15 truncate longer codes before they reach the query.
            cmdp.Parameters.Add("@cli", SqlDbType.VarChar, 10).Value = strCliente;
            cmdp.Parameters.Add("@pro", SqlDbType.VarChar, 15).Value = strProduto;
            SqlDataReader drp = cmdp.ExecuteReader();
            // Only the first matching row is read. A blank Condicao counts as no customer-specific
            // values.
            if (drp.Read())
            {
                strRET_Condicao = drp["Condicao"].ToString();
                if (strRET_Condicao.Trim().Length != 0)
                {
                    retorno = true;
                    // P gives a price only, D gives discounts only, and T gives both. Any other
                    // non-blank code returns true with zeros.
                    if (strRET_Condicao.Equals("P") || strRET_Condicao.Equals("T"))
                    {
                        curRET_Preco = MainMod.drdecimal(drp["Preco"]);
                    }
                    if (strRET_Condicao.Equals("D") || strRET_Condicao.Equals("T"))
                    {
                        retD1 = MainMod.drdecimal(drp["Desc1"]);
                        retD2 = MainMod.drdecimal(drp["Desc2"]);
                        retD3 = MainMod.drdecimal(drp["Desc3"]);
                    }
                }
            }
            drp.Close();
            drp.Dispose();
            return retorno;
        }

        /// <summary>
        /// Valor do preço de venda função do Preco Composto
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="curRET_Preco"></param>
        /// <param name="strProduto"></param>
        /// <param name="strPDataRef"></param>
        /// <returns></returns>
        public bool Get_PrecoComposicao(SqlConnection conn, ref decimal curRET_Preco, string strProduto, string strPDataRef, string strArmazem,string strCliente)
        {
            bool retorno = false;
            StringBuilder strSql = new StringBuilder();

            strSql.Append("select valorfinal,PrecoVigora,InibirMensagemAviso,ArmazensConsiderar ");
            strSql.Append(" from composicao with (nolock) ");
            strSql.Append(" where produto=@pro ");
            // Dates are compared as varchar, so strPDataRef must match the stored text format for
            // the range test to hold. Rows with both dates blank apply at any date.
            strSql.Append(" and ((DataInicial<=@dataref and Datafinal>=@dataref) or (DataInicial='' and Datafinal='')) ");
            // ArmazensConsiderar is a text list of warehouses matched by substring. An empty list
            // applies to all warehouses. For example, warehouse "1" also matches a list containing
            // "11".
            strSql.Append(" and (ArmazensConsiderar='' or ArmazensConsiderar Like @arm) ");
            
            SqlCommand cmdp = new SqlCommand();
            cmdp.Connection = conn;
            cmdp.Parameters.Add("@pro", SqlDbType.VarChar, 15).Value = strProduto;
            cmdp.Parameters.Add("@arm", SqlDbType.VarChar).Value = string.Format("%{0}%", strArmazem);
            cmdp.Parameters.Add("@dataref", SqlDbType.VarChar, 10).Value = strPDataRef;
            
            cmdp.CommandText = strSql.ToString();
            SqlDataReader drp = cmdp.ExecuteReader();
            // Only the first qualifying row counts, and no ORDER BY fixes which row that is.
            if (drp.Read())
            {
                // The composite value is used only when PrecoVigora is 0. Otherwise the method
                // returns false and leaves curRET_Preco unchanged.
                if (MainMod.drint(drp["PrecoVigora"]) == 0)
                {
                    curRET_Preco = MainMod.drdecimal(drp["ValorFinal"]);
                    retorno = true;
                }
            }
            drp.Close();
            drp.Dispose();
            // The reader is closed before TaxaAgravamento_cur runs a further query on the same
            // connection.
            if (retorno == true)
            {
                curRET_Preco = TaxaAgravamento_cur(conn,strCliente, curRET_Preco);
            }
            return retorno;
        }

        // Repeat of the RSA part p: the copy in CWelraNor.CalculoLinha.cs is built.
#if ORIGINAL_DUPLICATE
        public static string p;
#endif
        
        internal static string efun_EncryptNovo(string toEnc, string p)
        {
            string Functionresult = "";
            EncDec.clsEncripta cEncripta= new EncDec.clsEncripta();
            // Decryption below passes the same TipoEnc.Encriptar mode and the same constant, so
            // both must stay identical for round trips to work.
            Functionresult = cEncripta.Encripta(EncDec.TipoEnc.Encriptar, p, toEnc, 475869);
            return Functionresult;
        }


        internal static string efun_DecryptNovo(string Enc, string p)
        {
            string Functionresult = "";
            EncDec.clsEncripta cEncripta = new EncDec.clsEncripta();
            Functionresult = cEncripta.Desencripta(EncDec.TipoEnc.Encriptar, p, Enc, 475869);
            return Functionresult;
        }
    }
}
