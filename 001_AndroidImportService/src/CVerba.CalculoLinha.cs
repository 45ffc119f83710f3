/*
 * Works out the money values of one product movement line: the sale or purchase price, the net
 * value, cascaded discounts, VAT, withholding and per-product extra taxes. CalculaValoresLinha
 * does this in memory on a ValoresDaLinha. It calls CalculaValoresDescontos for the discounts and
 * Arredonda_Valores for each rounding step, and Arredonda_Valores reads the decimals and rounding
 * mode from the customer or supplier row on every call. CalculaImpostosMovProduto instead reads a
 * stored MovProduto line, deletes that line's ImpostosMovProduto rows, inserts them again and
 * returns totals through out parameters. GetPrecosProdutos picks a price through GetPrecoPro and
 * then TaxaAgravamento. Every query runs on a connection the caller has already opened, and each
 * reader is closed before the next command runs on it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System;
using System.Web.Services;
using System.Web;
using static AndroidImportService.FenraTroGest;

namespace AndroidImportService
{
    partial class CVerba
    {


        /// <summary>
        /// Recalculates and stores the extra taxes of the MovProduto row numbered NumRegMovPro. It
        /// reuses the caller's cmd, clearing its parameters and replacing CommandText at each step,
        /// so the command's earlier state is lost. On return, somaIncIva holds the rounded taxes
        /// that are subject to VAT, somaValIva holds their rounded VAT, and valSomaSemIva holds the
        /// rounded taxes that carry no VAT.
        /// </summary>
        private void CalculaImpostosMovProduto(SqlCommand cmd, string CliFor, string Terceiro, string Produto, int NumRegMovPro, string Tipo, string Numero, string Ano, string Utilizador, DateTime DataSys, out decimal somaIncIva, out decimal somaValIva, out decimal valSomaSemIva)
        {
            // The out totals start at zero, so each early return below still leaves defined
            // values.
            somaIncIva = 0;
            somaValIva = 0;
            valSomaSemIva = 0;

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // "C" reads the Clientes table and any other value reads Fornece. Both tables supply
            // the tax table code and the line VAT rounding settings.
            if (CliFor.Equals("C"))
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes Where Codigo=@Codigo";
            else
                cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Fornece Where Codigo=@Codigo";
            string CodigoTabelaImposto = "";
            int Config_DecArreIvaLin = 0;
            int Config_DecimaisIvaLin = 0;

            try
            {
                // If no row is found, CodigoTabelaImposto stays empty and the method returns at
                // the check below.
                SqlDataReader sqlReaderTerceiro = cmd.ExecuteReader();
                if (sqlReaderTerceiro.Read())
                {
                    CodigoTabelaImposto = sqlReaderTerceiro["Impostos"].ToString();
                    Config_DecArreIvaLin = MainMod.drint(sqlReaderTerceiro["ArreIvaLin"]); ;
                    Config_DecimaisIvaLin = MainMod.drint(sqlReaderTerceiro["DecIvaLin"]); ;
                }
                sqlReaderTerceiro.Close();
                sqlReaderTerceiro.Dispose();
            }
            catch (Exception)
            {
                throw;
            }


            // A blank tax table code means no taxes apply. The method returns before the delete
            // step, so any ImpostosMovProduto rows already stored for the line stay in place.
            if (CodigoTabelaImposto.Trim().Equals("")) return;

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;

            List<ProdutosImpostos> ProdImpostosLst = new List<ProdutosImpostos>();

            // Every tax row of the product is read and then filtered in memory against the third
            // party's tax table code.
            cmd.CommandText = "Select * from ProdutosImpostos Where Produto=@Codigo";
            SqlDataReader sqlProdutosImpostos = cmd.ExecuteReader();
            while (sqlProdutosImpostos.Read())
            {
                // A tax is kept when its code appears anywhere inside the third party's Impostos
                // text, as a substring, so one text can list several codes. String.IndexOf returns
                // 0 for an empty string, so a row whose Codigo is empty always passes.
                if (CodigoTabelaImposto.IndexOf(sqlProdutosImpostos["Codigo"].ToString()) >= 0)
                {
                    ProdutosImpostos prodImp = new ProdutosImpostos();

                    prodImp.Codigo = sqlProdutosImpostos["Codigo"].ToString();
                    prodImp.ValorUnitario = MainMod.drdecimal(sqlProdutosImpostos["ValorUnitario"]);
                    prodImp.Factor1 = MainMod.drdecimal(sqlProdutosImpostos["Factor1"]);
                    prodImp.Factor2 = MainMod.drdecimal(sqlProdutosImpostos["Factor2"]); ;
                    prodImp.Factor3 = MainMod.drdecimal(sqlProdutosImpostos["Factor3"]); ;

                    prodImp.Incid_Iliqido = MainMod.drint(sqlProdutosImpostos["Incid_Iliquido"]);
                    prodImp.Incid_Desconto = MainMod.drint(sqlProdutosImpostos["Incid_Desconto"]);
                    prodImp.ValorResulSujeitoIva = MainMod.drint(sqlProdutosImpostos["ValorResulSujeitoIVA"]);
                    prodImp.CalculaPrecoZero = MainMod.drint(sqlProdutosImpostos["CalculaPrecoZero"]);

                    prodImp.ConvertePV1 = MainMod.drdecimal(sqlProdutosImpostos["ConvertePV1"]);
                    prodImp.ConvertePV2 = MainMod.drdecimal(sqlProdutosImpostos["ConvertePV2"]);
                    prodImp.ConvertePV3 = MainMod.drdecimal(sqlProdutosImpostos["ConvertePV3"]);
                    prodImp.ConvertePV4 = MainMod.drdecimal(sqlProdutosImpostos["ConvertePV4"]);

                    prodImp.MotivoIseIva = sqlProdutosImpostos["MotivoIseIva"].ToString();
                    // UltValorComIva is read here as a per-unit amount and is multiplied by the
                    // quantity further down.
                    prodImp.UltValorComIva = MainMod.drdecimal(sqlProdutosImpostos["UltValorComIva"]);

                    ProdImpostosLst.Add(prodImp);
                }
            }
            sqlProdutosImpostos.Close();
            sqlProdutosImpostos.Dispose();

            decimal valIliq = 0;
            decimal totalDesconto = 0;
            decimal quantNormal = 0;
            decimal preco = 0;
            string IvaTabela = "";
            decimal IvaTaxa = 0;
            string Aplic = "";
            string Identifica = "";

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = NumRegMovPro;
            // The line's Identifica value is the key used to delete and insert its tax rows. WITH
            // (NoLock) lets this read run without waiting on locks held by other transactions.
            cmd.CommandText = "Select tipo,Numero,Ano,Codigo,TotalDesconto,QuantNormal,Preco,ValorIliQ,Identifica,IvaTabela,IvaTaxa,Aplic,Terceiro, Identifica  from MovProduto With (NoLock) Where NumRegisto=@NumRegisto";
            SqlDataReader sqlMovProd = cmd.ExecuteReader();
            if (sqlMovProd.Read())
            {
                valIliq = MainMod.drdecimal(sqlMovProd["ValorIliq"]);
                totalDesconto = MainMod.drdecimal(sqlMovProd["TotalDesconto"]);
                quantNormal = MainMod.drdecimal(sqlMovProd["QuantNormal"]);
                preco = MainMod.drdecimal(sqlMovProd["Preco"]);
                IvaTabela = sqlMovProd["IvaTabela"].ToString();
                IvaTaxa = MainMod.drdecimal(sqlMovProd["IvaTaxa"]);
                Aplic = sqlMovProd["Aplic"].ToString();
                Identifica = sqlMovProd["Identifica"].ToString();
            }
            else
            {
                // If the line is missing, the reader is closed and the method returns before
                // anything is deleted or inserted.
                sqlMovProd.Close();
                sqlMovProd.Dispose();
                return;
            }
            sqlMovProd.Close();
            sqlMovProd.Dispose();

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = Identifica;
            // Deleting every tax row of the line before inserting again means a rerun never
            // duplicates rows. It also removes taxes that no longer match or that now compute to
            // zero.
            cmd.CommandText = "Delete from ImpostosMovProduto Where Identifica=@Identifica";
            cmd.ExecuteNonQuery();

            foreach (ProdutosImpostos prod in ProdImpostosLst)
            {
                decimal Incidencia = 0;
                decimal valImposto = 0;
                decimal valIVA = 0;
                decimal FactorAux1 = 0;
                decimal FactorAux2 = 0;
                decimal FactorAux3 = 0;
                decimal valPreco = preco;
                string MotivoIseIva = "";

                //Artigos c/ Valor Unitário - de Calcula na Linha da Venda
                if (prod.ValorUnitario > 0)
                {
                    // In fixed-amount mode the tax is ValorUnitario times the quantity, for
                    // example 0.05 × 10 = 0.50. Incidencia stays 0 in this mode.
                    valImposto = valImposto + (prod.ValorUnitario * quantNormal);
                }
                else
                {
                    // In percentage mode the base starts as the net value when Incid_Iliqido is 1,
                    // and the discount is subtracted when Incid_Desconto is 1. If only the
                    // discount flag is set, the base becomes -totalDesconto.
                    if (prod.Incid_Iliqido == 1 || prod.Incid_Desconto == 1)
                    {
                        if (prod.Incid_Iliqido == 1)
                            Incidencia = valIliq;
                        if (prod.Incid_Desconto == 1)
                            Incidencia = Incidencia - totalDesconto;

                        // Each positive factor is applied as a percentage of the result before it.
                        // For example, net 100, discount 10 and Factor1 5 give a base of 90 and a
                        // tax of 4.50. Adding Factor2 50 gives 2.25. If Factor1 is 0, the chain
                        // starts from 0 and the tax stays 0.
                        if (prod.Factor1 > 0) valImposto = Incidencia * (prod.Factor1 / 100);
                        if (prod.Factor2 > 0) valImposto = valImposto * (prod.Factor2 / 100);
                        if (prod.Factor3 > 0) valImposto = valImposto * (prod.Factor3 / 100);
                    }
                    // In quantity mode the tax is the quantity times the three factors, with any
                    // zero factor counted as 1. For example, quantity 10 with factors 2, 0 and 3
                    // gives 10 × 2 × 1 × 3 = 60.
                    if (prod.Incid_Iliqido == 0 && prod.Incid_Desconto == 0)
                    {
                        Incidencia = 0;
                        valImposto = 0;

                        if (prod.Factor1 > 0 || prod.Factor2 > 0 || prod.Factor3 > 0)
                        {
                            // Only this mode fills FactorAux1..3, with zeros replaced by 1. These
                            // are the values stored in the Factor columns, so rows from the other
                            // two modes store 0 factors.
                            FactorAux1 = prod.Factor1;
                            FactorAux2 = prod.Factor2;
                            FactorAux3 = prod.Factor3;

                            if (FactorAux1 == 0) FactorAux1 = 1;
                            if (FactorAux2 == 0) FactorAux2 = 1;
                            if (FactorAux3 == 0) FactorAux3 = 1;

                            valImposto = quantNormal * FactorAux1;
                            valImposto = valImposto * FactorAux2;
                            valImposto = valImposto * FactorAux3;
                        }
                    }
                }

                // VAT is charged on the tax only when the tax is flagged as subject to VAT and is
                // nonzero. For example, 4.50 at a rate of 23 gives 1.035 before rounding. In every
                // other case the product's exemption reason is written instead.
                if (prod.ValorResulSujeitoIva == 1 && valImposto != 0)
                    valIVA = valImposto * (IvaTaxa / 100);
                else
                    MotivoIseIva = prod.MotivoIseIva;

                // This turns the per-unit value into a line amount, for example 0.20 × 10 = 2.00.
                // It changes only the in-memory list entry.
                if (prod.UltValorComIva > 0)
                    prod.UltValorComIva = quantNormal * prod.UltValorComIva;
                else
                    prod.UltValorComIva = 0;


                // A row is written only when the tax or its base is nonzero. Quantity-mode and
                // fixed-amount rows always have a base of 0, so they need a nonzero tax to be
                // written.
                if ((valImposto != 0) || (Incidencia != 0))
                {
                    StringBuilder s = new StringBuilder();
                    s.Append("Insert Into ImpostosMovProduto (");
                    s.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, Produto, Identifica, CodigoImposto, ValorUnitario, Factor1, Factor2, Factor3, ");
                    s.AppendLine("Incidencia, Imposto, ValorIVA, TaxaIVA, TabIVA, Processa, Act_UPC, Utilizador, DataSys, Estado, Estado_DataSys, Estado_Utilizador, ");
                    s.AppendLine("Estado_Motivo, MotivoIseIva, UltValorComIva");
                    s.AppendLine(") Values (");
                    s.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @Produto, @Identifica, @CodigoImposto, @ValorUnitario, @Factor1, @Factor2, @Factor3, ");
                    // Estado is fixed to 'N'. Estado_DataSys and Estado_Utilizador reuse the
                    // @DataSys and @Utilizador values, and Estado_Motivo is empty.
                    s.AppendLine("@Incidencia, @Imposto,  @ValorIVA, @TaxaIVA, @TabIVA, @Processa, @Act_UPC, @Utilizador, @DataSys, 'N', @DataSys, @Utilizador, ");
                    s.AppendLine("'', @MotivoIseIva, @UltValorComIva");
                    s.AppendLine(")");

                    cmd.Parameters.Clear();
                    cmd.CommandText = s.ToString();
                    
                    cmd.Parameters.Add("Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("CliFor", SqlDbType.VarChar, 3).Value = CliFor;
                    cmd.Parameters.Add("Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("Produto", SqlDbType.VarChar, 15).Value = Produto;
                    cmd.Parameters.Add("Identifica", SqlDbType.VarChar, 40).Value = Identifica;
                    cmd.Parameters.Add("CodigoImposto", SqlDbType.VarChar, 10).Value = prod.Codigo;
                    cmd.Parameters.Add("ValorUnitario", SqlDbType.Money).Value = prod.ValorUnitario;
                    cmd.Parameters.Add("Factor1", SqlDbType.Money).Value = FactorAux1;
                    cmd.Parameters.Add("Factor2", SqlDbType.Money).Value = FactorAux2;
                    cmd.Parameters.Add("Factor3", SqlDbType.Money).Value = FactorAux3;
                    cmd.Parameters.Add("Incidencia", SqlDbType.Money).Value = Incidencia;
                    // The tax is rounded with the decimals (DecIvaLin) and the rounding mode
                    // (ArreIvaLin) read from the third party at the start.
                    cmd.Parameters.Add("Imposto", SqlDbType.Money).Value = MainMod.ArredondaVal(valImposto, Config_DecimaisIvaLin, Config_DecArreIvaLin);
                    // The choice between the VAT columns and the zeros follows the flag alone. So
                    // a flagged row whose base is nonzero but whose tax is zero still gets the
                    // rate and the table code.
                    if (prod.ValorResulSujeitoIva == 1)
                    {
                        cmd.Parameters.Add("ValorIVA", SqlDbType.Money).Value = MainMod.ArredondaVal(valIVA, Config_DecimaisIvaLin, Config_DecArreIvaLin);
                        cmd.Parameters.Add("TaxaIVA", SqlDbType.Money).Value = IvaTaxa;
                        cmd.Parameters.Add("TabIVA", SqlDbType.VarChar, 2).Value = IvaTabela;
                        //somente os dados para impostos que tenham IVA
                        somaIncIva = somaIncIva + MainMod.drdecimal(cmd.Parameters["Imposto"].Value);
                        somaValIva = somaValIva + MainMod.drdecimal(cmd.Parameters["ValorIVA"].Value);
                    }
                    else
                    {
                        cmd.Parameters.Add("ValorIVA", SqlDbType.Money).Value = 0;
                        cmd.Parameters.Add("TaxaIVA", SqlDbType.Money).Value = 0;
                        cmd.Parameters.Add("TabIVA", SqlDbType.VarChar, 2).Value = "";
                        //valSomaSemIva vai acumulando o aumento do campo ValorIliq que corresponde à soma dos impostos que não têm IVA
                        valSomaSemIva = valSomaSemIva + MainMod.drdecimal(cmd.Parameters["Imposto"].Value);
                    }
                    cmd.Parameters.Add("Processa", SqlDbType.VarChar, 1).Value = "S";  //Nos impostos que vão para a linha aparece "S"
                    cmd.Parameters.Add("Act_UPC", SqlDbType.VarChar, 1).Value = "N";
                    cmd.Parameters.Add("Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmd.Parameters.Add("DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmd.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar,3).Value = MotivoIseIva;
                    cmd.Parameters.Add("UltValorComIva", SqlDbType.Money).Value = prod.UltValorComIva;

                    // One insert runs for each matching tax that passed the nonzero check.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns a unit price and, through RetPrecario, the price-list number it used. For "C",
        /// the user's UtilConfGeral row picks the mode: "D" means free price and returns 0, "P"
        /// uses the user's PVP list, and "C" uses the customer's PrecoStock list. The P and C
        /// prices then get the customer surcharge. For "F", the product's last purchase price is
        /// returned and RetPrecario stays 0. Any other CliFor value returns 0. The method builds
        /// its own command on conn.
        /// </summary>
        public static decimal GetPrecosProdutos(SqlConnection conn, string Utilizador, string CliFor, string Entidade, string Produto, out int RetPrecario)
        {
            decimal Preco = 0;
            RetPrecario = 0;
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                StringBuilder s = new StringBuilder();
                if (CliFor == "C")
                {
                    bool readSage = false;

                    if (!readSage)
                    {
                        cmd.Parameters.Clear();

                        s.Append("Select Precario, PVP from UtilConfGeral Where Utilizador=@Utilizador");
                        cmd.CommandText = s.ToString();

                        cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                        string Precario = "";
                        SqlDataReader sqlReaderUtilConf = cmd.ExecuteReader();
                        if (sqlReaderUtilConf.Read())
                        {
                            Precario = sqlReaderUtilConf["Precario"].ToString();
                            // PVP chooses which PrecoVendaN column GetPrecoPro reads. The customer
                            // branch below may overwrite it.
                            RetPrecario = MainMod.drint(sqlReaderUtilConf["PVP"]);
                        }
                        sqlReaderUtilConf.Close();
                        sqlReaderUtilConf.Dispose();

                        //Preco livre logo retorna 0
                        if (Precario == "D")
                        {
                            // In free-price mode both the price and the list number are returned
                            // as 0.
                            cmd.Dispose();
                            RetPrecario = 0;
                            return 0;
                        }

                        if (Precario == "P")
                        {
                            // The user's own PVP list is used, whatever customer is given.
                            Preco = GetPrecoPro(conn, Produto, RetPrecario);
                        }
                        else if (Precario == "C")
                        {
                            if (Entidade.Trim() == "")
                            {
                                // With no customer, price list 1 is used and reported back to the
                                // caller.
                                RetPrecario = 1;
                                Preco = GetPrecoPro(conn, Produto, RetPrecario);
                            }
                            else
                            {
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Entidade;

                                s = new StringBuilder();
                                s.Append("Select PrecoStock from Clientes Where Codigo=@Cliente");
                                cmd.CommandText = s.ToString();

                                SqlDataReader sqlReaderPrecoStock = cmd.ExecuteReader();
                                if (sqlReaderPrecoStock.Read())
                                {
                                    // If the customer row is missing, RetPrecario keeps the user's
                                    // PVP value read earlier.
                                    RetPrecario = MainMod.drint(sqlReaderPrecoStock["PrecoStock"]);
                                }
                                sqlReaderPrecoStock.Close();
                                sqlReaderPrecoStock.Dispose();

                                Preco = GetPrecoPro(conn, Produto, RetPrecario);
                            }
                        }
                        // The surcharge is applied using Entidade as given, even when it is blank.
                        // For a Precario value other than P or C the price is still 0 here, and it
                        // stays 0 after the surcharge.
                        Preco = TaxaAgravamento(conn, Entidade, Preco);
                    }
                }
                else if (CliFor == "F")
                {
                    s = new StringBuilder();
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    s.Append("Select UltPrecoCompra from Produtos Where Codigo=@Produto");
                    cmd.CommandText = s.ToString();
                    SqlDataReader sqlReaderUltPrecoCompra = cmd.ExecuteReader();
                    if (sqlReaderUltPrecoCompra.Read())
                    {
                        // If the product is not found, the purchase price returned stays 0.
                        Preco = MainMod.drdecimal(sqlReaderUltPrecoCompra["UltPrecoCompra"]);
                    }
                    sqlReaderUltPrecoCompra.Close();
                    sqlReaderUltPrecoCompra.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Preco;
        }


        /// <summary>
        /// Reads one sale price from the Produtos table. The column name is "PrecoVenda" followed
        /// by the list number, so 2 reads PrecoVenda2. Because the number is an int, only digits
        /// are ever added to the query text. Returns 0 when the product code is not found.
        /// </summary>
        private static decimal GetPrecoPro(SqlConnection conn, string Produto, int RetPrecario)
        {
            decimal Preco = 0;

            StringBuilder s = new StringBuilder();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            s.AppendFormat("Select PrecoVenda{0} as Preco from Produtos Where Codigo=@Produto", RetPrecario.ToString());
            cmd.CommandText = s.ToString();
            SqlDataReader sqlReaderPreco = cmd.ExecuteReader();
            if (sqlReaderPreco.Read())
            {
                Preco = MainMod.drdecimal(sqlReaderPreco["Preco"]);
            }
            sqlReaderPreco.Close();
            sqlReaderPreco.Dispose();

            return Preco;
        }

        /// <summary>
        /// Raises a price by the customer's percentage surcharge, for example 10.00 with a rate of
        /// 5 gives 10.50. No rounding is applied here. A NULL rate (through IsNull), a zero rate or
        /// a missing customer returns the price unchanged.
        /// </summary>
        public static decimal TaxaAgravamento(SqlConnection conn, string Cliente, decimal Preco)
        {
            decimal PrecoRes = Preco;
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;

                cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 15).Value = Cliente;
                decimal taxaAgravamento = 0;
                cmd.CommandText = "Select IsNull(TaxaAgravamento,0) as Taxa from Clientes With (NoLock) Where Codigo=@Cliente";
                SqlDataReader sqlReaderAgravamento = cmd.ExecuteReader();
                if (sqlReaderAgravamento.Read())
                {
                    taxaAgravamento = MainMod.drdecimal(sqlReaderAgravamento["Taxa"]);
                }
                sqlReaderAgravamento.Close();
                sqlReaderAgravamento.Dispose();

                cmd.Dispose();
                if (taxaAgravamento != 0)
                {
                    PrecoRes = Preco * (1 + (taxaAgravamento / 100));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return PrecoRes;
        }


        /// <summary>
        /// Applies up to three discounts in cascade, each a percentage of what is left after the
        /// ones before it. For example, net 100 with 10, 5 and 2 gives 10, then 90 × 5% = 4.5, then
        /// 85.5 × 2% = 1.71. Each value is rounded to 4 decimals through its out parameter, and the
        /// returned total of 16.21 is rounded to numDecGeral.
        /// </summary>
        private decimal CalculaValoresDescontos(decimal valIliq, int numDecGeral, decimal descPer1, decimal descPer2, decimal descPer3, out decimal descVal1, out decimal descVal2, out decimal descVal3)
        {
            //Arredondamento para uma casa à frente decimal GERAL
            valIliq = MainMod.ArredondaVal(valIliq, numDecGeral);

            // valIliq was rounded just above. Because it is a value parameter, only the local copy
            // changes and the caller's figure does not.
            descVal1 = MainMod.ArredondaVal(((valIliq * descPer1) / 100), 4);
            descVal2 = MainMod.ArredondaVal(((valIliq - descVal1) * descPer2) / 100, 4);
            descVal3 = MainMod.ArredondaVal(((valIliq - (descVal1 + descVal2)) * descPer3) / 100, 4);

            return MainMod.ArredondaVal((descVal1 + descVal2 + descVal3), numDecGeral);
        }


        /// <summary>
        /// Recomputes every value of a line in order: net price, net value, discounts, VAT, the
        /// VAT-included adjustment, total, withholding and extra taxes. Each rounding reads the
        /// Clientes row of valRes.Terceiro, because "C" is passed on every call. The entries in
        /// ImpostosMovProduto are updated in place.
        /// </summary>
        public ValoresDaLinha CalculaValoresLinha(SqlConnection conn, ValoresDaLinha valIni,
                        int CasaDecPreco, int CasaDecGeral)
        {
            ValoresDaLinha valRes = valIni;
            valRes.PrecoAplicado = valIni.PrecoAplicado;

            valRes.ValorIliq = 0;
            // With VAT included, PrecoAplicado is the gross price, so the net price is taken off
            // it, for example 12.30 at 23 gives 10.00. Otherwise an existing Preco is kept and
            // PrecoAplicado is used only when Preco is 0.
            if (valRes.IvaIncluido == 1)
                valRes.Preco = valRes.PrecoAplicado / (1 + (valRes.IvaTaxa / 100));
            else
            {
                if (valRes.Preco == 0) valRes.Preco = valRes.PrecoAplicado;
            }
            valRes.Preco = MainMod.ArredondaVal(valRes.Preco, CasaDecPreco); //30-05-2012  20120530 Foi colcoado a arredondar porque era dizima infinia

            // The net value is the quantity times the rounded price. It is then rounded with the
            // customer's line-goods rule (decmerlin and arremerlin), with the decimals capped at
            // CasaDecGeral.
            valRes.ValorIliq = valRes.QuantNormal * valRes.Preco;
            valRes.ValorIliq = Arredonda_Valores(conn, "C", valRes.Terceiro, valRes.ValorIliq,
                        TipoArredondamento.ValorProdutos_Iliquido, CasaDecGeral, false);

            //Calcula o Total Desconto
            decimal descVal1 = 0;
            decimal descVal2 = 0;
            decimal descVal3 = 0;
            // The discounts use the already-rounded net value, and each discount amount is stored
            // on the line on its own.
            CalculaValoresDescontos(valRes.ValorIliq, CasaDecGeral, valRes.DescontoPer1, valRes.DescontoPer2, valRes.DescontoPer3,
                out descVal1, out descVal2, out descVal3);

            valRes.ValDesconto1 = descVal1;
            valRes.ValDesconto2 = descVal2;
            valRes.ValDesconto3 = descVal3;

            // The total discount is the sum of the three amounts, rounded again with the
            // customer's line-discount rule.
            valRes.TotalDesconto = (descVal1 + descVal2 + descVal3);
            valRes.TotalDesconto = Arredonda_Valores(conn, "C", valRes.Terceiro, valRes.TotalDesconto,
            TipoArredondamento.ValorProdutos_Desconto, CasaDecGeral, false);

            //Calcula o Iva
            decimal valBaseIva = valRes.ValorIliq - valRes.TotalDesconto;
            // VAT is charged on the net value after the discount, for example (100 − 16.21) × 23%
            // = 19.2717 before line VAT rounding.
            valRes.IvaValor = valBaseIva * (valRes.IvaTaxa / 100);
            valRes.IvaValor = Arredonda_Valores(conn, "C", valRes.Terceiro, valRes.IvaValor,
            TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            // With VAT included and no discount, the net value is worked back from the gross total
            // and VAT is taken as the difference. This way net plus VAT equals PrecoAplicado ×
            // quantity exactly: 3 × 12.30 = 36.90 splits into 30.00 and 6.90. When there is a
            // discount, the forward figures above are kept.
            if (valRes.IvaIncluido == 1)
            {
                if (valRes.TotalDesconto == 0)
                {
                    decimal ValTotARedent = (valRes.PrecoAplicado * valRes.QuantNormal);
                    valRes.ValorIliq = ValTotARedent / (1 + (valRes.IvaTaxa / 100));
                    // Passing true also caps the decimals at the customer's general total
                    // decimals, so the split keeps to the precision of the document total.
                    valRes.ValorIliq = Arredonda_Valores(conn, "C", valRes.Terceiro, valRes.ValorIliq,
                    TipoArredondamento.ValorProdutos_Iliquido, CasaDecGeral, true);
                    //Cálculo da diferenca Martelada
                    valRes.IvaValor = ValTotARedent - valRes.ValorIliq;
                    // The VAT decimals are capped at the customer's general VAT decimals, which
                    // keeps the difference at that precision.
                    valRes.IvaValor = Arredonda_Valores(conn, "C", valRes.Terceiro, valRes.IvaValor,
                    TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, true);
                }
            }

            // The withholding and extra taxes computed below are not part of ValorTotal.
            valRes.ValorTotal = valRes.ValorIliq - valRes.TotalDesconto + valRes.IvaValor;

            // When the rate is 0, IrsIncide and IrsValor keep whatever values valIni carried. The
            // withholding is rounded with the line VAT rule.
            if (valRes.IrsTaxa != 0)
            {
                valRes.IrsIncide = valRes.ValorIliq - valRes.TotalDesconto;
                valRes.IrsValor = valRes.IrsIncide * (valRes.IrsTaxa / 100);
                valRes.IrsValor = Arredonda_Valores(conn, "C", valRes.Terceiro, valRes.IrsValor,
                TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            }

            // The extra taxes are recomputed with the same three modes as the stored path. Here,
            // though, the fixed-amount mode records ValorUnitario as the base, and any nonzero
            // factor, even a negative one, takes part in the percentage chain.
            for (int g = 0; g < valRes.ImpostosMovProduto.Count; g++)
            {
                ProdutosImpostos prod = valRes.ImpostosMovProduto[g];

                if (prod.ValorUnitario > 0)
                {
                    prod.Incidencia = prod.ValorUnitario;
                    prod.ValorImposto = prod.ValorUnitario * valRes.QuantNormal;
                }
                else
                {
                    if (prod.Incid_Iliqido != 0 || prod.Incid_Desconto != 0)
                    {
                        if (prod.Incid_Iliqido == 1)
                        {
                            prod.Incidencia = valRes.ValorIliq;
                        }

                        if (prod.Incid_Desconto == 1)
                        {
                            prod.Incidencia -= valRes.TotalDesconto;
                        }

                        if (prod.Factor1 != 0)
                        {
                            prod.ValorImposto = prod.Incidencia * (prod.Factor1 / 100);
                        }
                        if (prod.Factor2 != 0)
                        {
                            prod.ValorImposto = prod.ValorImposto * (prod.Factor2 / 100);
                        }
                        if (prod.Factor3 != 0)
                        {
                            prod.ValorImposto = prod.ValorImposto * (prod.Factor3 / 100);
                        }
                    }

                    if (prod.Incid_Iliqido == 0 && prod.Incid_Desconto == 0)
                    {
                        // Zero factors are set to 1 on the entry itself, so after this call the
                        // entry carries 1 in place of 0. For example, quantity 4 with factors 0.5,
                        // 0 and 0 gives a tax of 2.
                        if (prod.Factor1 > 0 || prod.Factor2 > 0 || prod.Factor3 > 0)
                        {
                            if (prod.Factor1 == 0)
                            {
                                prod.Factor1 = 1;
                            }
                            if (prod.Factor2 == 0)
                            {
                                prod.Factor2 = 1;
                            }
                            if (prod.Factor3 == 0)
                            {
                                prod.Factor3 = 1;
                            }

                            prod.ValorImposto = valRes.QuantNormal * prod.Factor1;
                            prod.ValorImposto = prod.ValorImposto * prod.Factor2;
                            prod.ValorImposto = prod.ValorImposto * prod.Factor3;
                        }
                    }
                }

                // Unlike the stored path, the VAT here is computed even on a zero tax, and it is
                // set to 0 whenever the tax is not flagged as subject to VAT.
                if (prod.ValorResulSujeitoIva == 1)
                {
                    prod.ValorIva = prod.ValorImposto * (valRes.IvaTaxa / 100);
                }
                else
                {
                    prod.ValorIva = 0;
                }

                // A tax flagged not to apply at zero price is cleared when the line price is zero,
                // together with the VAT already worked out on it.
                if (prod.CalculaPrecoZero == 0)
                {
                    if (valRes.Preco == 0)
                    {
                        prod.ValorImposto = 0;
                        prod.ValorIva = 0;
                    }
                }
                // The tax and its VAT are both rounded with the customer's line VAT rule, even
                // though the VAT was computed from the unrounded tax.
                prod.ValorImposto = Arredonda_Valores(conn, "C", valRes.Terceiro, prod.ValorImposto,
                           TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
                prod.ValorIva = Arredonda_Valores(conn, "C", valRes.Terceiro, prod.ValorIva,
                           TipoArredondamento.ValorProdutos_IVA, CasaDecGeral, false);
            }
            return valRes;
        }


        /// <summary>
        /// Picks the decimals and rounding-mode columns that match intTipoArredonda from the
        /// Clientes row ("C" in any case) or the Fornece row, then rounds the value with them. The
        /// decimals never exceed Config_DecimaisGeral. If the entity row is missing, the value
        /// comes back unrounded. Each call runs its own query.
        /// </summary>
        private decimal Arredonda_Valores(SqlConnection conn, string strCliFor, string strEntidade,
                                  decimal curValor_a_Arredondar, TipoArredondamento intTipoArredonda,
                                  int Config_DecimaisGeral, bool MarteladaIvaInc)
        {
            decimal PrecoRes = 0;

            string Tabela = "";
            if (strCliFor.ToUpper() == "C")
            {
                Tabela = "clientes";
            }
            else
            {
                Tabela = "fornece";
            }

            PrecoRes = curValor_a_Arredondar;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            cmd.CommandText = string.Format("Select decvalor,arrevalor,decdesc,arredesc,deciva,arreiva,decmerlin,arremerlin,decdesclin,arredesclin,decivalin,arreivalin,decmergeral,arremergeral,decdescgeral,arredescgeral,decivageral,arreivageral,dectotalgeral,arretotalgeral from {0}  where codigo=@codigo", Tabela);
            cmd.Parameters.Add("@codigo", SqlDbType.NVarChar, 10).Value = strEntidade;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                // These defaults stay at 0 for any type not listed below.
                object valdec = 0;
                object valarr = 0;

                if (intTipoArredonda == TipoArredondamento.Valor_Iliquido)
                {
                    valdec = dr["decvalor"];
                    valarr = dr["arrevalor"];
                }
                else if (intTipoArredonda == TipoArredondamento.Valor_Desconto)
                {
                    valdec = dr["decdesc"];
                    valarr = dr["arredesc"];
                }
                else if (intTipoArredonda == TipoArredondamento.Valor_IVA)
                {
                    valdec = dr["deciva"];
                    valarr = dr["arreiva"];
                }
                else if (intTipoArredonda == TipoArredondamento.ValorProdutos_Iliquido)
                {
                    valdec = dr["decmerlin"];
                    valarr = dr["arremerlin"];
                }
                else if (intTipoArredonda == TipoArredondamento.ValorProdutos_Desconto)
                {
                    valdec = dr["decdesclin"];
                    valarr = dr["arredesclin"];
                }
                else if (intTipoArredonda == TipoArredondamento.ValorProdutos_IVA)
                {
                    valdec = dr["decivalin"];
                    valarr = dr["arreivalin"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_Iliquido)
                {
                    valdec = dr["decmergeral"];
                    valarr = dr["arremergeral"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_Desconto)
                {
                    valdec = dr["decdescgeral"];
                    valarr = dr["arredescgeral"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_IVA)
                {
                    valdec = dr["decivageral"];
                    valarr = dr["arreivageral"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_Total)
                {
                    valdec = dr["dectotalgeral"];
                    valarr = dr["arretotalgeral"];
                }

                // The VAT-included adjustment also caps the product-line decimals at the general
                // ones. For example, decmerlin 4 and dectotalgeral 2 round to 2 decimals, provided
                // Config_DecimaisGeral is at least 2.
                if (MarteladaIvaInc)
                {
                    if (intTipoArredonda == TipoArredondamento.ValorProdutos_Iliquido)
                    {
                        if (MainMod.drint(valdec) > MainMod.drint(dr["dectotalgeral"]))
                        {
                            valdec = dr["dectotalgeral"];
                        }
                    }
                    if (intTipoArredonda == TipoArredondamento.ValorProdutos_IVA)
                    {
                        if (MainMod.drint(valdec) > MainMod.drint(dr["decivageral"]))
                        {
                            valdec = dr["decivageral"];
                        }
                    }
                }

                int decimaisArredonda = MainMod.drint(valdec);
                // Config_DecimaisGeral is the final upper limit, applied after any cap from the
                // adjustment.
                if (decimaisArredonda > Config_DecimaisGeral) decimaisArredonda = Config_DecimaisGeral;
                // The rounding-mode column is passed on as the raw database value, without
                // conversion.
                PrecoRes = MainMod.ArredondaVal(curValor_a_Arredondar, decimaisArredonda, valarr);
            }
            dr.Close();
            dr.Dispose();

            cmd.Dispose();

            return PrecoRes;
        }


        /// <summary>
        /// Returns the database server's current time as "yyyy-MM-dd", or as "yyyy-MM-dd HH:mm:ss"
        /// when ComHora is true, so that dates follow the server clock rather than the service
        /// host's. The value passes through ToString and DateTime.Parse, which both use the
        /// thread's current culture. If no row is read, an empty string is returned.
        /// </summary>
        public string GetServerData(SqlConnection conn, bool ComHora)
        {
            string retStr = "";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "Select GetDate() as Now";
                SqlDataReader sqlReaderData = cmd.ExecuteReader();
                if (sqlReaderData.Read())
                {
                    DateTime d = DateTime.Parse(sqlReaderData["Now"].ToString());
                    if (ComHora)
                    {
                        retStr = d.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        retStr = d.ToString("yyyy-MM-dd");
                    }
                }
                sqlReaderData.Close();
                sqlReaderData.Dispose();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return retStr;
        }

    }
}
