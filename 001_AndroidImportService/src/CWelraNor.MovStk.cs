/*
 * Stock-movement helpers for a partial class: choosing and calculating a quantity bonus for a
 * customer and product, copying a movement's extra-data row onto another document, resolving a
 * Saft serial number for a movement line, building return keys and checking them against invoiced
 * quantities, filling cost fields, and reading barcode, scale-code and product-block settings.
 * Every update and insert shown here runs through the caller's cmdTrans, so writes join whatever
 * transaction that command carries, while most reads use separate commands on a read connection.
 * Settings come from ParamGeral through ResultaCampo, and instance fields such as
 * m_gintCasaDecQuant, m_gintControlEspecifico, m_gintControlOficial and m_gstrUtilizador steer
 * rounding, code parsing and blocking. GeraChaveDevolucao builds the key that VerControloDevolucao
 * later splits back into year, number and type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Works in two stages: first it picks one TabBonus record for the warehouse, customer and
        /// product that applies on strPDataRef, then it walks that record's tiers in
        /// TabBonusPatamares to compute the bonus quantity into rst.GetBonus_RET. Any exception is
        /// swallowed, so the caller gets whatever rst held at that moment, which is the default
        /// result if the failure came early.
        /// </summary>
        public GetBonus_R GetBonus(SqlConnection conn, string strArmazem, string strCliente, string strProduto, string strPDataRef, decimal curQuantidade)
        {
            GetBonus_R rst = new GetBonus_R();
            string varDataIni = "";
            string varDataFin = "";
            // Holds the chosen TabBonus NumRegisto; if no row qualifies it stays 0 and the header
            // lookup below is run with 0.
            long lngNumRegBon = 0;
            // A record qualifies when it has no dates at all or when strPDataRef falls inside its
            // start and end dates; dates are compared as text, so the stored format must sort like
            // the dates it holds.
            string strCond = " And ( (DataInicial='' and DataFinal='') or  (DataInicial<=@dataref and DataFinal>=@dataref)) ";
            // Procurar o bonu certo
            try
            {
                StringBuilder sqlSB = new StringBuilder();
                sqlSB.Append("Select NumRegisto,DataInicial,DataFinal from TabBonus with(nolock) ");
                sqlSB.Append("Where Armazem=@arm and Cliente=@cli and Produto=@pro ");
                sqlSB.Append(strCond);
                sqlSB.Append("order by DataInicial ,DataFinal ");                
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = sqlSB.ToString();
                cmd.Connection = conn;
                cmd.Parameters.Add("@arm", SqlDbType.VarChar, 3).Value = strArmazem;
                cmd.Parameters.Add("@cli", SqlDbType.VarChar, 10).Value = strCliente;
                cmd.Parameters.Add("@pro", SqlDbType.VarChar, 15).Value = strProduto;
                // A null reference date is sent as an empty string, which then matches only
                // undated records through the first half of the condition.
                cmd.Parameters.Add("@dataref", SqlDbType.VarChar).Value = strPDataRef ?? "";
                SqlDataReader sqlREAD = cmd.ExecuteReader();
                while (sqlREAD.Read())
                {
                    // An undated record wins outright and ends the search; since rows are ordered
                    // by DataInicial and an empty string sorts first, such a row is normally read
                    // before any dated one.
                    if (sqlREAD["DataInicial"].ToString().Trim().Equals("") == true
                        && sqlREAD["DataFinal"].ToString().Trim().Equals("") == true)
                    {
                        lngNumRegBon = MainMod.drint(sqlREAD["NumRegisto"]);
                        break;
                    }
                    else
                    {
                        // The first dated row seeds the current range, so it always passes the
                        // test below and becomes the initial choice.
                        if (varDataIni.Trim().Equals("") == true || varDataFin.Trim().Equals("") == true)
                        {
                            varDataIni = sqlREAD["DataInicial"].ToString();
                            varDataFin = sqlREAD["DataFinal"].ToString();
                        }
                        // A later row replaces the choice only when its range lies inside the
                        // current one, so the narrowest nested period is kept; e.g. after a range
                        // 01..31, a row 10..20 is taken, but a row 05..40 is skipped.
                        if (sqlREAD["DataInicial"].ToString().CompareTo(varDataIni) >= 0
                            && sqlREAD["DataFinal"].ToString().CompareTo(varDataFin) <= 0)
                        {
                            lngNumRegBon = MainMod.drint(sqlREAD["NumRegisto"]);
                            varDataIni = sqlREAD["DataInicial"].ToString();
                            varDataFin = sqlREAD["DataFinal"].ToString();
                        }
                    }
                }
                // The reader must be closed before the same command and connection are reused for
                // the header query.
                sqlREAD.Close();
                // Ler o cabeçalho, determinar o tipo de cálculo
                sqlSB = new StringBuilder();
                sqlSB.Append("Select * from TabBonus with(nolock) Where NumRegisto=@numreg ");                
                // The earlier parameters are cleared because this query only needs @numreg.
                cmd.Parameters.Clear();
                cmd.CommandText = sqlSB.ToString();
                cmd.Parameters.Add("@numreg", SqlDbType.Int).Value = lngNumRegBon;
                DataTable dtBonus = new DataTable();
                SqlDataAdapter daBonus = new SqlDataAdapter(cmd);
                daBonus.Fill(dtBonus);
                foreach (DataRow rowBon in dtBonus.Rows)
                {
                    string strFormula = "";
                    // If both flags are "S" the tier formula "P" wins because it is tested second;
                    // with neither flag set strFormula stays empty and the rows fall into the tier
                    // branch below, since only "A" is tested for.
                    if (rowBon["FormulaAcumulativa"].ToString().Equals("S") == true) { strFormula = "A"; }
                    if (rowBon["FormulaPatamar"].ToString().Equals("S") == true) { strFormula = "P"; }
                    rst.strProduto_RET = rowBon["ProdutoBonus"].ToString();
                    // The bonus is paid in ProdutoBonus when set, otherwise in the product being
                    // sold.
                    if (rst.strProduto_RET.Trim().Equals("") == true) { rst.strProduto_RET = rowBon["Produto"].ToString(); }
                    // Procurar o patamar
                    StringBuilder sqlSB1 = new StringBuilder();
                    // Tiers are read in ascending limit order, and each row can overwrite
                    // GetBonus_RET, so the last row that assigns a value decides the result.
                    sqlSB1.Append("Select * from TabBonusPatamares  with(nolock)  where Codigo=@cod order by LimiteMinimo,LimiteMaximo ");
                    cmd.CommandText = sqlSB1.ToString();
                    // @numreg stays on the command alongside @cod; SQL Server ignores parameters
                    // the text does not use.
                    cmd.Parameters.Add("@cod", SqlDbType.VarChar, 15).Value = rowBon["Codigo"];
                    SqlDataReader sqlPATAMAR = cmd.ExecuteReader();
                    while (sqlPATAMAR.Read())
                    {
                        if ((strFormula.Equals("A")) == true)
                        {
                            if (MainMod.drint(rowBon["AplicaPerc"]) == 0)
                            {
                                // Cumulative fixed bonus: the quantity is divided by the tier's
                                // LimiteMaximo and truncated by the int cast, then multiplied by
                                // BonusQuantidade; e.g. quantity 25, maximum 10, bonus 2 gives
                                // (int)2.5 = 2, times 2 = 4. A LimiteMaximo of 0 throws and ends
                                // the method through the catch.
                                rst.GetBonus_RET = (int)(curQuantidade / MainMod.drdecimal(sqlPATAMAR["LimiteMaximo"]));
                                rst.GetBonus_RET = rst.GetBonus_RET * MainMod.drdecimal(sqlPATAMAR["BonusQuantidade"]);
                            }
                            if (MainMod.drint(rowBon["AplicaPerc"]) == 1)
                            {
                                if (MainMod.drint(rowBon["AplicaPercDeduz"]) == 1)
                                {
                                    // Percentage with deduction treats the quantity as already
                                    // including the bonus: quantity 110 at 10% gives 110 - 110/1.1
                                    // = 10, and strComDeducao_RET is set to "S" so the caller
                                    // knows the bonus is inside the quantity.
                                    rst.GetBonus_RET = curQuantidade - curQuantidade / (1 + MainMod.drdecimal(sqlPATAMAR["BonusQuantidade"]) / 100);
                                    rst.strComDeducao_RET = "S";
                                }
                                else
                                {
                                    // Percentage without deduction adds on top: quantity 110 at
                                    // 10% gives 11.
                                    rst.GetBonus_RET = curQuantidade * (MainMod.drdecimal(sqlPATAMAR["BonusQuantidade"]) / 100);
                                }
                                // The cumulative percentage result is rounded to the quantity
                                // decimal places held in m_gintCasaDecQuant.
                                rst.GetBonus_RET = MainMod.ArredondaVal(rst.GetBonus_RET, m_gintCasaDecQuant);
                            }
                        }
                        else
                        {
                            if (MainMod.drint(rowBon["AplicaPerc"]) == 0)
                            {
                                // Tier fixed bonus: the quantity must lie inside the tier's
                                // inclusive LimiteMinimo..LimiteMaximo range, and then the whole
                                // BonusQuantidade is granted; e.g. quantity 15 in a 10..19 tier
                                // with bonus 3 gives 3.
                                if (curQuantidade >= MainMod.drdecimal(sqlPATAMAR["LimiteMinimo"])
                                    && curQuantidade <= MainMod.drdecimal(sqlPATAMAR["LimiteMaximo"]))
                                {
                                    rst.GetBonus_RET = MainMod.drdecimal(sqlPATAMAR["BonusQuantidade"]);
                                }
                            }
                            if (MainMod.drint(rowBon["AplicaPerc"]) == 1)
                            {
                                // Same inclusive range test, but the tier's BonusQuantidade is
                                // read as a percentage and worked out as in the cumulative branch.
                                if (curQuantidade >= MainMod.drdecimal(sqlPATAMAR["LimiteMinimo"])
                                    && curQuantidade <= MainMod.drdecimal(sqlPATAMAR["LimiteMaximo"]))
                                {
                                    if (MainMod.drint(rowBon["AplicaPercDeduz"]) == 1)
                                    {
                                        rst.GetBonus_RET = curQuantidade - curQuantidade / (1 + MainMod.drdecimal(sqlPATAMAR["BonusQuantidade"]) / 100);
                                        rst.strComDeducao_RET = "S";
                                    }
                                    else
                                    {
                                        rst.GetBonus_RET = curQuantidade * (MainMod.drdecimal(sqlPATAMAR["BonusQuantidade"]) / 100);
                                    }
                                }
                            }
                        }
                    }
                    // Closed before the next header row can reuse the command.
                    sqlPATAMAR.Close();
                }
                dtBonus.Dispose();
            }
            catch (Exception)
            {
            }
            return rst;
        }
        // Duplica Regsitos
        public static int DuplicateRecord(SqlCommand cmdTrans, long numRegistoValue, string tabela, string campo_ex)
        {
            try
            {
                // The command is shared with the caller, so parameters from earlier statements are
                // cleared first.
                cmdTrans.Parameters.Clear();
                // Column names are taken from INFORMATION_SCHEMA for the given table name;
                // NumRegisto is left out so the table assigns the copy its own number, which
                // OUTPUT INSERTED.NumRegisto then returns.
                string getColumnsQuery = @"
                    SELECT COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = @tabela AND COLUMN_NAME != 'NumRegisto'";
                cmdTrans.Parameters.Add("@tabela", SqlDbType.VarChar).Value = tabela;

                // campo_ex names one more column to leave out of the copy, so the new row gets
                // that column's default instead of the source value.
                if (campo_ex.Trim().Length > 0)
                {
                    getColumnsQuery = $"{getColumnsQuery} AND COLUMN_NAME != @campo_ex";
                    cmdTrans.Parameters.Add("@campo_ex", SqlDbType.VarChar).Value = campo_ex;
                }

                List<string> columns = new List<string>();
                cmdTrans.CommandText = getColumnsQuery;
                using (SqlDataReader reader = cmdTrans.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(reader["COLUMN_NAME"].ToString());
                    }
                }

                if (columns.Count == 0)
                {
                    return -1; // No columns to insert
                }

                // Build the column list dynamically
                string columnList = string.Join(", ", columns);
                // The table name is wrapped in brackets with any closing bracket doubled, so it is
                // used as one identifier.
                string tabelaSql = "[" + tabela.Replace("]", "]]") + "]";

                string InsertValue = @"
                    INSERT INTO " + tabelaSql + @" (" + columnList + @")
                    OUTPUT INSERTED.NumRegisto
                    SELECT " + columnList + @"
                    FROM " + tabelaSql + @" WHERE NumRegisto = @NumRegistoValue";

                cmdTrans.CommandText = InsertValue;
                // @tabela and @campo_ex are still on the command here; they are unused by the
                // INSERT text and do not affect it.
                cmdTrans.Parameters.AddWithValue("@NumRegistoValue", numRegistoValue);
                object result = cmdTrans.ExecuteScalar();


                // ExecuteScalar gives null when the SELECT matched no source row, which is
                // reported as -1.
                return result != null ? Convert.ToInt32(result) : -1;
            }
            catch (Exception er)
            {
                return -1;
            }
        }
        /// <summary>
        /// Copies the MovProdutoOutrosDados row of an origin movement line onto a destination line
        /// and, when the origin has none, may create one for the destination instead. Reads use
        /// connRead; the copy and update run on cmdTrans.
        /// </summary>
        public void LancLinnhasMovProOutrosDados_Duplica(
            SqlConnection connRead, SqlConnection conn, SqlCommand cmdTrans,
            string origem_tipo, string origem_numero, string origem_ano, string origem_identifica,
            string destino_tipo, string destino_numero, string destino_ano, string destino_identifica,
            string saft_serialnumber, string utilizador)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connRead;
            // Only the first matching origin row is used below.
            cmd.CommandText = "Select * from MovProdutoOutrosDados  with(nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano and IdentificaMP=@origem_identifica";
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = origem_tipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = origem_numero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = origem_ano;
            cmd.Parameters.Add("@origem_identifica", SqlDbType.VarChar, 50).Value = origem_identifica;
            DataTable dtMovProdutOD = new DataTable();
            SqlDataAdapter daMovProdutOD = new SqlDataAdapter(cmd);
            daMovProdutOD.Fill(dtMovProdutOD);
            if (dtMovProdutOD.Rows.Count > 0)
            {
                DataRow row_MovProdutoOD = dtMovProdutOD.Rows[0];
                // IdentificaMP is left out of the copy because the update right after sets it to
                // the destination's value.
                long lngNumRegMPOD = DuplicateRecord(cmdTrans, MainMod.drint(row_MovProdutoOD["NumRegisto"]), "MovProdutoOutrosDados", "IdentificaMP");
                cmdTrans.Parameters.Clear();
                // The copy is re-keyed to the destination document and line, stamped with the user
                // and the server time; the year is not part of this update, so the copy keeps the
                // origin's Ano.
                cmdTrans.CommandText = "UPDATE MovProdutoOutrosDados Set Tipo=@tipo, Numero=@numero, IdentificaMP=@identificamp, Saft_SerialNumber=@saft_serialnumber, utilizador=@utiliz, Datasys=getdate() WHERE numregisto=@numreg";
                cmdTrans.Parameters.Add("@numreg", SqlDbType.Int).Value = lngNumRegMPOD;
                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = destino_tipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = destino_numero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = destino_ano;
                cmdTrans.Parameters.Add("@identificamp", SqlDbType.VarChar, 50).Value = destino_identifica;
                cmdTrans.Parameters.Add("@utiliz", SqlDbType.VarChar, 2).Value = utilizador;
                string saft_serialnumber1 = "";
                saft_serialnumber1 = saft_serialnumber;
                // When the caller passes no serial, the origin row's serial is used as the
                // fallback input for the lookup.
                if (saft_serialnumber1.Trim().Length == 0) { saft_serialnumber1 = row_MovProdutoOD["Saft_SerialNumber"].ToString(); }
                string produto_serial = "";
                // Resolves the serial the destination line would get from its product's
                // Saft_SerialNumber mode, and may fill produto_serial with the line's product
                // code.
                string saft_serialnumber2 = Get_Saft_SerialNumber_MovProduto(connRead, destino_tipo, destino_numero, destino_ano, destino_identifica, ref produto_serial, saft_serialnumber1);
                // If the resolved serial differs from the origin row's stored one, the caller's
                // saft_serialnumber is written as given; otherwise the origin's value is kept.
                if (saft_serialnumber2.Equals(row_MovProdutoOD["Saft_SerialNumber"]) == false)
                { cmdTrans.Parameters.Add("@saft_serialnumber", SqlDbType.Text).Value = saft_serialnumber; }
                else
                { cmdTrans.Parameters.Add("@saft_serialnumber", SqlDbType.Text).Value = row_MovProdutoOD["Saft_SerialNumber"]; }
                cmdTrans.ExecuteNonQuery();
            }
            else
            {
                // The destination movement type's classification decides whether a fresh row is
                // created.
                string strComanda = ResultaCampo("TabTipoMov", "TipoMovClassifica", "Codigo", destino_tipo, "", connRead).ToString(); 
                // Types classified NE, OR, PF or DC get no extra-data row; any other type gets one
                // only when a non-empty serial can be resolved.
                if (!strComanda.Equals("NE") && !strComanda.Equals("OR") && !strComanda.Equals("PF") && !strComanda.Equals("DC"))
                {
                    string produto_serial = "";
                    saft_serialnumber = Get_Saft_SerialNumber_MovProduto(connRead, destino_tipo, destino_numero, destino_ano, destino_identifica, ref produto_serial, saft_serialnumber);
                    if (saft_serialnumber.Trim().Length > 0)
                    {
                        LancLinhasMovProOutrosDados(conn, cmdTrans, destino_tipo, destino_numero, destino_ano, destino_identifica, saft_serialnumber, "");
                    }
                }
            }
        }
        /// <summary>
        /// Resolves the Saft serial number for a movement line from its product's Saft_SerialNumber
        /// mode, returning "" when the line, the product or a known mode is not found. A blank
        /// produto on entry is filled with the line's product code, and the caller sees it through
        /// the ref.
        /// </summary>
        public static string Get_Saft_SerialNumber_MovProduto(SqlConnection conn, string tipo, string numero, string ano, string identificamp, ref string produto, string saft_serialnumberlancado)
        {
            string rst = "";
            DataTable dtProdutos = new DataTable();
            DataTable dtMovProduto = new DataTable();
            SqlCommand cmdRemession = new SqlCommand();
            // The adapter keeps cmdRemession as its select command, so changing that command's
            // text and parameters below makes the second Fill run the product query.
            SqlDataAdapter daRemession = new SqlDataAdapter(cmdRemession);
            cmdRemession.Connection = conn;
            cmdRemession.CommandText = "Select Codigo,Referencia,Modelo,Cor,Lote from MovProduto With (NoLock) Where Tipo=@tipo and Numero=@numero and Ano=@ano and Identifica=@identifica ";
            cmdRemession.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmdRemession.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
            cmdRemession.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
            cmdRemession.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identificamp;
            daRemession.Fill(dtMovProduto);
            if (dtMovProduto.Rows.Count > 0)
            {
                DataRow rowMovProduto = dtMovProduto.Rows[0];
                // A product code supplied by the caller takes priority over the line's own Codigo.
                if (produto.Trim().Length == 0) { produto = rowMovProduto["Codigo"].ToString(); }
                cmdRemession.Parameters.Clear();
                cmdRemession.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                cmdRemession.CommandText = "Select Saft_SerialNumber,Saft_SerialNumberT from produtos With (NoLock) where Codigo=@produto";
                daRemession.Fill(dtProdutos);
                if (dtProdutos.Rows.Count > 0)
                {
                    DataRow rowProduto = dtProdutos.Rows[0];
                    string produtoSAFTSN = rowProduto["Saft_SerialNumber"].ToString();
                    if (produtoSAFTSN.Trim().Length > 0)
                    {
                        // Modes are matched exactly and case-sensitively: "Fixo" takes the
                        // product's fixed Saft_SerialNumberT, "NoLanca" takes the value the caller
                        // passed in, and "Referencia", "Modelo", "Cor" or "Lote" take that column
                        // from the movement line. Any other mode leaves the result empty.
                        if (produtoSAFTSN.Equals("Fixo"))
                        {
                            rst = rowProduto["Saft_SerialNumberT"].ToString();
                        }
                        else if (produtoSAFTSN.Equals("NoLanca"))
                        {
                            rst = saft_serialnumberlancado;
                        }
                        else if (produtoSAFTSN.Equals("Referencia"))
                        {
                            rst = rowMovProduto["Referencia"].ToString();
                        }
                        else if (produtoSAFTSN.Equals("Modelo"))
                        {
                            rst = rowMovProduto["Modelo"].ToString();
                        }
                        else if (produtoSAFTSN.Equals("Cor"))
                        {
                            rst = rowMovProduto["Cor"].ToString();
                        }
                        else if (produtoSAFTSN.Equals("Lote"))
                        {
                            rst = rowMovProduto["Lote"].ToString();
                        }
                    }
                    else { rst = ""; }
                }
            }
            dtMovProduto.Dispose();
            dtProdutos.Dispose();
            cmdRemession.Dispose();
            return rst;
        }
        // Chave Devoluções
        public string GeraChaveDevolucao(SqlConnection conn, string strTipoDev, string strTipoFAC, string strNumeroFAC, string strAnoFAC)
        {
            string strChaveDevolucao = "";
            string strComanda = ResultaCampo("TabTipoMov", "TipoMovClassifica", "Codigo", strTipoDev, "", conn).ToString();
            // Only return types classified NC, DA, TD or CC get a key.
            if (!strComanda.Equals("NC") && !strComanda.Equals("DA") && !strComanda.Equals("TD") && !strComanda.Equals("CC")) return strChaveDevolucao;
            strComanda = ResultaCampo("TabTipoMov", "TipoMovClassifica", "Codigo", strTipoFAC, "", conn).ToString();
            // The referenced document must be classified as one of these invoice or sale kinds to
            // get a key here.
            if (strComanda.Equals("FT") || strComanda.Equals("FS") || strComanda.Equals("FR") || strComanda.Equals("ND")
                || strComanda.Equals("VD") || strComanda.Equals("TV") || strComanda.Equals("AA") || strComanda.Equals("FC"))
            {
                strChaveDevolucao = $"{strAnoFAC}{strNumeroFAC}{strTipoFAC}";
            }
            if (strChaveDevolucao.Trim().Length == 0)
            {
                // An invoice type that has no TabTipoMov entry at all still gets a key; a known
                // type with another classification does not.
                if (ResultaCampo("TabTipoMov", "Codigo", "Codigo", strTipoFAC, "", conn).ToString().Trim().Length == 0)
                {
                    strChaveDevolucao = $"{strAnoFAC}{strNumeroFAC}{strTipoFAC}";
                }
            }
            return strChaveDevolucao;
        }
        /// <summary>
        /// Checks that returning curQty_A_Devolver of a product against strChaveDevolucao stays
        /// within what the referenced invoice billed, less what has already been returned; on
        /// refusal it returns false and puts a user message in msg. An empty key, or one with a
        /// blank year, passes without checks.
        /// </summary>
        public bool VerControloDevolucao(SqlConnection conn,
            string strCliente, string strProduto, decimal curQty_A_Devolver, 
            string strChaveDevolucao,
            ref string msg)
        {
            bool rst = true;
            if (strChaveDevolucao.Trim().Length == 0) return rst;
            // Splits the key built by GeraChaveDevolucao on the assumption that the year has 4
            // characters and the number 8, so the type starts at index 12; the key must have at
            // least 12 characters for these calls to succeed.
            string strANOFAC = strChaveDevolucao.Substring(0, 4);
            string strNUMFAC = strChaveDevolucao.Substring(4, 8);
            string strTIPOFAC = strChaveDevolucao.Substring(12);
            if (strANOFAC.Trim().Length == 0) return rst;
            string strNumDocAT = ResultaCampo("MovCliente", "NumDocAT", 
                "Tipo", strTIPOFAC, 
                $" and Numero='{strNUMFAC.Replace("'", "''")}' and Ano='{strANOFAC.Replace("'", "''")}'",
                conn).ToString();
            // Without a stored NumDocAT the message shows a fallback label of type, year and
            // number.
            if (strNumDocAT.Trim().Length == 0)
            {
                strNumDocAT = $"{strTIPOFAC} {strANOFAC}/{strNUMFAC}";
            }
            
            // When the invoice has no product lines at all the check is skipped and the return is
            // allowed.
            bool blnTemMovProduto = MainMod.int_to_bool(MainMod.drint(MainMod.GetFieldValue(conn, string.Format("Select count(numregisto) as contagem from MovProduto With (NoLock) where Tipo='{0}' and Numero='{1}' and Ano='{2}'", strTIPOFAC.Replace("'", "''"), strNUMFAC.Replace("'", "''"), strANOFAC.Replace("'", "''")))));
            if (blnTemMovProduto)
            {
                StringBuilder strSQLSB = new StringBuilder();
                strSQLSB.Append("Select MQty=IsNull(Sum(QuantNormal),0) from MovProduto With (NoLock) where ");
                strSQLSB.Append(" Tipo=@tipo and Numero=@numero and Ano=@ano and Codigo=@produto");
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = strSQLSB.ToString();
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTIPOFAC;
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNUMFAC;
                cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strANOFAC;
                cmd.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto ?? "";
                SqlDataReader readerMovProduto = cmd.ExecuteReader();
                decimal qtyMovProduto = 0;
                if (readerMovProduto.Read())
                {
                    qtyMovProduto = MainMod.drdecimal(readerMovProduto["MQty"]);
                }
                readerMovProduto.Close();
                // A product that does not appear on the invoice, or sums to zero there, cannot be
                // returned.
                if (qtyMovProduto == 0)
                {
                    msg = "Não pode devolver o produto que não foi faturado no documento indicado.\r\n"
                        + $"Documento: {strNumDocAT}\r\nProduto: {strProduto}-{ResultaCampo("Produtos", "Descricao", "Codigo", strProduto, "",conn)}";
                    return false;
                }
                // JÁ DEVOLVI
                strSQLSB = new StringBuilder();
                // Sums every customer movement of this product already linked to the same key; the
                // command still carries the invoice parameters, and only @produto and @chave are
                // used by this text.
                strSQLSB.Append("Select MQty=IsNull(Sum(QuantNormal),0) from MovProduto With (NoLock) where Codigo=@produto and CliFor='C' and ChaveDevolucao=@chave");
                cmd.CommandText = strSQLSB.ToString();
                cmd.Parameters.Add("@chave", SqlDbType.VarChar).Value = strChaveDevolucao;
                readerMovProduto = cmd.ExecuteReader();
                decimal qtyMovProdutoDev = 0;
                if (readerMovProduto.Read())
                {
                    qtyMovProdutoDev = MainMod.drdecimal(readerMovProduto["MQty"]);
                }
                readerMovProduto.Close();
                // The new quantity plus earlier returns may not exceed the invoiced total; e.g.
                // invoiced 10, already returned 6, now returning 5 gives 11 > 10, so the return is
                // refused.
                if ((curQty_A_Devolver + qtyMovProdutoDev) > qtyMovProduto)
                {
                    rst = false;
                    msg = "Não pode devolver mais do que foi facturado.\r\n"
                        + $"Documento: {strNumDocAT}\r\nProduto: {strProduto}-{ResultaCampo("Produtos", "Descricao", "Codigo", strProduto, "", conn)}"
                        + $"\r\nQuant. já Devolvida: {MainMod.FDNum1(qtyMovProdutoDev, gintCasaDecQuant)}";
                }
            }
            return rst;
        }
        // Custos
        public bool GetPMCusto_DevClientes(FenraTroGest egest, SqlConnection connRead, SqlCommand cmdTrans, string strProduto, string strAfectaStk, ref decimal curPMCusto, bool blnActualizaFicha, decimal curQuantGravada)
        {
            bool rst = false;
            decimal Stock = 0;
            if (strAfectaStk.Equals("S-") && curPMCusto == 0)
            {
                // The fallback applies only when the ParamGeral cost formula setting is 2 or more.
                int intFormula = MainMod.drint(egest.ResultaCampo("ParamGeral", "FormulaPrecoMedioCusto", "", "", "", connRead));
                if (intFormula >= 2)
                {
                    Stock = egest.SaldoProduto_STR_PRC(strProduto, "", "", "", "", "", "", "", "", "", "", "", "", "", false);
                    // The quantity already saved for this movement is removed from the balance, so
                    // the test looks at stock without it; e.g. balance 5 with 5 saved gives 0,
                    // which triggers the lookup.
                    Stock = Stock - curQuantGravada;
                    if (Stock <= 0)
                    {
                        SqlCommand cmdESTOQUE = new SqlCommand();
                        cmdESTOQUE.Connection = connRead;
                        // Newest entry first by Data, with NumRegisto breaking ties within the
                        // same date.
                        cmdESTOQUE.CommandText = "Select Top 1 PMCusto from MovProduto With (NoLock) Where Codigo=@produto and AfectaSTK='E+' and PMCusto>0 Order by Data DESC,NumRegisto DESC";
                        cmdESTOQUE.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto ?? "";
                        SqlDataReader readerESTOQUE = cmdESTOQUE.ExecuteReader();
                        if (readerESTOQUE.Read())
                        {
                            curPMCusto = MainMod.drdecimal(readerESTOQUE["PMCusto"]);
                            rst = true;
                        }
                        readerESTOQUE.Close();
                        readerESTOQUE.Dispose();
                        // The product card update writes curPMCusto as it stands after the lookup,
                        // on the caller's transaction.
                        if (blnActualizaFicha == true)
                        {
                            cmdTrans.Parameters.Clear();
                            cmdTrans.CommandText = "Update Produtos set PrecoMedioCusto=@pmc WHERE Codigo=@produto";
                            cmdTrans.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
                            cmdTrans.Parameters.Add("@pmc", SqlDbType.Money).Value = curPMCusto;
                            cmdTrans.ExecuteNonQuery();
                        }
                    }
                }
            }
            return rst;
        }
        /// <summary>
        /// Stamps a MovProduto row with the product's current average cost, last purchase price and
        /// last cost, and, when ParamGeral.PMCArmazem is 1, also with the per-warehouse values.
        /// Nothing is written if the product is not found.
        /// </summary>
        public void ActualizaCustos_MovProduto(SqlConnection connRead, SqlCommand cmdTrans, string strProduto, string strArmazem, int lngNumRegistoMovProduto)
        {
            decimal PMCompra = 0, PMCusto = 0, UPCusto = 0;
            DataTable dtProduto = new DataTable();
            SqlCommand cmdProduto = new SqlCommand();
            cmdProduto.Connection = connRead;
            cmdProduto.CommandText = "Select TOP 1 UltprecoCompra,UltPrecoCusto,PrecoMedioCusto from Produtos With (NoLock) where Codigo=@produto ";
            cmdProduto.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
            SqlDataAdapter daProduto = new SqlDataAdapter(cmdProduto);
            daProduto.Fill(dtProduto);
            if (dtProduto.Rows.Count > 0)
            {
                DataRow rowProduto = dtProduto.Rows[0];
                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = "Update MovProduto set PMCusto=@pmcusto,UPCompra=@upcompra,UPCusto=@upcusto Where NumRegisto=@numreg";
                // The product's values are passed straight through, so a NULL on the product stays
                // NULL on the movement.
                cmdTrans.Parameters.Add("@pmcusto", SqlDbType.Money).Value = rowProduto["PrecoMedioCusto"];
                cmdTrans.Parameters.Add("@upcompra", SqlDbType.Money).Value = rowProduto["UltprecoCompra"];
                cmdTrans.Parameters.Add("@upcusto", SqlDbType.Money).Value = rowProduto["UltPrecoCusto"];
                cmdTrans.Parameters.Add("@numreg", SqlDbType.Int).Value = lngNumRegistoMovProduto;
                cmdTrans.ExecuteNonQuery();
                if (MainMod.drint(ResultaCampo("ParamGeral", "PMCArmazem", "", "", "", connRead)) == 1)
                {
                    // Each call sets exactly one of the flags to pick which per-warehouse value it
                    // returns: the first for purchase price, the second for average cost, the
                    // third for last cost, as they are assigned to the columns below.
                    PMCompra = UltimoPrecoPorArmazem_cur(connRead, strProduto, strArmazem, "", true, false, false, false);
                    PMCusto = UltimoPrecoPorArmazem_cur(connRead, strProduto, strArmazem, "", false, true, false, false);
                    UPCusto = UltimoPrecoPorArmazem_cur(connRead, strProduto, strArmazem, "", false, false, true, false);
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Update MovProduto set Armazem_UPCompra=@Armazem_UPCompra,Armazem_UPCusto=@Armazem_UPCusto,Armazem_PMCusto=@Armazem_PMCusto Where NumRegisto=@numreg";
                    cmdTrans.Parameters.Add("@Armazem_UPCompra", SqlDbType.Money).Value = PMCompra;
                    cmdTrans.Parameters.Add("@Armazem_UPCusto", SqlDbType.Money).Value = UPCusto;
                    cmdTrans.Parameters.Add("@Armazem_PMCusto", SqlDbType.Money).Value = PMCusto;
                    cmdTrans.Parameters.Add("@numreg", SqlDbType.Int).Value = lngNumRegistoMovProduto;
                    cmdTrans.ExecuteNonQuery();
                }
            }
            dtProduto.Dispose();
            cmdProduto.Dispose();
        }
        // MOVSTK 5
        #region MOVSTK 5
        public bool CodigoBarras_Retorna_Referencias(SqlConnection conn, string codigobarras,
            ref string produto,
            ref string estacao,
            ref string sexo,
            ref string referencia, ref string modelo, ref string cor, ref string tamanho, ref string comprimento,
            ref string fornece, ref string lote, ref string datafabrico, ref string datavalidade)
        {
            bool rst = false;
            if (codigobarras.Trim().Length == 0) return rst;
            int intCBarras = MainMod.drint(ResultaCampo("ParamGeral", "CodigoBarras", "", "", "", conn));
            if (intCBarras != 1) return rst;
            SqlCommand cmdTrans = new SqlCommand();
            cmdTrans.Connection = conn;
            // TOP 1 with no ORDER BY returns one matching row without any guaranteed choice among
            // several.
            cmdTrans.CommandText = "Select TOP 1 Codigo,estacao,sexo,referencia,modelo,cor,tamanho,comprimento,fornece,Lote,DataFabrico,DataValidade from MovProduto with (NoLock) where CodigoBarras=@cb";            
            cmdTrans.Parameters.Add("@cb", SqlDbType.VarChar).Value = codigobarras;
            SqlDataReader readerBarras = cmdTrans.ExecuteReader();
            if (readerBarras.Read())
            {
                rst = true;
                produto = readerBarras["Codigo"].ToString();
                estacao = readerBarras["estacao"].ToString();
                sexo = readerBarras["sexo"].ToString();
                referencia = readerBarras["referencia"].ToString();
                modelo = readerBarras["modelo"].ToString();
                cor = readerBarras["cor"].ToString();
                tamanho = readerBarras["tamanho"].ToString();
                comprimento = readerBarras["comprimento"].ToString();
                fornece = readerBarras["fornece"].ToString();
                lote = readerBarras["lote"].ToString();
                datafabrico = readerBarras["datafabrico"].ToString();
                datavalidade = readerBarras["datavalidade"].ToString();
            }
            readerBarras.Close();
            readerBarras.Dispose();
            return rst;
        }
        /// <summary>
        /// Splits a scanned code into a product part (Corte1) and a quantity or price part (Corte2)
        /// using the cut lengths, prefixes and divisors in ParamGeral, and sets strTipoQ_P to "Q"
        /// for quantity or "P" for price. Both modes below can run, and the second overwrites the
        /// first when its prefixes match.
        /// </summary>
        public void CodProdutoEsp(SqlConnection conn, string InputCodigo, ref string Corte1, ref string Corte2, ref string strTipoQ_P)
        {
            SqlCommand cmdTrans = new SqlCommand();
            cmdTrans.Connection = conn;
            cmdTrans.CommandText = "Select Prefixo1Preco,Prefixo2Preco,Prefixo1Quant,Prefixo2Quant,corte1,corte2,DIVISAO,PrefixoPrecoDivisor,PrefixoQuantDivisor,PrefixoPrecoCorte1,PrefixoPrecoCorte2,PrefixoQuantCorte1,PrefixoQuantCorte2 from paramgeral With (NoLock) ";            
            SqlDataReader readerParamGeral = cmdTrans.ExecuteReader();
            if (readerParamGeral.Read())
            {
                decimal curQ = 0;
                if (m_gintControlEspecifico == 1)
                {
                    // Fixed-cut mode: with Corte1 7, Corte2 5 and Divisao 1000, code
                    // "123456700250" gives Corte1 "1234567" and Corte2 "00250", which becomes 0.25
                    // written back as text in the current culture. The code must be long enough
                    // for both cuts, or Substring throws.
                    Corte1 = InputCodigo.Trim().Substring(0, MainMod.drint(readerParamGeral["Corte1"]));
                    Corte2 = InputCodigo.Trim().Substring(MainMod.drint(readerParamGeral["Corte1"]), MainMod.drint(readerParamGeral["Corte2"]));
                    curQ = MainMod.drdecimal(Corte2) / MainMod.drdecimal(readerParamGeral["Divisao"]);
                    Corte2 = curQ.ToString();
                    strTipoQ_P = "Q";
                }
                if (m_gintControlOficial == 1)
                {
                    // Prefix mode: the first two characters are compared with the two price
                    // prefixes; the first price prefix is upper-cased before comparing, while the
                    // others are compared as stored.
                    if (InputCodigo.Trim().Substring(0, 2).ToUpper().Equals(readerParamGeral["Prefixo1Preco"].ToString().ToUpper()) ||
                        InputCodigo.Trim().Substring(0, 2).ToUpper().Equals(readerParamGeral["Prefixo2Preco"].ToString()))
                    {
                        // The cuts start after the 2-character prefix, so the value part begins at
                        // PrefixoPrecoCorte1 + 2.
                        Corte1 = InputCodigo.Trim().Substring(2, MainMod.drint(readerParamGeral["PrefixoPrecoCorte1"]));
                        Corte2 = InputCodigo.Trim().Substring(MainMod.drint(readerParamGeral["PrefixoPrecoCorte1"]) + 2, MainMod.drint(readerParamGeral["PrefixoPrecoCorte2"]));
                        curQ = MainMod.drdecimal(Corte2) / MainMod.drdecimal(readerParamGeral["PrefixoPrecoDivisor"]);
                        Corte2 = curQ.ToString();
                        strTipoQ_P = "P";
                    }
                    else
                    {
                        // Without a price prefix the whole input is kept as the product code,
                        // unless the quantity test below replaces it.
                        Corte1 = InputCodigo;
                    }
                    // A quantity prefix overrides whatever the price test set, with its own cut
                    // lengths and divisor.
                    if (InputCodigo.Trim().Substring(0, 2).ToUpper().Equals(readerParamGeral["Prefixo1Quant"].ToString()) ||
                        InputCodigo.Trim().Substring(0, 2).ToUpper().Equals(readerParamGeral["Prefixo2Quant"].ToString()))
                    {
                        Corte1 = InputCodigo.Trim().Substring(2, MainMod.drint(readerParamGeral["PrefixoQuantCorte1"]));
                        Corte2 = InputCodigo.Trim().Substring(MainMod.drint(readerParamGeral["PrefixoQuantCorte1"]) + 2, MainMod.drint(readerParamGeral["PrefixoQuantCorte2"]));
                        curQ = MainMod.drdecimal(Corte2) / MainMod.drdecimal(readerParamGeral["PrefixoQuantDivisor"]);
                        Corte2 = curQ.ToString();
                        strTipoQ_P = "Q";
                    }
                }
            }
            readerParamGeral.Close();
            readerParamGeral.Dispose();
        }
        /// <summary>
        /// Returns true when strProduto is in the current user's block list, stored in
        /// UtilConfGeral.BloqProduto as codes separated by "£".
        /// </summary>
        public bool VerBloqueioUtilProduto(SqlConnection conn, string strProduto)
        {
            string blok = ResultaCampo("UtilConfGeral", "BloqProduto", "Utilizador", m_gstrUtilizador, "", conn).ToString();
            // Empty entries are dropped, so leading, trailing or doubled separators do not create
            // blank codes; e.g. "A1££B2" gives A1 and B2.
            string[] strBloqAC = blok.Split(new string[] { "£" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strAC in strBloqAC)
            {
                // Matching is exact and case-sensitive, with no trimming of the stored codes.
                if (strAC.Equals(strProduto))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
