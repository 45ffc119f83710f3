/*
 * Builds a temporary SQLite database with the outstanding quantities of one product on supplier
 * transport guides, and returns that file as a Base64 string. The single method first runs lookups
 * on SQL Server for guides, the product, VAT, general parameters and user settings. It then fills
 * the SQLite tables Fornece, Produto, OutUnidades and, when identifica names an existing movement
 * line, RegistoLancado. Finally it reads the temporary file back into memory and deletes it. Every
 * failure returns a text starting with "exp_" instead of the Base64 data, so callers must check
 * that prefix before decoding.
 */
using AndroidImportService;
using HtmlAgilityPack;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        /// <summary>
        /// Takes the SQL Server connection details and the selection values. tipomov picks the
        /// TabTipoMov row whose AfectaStk value affects stock control, and produto may be a barcode
        /// that is converted before use. A non-empty identifica skips the outstanding-quantity
        /// check and adds the existing MovProduto line to the file. The result is either the Base64
        /// bytes of the generated SQLite file or an "exp_" error text.
        /// </summary>
        public string AUtil_OL_RecolhaDevGuiasFor_Ins_1(string sqlServer, string dbName, string uid, string pwd,
            string tipomov, string fornece, string produto, string armazem, string localizacao, string utilizador, string identifica)
        {

            // cn is the main SQL Server connection. The guide, product and parameter reads, the
            // Fornece bulk copy, the Produto rows and the OutUnidades copy all run through it, so
            // it stays open until the end.
            SqlConnection cn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            try
            {
                cn.Open();
            }
            catch (Exception exn)
            {
                // If the server cannot be opened, the exception text is returned with the same
                // "exp_" prefix that every other failure uses, and no SQLite file has been created
                // yet.
                return string.Format("exp_{0}", exn.Message);
            }

            // The loop repeats only when creating the SQLite file reports "exp_exists". Every
            // other path, success included, leaves through a return, so the body normally runs
            // exactly once.
            while (true)
            {
                string tmpFicheira = "";
                string pathDB = "";

                // CriaDBAutil_OL_Tables returns the value used below as the SQLite connection
                // string. Through the ref argument it also gives the path of the temporary file
                // that the end of the method reads back and deletes. The literal
                // "recolhadevguiasfor_ins_1" is passed as its table-set argument.
                pathDB = new cAUtil().CriaDBAutil_OL_Tables(cn, "recolhadevguiasfor_ins_1", dbName, uid, ref tmpFicheira);

                // A result starting with "exp_" is an error, not a connection string. Only
                // "exp_exists" after lower-casing retries the creation; any other error closes cn
                // and is passed back to the caller unchanged.
                if (pathDB.StartsWith("exp_"))
                {
                    if (pathDB.ToLower() == "exp_exists")
                    {
                        continue;
                    }

                    cn.Close();
                    cn.Dispose();

                    return pathDB;
                }

                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = cn;

                // cn1 is the connection to the freshly created SQLite file. The Fornece, Produto,
                // OutUnidades and RegistoLancado inserts all go through it, so it must be closed
                // before the file is read as bytes.
                SQLiteConnection cn1 = new SQLiteConnection(pathDB);

                try
                {
                    cn1.Open();
                }
                catch (Exception exn)
                {
                    return string.Format("exp_{0}", exn.Message);
                }

                SQLiteCommand cmdSQlite1 = new SQLiteCommand();
                cmdSQlite1.Connection = cn1;

                try
                {
                    // Turning off the rollback journal and setting synchronous to 0 lets SQLite
                    // write without a journal file and without waiting for disk flushes. This
                    // speeds up the many single-row inserts that follow into the temporary file.
                    cmdSQlite1.CommandText = "PRAGMA journal_mode = OFF";
                    cmdSQlite1.ExecuteNonQuery();
                    cmdSQlite1.CommandText = "PRAGMA synchronous = 0";
                    cmdSQlite1.ExecuteNonQuery();
                }
                catch (Exception exn)
                {
                    cmdSQlite1.Dispose();
                    cn1.Close();
                    cn1.Dispose();
                    cmdSQL.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0}", exn.Message);
                }

                // cn2 is opened later only for the server date and the TabTipoMov lookup. cn3 is
                // opened immediately, and a transaction starts on it when identifica is set.
                SqlConnection cn2 = new SqlConnection();
                cn2.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                SqlConnection cn3 = new SqlConnection();
                cn3.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                cn3.Open();
                SqlTransaction trn = null;

                // The transaction on cn3 is started only for a non-empty identifica; for a new
                // line trn stays null.
                if (identifica.Trim().Length > 0)
                {
                    SqlCommand cmdSQLTemp = new SqlCommand();
                    cmdSQLTemp.CommandText = "Update MovProduto Set QuantNormal=0 Where identifica=@identifica";
                    trn = cn3.BeginTransaction();
                    cmdSQLTemp.Transaction = trn;
                }

                // FAEuroGest gets the same connection details plus the user code. Its later
                // lookups receive an explicit connection, either cn2 or cn.
                FenraTroGest FAEuroGest = new FenraTroGest();
                FAEuroGest.Init(sqlServer, dbName, uid, pwd, utilizador, "");

                cn2.Open();
                // The date and time come from the server, not the local clock. data is formatted
                // year-month-day and hora as 24-hour hours and minutes.
                DateTime DataSys = MainMod.drDateTime(FAEuroGest.Get_DataSysServer(cn2));
                // regmovstock holds the AfectaStk value of the tipomov row in TabTipoMov. The
                // value "NA" later turns stock control off for every Produto row written.
                string regmovstock = FAEuroGest.ResultaCampo("TabTipoMov", "AfectaStk", "Codigo", tipomov, "", cn2).ToString();
                string data = DataSys.ToString("yyyy-MM-dd");
                string hora = DataSys.ToString("HH:mm");
                // cn2 is closed here but disposed only on the exit paths, so it is not reused for
                // any later query.
                cn2.Close();

                //Converter codigo de baras caso seja preenchido no produto para codigo interno
                string cbLote = "";
                string cbEstacao = "";
                string cbSexo = "";
                string cbReferencia = "";
                string cbModelo = "";
                string cbTamanho = "";
                string cbComprimento = "";
                string cbCor = "";
                string cbFornece = "";
                bool cbEncontrado = false;
                int CodBarras_ActivaQuant = 0;
                decimal CodBarras_Quant = 0;

                // The conversion runs only for a non-empty produto, and its return value replaces
                // produto, so every later query uses the converted code. The ref variables receive
                // the values found for the code. Of these, CodBarras_ActivaQuant and
                // CodBarras_Quant go into each Produto row.
                if (produto.Trim().Length > 0)
                {
                    produto = FenraTroGest.ConverteCodigoProduto654321(sqlServer, dbName, uid, pwd, produto, ref cbLote, ref cbEstacao, ref cbSexo, ref cbReferencia,
                        ref cbModelo, ref cbTamanho, ref cbComprimento, ref cbCor, ref cbFornece, ref cbEncontrado, ref CodBarras_ActivaQuant, ref CodBarras_Quant);
                }

                StringBuilder strSql1 = new StringBuilder();
                StringBuilder strSql2 = new StringBuilder();

                // With no identifica the request is for a new line, so the code first checks that
                // the product still has quantity outstanding across its guides.
                if (identifica.Trim().Length == 0)
                {
                    strSql1 = new StringBuilder();

                    // Returns one row per guide (code, type, number, year, date) from
                    // HistoricoGuias, limited to Aplic 'FF', AfectaStk 'E+' and movement types
                    // marked GuiaTransp. QuantGuia is that guide's quantity. QuantFact is the
                    // quantity of MovProduto lines whose TipoGuia, NumGuia and DataGuia point back
                    // to the guide, or 0 when there are none.
                    strSql1.AppendLine("Select MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, MovProduto.Ano, MovProduto.Data, Sum(MovProduto.QuantNormal) as QuantGuia, ");
                    strSql1.AppendLine("IsNull((Select Sum(MProFac.QuantNormal) from MovProduto as MProFac With (NoLock) ");
                    strSql1.AppendLine("Where MProFac.TipoGuia = MovProduto.Tipo and MProFac.NumGuia = MovProduto.Numero  and MProFac.DataGuia = MovProduto.Data");
                    strSql1.AppendLine("and MProFac.Codigo = MovProduto.Codigo),0) as QuantFact");
                    strSql1.AppendLine("from HistoricoGuias as MovProduto With (NoLock)");
                    strSql1.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = MovProduto.Tipo");
                    strSql1.AppendLine("Where MovProduto.Aplic='FF' and MovProduto.AfectaStk='E+' ");
                    strSql1.AppendLine("and TabTipomov.GuiaTransp=1");
                    strSql1.AppendLine("and MovProduto.Codigo=@Produto ");
                    strSql1.AppendLine("Group By MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, MovProduto.Ano, MovProduto.Data ");

                    SqlCommand cmdSQL1B = new SqlCommand();
                    cmdSQL1B.Connection = cn;
                    cmdSQL1B.CommandText = strSql1.ToString();
                    // The product code parameter is typed VarChar 15 here and in the other product
                    // queries, so the converted code is sent at that size.
                    cmdSQL1B.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;

                    decimal quantGuia = 0;
                    decimal quantFact = 0;

                    SqlDataReader drSQL1B = cmdSQL1B.ExecuteReader();

                    // Totals are added up over all guides of the product. For example, guides of
                    // 10 and 5 units with 8 and 5 units referenced give quantGuia 15 and quantFact
                    // 13, leaving 2 outstanding.
                    while (drSQL1B.Read())
                    {
                        quantGuia += MainMod.drdecimal(drSQL1B["QuantGuia"]);
                        quantFact += MainMod.drdecimal(drSQL1B["QuantFact"]);
                    }

                    drSQL1B.Close();
                    drSQL1B.Dispose();
                    cmdSQL1B.Dispose();

                    if (identifica.Trim().Length == 0)
                    {
                        // With nothing outstanding, for example 10 guided and 10 referenced giving
                        // 0, the method releases its connections and returns an "exp_" message
                        // instead of building the file. A negative difference is rejected the same
                        // way.
                        if ((quantGuia - quantFact) <= 0)
                        {
                            cn2.Dispose();
                            cn3.Close();
                            cn3.Dispose();
                            cmdSQlite1.Dispose();
                            cn1.Close();
                            cn1.Dispose();
                            cmdSQL.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return "exp_Não existe quantidade pendente para o produto selecionado";
                        }
                    }
                }


                // When a lookup below finds no row, these starting values are what reach the
                // Produto rows, for example 2 price decimals and FormulaLote 3. Variables that no
                // code in this method assigns, such as MaxDesconto1 to 3, ClienteIRS,
                // ProdutoComposicao and InibirMensagemAviso, are written with these values on
                // every row.
                decimal PrecoVenda = 0;
                decimal PrecoVenda1 = 0;
                decimal PrecoVenda2 = 0;
                decimal PrecoVenda3 = 0;
                decimal PrecoVenda4 = 0;
                decimal PrecoVenda5 = 0;
                decimal PrecoVenda6 = 0;
                decimal PrecoVenda7 = 0;
                decimal Desconto1 = 0;
                decimal Desconto2 = 0;
                decimal Desconto3 = 0;
                decimal MaxDesconto1 = 0;
                decimal MaxDesconto2 = 0;
                decimal MaxDesconto3 = 0;
                string UnidadeVenda = "";
                string Vendedor = "";
                string VendedorCliente = "";
                string VendedorHabitual = "";
                int CtrlExistencia = 0;
                string IvaTabVenda = "";
                decimal IvaTaxaVenda = 0;
                int IvaIncluidonoPVP = 0;
                int ProdutoNaoConsumivel = 0;
                int OutUnidade = 0;
                int Servico = 0;
                int ProdutoComposicao = 0;
                int ClienteIRS = 0;
                decimal TaxaIRS = 0;
                string DataSistema = "";
                string OutUniDefault = "";
                string Produto_SAFT_SerialNumber = "";
                string Produto_SAFT_SerialNumberT = "";
                int Medic = 0;
                int DispositivoMedic = 0;
                int DispositivoMedicRepeteSerie = 0;
                int Medic_AplicaMC = 0;
                int Medic_AplicaMCF = 0;
                int Medic_Guarda_MCF = 0;
                decimal PrecoVendaArm = 0;
                decimal PrecoVendaArmPVP = 0;
                decimal PrecoVendaArmPVPMax = 0;
                string Medic_Comparticipado = "";
                decimal IvaTaxaCompra = 0;
                decimal PrecoCU = 0;
                decimal PrecoCusto = 0;
                int NumDecimaisPreco = 2;
                int InibirMensagemAviso = 0;
                string Descricao = "";
                int FormulaLote = 3;
                int ControlaDataValidade_Fabrico = 1;
                int Movimenta = 1;
                int ProdutoReferencias = 0;
                decimal MultiplosUnidade = 0;

                cmdSQL.Parameters.Clear();
                // The most recent movement of this product in this warehouse, by highest
                // NumRegisto, supplies the default alternative unit code. With no movement found,
                // OutUniDefault stays empty.
                cmdSQL.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
                cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
                cmdSQL.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = armazem;

                // Each reader on cn is closed before the next ExecuteReader on the same
                // connection. A SqlConnection without multiple active result sets accepts only one
                // open reader at a time.
                SqlDataReader drSQL = cmdSQL.ExecuteReader();
                if (drSQL.Read())
                {
                    OutUniDefault = drSQL["OutuniCod"].ToString();
                }
                drSQL.Close();

                bool existeProduto = false;

                cmdSQL.Parameters.Clear();

                StringBuilder strSql = new StringBuilder();

                // Reads the product master data, including the Movimenta flag of the product's
                // situation. The left outer join keeps the product even when its Situacao has no
                // matching TabSituacao row.
                strSql.AppendLine("Select TabSituacao.Movimenta, Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, ");
                strSql.AppendLine("Produtos.descricao, Produtos.TaxaIRS, Produtos.Servico, Produtos.OutUnidades, Produtos.IvaTabVenda, ");
                strSql.AppendLine("Produtos.IvaTaxaVenda, Produtos.DescontoVenda1, Produtos.DescontoVenda2, Produtos.DescontoVenda3, ");
                strSql.AppendLine("Produtos.PrecoVenda1,Produtos.PrecoVenda2,Produtos.PrecoVenda3, Produtos.PrecoVenda4, Produtos.PrecoVenda5, Produtos.PrecoVenda6, Produtos.PrecoVenda7, ");
                strSql.AppendLine("Produtos.UnidadeVenda, Produtos.VendedorHabitual, Produtos.CtrlExistencia, isnull(Produtos.SAFT_SerialNumber,'') as SAFT_SerialNumber, ");
                strSql.AppendLine("isnull(Produtos.SAFT_SerialNumberT,'') as SAFT_SerialNumberT, Produtos.Medic, Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie, ");
                strSql.AppendLine("Produtos.Medic_AplicaMC, Produtos.Medic_AplicaMCF, Produtos.Medic_Guarda_MCF, Produtos.PrecoVendaArm, Produtos.PrecoVendaArmPVP, Produtos.PrecoVendaArmPVPMax, Produtos.MedicComparticipado, Produtos.IvaTaxaCompra ");
                strSql.AppendLine(", Produtos.Referencia as ProdutoReferencias, Produtos.MultiplosUnidade ");
                strSql.AppendLine("from Produtos with(nolock) ");
                strSql.AppendLine("Left Outer Join TabSituacao on TabSituacao.Codigo=Produtos.Situacao ");
                strSql.AppendLine("Where Produtos.Codigo=@codigo");

                cmdSQL.CommandText = strSql.ToString();
                cmdSQL.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;

                drSQL = cmdSQL.ExecuteReader();

                // Only the first returned row is read. Its CtrlExistencia value is replaced a
                // little further down by the warehouse check.
                if (drSQL.Read())
                {
                    existeProduto = true;

                    PrecoVenda1 = MainMod.drdecimal(drSQL["PrecoVenda1"]);
                    PrecoVenda2 = MainMod.drdecimal(drSQL["PrecoVenda2"]);
                    PrecoVenda3 = MainMod.drdecimal(drSQL["PrecoVenda3"]);
                    PrecoVenda4 = MainMod.drdecimal(drSQL["PrecoVenda4"]);
                    PrecoVenda5 = MainMod.drdecimal(drSQL["PrecoVenda5"]);
                    PrecoVenda6 = MainMod.drdecimal(drSQL["PrecoVenda6"]);
                    PrecoVenda7 = MainMod.drdecimal(drSQL["PrecoVenda7"]);
                    Desconto1 = MainMod.drdecimal(drSQL["DescontoVenda1"]);
                    Desconto2 = MainMod.drdecimal(drSQL["DescontoVenda2"]);
                    Desconto3 = MainMod.drdecimal(drSQL["DescontoVenda3"]);
                    IvaTabVenda = drSQL["IvaTabVenda"].ToString();
                    UnidadeVenda = drSQL["UnidadeVenda"].ToString();
                    VendedorHabitual = drSQL["VendedorHabitual"].ToString();
                    CtrlExistencia = MainMod.drint(drSQL["CtrlExistencia"]);
                    OutUnidade = MainMod.drint(drSQL["OutUnidades"]);
                    Servico = MainMod.drint(drSQL["Servico"]);
                    TaxaIRS = MainMod.drdecimal(drSQL["TaxaIRS"]);
                    Descricao = drSQL["Descricao"].ToString();
                    Movimenta = MainMod.drint(drSQL["Movimenta"]);
                    FormulaLote = MainMod.drint(drSQL["FormulaLote"]);
                    ControlaDataValidade_Fabrico = MainMod.drint(drSQL["ControlaDataValidade_Fabrico"]);
                    Produto_SAFT_SerialNumber = drSQL["SAFT_SerialNumber"].ToString();
                    Produto_SAFT_SerialNumberT = drSQL["SAFT_SerialNumberT"].ToString();
                    Medic = MainMod.drint(drSQL["Medic"]);
                    DispositivoMedic = MainMod.drint(drSQL["DispositivoMedic"]);
                    DispositivoMedicRepeteSerie = MainMod.drint(drSQL["DispositivoMedicRepeteSerie"]);
                    Medic_AplicaMC = MainMod.drint(drSQL["Medic_AplicaMC"]);
                    Medic_AplicaMCF = MainMod.drint(drSQL["Medic_AplicaMCF"]);
                    Medic_Guarda_MCF = MainMod.drint(drSQL["Medic_Guarda_MCF"]);
                    PrecoVendaArm = MainMod.drdecimal(drSQL["PrecoVendaArm"]);
                    PrecoVendaArmPVP = MainMod.drdecimal(drSQL["PrecoVendaArmPVP"]);
                    PrecoVendaArmPVPMax = MainMod.drdecimal(drSQL["PrecoVendaArmPVPMax"]);
                    Medic_Comparticipado = drSQL["MedicComparticipado"].ToString();
                    IvaTaxaCompra = MainMod.drdecimal(drSQL["IvaTaxaCompra"]);
                    ProdutoReferencias = MainMod.drint(drSQL["ProdutoReferencias"]);
                    MultiplosUnidade = MainMod.drdecimal(drSQL["MultiplosUnidade"]);
                }
                drSQL.Close();

                cmdSQL.Parameters.Clear();
                // The VAT rate and the included-in-price flag come from TabIva for the product's
                // sale VAT code. Without a match both stay 0, so the price is later written
                // without any VAT removal.
                cmdSQL.CommandText = "Select Taxa,Incluido from TabIva Where Codigo=@Codigo";
                cmdSQL.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = IvaTabVenda;

                drSQL = cmdSQL.ExecuteReader();
                if (drSQL.Read())
                {
                    IvaTaxaVenda = MainMod.drdecimal(drSQL["Taxa"]);
                    IvaIncluidonoPVP = MainMod.drint(drSQL["incluido"]);
                }
                drSQL.Close();

                cmdSQL.Parameters.Clear();
                // Only the first ParamGeral row is read. CasaDecPreco sets the number of places
                // used when removing VAT from the price.
                cmdSQL.CommandText = "Select CasaDecPreco, ControlaQuant,ProdDiversos, ProdDiversos2 from ParamGeral ";

                drSQL = cmdSQL.ExecuteReader();
                if (drSQL.Read())
                {
                    // A product counts as "diversos" when its trimmed code equals either
                    // ProdDiversos or ProdDiversos2. That flag is written as ProdutoDiversos and
                    // controls whether cost prices are fetched below.
                    if (drSQL["ProdDiversos"].ToString().Trim().Equals(produto.Trim()) || drSQL["ProdDiversos2"].ToString().Trim().Equals(produto.Trim()))
                    {
                        ProdutoNaoConsumivel = 1;
                    }
                    NumDecimaisPreco = MainMod.drint(drSQL["CasaDecPreco"]);
                }
                drSQL.Close();

                // Stock control is decided by FAEuroGest for this product and warehouse, and it
                // replaces the value read from Produtos.
                if (FAEuroGest.CtrlExistenciaProduto(cn, produto, armazem))
                {
                    CtrlExistencia = 1;
                }
                else
                {
                    CtrlExistencia = 0;
                }

                // A movement type whose AfectaStk is "NA" forces stock control off whatever the
                // product and warehouse check returned. This step must stay after that check, or
                // the override would be lost.
                if (regmovstock.Equals("NA"))
                {
                    CtrlExistencia = 0;
                }

                // Last purchase and last cost prices are fetched only for "diversos" products. For
                // any other product, PrecoCompra and PrecoCusto are written as 0.
                if (ProdutoNaoConsumivel == 1)
                {
                    PrecoCU = FAEuroGest.GetPrecoProduto(cn, FenraTroGest.proLocalPreco.proMOVPRO, FenraTroGest.proPrecos.proUltPCOMPRA, produto, "", "", "", false);
                    PrecoCusto = FAEuroGest.GetPrecoProduto(cn, FenraTroGest.proLocalPreco.proMOVPRO, FenraTroGest.proPrecos.proUltPCUSTO, produto, "", "", "", false);
                }

                int naopermitelancarpvp = 0;
                cmdSQL.Parameters.Clear();

                // Only the user's first UtilConfGeral row is read, and NaoPermiteLanLoteExpirado
                // lands in naopermitelancarpvp. VendDef chooses the seller: "P" gives the
                // product's usual seller and "U" gives the user's VendedorUtil. "C" gives
                // VendedorCliente, which nothing in this method fills, so the seller is empty; any
                // other value also leaves Vendedor empty.
                cmdSQL.CommandText = "select NaoPermiteLanLoteExpirado,Precario, Pvp,Descontos, VendDef, VendedorUtil from UtilConfGeral with(nolock) where utilizador=@utilizador ";
                cmdSQL.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                drSQL = cmdSQL.ExecuteReader();
                if (drSQL.Read())
                {
                    naopermitelancarpvp = MainMod.drint(drSQL["NaoPermiteLanLoteExpirado"]);

                    if (drSQL["VendDef"].ToString().Equals("C"))
                    {
                        Vendedor = VendedorCliente;
                    }
                    if (drSQL["VendDef"].ToString().Equals("P"))
                    {
                        Vendedor = VendedorHabitual;
                    }
                    if (drSQL["VendDef"].ToString().Equals("U"))
                    {
                        Vendedor = drSQL["VendedorUtil"].ToString();
                    }
                }
                drSQL.Close();

                int ConsumoProd = 0;

                // ConsumoProd is fixed at 1 and written as ProdutoPreco on every Produto row.
                ConsumoProd = 1;

                // The sale price written as PrecoVenda is always price level 1. Levels 1 to 7 are
                // also copied as separate columns.
                PrecoVenda = PrecoVenda1;

                // DescontPrecoVenda stays 0, so DescontoPromocaoValor is 0 on every row.
                decimal DescontPrecoVenda = 0;

                StringBuilder strSqlS = new StringBuilder();
                strSqlS.Append("Select * ");
                // The supplier query text is built by hand. Doubling each single quote keeps a
                // quote inside fornece from ending the SQL literal, and a null fornece becomes an
                // empty code.
                strSqlS.AppendFormat(" From Fornece with (nolock) Where Codigo='{0}'", (fornece ?? "").Replace("'", "''"));

                try
                {
                    // SQLiteBulkInsert copies the result of the supplier query from cn into the
                    // SQLite table Fornece. On failure the returned message is prefixed with
                    // "exp_Clientes".
                    CSQLSQLite.SQLiteBulkInsert(cn, cn1, strSqlS.ToString(), "Fornece", "", "");
                }
                catch (Exception ex)
                {
                    drSQL.Close();
                    cmdSQlite1.Dispose();
                    cn1.Close();
                    cn1.Dispose();
                    cmdSQL.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Clientes", ex.Message);
                }


                decimal QuantidadeLote = 0;
                string VendedorRegAnterior = "";

                // The line named by identifica is queried in both cases, but its row is read only
                // when identifica is set; for a new line the reader is just closed.
                cmdSQL.CommandText = "Select * from MovProduto Where identifica=@identifica";
                cmdSQL.Parameters.Clear();
                cmdSQL.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;

                drSQL = cmdSQL.ExecuteReader();

                if (identifica.Trim().Length > 0)
                {
                    if (drSQL.Read())
                    {
                        QuantidadeLote = MainMod.drdecimal(drSQL["quantnormal"]);
                        VendedorRegAnterior = drSQL["Lote"].ToString();
                    }
                }
                drSQL.Close();

                strSql1.Clear();

                // Builds the rows for the Produto table: one per distinct combination of product,
                // location, lot, lot dates and the season, sex, reference, model, colour, size and
                // length attributes found on transport-guide movements of the product. Existencia
                // is part of the distinct list, so identical attributes from two guides with
                // different outstanding quantities produce two rows.
                strSql1.AppendLine("Select distinct MovProduto.Codigo, Produtos.Descricao, '' as IvaTabVenda, 0 as IvaTaxaVenda, 0 as Incluido, ");
                // TipoProduto is 'L' for lot products, otherwise 'R' for reference products,
                // otherwise 'C'. The CASE order matters: a product flagged for both lot and
                // reference comes out as 'L'.
                strSql1.AppendLine("(Case  ");
                strSql1.AppendLine("    When Produtos.Lote=1 Then 'L' ");
                strSql1.AppendLine("    When Produtos.Referencia=1 Then 'R' ");
                strSql1.AppendLine("    Else 'C' ");
                strSql1.AppendLine("End) as TipoProduto, MovProduto.Localizacao, MovProduto.Lote, MovProduto.DataFabrico as LoteDataFabrico, MovProduto.DataValidade as LoteDataValidade, ");
                strSql1.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, MovProduto.Comprimento,  ");
                strSql1.AppendLine("(Case ");
                // The supplier is carried only for reference products; other products get an empty
                // Fornece, which is written as Fornecedor.
                strSql1.AppendLine("    When Produtos.Referencia = 1 Then MovProduto.Fornece ");
                strSql1.AppendLine("    Else '' ");
                strSql1.AppendLine("End) as Fornece, ");
                // Existencia starts with the quantity in HistoricoGuias for the same guide (type,
                // number, year) and exactly the same attribute set, counting only FF
                // transport-guide movement types.
                strSql1.AppendLine("IsNull((Select Sum(MProGuia.QuantNormal)  ");
                strSql1.AppendLine("    from HistoricoGuias as MProGuia With (NoLock)  ");
                strSql1.AppendLine("    Inner Join TabTipoMov With (NoLock) on TabTipoMov.Codigo = MProGuia.Tipo ");
                strSql1.AppendLine("    Where MProGuia.Codigo = MovProduto.Codigo  ");
                strSql1.AppendLine("    and MProGuia.Lote = MovProduto.Lote ");
                strSql1.AppendLine("    and MProGuia.Estacao  = MovProduto.Estacao  ");
                strSql1.AppendLine("    and MProGuia.Sexo = MovProduto.Sexo ");
                strSql1.AppendLine("    and MProGuia.Referencia =  MovProduto.Referencia ");
                strSql1.AppendLine("    and MProGuia.Modelo = MovProduto.Modelo ");
                strSql1.AppendLine("    and MProGuia.Cor = MovProduto.Cor ");
                strSql1.AppendLine("    and MProGuia.Tamanho = MovProduto.Tamanho ");
                strSql1.AppendLine("    and MProGuia.Comprimento = MovProduto.Comprimento ");
                strSql1.AppendLine("    and MProGuia.Fornece = MovProduto.Fornece ");
                strSql1.AppendLine("    and TabTipoMov.Modulo='FF' and TabTipoMov.GuiaTransp = 1 and MProGuia.Tipo = MovProduto.Tipo and MProGuia.Numero = MovProduto.Numero and MProGuia.Ano = MovProduto.Ano ");
                strSql1.AppendLine("),0) -   ");
                // It then subtracts the MovProduto quantity on non-guide FF movement types that
                // point back to the guide through TipoGuia, NumGuia and DataGuia, again matching
                // every attribute.
                strSql1.AppendLine("IsNull((Select Sum(MProGuia.QuantNormal)  ");
                strSql1.AppendLine("    from MovProduto as MProGuia With (NoLock)  ");
                strSql1.AppendLine("    Inner Join TabTipoMov With (NoLock) on TabTipoMov.Codigo = MProGuia.Tipo ");
                strSql1.AppendLine("    Where MProGuia.Codigo = MovProduto.Codigo  ");
                strSql1.AppendLine("    and MProGuia.Lote = MovProduto.Lote ");
                strSql1.AppendLine("    and MProGuia.Estacao  = MovProduto.Estacao  ");
                strSql1.AppendLine("    and MProGuia.Sexo = MovProduto.Sexo ");
                strSql1.AppendLine("    and MProGuia.Referencia =  MovProduto.Referencia ");
                strSql1.AppendLine("    and MProGuia.Modelo = MovProduto.Modelo ");
                strSql1.AppendLine("    and MProGuia.Cor = MovProduto.Cor ");
                strSql1.AppendLine("    and MProGuia.Tamanho = MovProduto.Tamanho ");
                strSql1.AppendLine("    and MProGuia.Comprimento = MovProduto.Comprimento ");
                strSql1.AppendLine("    and MProGuia.Fornece = MovProduto.Fornece ");
                strSql1.AppendLine("    and TabTipoMov.Modulo='FF' and TabTipoMov.GuiaTransp = 0 ");
                strSql1.AppendLine("    and MProGuia.TipoGuia = MovProduto.Tipo and MProGuia.NumGuia = MovProduto.Numero and MProGuia.DataGuia = MovProduto.Data ");
                strSql1.AppendLine("),0)  - ");
                // It also subtracts the matching referenced quantity in MovForneceGuias. For
                // example, a guide line of 12 with 5 referenced in MovProduto and 2 in
                // MovForneceGuias gives Existencia 5. IsNull turns an empty sum into 0, so a guide
                // with no references keeps its full 12.
                strSql1.AppendLine("IsNull((Select Sum(MProGuia.QuantNormal)  ");
                strSql1.AppendLine("    from MovForneceGuias as MProGuia With (NoLock)  ");
                strSql1.AppendLine("    Inner Join TabTipoMov With (NoLock) on TabTipoMov.Codigo = MProGuia.Tipo ");
                strSql1.AppendLine("    Where MProGuia.Codigo = MovProduto.Codigo  ");
                strSql1.AppendLine("    and MProGuia.Lote = MovProduto.Lote ");
                strSql1.AppendLine("    and MProGuia.Estacao  = MovProduto.Estacao  ");
                strSql1.AppendLine("    and MProGuia.Sexo = MovProduto.Sexo ");
                strSql1.AppendLine("    and MProGuia.Referencia =  MovProduto.Referencia ");
                strSql1.AppendLine("    and MProGuia.Modelo = MovProduto.Modelo ");
                strSql1.AppendLine("    and MProGuia.Cor = MovProduto.Cor ");
                strSql1.AppendLine("    and MProGuia.Tamanho = MovProduto.Tamanho ");
                strSql1.AppendLine("    and MProGuia.Comprimento = MovProduto.Comprimento ");
                strSql1.AppendLine("    and MProGuia.Fornece = MovProduto.Fornece ");
                strSql1.AppendLine("    and TabTipoMov.Modulo='FF' and TabTipoMov.GuiaTransp = 0 ");
                strSql1.AppendLine("    and MProGuia.TipoGuia = MovProduto.Tipo and MProGuia.NumGuia = MovProduto.Numero and MProGuia.DataGuia = MovProduto.Data ");
                strSql1.AppendLine("),0) ");
                strSql1.AppendLine("as Existencia, Produtos.UnidadeVenda, Produtos.OutUnidades, ");
                strSql1.AppendLine("Produtos.Servico as ProdutoServicos, Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, TabSituacao.Movimenta as Movimenta, ");
                strSql1.AppendLine("Produtos.Medic, Produtos.Referencia as ProdutoReferencias, Produtos.MultiplosUnidade as MultiplosUnidade ");
                strSql1.AppendLine(" ");
                // The outer rows come from MovProduto. The inner joins drop movements whose
                // product or product situation has no matching row, and the Where clause keeps
                // only transport-guide movement types.
                strSql1.AppendLine("from MovProduto With (NoLock) ");
                strSql1.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = MovProduto.Tipo ");
                strSql1.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo ");
                strSql1.AppendLine("Inner Join TabSituacao on TabSituacao.Codigo = Produtos.Situacao ");

                strSql1.AppendLine("Where MovProduto.Codigo=@Produto ");
                strSql1.AppendLine("and TabTipoMov.GuiaTransp=1 ");
                // A new SqlCommand replaces cmdSQL for this larger query. It runs on the same cn
                // and uses the shared timeout MainMod.cmdTimeout.
                cmdSQL = new SqlCommand();
                cmdSQL.Connection = cn;
                cmdSQL.CommandText = strSql1.ToString();
                cmdSQL.CommandTimeout = MainMod.cmdTimeout;
                cmdSQL.Parameters.Clear();
                cmdSQL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;


                cmdSQlite1.Dispose();

                // cmdSQlite1 is rebuilt so the Produto insert starts from a clean parameter set.
                // Parameters added without a value are filled for each row inside the loop. Those
                // given a value here (barcode quantity, medical flags, arm prices, purchase VAT,
                // reference flag, unit multiples) are the same on every row.
                cmdSQlite1 = new SQLiteCommand();
                cmdSQlite1.Connection = cn1;
                cmdSQlite1.Parameters.Clear();

                cmdSQlite1.Parameters.Add("@Codigo", DbType.String);
                cmdSQlite1.Parameters.Add("@Descricao", DbType.String);
                cmdSQlite1.Parameters.Add("@IvaTabVenda", DbType.String);
                cmdSQlite1.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@IvaIncluido", DbType.Int32);
                cmdSQlite1.Parameters.Add("@TipoProduto", DbType.String);
                cmdSQlite1.Parameters.Add("@Armazem", DbType.String);
                cmdSQlite1.Parameters.Add("@Localizacao", DbType.String);
                cmdSQlite1.Parameters.Add("@Lote", DbType.String);
                cmdSQlite1.Parameters.Add("@Estacao", DbType.String);
                cmdSQlite1.Parameters.Add("@Sexo", DbType.String);
                cmdSQlite1.Parameters.Add("@Referencia", DbType.String);
                cmdSQlite1.Parameters.Add("@Modelo", DbType.String);
                cmdSQlite1.Parameters.Add("@Cor", DbType.String);
                cmdSQlite1.Parameters.Add("@Tamanho", DbType.String);
                cmdSQlite1.Parameters.Add("@Comprimento", DbType.String);
                cmdSQlite1.Parameters.Add("@Fornecedor", DbType.String);
                cmdSQlite1.Parameters.Add("@Existencia", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVendaSemIva", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda1", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda2", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda3", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda4", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda5", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda6", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoVenda7", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoLote", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoEmPromocao", DbType.String);
                cmdSQlite1.Parameters.Add("@Desconto1", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@Desconto2", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@Desconto3", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@MaxDesconto1", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@MaxDesconto2", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@MaxDesconto3", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@DescontoEmPromocao", DbType.String);
                cmdSQlite1.Parameters.Add("@UnidadeVenda", DbType.String);
                cmdSQlite1.Parameters.Add("@Vendedor", DbType.String);
                cmdSQlite1.Parameters.Add("@CtrlExistencia", DbType.Int32);
                cmdSQlite1.Parameters.Add("@LoteDataFabrico", DbType.String);
                cmdSQlite1.Parameters.Add("@LoteDataValidade", DbType.String);
                cmdSQlite1.Parameters.Add("@ProdutoDiversos", DbType.Int32);
                cmdSQlite1.Parameters.Add("@ProdutoOutUni", DbType.Int32);
                cmdSQlite1.Parameters.Add("@ProdutoServicos", DbType.Int32);
                cmdSQlite1.Parameters.Add("@ClienteIRS", DbType.Int32);
                cmdSQlite1.Parameters.Add("@ClienteIRSTaxa", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@OutUniDefault", DbType.String);
                cmdSQlite1.Parameters.Add("@PrecoCusto", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@PrecoCompra", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@DescontoPromocaoValor", DbType.Decimal);
                cmdSQlite1.Parameters.Add("@ProdutoComposicao", DbType.Int32);
                cmdSQlite1.Parameters.Add("@ProdutoPreco", DbType.Int32);
                cmdSQlite1.Parameters.Add("@InibirMensagemAviso", DbType.Int32);
                cmdSQlite1.Parameters.Add("@FormulaLote", DbType.Int32);
                cmdSQlite1.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);
                cmdSQlite1.Parameters.Add("@SAFT_SerialNumber", DbType.String);
                cmdSQlite1.Parameters.Add("@SAFT_SerialNumberT", DbType.String);
                cmdSQlite1.Parameters.Add("@Movimenta", DbType.Int32);
                cmdSQlite1.Parameters.Add("@Movimenta_ClienteProdutos", DbType.Int32);
                cmdSQlite1.Parameters.Add("@CodBarras_ActivaQuant", DbType.Int32).Value = CodBarras_ActivaQuant;
                cmdSQlite1.Parameters.Add("@CodBarras_Quant", DbType.Decimal).Value = CodBarras_Quant;

                cmdSQlite1.Parameters.Add("@Medic", DbType.Int32).Value = Medic;
                cmdSQlite1.Parameters.Add("@DispositivoMedic", DbType.Int32).Value = DispositivoMedic;
                cmdSQlite1.Parameters.Add("@DispositivoMedicRepeteSerie", DbType.Int32).Value = DispositivoMedicRepeteSerie;
                cmdSQlite1.Parameters.Add("@Medic_AplicaMC", DbType.Int32).Value = Medic_AplicaMC;
                cmdSQlite1.Parameters.Add("@Medic_AplicaMCF", DbType.Int32).Value = Medic_AplicaMCF;
                cmdSQlite1.Parameters.Add("@Medic_Guarda_MCF", DbType.Int32).Value = Medic_Guarda_MCF;
                cmdSQlite1.Parameters.Add("@PrecoVendaArm", DbType.Decimal).Value = PrecoVendaArm;
                cmdSQlite1.Parameters.Add("@PrecoVendaArmPVP", DbType.Decimal).Value = PrecoVendaArmPVP;
                cmdSQlite1.Parameters.Add("@PrecoVendaArmPVPMax", DbType.Decimal).Value = PrecoVendaArmPVPMax;
                cmdSQlite1.Parameters.Add("@PrecoVendaArmPVPMax", DbType.Decimal).Value = PrecoVendaArmPVPMax;

                cmdSQlite1.Parameters.Add("@MedicComparticipado", DbType.String).Value = Medic_Comparticipado;
                cmdSQlite1.Parameters.Add("@IvaTaxaCompra", DbType.Decimal).Value = IvaTaxaCompra;
                cmdSQlite1.Parameters.Add("@ProdutoReferencias", DbType.Int32).Value = ProdutoReferencias;
                cmdSQlite1.Parameters.Add("@MultiplosUnidade", DbType.Decimal).Value = MultiplosUnidade;

                // Each column in this list pairs with the parameter in the same position in the
                // Values list. Adding a column therefore needs a parameter at the same place there
                // and a matching Parameters.Add above.
                strSql2.Append("Insert Into Produto (");
                strSql2.Append(" Movimenta_ClienteProdutos, Movimenta, FormulaLote, ControlaDataValidade_Fabrico, InibirMensagemAviso, ProdutoPreco, ProdutoComposicao,PrecoVendaSemIva, ");
                strSql2.Append("DescontoPromocaoValor, PrecoCusto,PrecoCompra,OutUniDefault, LoteDataFabrico,LoteDataValidade,ProdutoDiversos,ProdutoOutUni,ProdutoServicos,ClienteIRS, ");
                strSql2.Append("ClienteIRSTaxa,CtrlExistencia, IvaTabVenda,IvaTaxaVenda,IvaIncluido, TipoProduto, Codigo,Descricao, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, ");
                strSql2.Append("Modelo, Cor, Tamanho, Comprimento, Fornecedor,Existencia, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, PrecoVenda, ");
                strSql2.Append("PrecoLote, PrecoEmPromocao, Desconto1, Desconto2, Desconto3, MaxDesconto1, MaxDesconto2, MaxDesconto3, DescontoEmPromocao,UnidadeVenda, Vendedor, ");
                strSql2.Append("SAFT_SerialNumber,SAFT_SerialNumberT, CodBarras_ActivaQuant, CodBarras_Quant, Medic, DispositivoMedic, DispositivoMedicRepeteSerie, ");
                strSql2.Append("Medic_AplicaMC, Medic_AplicaMCF, Medic_Guarda_MCF, PrecoVendaArm, PrecoVendaArmPVP, PrecoVendaArmPVPMax, MedicComparticipado, IvaTaxaCompra, ProdutoReferencias, MultiplosUnidade");
                strSql2.Append(") Values (");
                strSql2.Append(" @Movimenta_ClienteProdutos, @Movimenta, @FormulaLote, @ControlaDataValidade_Fabrico, @InibirMensagemAviso, @ProdutoPreco, @ProdutoComposicao, @PrecoVendaSemIva, ");
                strSql2.Append("@DescontoPromocaoValor,@PrecoCusto,@PrecoCompra,@OutUniDefault, @LoteDataFabrico,@LoteDataValidade,@ProdutoDiversos,@ProdutoOutUni,@ProdutoServicos,@ClienteIRS, ");
                strSql2.Append("@ClienteIRSTaxa,@CtrlExistencia, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @TipoProduto, @Codigo, @Descricao, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia,");
                strSql2.Append("@Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor,  @Existencia, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, @PrecoVenda, ");
                strSql2.Append("@PrecoLote, @PrecoEmPromocao, @Desconto1, @Desconto2, @Desconto3, @MaxDesconto1, @MaxDesconto2, @MaxDesconto3, @DescontoEmPromocao,@UnidadeVenda, @Vendedor, ");
                strSql2.Append("@SAFT_SerialNumber,@SAFT_SerialNumberT, @CodBarras_ActivaQuant, @CodBarras_Quant, @Medic, @DispositivoMedic, @DispositivoMedicRepeteSerie, ");
                strSql2.Append("@Medic_AplicaMC, @Medic_AplicaMCF, @Medic_Guarda_MCF, @PrecoVendaArm, @PrecoVendaArmPVP, @PrecoVendaArmPVPMax, @MedicComparticipado, @IvaTaxaCompra, @ProdutoReferencias, @MultiplosUnidade");
                strSql2.Append(")");

                cmdSQlite1.CommandText = strSql2.ToString();


                try
                {
                    bool existe = false;

                    // The SQL Server reader and the SQLite inserts run interleaved. That is
                    // possible because they use different connections, cn and cn1.
                    drSQL = cmdSQL.ExecuteReader();
                    while (drSQL.Read())
                    {
                        decimal Existencia = MainMod.drdecimal(drSQL["Existencia"]);
                        existe = true;

                        string VendedorReg = drSQL["lote"].ToString();

                        string LoteDataValidadeReg = "";

                        if (VendedorReg.Trim().Length > 0)
                        {
                            if ((naopermitelancarpvp == 1 && string.Compare(LoteDataValidadeReg, DataSistema) == -1))
                            {
                                continue;
                            }
                        }

                        // For a new line, attribute sets with zero or negative outstanding
                        // quantity are skipped. When identifica is set, such rows are still
                        // written.
                        if (identifica.Trim().Length == 0 && Existencia <= 0)
                        {
                            continue;
                        }

                        cmdSQlite1.Parameters["@Movimenta_ClienteProdutos"].Value = 1;
                        // Movimenta comes from the row's situation, not from the value read
                        // earlier from Produtos.
                        cmdSQlite1.Parameters["@Movimenta"].Value = MainMod.drint(drSQL["Movimenta"]);

                        cmdSQlite1.Parameters["@SAFT_SerialNumber"].Value = Produto_SAFT_SerialNumber;
                        cmdSQlite1.Parameters["@SAFT_SerialNumberT"].Value = Produto_SAFT_SerialNumberT;

                        // The VAT code, rate and included flag are written as empty and 0 for
                        // every row, whatever the product's TabIva values. VAT is accounted for
                        // only through PrecoVendaSemIva.
                        cmdSQlite1.Parameters["@IvaTabVenda"].Value = "";
                        cmdSQlite1.Parameters["@IvaTaxaVenda"].Value = 0;
                        cmdSQlite1.Parameters["@IvaIncluido"].Value = 0;
                        cmdSQlite1.Parameters["@TipoProduto"].Value = drSQL["TipoProduto"].ToString();

                        cmdSQlite1.Parameters["@Codigo"].Value = drSQL["Codigo"].ToString();
                        cmdSQlite1.Parameters["@Descricao"].Value = drSQL["Descricao"].ToString();
                        // Warehouse and location come from the request arguments. The lot, dates
                        // and other attributes come from the guide row being copied.
                        cmdSQlite1.Parameters["@Armazem"].Value = armazem;
                        cmdSQlite1.Parameters["@Localizacao"].Value = localizacao;
                        cmdSQlite1.Parameters["@Lote"].Value = drSQL["Lote"].ToString();
                        cmdSQlite1.Parameters["@Estacao"].Value = drSQL["Estacao"].ToString();
                        cmdSQlite1.Parameters["@Sexo"].Value = drSQL["Sexo"].ToString();
                        cmdSQlite1.Parameters["@Referencia"].Value = drSQL["Referencia"].ToString();
                        cmdSQlite1.Parameters["@Modelo"].Value = drSQL["Modelo"].ToString();
                        cmdSQlite1.Parameters["@Cor"].Value = drSQL["Cor"].ToString();
                        cmdSQlite1.Parameters["@Tamanho"].Value = drSQL["Tamanho"].ToString();
                        cmdSQlite1.Parameters["@Comprimento"].Value = drSQL["Comprimento"].ToString();
                        cmdSQlite1.Parameters["@Fornecedor"].Value = drSQL["Fornece"].ToString();
                        cmdSQlite1.Parameters["@Existencia"].Value = Existencia;
                        cmdSQlite1.Parameters["@PrecoVenda1"].Value = PrecoVenda1;
                        cmdSQlite1.Parameters["@PrecoVenda2"].Value = PrecoVenda2;
                        cmdSQlite1.Parameters["@PrecoVenda3"].Value = PrecoVenda3;
                        cmdSQlite1.Parameters["@PrecoVenda4"].Value = PrecoVenda4;
                        cmdSQlite1.Parameters["@PrecoVenda5"].Value = PrecoVenda5;
                        cmdSQlite1.Parameters["@PrecoVenda6"].Value = PrecoVenda6;
                        cmdSQlite1.Parameters["@PrecoVenda7"].Value = PrecoVenda7;
                        cmdSQlite1.Parameters["@PrecoVenda"].Value = PrecoVenda;

                        // Se o Iva, estiver incluido no PVP ao criar um produto para Guiar
                        // que vai trabalhar depois com IvaIncluido=0, deve tirar o Iva ao
                        // PVP para não duplicar o iva novamente
                        if (IvaIncluidonoPVP == 1)
                        {
                            // For example, PrecoVenda 12.30 at IvaTaxaVenda 23 is divided by 1.23
                            // to give 10.00, which is then passed to MainMod.ArredondaVal with
                            // NumDecimaisPreco places.
                            cmdSQlite1.Parameters["@PrecoVendaSemIva"].Value = MainMod.ArredondaVal(PrecoVenda / (IvaTaxaVenda / 100 + 1), NumDecimaisPreco, 1);
                        }
                        else
                        {
                            // When TabIva says VAT is not included, or no TabIva row was found,
                            // the price is written unchanged.
                            cmdSQlite1.Parameters["@PrecoVendaSemIva"].Value = PrecoVenda;
                        }

                        // Promotion price and promotion discount flags are written as 0 on every
                        // row.
                        cmdSQlite1.Parameters["@PrecoEmPromocao"].Value = 0;
                        cmdSQlite1.Parameters["@DescontoEmPromocao"].Value = 0;
                        cmdSQlite1.Parameters["@Desconto1"].Value = MaxDesconto1;
                        cmdSQlite1.Parameters["@Desconto2"].Value = MaxDesconto2;
                        cmdSQlite1.Parameters["@Desconto3"].Value = MaxDesconto3;
                        cmdSQlite1.Parameters["@MaxDesconto1"].Value = 0;
                        cmdSQlite1.Parameters["@MaxDesconto2"].Value = 0;
                        cmdSQlite1.Parameters["@MaxDesconto3"].Value = 0;
                        cmdSQlite1.Parameters["@UnidadeVenda"].Value = drSQL["UnidadeVenda"].ToString();
                        cmdSQlite1.Parameters["@Vendedor"].Value = Vendedor;
                        // CtrlExistencia is the value left after the warehouse check and the "NA"
                        // override, shared by all rows.
                        cmdSQlite1.Parameters["@CtrlExistencia"].Value = CtrlExistencia;
                        cmdSQlite1.Parameters["@LoteDataFabrico"].Value = drSQL["LoteDataFabrico"].ToString();
                        cmdSQlite1.Parameters["@LoteDataValidade"].Value = drSQL["LoteDataValidade"].ToString();
                        // ProdutoDiversos carries the ParamGeral match, and PrecoCusto and
                        // PrecoCompra are non-zero only when that match was found.
                        cmdSQlite1.Parameters["@ProdutoDiversos"].Value = ProdutoNaoConsumivel;
                        cmdSQlite1.Parameters["@ProdutoOutUni"].Value = OutUnidade;
                        cmdSQlite1.Parameters["@ProdutoServicos"].Value = Servico;
                        cmdSQlite1.Parameters["@ClienteIRS"].Value = ClienteIRS;
                        cmdSQlite1.Parameters["@ClienteIRSTaxa"].Value = TaxaIRS;
                        cmdSQlite1.Parameters["@OutUniDefault"].Value = OutUniDefault;
                        cmdSQlite1.Parameters["@PrecoCusto"].Value = PrecoCusto;
                        cmdSQlite1.Parameters["@PrecoCompra"].Value = PrecoCU;
                        cmdSQlite1.Parameters["@DescontoPromocaoValor"].Value = DescontPrecoVenda;
                        cmdSQlite1.Parameters["@ProdutoComposicao"].Value = ProdutoComposicao;
                        cmdSQlite1.Parameters["@ProdutoPreco"].Value = ConsumoProd;
                        cmdSQlite1.Parameters["@InibirMensagemAviso"].Value = InibirMensagemAviso;
                        cmdSQlite1.Parameters["@FormulaLote"].Value = FormulaLote;
                        cmdSQlite1.Parameters["@ControlaDataValidade_Fabrico"].Value = ControlaDataValidade_Fabrico;

                        // One SQLite insert per row that passes the filters. An exception here or
                        // in the reader jumps to the catch below, which returns an "exp_Produto"
                        // message instead of the file.
                        cmdSQlite1.ExecuteNonQuery();
                    }

                    drSQL.Close();
                    drSQL.Dispose();

                    // When identifica is set, the existing MovProduto line itself is also copied
                    // into RegistoLancado, so the file carries the values already recorded for
                    // that line.
                    if (identifica.Trim().Length > 0)
                    {
                        // The left outer join adds the SAFT serial number from
                        // MovProdutoOutrosDados when one exists for the line, matched on
                        // IdentificaMP.
                        cmdSQL.CommandText = "Select MovProduto.*, MovProdutoOutrosDados.Saft_SerialNumber from MovProduto Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP=MovProduto.identifica Where MovProduto.Identifica=@identifica";
                        cmdSQL.Parameters.Clear();
                        cmdSQL.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;

                        // Clearing the parameters and adding the RegistoLancado set replaces the
                        // Produto parameters on the same SQLite command.
                        cmdSQlite1.Parameters.Clear();
                        cmdSQlite1.CommandText = "Insert into RegistoLancado (Identifica,Codigo,IvaTabVenda,IvaTaxaVenda,IvaIncluido,Armazem,Localizacao,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho, Comprimento, Fornecedor, Preco, PVPAplicado, Desconto1,Desconto2, Desconto3, UnidadeVenda, Vendedor, Observacoes, SAFT_SerialNumber ) Values ( @Identifica, @Codigo, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @Preco, @PVPAplicado, @Desconto1, @Desconto2, @Desconto3, @UnidadeVenda, @Vendedor, @Observacoes, @SAFT_SerialNumber) ";

                        cmdSQlite1.Parameters.Add("@Identifica", DbType.String);
                        cmdSQlite1.Parameters.Add("@Codigo", DbType.String);
                        cmdSQlite1.Parameters.Add("@IvaTabVenda", DbType.String);
                        cmdSQlite1.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
                        cmdSQlite1.Parameters.Add("@IvaIncluido", DbType.Int32);
                        cmdSQlite1.Parameters.Add("@Armazem", DbType.String);
                        cmdSQlite1.Parameters.Add("@Localizacao", DbType.String);
                        cmdSQlite1.Parameters.Add("@Lote", DbType.String);
                        cmdSQlite1.Parameters.Add("@Estacao", DbType.String);
                        cmdSQlite1.Parameters.Add("@Sexo", DbType.String);
                        cmdSQlite1.Parameters.Add("@Referencia", DbType.String);
                        cmdSQlite1.Parameters.Add("@Modelo", DbType.String);
                        cmdSQlite1.Parameters.Add("@Cor", DbType.String);
                        cmdSQlite1.Parameters.Add("@Tamanho", DbType.String);
                        cmdSQlite1.Parameters.Add("@Comprimento", DbType.String);
                        cmdSQlite1.Parameters.Add("@Fornecedor", DbType.String);
                        cmdSQlite1.Parameters.Add("@Preco", DbType.Decimal);
                        cmdSQlite1.Parameters.Add("@PVPAplicado", DbType.String);
                        cmdSQlite1.Parameters.Add("@Desconto1", DbType.Decimal);
                        cmdSQlite1.Parameters.Add("@Desconto2", DbType.Decimal);
                        cmdSQlite1.Parameters.Add("@Desconto3", DbType.Decimal);
                        cmdSQlite1.Parameters.Add("@UnidadeVenda", DbType.String);
                        cmdSQlite1.Parameters.Add("@Vendedor", DbType.String);
                        cmdSQlite1.Parameters.Add("@Observacoes", DbType.String);
                        cmdSQlite1.Parameters.Add("@SAFT_SerialNumber", DbType.String);


                        drSQL = cmdSQL.ExecuteReader();
                        if (drSQL.Read())
                        {
                            cmdSQlite1.Parameters["@Identifica"].Value = drSQL["Identifica"];
                            cmdSQlite1.Parameters["@Codigo"].Value = drSQL["Codigo"];
                            // Several columns change name on the way: IvaTabela becomes
                            // IvaTabVenda, IvaTaxa becomes IvaTaxaVenda, Fornece becomes
                            // Fornecedor, DescontoPer1 to 3 become Desconto1 to 3, Unidade becomes
                            // UnidadeVenda and ObsLinha becomes Observacoes. Values are passed as
                            // read, without string conversion.
                            cmdSQlite1.Parameters["@IvaTabVenda"].Value = drSQL["IvaTabela"];
                            cmdSQlite1.Parameters["@IvaTaxaVenda"].Value = drSQL["IvaTaxa"];
                            cmdSQlite1.Parameters["@Armazem"].Value = drSQL["Armazem"];
                            cmdSQlite1.Parameters["@Localizacao"].Value = drSQL["Localizacao"];
                            cmdSQlite1.Parameters["@Lote"].Value = drSQL["Lote"];
                            cmdSQlite1.Parameters["@Estacao"].Value = drSQL["Estacao"];
                            cmdSQlite1.Parameters["@Sexo"].Value = drSQL["Sexo"];
                            cmdSQlite1.Parameters["@Referencia"].Value = drSQL["Referencia"];
                            cmdSQlite1.Parameters["@Modelo"].Value = drSQL["Modelo"];
                            cmdSQlite1.Parameters["@Cor"].Value = drSQL["Cor"];
                            cmdSQlite1.Parameters["@Tamanho"].Value = drSQL["Tamanho"];
                            cmdSQlite1.Parameters["@Comprimento"].Value = drSQL["Comprimento"];
                            cmdSQlite1.Parameters["@Fornecedor"].Value = drSQL["Fornece"];
                            cmdSQlite1.Parameters["@Preco"].Value = drSQL["Preco"];
                            cmdSQlite1.Parameters["@PVPAplicado"].Value = drSQL["PVPAplicado"];
                            cmdSQlite1.Parameters["@Desconto1"].Value = drSQL["DescontoPer1"];
                            cmdSQlite1.Parameters["@Desconto2"].Value = drSQL["DescontoPer2"];
                            cmdSQlite1.Parameters["@Desconto3"].Value = drSQL["DescontoPer3"];
                            cmdSQlite1.Parameters["@UnidadeVenda"].Value = drSQL["Unidade"];
                            cmdSQlite1.Parameters["@Vendedor"].Value = drSQL["Vendedor"];
                            cmdSQlite1.Parameters["@Observacoes"].Value = drSQL["ObsLinha"];
                            cmdSQlite1.Parameters["@SAFT_SerialNumber"].Value = drSQL["SAFT_SerialNumber"];

                            cmdSQlite1.ExecuteNonQuery();

                        }
                        // At most one line is copied, because only the first row of the identifica
                        // query is read.
                        drSQL.Close();
                    }


                }
                catch (Exception ex)
                {
                    // Any failure while building Produto or RegistoLancado rows releases the
                    // connections it handles and returns the message prefixed with "exp_Produto".
                    cn2.Dispose();
                    cmdSQlite1.Dispose();
                    cn1.Close();
                    cn1.Dispose();
                    cmdSQL.Dispose();
                    cn.Close();
                    cn.Dispose();
                    return string.Format("exp_{0} {1}", "Produto", ex.Message);
                }

                // Every row of the OutUnidades table with NumRegisto above 0 is copied into the
                // SQLite OutUnidades table. Codes and descriptions are converted to strings.
                strSql1 = new StringBuilder();
                strSql2 = new StringBuilder();
                strSql1.Append("Select Codigo, Descricao ");
                strSql1.Append("From OutUnidades with (nolock) ");
                strSql1.Append("Where NumRegisto>0 ");

                cmdSQL.Parameters.Clear();
                cmdSQL.CommandText = strSql1.ToString();
                cmdSQL.CommandTimeout = MainMod.cmdTimeout;

                cmdSQlite1.Parameters.Clear();
                cmdSQlite1.Parameters.Add("@Codigo", DbType.String);
                cmdSQlite1.Parameters.Add("@Descricao", DbType.String);

                strSql2.Append("Insert Into OutUnidades (");
                strSql2.Append("Codigo, Descricao ");
                strSql2.Append(") Values (");
                strSql2.Append("@Codigo, @Descricao ");
                strSql2.Append(")");

                // The insert parameters are set up once and refilled for each unit row, so only
                // the values change inside the loop.
                cmdSQlite1.Parameters.Clear();
                cmdSQlite1.CommandText = strSql2.ToString();
                cmdSQlite1.Parameters.Add("@Codigo", DbType.String);
                cmdSQlite1.Parameters.Add("@Descricao", DbType.String);

                try
                {
                    drSQL = cmdSQL.ExecuteReader();
                    while (drSQL.Read())
                    {
                        // A failed insert inside the loop and a failed read outside it both
                        // release all connections and return "exp_OutUnidades" followed by the
                        // message.
                        try
                        {
                            cmdSQlite1.Parameters["@Codigo"].Value = drSQL["Codigo"].ToString();
                            cmdSQlite1.Parameters["@Descricao"].Value = drSQL["Descricao"].ToString();
                            cmdSQlite1.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            drSQL.Close();
                            cn3.Close();
                            cn3.Dispose();
                            cmdSQlite1.Dispose();
                            cn1.Close();
                            cn1.Dispose();
                            cmdSQL.Dispose();
                            cn.Close();
                            cn.Dispose();
                            cn2.Dispose();
                            return string.Format("exp_{0} {1}", "OutUnidades", ex.Message);
                        }
                    }
                    drSQL.Close();
                }
                catch (Exception ex)
                {
                    cn3.Close();
                    cn3.Dispose();
                    cmdSQlite1.Dispose();
                    cn1.Close();
                    cn1.Dispose();
                    cmdSQL.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cn2.Dispose();
                    return string.Format("exp_{0} {1}", "OutUnidades", ex.Message);
                }

                // All connections and the SQLite command are released before the file is read. cn1
                // therefore no longer holds the SQLite file when File.Open reads it.
                cn3.Close();
                cn3.Dispose();
                cn2.Dispose();
                cn.Close();
                cn.Dispose();
                cmdSQlite1.Dispose();
                cn1.Close();
                cn1.Dispose();

                // Lender a BD e gerar a resposta
                string data64 = "";

                // The whole temporary file is read into one byte array sized to the file length
                // and turned into Base64. That Base64 text is what a successful call returns.
                System.IO.FileStream openReader = System.IO.File.Open(tmpFicheira, FileMode.Open);
                byte[] bytes = new byte[openReader.Length];
                openReader.Read(bytes, 0, (int)openReader.Length);
                data64 = Convert.ToBase64String(bytes);
                openReader.Close();

                try
                {
                    // Deletion errors are swallowed, so a temporary file that cannot be removed
                    // does not turn a successful result into an "exp_" error.
                    System.IO.File.Delete(tmpFicheira);
                }
                catch (Exception ex)
                {
                }

                // Returning here ends the retry loop. The Base64 text never starts with "exp_",
                // because '_' is not a Base64 character, so callers can tell it apart from errors.
                return data64;

            }

        }

    }
}
