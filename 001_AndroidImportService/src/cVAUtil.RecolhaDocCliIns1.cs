/*
 * Builds a small SQLite database for one client and one product, returns the file's bytes as
 * Base64 text, and reports any failure as a string that starts with exp_ instead of throwing.
 * CriaDBVAutil_OL_Tables first creates the SQLite file and yields its connection string and path.
 * A single reused SqlCommand on the main SQL Server connection then reads product, tax, client,
 * user and parameter rows into locals, and verbacls answers the lookups that need business logic.
 * Those locals settle the price level, the discounts, the promotions, the seller and the stock
 * rule. They are written as Produto rows, one per stock location or reference row, next to copies
 * of the discount, client, line, client-product and unit tables. Every connection is then closed,
 * and the file is read, encoded and deleted.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        /// <summary>
        /// Takes SQL Server login details and the document context: movement type, client, product
        /// code, stock location, user, an optional seller, and an optional identifica of an
        /// existing MovProduto line. The result is either the Base64 text of the finished SQLite
        /// file or an exp_ string carrying the error message, sometimes with the failing table's
        /// name after the prefix.
        /// </summary>
        public string VAUtil_OL_RecolhaDocCli_Ins_1(string sqlServer,
                                                    string dbName,
                                                    string uid,
                                                    string pwd,
                                                    string tipomov,
                                                    string cliente,
                                                    string produto,
                                                    string localizacao,
                                                    string utilizador,
                                                    string vendedor_pda,
                                                    string identifica
                                                    )
        {
            // ret holds three things in turn: an error text, then the SQLite connection string
            // returned by CriaDBVAutil_OL_Tables, and finally the Base64 result.
            string ret;
            string strfilename;
            // sqlconn stays open until the end. It carries every read made through sqldonlycmd,
            // the verbacls calls that take it, and the bulk copies into SQLite. sqlconn1 and
            // sqlconn2 are separate connections built from the same settings.
            SqlConnection sqlconn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            Exception exp;

            ret = "";

            try
            {
                // If the open fails, the method returns exp_ with the driver's message at once,
                // before any other object is created.
                sqlconn.Open();

            }
            catch (Exception exp1)
            {
                exp = exp1;
                ret = "exp_" + exp.Message;
                return ret;
            }

            // The creation call repeats for as long as it answers exp_ followed by exists in any
            // letter case. Any other exp_ answer ends the loop and is returned below. An answer
            // without the exp_ prefix is taken as the SQLite connection string.
            do
            {
                // strfilename is cleared before each attempt, so it only keeps the path set by the
                // attempt that finally returned.
                strfilename = "";
                ret = CriaDBVAutil_OL_Tables(sqlconn, "recolhadoccli_ins_1", dbName, uid, ref strfilename);
            } while (ret.StartsWith("exp_") && ret.ToLower() == "exp_exists");

            if (ret.StartsWith("exp_"))
            {
                sqlconn.Close();
                sqlconn.Dispose();
                return ret;
            }
            // This one command is reused for most SQL Server reads below. Each use clears its
            // parameters before adding new ones, because leftover parameters from the previous
            // query would be sent along with the new text.
            SqlCommand sqldonlycmd = new SqlCommand();
            sqldonlycmd.Connection = sqlconn;

            SQLiteConnection sqiconn;
            SQLiteCommand sqicmd;

            // ret now holds the connection string for the file named in strfilename. That same
            // file is read back, encoded and deleted at the end.
            sqiconn = new SQLiteConnection(ret);
            try
            {
                sqiconn.Open();
            }
            catch (Exception e)
            {
                exp = e;
                ret = "exp_" + exp.Message;
                return ret;
            }
            sqicmd = new SQLiteCommand();
            sqicmd.Connection = sqiconn;
            try
            {
                // These are standard SQLite settings. They drop the rollback journal and stop
                // waiting for disk syncs, which speeds up the many single-row inserts that follow.
                sqicmd.CommandText = "PRAGMA journal_mode = OFF";
                sqicmd.ExecuteNonQuery();

                sqicmd.CommandText = "PRAGMA synchronous = 0";
                sqicmd.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                exp = e;
                sqicmd.Dispose();
                sqiconn.Close();
                sqiconn.Dispose();

                sqldonlycmd.Dispose();
                sqlconn.Close();
                sqlconn.Dispose();

                ret = "exp_" + exp.Message;
                return ret;
            }

            // sqlconn1 is opened and closed around single calls further down. It must be closed
            // again before its next Open, because opening a connection that is already open
            // throws.
            SqlConnection sqlconn1 = new SqlConnection();
            sqlconn1.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            SqlConnection sqlconn2 = new SqlConnection();
            sqlconn2.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

            sqlconn2.Open();

            SqlTransaction sqltrans = null;

            if (identifica.Trim().Length > 0)
            {
                SqlCommand sqlcmdidentrans = new SqlCommand();
                sqlcmdidentrans.CommandText = "Update MovProduto Set QuantNormal=0 Where identifica=@identifica";
                sqltrans = sqlconn2.BeginTransaction();
                sqlcmdidentrans.Transaction = sqltrans;

            }


            /*------Variáveis de Tratamento --------*/
            CVerba verbacls = new CVerba();
            // verbacls keeps the connection settings and user given here. Most of its later
            // methods receive one of the open connections as an argument. SaldoProduto_STR_PRC is
            // the exception: it gets only product, location and reference values.
            verbacls.Init(sqlServer, dbName, uid, pwd, utilizador, "");
            decimal desc1maxperm;
            decimal desc2maxperm;
            decimal desc3maxperm;
            // The three maximum discounts start at 0 and are filled by UtilizadorDescontosMax for
            // this user, client and product. Every Produto row gets them unchanged as MaxDesconto1
            // to MaxDesconto3.
            desc1maxperm = 0;
            desc2maxperm = 0;
            desc3maxperm = 0;

            sqlconn1.Open();
            bool managesvendcli;
            // The answer sets Movimenta_ClienteProdutos on each Produto row, stored as 1 when true
            // and 0 when false.
            managesvendcli = MainMod.MovimentaProdutoCliente(sqlconn1, cliente, produto);
            DateTime datasys;
            // Date and time come from the database server, not the local clock. They drive both
            // the composition validity check and the promotion lookup below.
            datasys = MainMod.drDateTime(verbacls.Get_DataSysServer(sqlconn1));

            // The user, client and product together decide the three limits, which come back
            // through ref.
            verbacls.UtilizadorDescontosMax(sqlconn1, utilizador, cliente, produto, ref desc1maxperm, ref desc2maxperm, ref desc3maxperm);




            string afectastock;
            afectastock = "";

            // An empty movement type gives the marker NA. A TabTipoMov row whose AfectaStk is NA
            // gives the same marker. Either way stock control is forced off further down, so no
            // location is dropped for lack of stock.
            if (tipomov.Trim().Length != 0)
            {
                afectastock = verbacls.ResultaCampo("TabTipoMov", "AfectaStk", "Codigo", tipomov, "", sqlconn1).ToString();
            }
            else
            {
                afectastock = "NA";
            }
            // Each later use of sqlconn1 opens it again for one call, so it is closed here.
            sqlconn1.Close();
            string auxsysdate;
            // The date is passed to the composition query as a varchar of ten characters. Because
            // the text is zero-padded year-month-day, text order matches date order when it is
            // compared with DataInicial and Datafinal.
            auxsysdate = datasys.ToString("yyyy-MM-dd");
            string auxsystime;
            // Hours and minutes on a 24-hour clock, used only by the promotion lookup.
            auxsystime = datasys.ToString("HH:mm");

            string ref0;
            ref0 = "";

            string ref1;
            ref1 = "";

            string refdtvalidade;
            refdtvalidade = "";

            int ctrl_refdtvalidade;
            ctrl_refdtvalidade = 0;



            // tembd and the two conversion values are filled by ConverteCodigoProduto654321. When
            // tembd is true, the reference branch of the product query is narrowed to the returned
            // Ref0, Ref1 and RefDtValidade. The conversion values go to CodBarras_ActivaQuant and
            // CodBarras_Quant.
            bool tembd;
            tembd = false;

            int tipoconv_bd;
            tipoconv_bd = 0;

            decimal quantconversao_bd;
            quantconversao_bd = 0;

            if (produto.Trim().Length > 0)
            {
                // The product code is replaced by the call's result, so every later query uses the
                // returned code rather than the one received. With an empty product the call is
                // skipped, and the code and references stay as they were.
                produto = CVerba.ConverteCodigoProduto654321(sqlServer, dbName, uid, pwd, produto, ref ref0, ref ref1, ref refdtvalidade, ref tembd, ref tipoconv_bd, ref quantconversao_bd);
            }

            StringBuilder sb;
            StringBuilder sb2;
            decimal auxdecimal;
            decimal pvp1;
            decimal pvp2;
            decimal pvp3;
            decimal pvp4;
            decimal produto_desconto1;
            decimal produto_desconto2;
            decimal produto_desconto3;
            decimal desconto1;
            decimal desconto2;
            decimal desconto3;
            decimal taxaiva;
            decimal cliente_desconto1;
            decimal cliente_desconto2;
            decimal cliente_desconto3;
            decimal precocusto;
            decimal precocompra;
            decimal taxairs;
            decimal somaquant;
            decimal existencia;
            int ncasasdecimaispreco;
            int precovigora;
            int produto_outuni;
            int produto_servicos;
            int ivaincluido;
            int productodiversos;
            int cliente_irs;
            int afectaproduto;
            decimal composicao_valorfinal;
            string descricao_automatica;
            string tabiva;
            string localizacao_prd;
            string unidade_venda;
            string vendedor_cliente;
            string vendedor_util;
            string vendedordefinido;
            int movimenta;
            string saft_serialnumber_prd;
            string saft_serialnumberT_prd;
            int inibirmensagemaviso;

            sb = new StringBuilder();
            sb2 = new StringBuilder();
            auxdecimal = 0;
            pvp1 = 0;
            pvp2 = 0;
            pvp3 = 0;
            pvp4 = 0;
            produto_desconto1 = 0;
            produto_desconto2 = 0;
            produto_desconto3 = 0;
            desconto1 = 0;
            desconto2 = 0;
            desconto3 = 0;
            taxaiva = 0;
            cliente_desconto1 = 0;
            cliente_desconto2 = 0;
            cliente_desconto3 = 0;
            precocusto = 0;
            precocompra = 0;
            taxairs = 0;
            somaquant = 0;
            existencia = 0;
            // Two decimal places is the price rounding used when ParamGeral has no row.
            ncasasdecimaispreco = 2;
            precovigora = 0;
            produto_outuni = 0;
            produto_servicos = 0;
            ivaincluido = 0;
            productodiversos = 0;
            cliente_irs = 0;
            afectaproduto = 0;
            composicao_valorfinal = 0;
            descricao_automatica = "";
            tabiva = "";
            localizacao_prd = "";
            unidade_venda = "";
            vendedor_cliente = "";
            vendedor_util = "";
            vendedordefinido = "";
            movimenta = 0;
            saft_serialnumber_prd = "";
            saft_serialnumberT_prd = "";
            inibirmensagemaviso = 0;

            // auxint becomes the stock-control flag sent as CtrlExistencia. Its final value is set
            // after the CtrlExistencia check further down.
            int auxint = 0;

            sqldonlycmd.Parameters.Clear();
            // Only the newest movement for this product and location counts, the one with the
            // highest NumRegisto. Its OutUniCod is sent as OutUniDefault on the Produto rows and
            // stays empty when no movement exists.
            sqldonlycmd.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and Localizacao=@localizacao order by NumRegisto desc";
            sqldonlycmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            sqldonlycmd.Parameters.Add("@localizacao", SqlDbType.VarChar, 5).Value = localizacao;
            SqlDataReader sqldr00;
            sqldr00 = sqldonlycmd.ExecuteReader();
            if (sqldr00.Read())
            {
                localizacao_prd = sqldr00["OutuniCod"].ToString();
            }
            sqldr00.Close();



            sqldonlycmd.Parameters.Clear();
            // A composition row counts when the server date lies between its start and end dates,
            // or when both dates are empty. Only the first returned row is read.
            sqldonlycmd.CommandText = "select PrecoVigora,valorfinal,InibirMensagemAviso,QtyCtrl from composicao with (nolock) where produto=@produto  and ((DataInicial<=@data and Datafinal>=@data) or (DataInicial='' and Datafinal=''))  ";
            sqldonlycmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
            sqldonlycmd.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = auxsysdate;

            sqldr00 = sqldonlycmd.ExecuteReader();
            if (sqldr00.Read())
            {
                // Finding a composition sets ProdutoComposicao to 1. Its PrecoVigora then decides
                // whether valorfinal replaces the chosen sale price.
                afectaproduto = 1;
                inibirmensagemaviso = MainMod.drint(sqldr00["InibirMensagemAviso"]);
                precovigora = MainMod.drint(sqldr00["precovigora"]);
                composicao_valorfinal = MainMod.drdecimal(sqldr00["valorfinal"]);
            }
            sqldr00.Close();

            // checkprd records whether the product exists in Produtos. Only then is the fallback
            // Produto row allowed when no movement row is found.
            bool checkprd;
            checkprd = false;

            sqldonlycmd.Parameters.Clear();

            StringBuilder sbf;
            sbf = new StringBuilder();

            sbf.Append("Select TabSituacao.Movimenta, ControloRef_DtValidade, Produtos.descricao, TaxaIRS, Servico, OutUnidades, IvaTabVenda, IvaTaxaVenda, DescontoVenda1, DescontoVenda2, DescontoVenda3, ");
            sbf.Append("PrecoVenda1,PrecoVenda2,PrecoVenda3, PrecoVenda4, UnidadeVenda, VendedorHabitual, CtrlExistencia, isnull(SAFT_SerialNumber,'') as SAFT_SerialNumber, ");
            sbf.Append("isnull(SAFT_SerialNumberT,'') as SAFT_SerialNumberT ");
            sbf.Append(" from Produtos with(nolock) ");
            // The left join keeps the product when its Situacao has no match in TabSituacao. In
            // that case the Movimenta column comes back as a database null.
            sbf.Append(" Left Outer Join TabSituacao on TabSituacao.Codigo=Produtos.Situacao Where Produtos.Codigo=@codigo");

            sqldonlycmd.CommandText = sbf.ToString();
            sqldonlycmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            sqldr00 = sqldonlycmd.ExecuteReader();
            // When no product matches, all these values keep their zero or empty starting values.
            if (sqldr00.Read())
            {
                checkprd = true;
                movimenta = MainMod.drint(sqldr00["Movimenta"]);
                pvp1 = MainMod.drdecimal(sqldr00["PrecoVenda1"]);
                pvp2 = MainMod.drdecimal(sqldr00["PrecoVenda2"]);
                pvp3 = MainMod.drdecimal(sqldr00["PrecoVenda3"]);
                pvp4 = MainMod.drdecimal(sqldr00["PrecoVenda4"]);
                produto_desconto1 = MainMod.drdecimal(sqldr00["DescontoVenda1"]);
                produto_desconto2 = MainMod.drdecimal(sqldr00["DescontoVenda2"]);
                produto_desconto3 = MainMod.drdecimal(sqldr00["DescontoVenda3"]);
                tabiva = sqldr00["IvaTabVenda"].ToString();
                unidade_venda = sqldr00["UnidadeVenda"].ToString();
                vendedor_util = sqldr00["VendedorHabitual"].ToString();
                auxint = MainMod.drint(sqldr00["CtrlExistencia"]);
                produto_outuni = MainMod.drint(sqldr00["OutUnidades"]);
                produto_servicos = MainMod.drint(sqldr00["Servico"]);
                taxairs = MainMod.drdecimal(sqldr00["TaxaIRS"]);
                descricao_automatica = sqldr00["Descricao"].ToString();
                ctrl_refdtvalidade = MainMod.drint(sqldr00["ControloRef_DtValidade"]);

                saft_serialnumber_prd = sqldr00["SAFT_SerialNumber"].ToString();
                saft_serialnumberT_prd = sqldr00["SAFT_SerialNumberT"].ToString();

            }
            sqldr00.Close();

            string cliente_ivacliente;
            // A non-empty IVA table set on the client replaces the product's sale IVA table. The
            // rate and the included flag below are then read for the client's table.
            cliente_ivacliente = verbacls.ClientesTabIva(sqlconn, cliente, tabiva);

            if (cliente_ivacliente.Trim().Length > 0)
            {
                tabiva = cliente_ivacliente;
            }
            sqldonlycmd.Parameters.Clear();

            // Taxa is a percentage, and Incluido marks sale prices that already contain IVA. If
            // the code has no TabIva row, both stay 0, and the price without IVA then equals the
            // sale price.
            sqldonlycmd.CommandText = "Select Taxa,Incluido from TabIva Where Codigo=@Codigo";
            sqldonlycmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = tabiva;
            sqldr00 = sqldonlycmd.ExecuteReader();
            if (sqldr00.Read())
            {
                taxaiva = MainMod.drdecimal(sqldr00["Taxa"]);
                ivaincluido = MainMod.drint(sqldr00["incluido"]);
            }
            sqldr00.Close();

            sqldonlycmd.Parameters.Clear();

            // The client's discounts only become the working discounts when the user's
            // configuration picks client discounts. The client's seller code is used only when the
            // document seller comes from the client.
            sqldonlycmd.CommandText = "Select ClienteIRS, Vendedor, Desconto1, Desconto2, Desconto3 from Clientes with(nolock) where Codigo=@codigo ";
            sqldonlycmd.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = cliente;

            sqldr00 = sqldonlycmd.ExecuteReader();

            if (sqldr00.Read())
            {
                vendedor_cliente = sqldr00["Vendedor"].ToString();
                cliente_irs = MainMod.drint(sqldr00["clienteirs"]);
                cliente_desconto1 = MainMod.drdecimal(sqldr00["Desconto1"]);
                cliente_desconto2 = MainMod.drdecimal(sqldr00["Desconto2"]);
                cliente_desconto3 = MainMod.drdecimal(sqldr00["Desconto3"]);
            }
            sqldr00.Close();

            // Products that CheckProdutoDiversos accepts get ProdutoDiversos 1. Only those
            // products get purchase and cost prices below; the others send 0 for both.
            if (verbacls.CheckProdutoDiversos(produto.Trim()))
            {
                productodiversos = 1;
            }


            sqldonlycmd.Parameters.Clear();
            // Only the first ParamGeral row is read. It supplies the number of decimal places used
            // when IVA is taken out of the sale price.
            sqldonlycmd.CommandText = "Select CasaDecPreco, ControlaQuant from ParamGeral ";

            sqldr00 = sqldonlycmd.ExecuteReader();
            if (sqldr00.Read())
            {
                ncasasdecimaispreco = MainMod.drint(sqldr00["CasaDecPreco"]);
            }
            sqldr00.Close();

            /*--> Controlo Existência */

            string ctrlresult;
            ctrlresult = "";

            // A true answer turns stock control on. With stock control on, locations whose balance
            // is 0 or less are left out, and no fallback row is written when nothing is found.
            if (verbacls.CtrlExistencia(sqlconn, produto, localizacao, ref0, ref1, refdtvalidade, 0, ref ctrlresult))
            {
                auxint = 1;
            }
            else
            {
                auxint = 0;
            }
            // The NA marker set from the movement type overrides the check above. Movement types
            // that do not affect stock never filter locations by balance.
            if (afectastock.Equals("NA"))
            {
                auxint = 0;
            }
            /*<-- Controlo Existência */
            /*--> Preços Produto Diversos */
            if (productodiversos == 1)
            {
                // The last purchase price and the last cost price of the product, as
                // GetPrecoProduto returns them for the options given.
                precocompra = verbacls.GetPrecoProduto(sqlconn, FenraTroGest.proLocalPreco.proMOVPRO, FenraTroGest.proPrecos.proUltPCOMPRA, produto, "", "", "", false);
                precocusto = verbacls.GetPrecoProduto(sqlconn, FenraTroGest.proLocalPreco.proMOVPRO, FenraTroGest.proPrecos.proUltPCUSTO, produto, "", "", "", false);
            }
            /*<-- Preços Produto Diversos */

            /*--> Tipo de Preco */
            string tipoprecoutil;
            tipoprecoutil = "";
            string tipodescontoutil;
            tipodescontoutil = "";

            bool auxbool00;
            auxbool00 = false;

            sqldonlycmd.Parameters.Clear();

            // The user's configuration row picks the price level, the discount source and the
            // document seller. With no row all three stay empty, and the price and discounts stay
            // 0 unless a composition or promotion sets them.
            sqldonlycmd.CommandText = "select Precario, Pvp,Descontos, VendDef, VendedorUtil from UtilConfGeral with(nolock) where utilizador=@utilizador ";
            sqldonlycmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            sqldr00 = sqldonlycmd.ExecuteReader();

            if (sqldr00.Read())
            {
                tipodescontoutil = sqldr00["Descontos"].ToString();
                /* Preços */
                if (sqldr00["Precario"].ToString().Equals("P"))
                {
                    tipoprecoutil = sqldr00["Pvp"].ToString();
                }
                if (sqldr00["Precario"].ToString().Equals("D"))
                {
                    tipoprecoutil = "1";
                }
                if (sqldr00["Precario"].ToString().Equals("C"))
                {
                    // This lookup runs on sqlconn1 because sqldr00 is still open on sqlconn. A
                    // connection with an open reader cannot run another command unless multiple
                    // active result sets are on.
                    sqlconn1.Open();
                    tipoprecoutil = verbacls.ResultaCampo("Clientes", "PrecoStock", "Codigo", cliente, "", sqlconn1).ToString();
                    sqlconn1.Close();
                }
                /* Preços */

                /* Descontos */
                if (sqldr00["Descontos"].ToString().Equals("C"))
                {
                    desconto1 = cliente_desconto1;
                    desconto2 = cliente_desconto2;
                    desconto3 = cliente_desconto3;
                }
                if (sqldr00["Descontos"].ToString().Equals("P"))
                {
                    desconto1 = produto_desconto1;
                    desconto2 = produto_desconto2;
                    desconto3 = produto_desconto3;
                }
                if (sqldr00["Descontos"].ToString().Equals("T"))
                {
                    sqlconn1.Open();
                    verbacls.DescontoTabelado(sqlconn1, cliente, produto, ref desconto1, ref desconto2, ref desconto3);
                    sqlconn1.Close();
                }
                if (sqldr00["Descontos"].ToString().Equals("Z"))
                {
                    auxbool00 = true;
                }
                /* Descontos */
                /*Vendedor do documento*/
                if (sqldr00["VendDef"].ToString().Equals("C"))
                {
                    vendedordefinido = vendedor_cliente;
                }
                if (sqldr00["VendDef"].ToString().Equals("P"))
                {
                    vendedordefinido = vendedor_util;
                }
                if (sqldr00["VendDef"].ToString().Equals("U"))
                {
                    vendedordefinido = sqldr00["VendedorUtil"].ToString();
                }
                // A non-empty vendedor_pda overrides the seller chosen above. This check sits
                // inside the configuration-row block, so vendedor_pda has no effect when the user
                // has no UtilConfGeral row.
                if (vendedor_pda.Trim().Length > 0)
                {
                    vendedordefinido = vendedor_pda;
                }
                /*Vendedor do documento*/
            }
            sqldr00.Close();

            int productoprecotipo;
            productoprecotipo = 0;

            // The level sets both the ProdutoPreco code and the starting price. For example,
            // Precario D gives level 1, so ProdutoPreco is 1 and the price starts at PrecoVenda1.
            // Any other level leaves ProdutoPreco at 0 and the price at 0.
            if (tipoprecoutil == "1")
            {
                productoprecotipo = 1;
                auxdecimal = pvp1;
            }
            else if (tipoprecoutil == "2")
            {
                productoprecotipo = 2;
                auxdecimal = pvp2;
            }
            else if (tipoprecoutil == "3")
            {
                productoprecotipo = 3;
                auxdecimal = pvp3;
            }
            else if (tipoprecoutil == "4")
            {
                productoprecotipo = 4;
                auxdecimal = pvp4;
            }
            /*<-- Tipo de Preco */

            if (afectaproduto == 1)
            {
                if (precovigora == 0)
                {
                    auxdecimal = composicao_valorfinal;
                }
            }

            /*----> Promoções Descontos */
            string prdoferta;
            // These are starting values only. VerTabDescontos assigns every one of them through
            // out parameters.
            prdoferta = "N";

            decimal prdpreco;
            decimal prddesconto1;
            decimal prddesconto2;
            decimal prddesconto3;
            decimal prdvalordeconto;
            string prdKeyOferta;
            string prdFimOferta;
            int prdAuxOferta;
            prdpreco = 0;
            prddesconto1 = 0;
            prddesconto2 = 0;
            prddesconto3 = 0;
            prdvalordeconto = 0;
            prdKeyOferta = "";
            prdFimOferta = "";
            prdAuxOferta = 0;

            StringBuilder sbsqlite = new StringBuilder();
            try
            {
                sbsqlite.Append("Select * ");
                sbsqlite.Append(" From TabDescProQuant with (nolock) ");

                // The whole TabDescProQuant table is copied into the SQLite file. A failure
                // returns exp_ followed by the table name and the message.
                CSQLSQLite.SQLiteBulkInsert(sqlconn, sqiconn, sbsqlite.ToString(), "TabDescProQuant", "", "");
            }
            catch (Exception exp2)
            {
                exp = exp2;
                sqldr00.Close();
                sqicmd.Dispose();
                sqiconn.Close();
                sqiconn.Dispose();
                sqldonlycmd.Dispose();
                sqlconn.Close();
                sqlconn.Dispose();
                ret = "exp_" + "TabDescProQuant" + " " + exp.Message;
                return ret;
            }


            StringBuilder sbsqlite2 = new StringBuilder();
            try
            {
                sbsqlite2.Append("Select * ");
                // Only this client's row is copied. The code is embedded as a text literal, so
                // each single quote in it is doubled to keep the literal intact; a quote inside
                // the code becomes two quotes in the query text.
                sbsqlite2.AppendFormat(" From Clientes with (nolock) Where Codigo='{0}'", cliente.Replace("'", "''"));
                CSQLSQLite.SQLiteBulkInsert(sqlconn, sqiconn, sbsqlite2.ToString(), "Clientes", "", "");
            }
            catch (Exception exp3)
            {
                exp = exp3;
                sqldr00.Close();
                sqicmd.Dispose();
                sqiconn.Close();
                sqiconn.Dispose();
                sqldonlycmd.Dispose();
                sqlconn.Close();
                sqlconn.Dispose();
                ret = "exp_" + "Clientes" + " " + exp.Message;
                return ret;
            }



            // The lookup uses the client, product, server date and time, and movement type. Its
            // answer decides what is sent as PrecoEmPromocao and DescontoEmPromocao.
            verbacls.VerTabDescontos(sqlconn, cliente, produto, auxsysdate, out prdoferta, out prdpreco, out prddesconto1, out prddesconto2, out prddesconto3, out prdKeyOferta, out prdFimOferta, tipomov, auxsystime, out prdAuxOferta);
            string productoemoferta;
            productoemoferta = "N";
            string descoffer;
            descoffer = "N";
            // Only an answer starting with S applies. Key P replaces the price, D replaces the
            // three discounts, and T does both, and each sets its matching S flag. Any other key
            // changes neither.
            if (prdoferta.StartsWith("S"))
            {
                if (prdKeyOferta.Equals("P"))
                {
                    productoemoferta = "S";
                    auxdecimal = prdpreco;
                }
                else if (prdKeyOferta.Equals("D"))
                {
                    descoffer = "S";
                    desconto1 = prddesconto1;
                    desconto2 = prddesconto2;
                    desconto3 = prddesconto3;
                }
                else if (prdKeyOferta.Equals("T"))
                {
                    descoffer = "S";
                    productoemoferta = "S";
                    auxdecimal = prdpreco;
                    desconto1 = prddesconto1;
                    desconto2 = prddesconto2;
                    desconto3 = prddesconto3;
                }
                // When prdAuxOferta is 1, the first promotion discount is treated as an amount. It
                // moves to DescontoPromocaoValor and the three working discounts become 0,
                // whatever the key. For example, a promotion discount of 5 with this flag gives
                // DescontoPromocaoValor 5 and Desconto1 to 3 of 0, which also clears any client or
                // product discounts chosen earlier.
                if (prdAuxOferta == 1)
                {
                    prdvalordeconto = prddesconto1;
                    prddesconto1 = 0;
                    prddesconto2 = 0;
                    prddesconto3 = 0;
                    desconto1 = prddesconto1;
                    desconto2 = prddesconto2;
                    desconto3 = prddesconto3;
                }
            }
            /*<---- Promoções Descontos */

            /*--> Actualizar Quantidade Prd */
            somaquant = 0;
            // With an identifica, the quantity already on that document line is kept in somaquant
            // and later added to each location's balance, so the stock held by the line counts as
            // available again. The query also runs for an empty identifica, but its row is only
            // read when an identifica was given.
            sqldonlycmd.CommandText = "Select * from MovProduto Where identifica=@identifica";
            sqldonlycmd.Parameters.Clear();
            sqldonlycmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
            sqldr00 = sqldonlycmd.ExecuteReader();
            if (identifica.Trim().Length > 0)
            {
                if (sqldr00.Read())
                {
                    somaquant = MainMod.drdecimal(sqldr00["quantnormal"]);
                }
            }
            sqldr00.Close();
            /*<-- Actualizar Quantidade Prd */

            #region << Produto - Normal, com Referencias, com Quantidades, C/S Quantidades>>


            StringBuilder sbsqliteprd;

            sbsqliteprd = new StringBuilder();

            // First branch: products without reference control. It returns one row per distinct
            // location among movements that affect stock, with the references left blank and
            // TipoProduto empty.
            sbsqliteprd.Append(" Select distinct PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Localizacao, '' as Ref0,'' as Ref1,'' as RefDtValidade ");
            sbsqliteprd.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and IsNull(MP.CodigoBarras,'')<>''  ),'')");
            sbsqliteprd.Append(" From MovProduto with (nolock) ");
            sbsqliteprd.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
            sbsqliteprd.Append(" Where MovProduto.Codigo=@Produto and  MovProduto.AfectaSTK<>'NA' and PRDT.ControloRef=0 ");


            sbsqliteprd.Append(" union all");

            // Second branch: products with reference control. It returns one row per distinct
            // location and Ref0, Ref1, RefDtValidade combination, with TipoProduto set to R.
            sbsqliteprd.Append(" Select distinct PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Localizacao,MovProduto.Ref0,MovProduto.Ref1,MovProduto.RefDtValidade ");
            sbsqliteprd.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and  MP.Ref0=MovProduto.Ref0 and MP.Ref1=MovProduto.Ref1 and MP.RefDtValidade=MovProduto.RefDtValidade and IsNull(MP.CodigoBarras,'')<>''  ),'')");
            sbsqliteprd.Append(" From MovProduto with (nolock) ");
            sbsqliteprd.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
            sbsqliteprd.Append(" Where MovProduto.Codigo=@Produto and  MovProduto.AfectaSTK<>'NA' and PRDT.ControloRef=1  ");

            if (tembd)
            {
                // When the code conversion returned references, only that reference combination is
                // listed for reference-controlled products.
                sbsqliteprd.Append(" and MovProduto.Ref0=@Ref0 and MovProduto.Ref1=@Ref1 and MovProduto.RefDtValidade=@RefDtValidade ");
            }



            // A new command is built for the product query so that it can carry the longer timeout
            // from MainMod.cmdTimeout.
            sqldonlycmd = new SqlCommand();
            sqldonlycmd.Connection = sqlconn;
            sqldonlycmd.CommandText = sbsqliteprd.ToString();

            sqldonlycmd.CommandTimeout = MainMod.cmdTimeout;
            sqldonlycmd.Parameters.Clear();
            sqldonlycmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;

            if (tembd)
            {
                sqldonlycmd.Parameters.Add("@Ref0", SqlDbType.VarChar, 30).Value = ref0;
                sqldonlycmd.Parameters.Add("@Ref1", SqlDbType.VarChar, 30).Value = ref1;
                sqldonlycmd.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 10).Value = refdtvalidade;
            }

            // The SQLite insert is prepared once. Every parameter is declared here and only its
            // value changes per row, so these names must match the Insert text below. The two
            // CodBarras values are set now and stay the same on every row.
            sqicmd.Dispose();
            sqicmd = new SQLiteCommand();
            sqicmd.Connection = sqiconn;


            sqicmd.Parameters.Clear();
            sqicmd.Parameters.Add("@Codigo", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Descricao", System.Data.DbType.String);

            sqicmd.Parameters.Add("@IvaTabVenda", System.Data.DbType.String);
            sqicmd.Parameters.Add("@IvaTaxaVenda", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@IvaIncluido", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@TipoProduto", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Localizacao", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Ref0", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Ref1", System.Data.DbType.String);
            sqicmd.Parameters.Add("@RefDtValidade", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Existencia", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoVenda", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoVendaSemIva", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoVenda1", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoVenda2", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoVenda3", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoVenda4", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoEmPromocao", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Desconto1", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@Desconto2", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@Desconto3", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@MaxDesconto1", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@MaxDesconto2", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@MaxDesconto3", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@DescontoEmPromocao", System.Data.DbType.String);
            sqicmd.Parameters.Add("@UnidadeVenda", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Vendedor", System.Data.DbType.String);
            sqicmd.Parameters.Add("@CtrlExistencia", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ProdutoDiversos", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ProdutoOutUni", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ProdutoServicos", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ClienteIRS", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ClienteIRSTaxa", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@OutUniDefault", System.Data.DbType.String);
            sqicmd.Parameters.Add("@PrecoCusto", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@PrecoCompra", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@DescontoPromocaoValor", System.Data.DbType.Decimal);
            sqicmd.Parameters.Add("@ProdutoComposicao", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ProdutoPreco", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@InibirMensagemAviso", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@ControloRef_DtValidade", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@SAFT_SerialNumber", System.Data.DbType.String);
            sqicmd.Parameters.Add("@SAFT_SerialNumberT", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Movimenta", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@Movimenta_ClienteProdutos", System.Data.DbType.Int32);
            sqicmd.Parameters.Add("@CodBarras_ActivaQuant", System.Data.DbType.Int32).Value = tipoconv_bd;
            sqicmd.Parameters.Add("@CodBarras_Quant", System.Data.DbType.Decimal).Value = quantconversao_bd;

            sb2.Append("Insert Into Produto (");
            sb2.Append(" Movimenta_ClienteProdutos, Movimenta, ControloRef_DtValidade, InibirMensagemAviso, ProdutoPreco, ProdutoComposicao,PrecoVendaSemIva, DescontoPromocaoValor, PrecoCusto,PrecoCompra,OutUniDefault, ProdutoDiversos,ProdutoOutUni,ProdutoServicos,ClienteIRS,ClienteIRSTaxa,CtrlExistencia, IvaTabVenda,IvaTaxaVenda,IvaIncluido, TipoProduto, Codigo,Descricao, Localizacao, Ref0, Ref1, RefDtValidade,Existencia, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda, PrecoEmPromocao, Desconto1, Desconto2, Desconto3, MaxDesconto1, MaxDesconto2, MaxDesconto3, DescontoEmPromocao,UnidadeVenda, Vendedor, SAFT_SerialNumber,SAFT_SerialNumberT, CodBarras_ActivaQuant, CodBarras_Quant");
            sb2.Append(") Values (");

            sb2.Append(" @Movimenta_ClienteProdutos, @Movimenta, @ControloRef_DtValidade, @InibirMensagemAviso, @ProdutoPreco, @ProdutoComposicao, @PrecoVendaSemIva, @DescontoPromocaoValor,@PrecoCusto,@PrecoCompra,@OutUniDefault, @ProdutoDiversos,@ProdutoOutUni,@ProdutoServicos,@ClienteIRS,@ClienteIRSTaxa,@CtrlExistencia, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @TipoProduto, @Codigo, @Descricao, @Localizacao, @Ref0, @Ref1, @RefDtValidade,  @Existencia, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda, @PrecoEmPromocao, @Desconto1, @Desconto2, @Desconto3, @MaxDesconto1, @MaxDesconto2, @MaxDesconto3, @DescontoEmPromocao,@UnidadeVenda, @Vendedor, @SAFT_SerialNumber,@SAFT_SerialNumberT, @CodBarras_ActivaQuant, @CodBarras_Quant ");

            sb2.Append(")");
            sqicmd.CommandText = sb2.ToString();
            #region << Insert>>

            try
            {
                bool hasrow;
                hasrow = false;
                bool agravado;
                agravado = false;

                // Each result row becomes one Produto row unless stock control excludes it. hasrow
                // records that the query returned any row at all, even if every row was then
                // skipped.
                sqldr00 = sqldonlycmd.ExecuteReader();
                while (sqldr00.Read())
                {
                    hasrow = true;
                    sqlconn1.Open();
                    if (productoemoferta == "N" && descoffer == "N" && !agravado)
                    {
                        // The client surcharge is applied once, on the first row read, and later
                        // location or reference rows reuse the surcharged prices. The
                        // surcharge is skipped while a price or discount promotion is active.
                        agravado = true;
                        pvp1 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp1);
                        pvp2 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp2);
                        pvp3 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp3);
                        pvp4 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp4);
                        auxdecimal = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, auxdecimal);
                    }
                    sqlconn1.Close();
                    // The balance for each row comes from SaldoProduto_STR_PRC, using that row's
                    // code, location and references.
                    existencia = verbacls.SaldoProduto_STR_PRC(sqldr00["Codigo"].ToString(), sqldr00["Localizacao"].ToString(), sqldr00["Ref0"].ToString(),
                        sqldr00["Ref1"].ToString(), sqldr00["RefDtValidade"].ToString());

                    if (identifica.Trim().Length > 0)
                    {
                        existencia += somaquant;
                    }

                    // For example, with stock control on, a location whose balance is 0 is
                    // skipped. If the line being edited already holds 2, the balance becomes 0 + 2
                    // = 2 and the location is kept.
                    if (auxint == 1 && existencia <= 0)
                    {
                        continue;
                    }

                    if (managesvendcli)
                        sqicmd.Parameters["@Movimenta_ClienteProdutos"].Value = 1;
                    else
                        sqicmd.Parameters["@Movimenta_ClienteProdutos"].Value = 0;

                    sqicmd.Parameters["@Movimenta"].Value = movimenta;
                    sqicmd.Parameters["@SAFT_SerialNumber"].Value = saft_serialnumber_prd;
                    sqicmd.Parameters["@SAFT_SerialNumberT"].Value = saft_serialnumberT_prd;

                    sqicmd.Parameters["@IvaTabVenda"].Value = tabiva;
                    sqicmd.Parameters["@IvaTaxaVenda"].Value = taxaiva;
                    sqicmd.Parameters["@IvaIncluido"].Value = ivaincluido;
                    // TipoProduto, code, description, location and references come from the
                    // current result row. Prices, discounts and flags are the same for every row.
                    sqicmd.Parameters["@TipoProduto"].Value = sqldr00["TipoProduto"].ToString();
                    sqicmd.Parameters["@Codigo"].Value = sqldr00["Codigo"].ToString();
                    sqicmd.Parameters["@Descricao"].Value = sqldr00["Descricao"].ToString();
                    sqicmd.Parameters["@Localizacao"].Value = sqldr00["Localizacao"].ToString();
                    sqicmd.Parameters["@Ref0"].Value = sqldr00["Ref0"].ToString();
                    sqicmd.Parameters["@Ref1"].Value = sqldr00["Ref1"].ToString();
                    sqicmd.Parameters["@RefDtValidade"].Value = sqldr00["RefDtValidade"].ToString();
                    sqicmd.Parameters["@Existencia"].Value = existencia;

                    sqicmd.Parameters["@PrecoVenda1"].Value = pvp1;
                    sqicmd.Parameters["@PrecoVenda2"].Value = pvp2;
                    sqicmd.Parameters["@PrecoVenda3"].Value = pvp3;
                    sqicmd.Parameters["@PrecoVenda4"].Value = pvp4;

                    sqicmd.Parameters["@PrecoVenda"].Value = auxdecimal;
                    // With IVA included, the price without IVA is the sale price divided by one
                    // plus the rate over 100, rounded to the configured decimals. For example,
                    // 12.30 at 23 percent gives 12.30 / 1.23 = 10.00. Without IVA included the
                    // sale price is sent unchanged.
                    if (ivaincluido == 1)
                        sqicmd.Parameters["@PrecoVendaSemIva"].Value = MainMod.ArredondaVal((auxdecimal / (1 + (taxaiva / 100))), ncasasdecimaispreco, 1);
                    else
                        sqicmd.Parameters["@PrecoVendaSemIva"].Value = auxdecimal;

                    sqicmd.Parameters["@PrecoEmPromocao"].Value = productoemoferta;
                    sqicmd.Parameters["@DescontoEmPromocao"].Value = descoffer;

                    sqicmd.Parameters["@Desconto1"].Value = desconto1;
                    sqicmd.Parameters["@Desconto2"].Value = desconto2;
                    sqicmd.Parameters["@Desconto3"].Value = desconto3;

                    sqicmd.Parameters["@MaxDesconto1"].Value = desc1maxperm;
                    sqicmd.Parameters["@MaxDesconto2"].Value = desc2maxperm;
                    sqicmd.Parameters["@MaxDesconto3"].Value = desc3maxperm;

                    sqicmd.Parameters["@UnidadeVenda"].Value = unidade_venda;
                    sqicmd.Parameters["@Vendedor"].Value = vendedordefinido;
                    sqicmd.Parameters["@CtrlExistencia"].Value = auxint;
                    sqicmd.Parameters["@ProdutoDiversos"].Value = productodiversos;
                    sqicmd.Parameters["@ProdutoOutUni"].Value = produto_outuni;
                    sqicmd.Parameters["@ProdutoServicos"].Value = produto_servicos;

                    sqicmd.Parameters["@ClienteIRS"].Value = cliente_irs;
                    sqicmd.Parameters["@ClienteIRSTaxa"].Value = taxairs;

                    sqicmd.Parameters["@OutUniDefault"].Value = localizacao_prd;
                    sqicmd.Parameters["@PrecoCusto"].Value = precocusto;
                    sqicmd.Parameters["@PrecoCompra"].Value = precocompra;
                    // DescontoPromocaoValor is non-zero only when the promotion turned its first
                    // discount into an amount.
                    sqicmd.Parameters["@DescontoPromocaoValor"].Value = prdvalordeconto;
                    sqicmd.Parameters["@ProdutoComposicao"].Value = afectaproduto;
                    sqicmd.Parameters["@ProdutoPreco"].Value = productoprecotipo;
                    sqicmd.Parameters["@InibirMensagemAviso"].Value = inibirmensagemaviso;
                    sqicmd.Parameters["@ControloRef_DtValidade"].Value = ctrl_refdtvalidade;

                    sqicmd.ExecuteNonQuery();
                }
                sqldr00.Close();
                sqldr00.Dispose();

                // When the query returns no row, an existing product without stock control still
                // gets one Produto row, at location "0", with blank references and zero stock.
                // With stock control on, nothing is written.
                if (!hasrow)
                {
                    if (checkprd)
                    {

                        if (auxint == 0)
                        {
                            sqlconn1.Open();
                            // agravado is never set on this path because the loop read no row. The
                            // surcharge is therefore applied here once, and only when no promotion
                            // is active.
                            if (productoemoferta == "N" && descoffer == "N")
                            {
                                pvp1 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp1);
                                pvp2 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp2);
                                pvp3 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp3);
                                pvp4 = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, pvp4);
                                auxdecimal = verbacls.TaxaAgravamento_cur(sqlconn1, cliente, auxdecimal);
                            }
                            sqlconn1.Close();

                            existencia = 0;

                            if (managesvendcli)
                                sqicmd.Parameters["@Movimenta_ClienteProdutos"].Value = 1;
                            else
                                sqicmd.Parameters["@Movimenta_ClienteProdutos"].Value = 0;

                            sqicmd.Parameters["@Movimenta"].Value = movimenta;
                            sqicmd.Parameters["@SAFT_SerialNumber"].Value = saft_serialnumber_prd;
                            sqicmd.Parameters["@SAFT_SerialNumberT"].Value = saft_serialnumberT_prd;

                            sqicmd.Parameters["@IvaTabVenda"].Value = tabiva;
                            sqicmd.Parameters["@IvaTaxaVenda"].Value = taxaiva;
                            sqicmd.Parameters["@IvaIncluido"].Value = ivaincluido;
                            sqicmd.Parameters["@TipoProduto"].Value = "";
                            sqicmd.Parameters["@Codigo"].Value = produto;
                            sqicmd.Parameters["@Descricao"].Value = descricao_automatica;
                            sqicmd.Parameters["@Localizacao"].Value = "0";
                            sqicmd.Parameters["@Ref0"].Value = "";
                            sqicmd.Parameters["@Ref1"].Value = "";
                            sqicmd.Parameters["@RefDtValidade"].Value = "";
                            sqicmd.Parameters["@Existencia"].Value = existencia;

                            sqicmd.Parameters["@PrecoVenda1"].Value = pvp1;
                            sqicmd.Parameters["@PrecoVenda2"].Value = pvp2;
                            sqicmd.Parameters["@PrecoVenda3"].Value = pvp3;
                            sqicmd.Parameters["@PrecoVenda4"].Value = pvp4;

                            sqicmd.Parameters["@PrecoVenda"].Value = auxdecimal;
                            if (ivaincluido == 1)
                                sqicmd.Parameters["@PrecoVendaSemIva"].Value = MainMod.ArredondaVal((auxdecimal / (1 + (taxaiva / 100))), ncasasdecimaispreco, 1);
                            else
                                sqicmd.Parameters["@PrecoVendaSemIva"].Value = auxdecimal;

                            sqicmd.Parameters["@PrecoEmPromocao"].Value = productoemoferta;
                            sqicmd.Parameters["@DescontoEmPromocao"].Value = descoffer;

                            sqicmd.Parameters["@Desconto1"].Value = desconto1;
                            sqicmd.Parameters["@Desconto2"].Value = desconto2;
                            sqicmd.Parameters["@Desconto3"].Value = desconto3;

                            sqicmd.Parameters["@MaxDesconto1"].Value = desc1maxperm;
                            sqicmd.Parameters["@MaxDesconto2"].Value = desc2maxperm;
                            sqicmd.Parameters["@MaxDesconto3"].Value = desc3maxperm;

                            sqicmd.Parameters["@UnidadeVenda"].Value = unidade_venda;
                            sqicmd.Parameters["@Vendedor"].Value = vendedordefinido;
                            sqicmd.Parameters["@CtrlExistencia"].Value = auxint;
                            sqicmd.Parameters["@ProdutoDiversos"].Value = productodiversos;
                            sqicmd.Parameters["@ProdutoOutUni"].Value = produto_outuni;
                            sqicmd.Parameters["@ProdutoServicos"].Value = produto_servicos;

                            sqicmd.Parameters["@ClienteIRS"].Value = cliente_irs;
                            sqicmd.Parameters["@ClienteIRSTaxa"].Value = taxairs;

                            sqicmd.Parameters["@OutUniDefault"].Value = localizacao_prd;
                            sqicmd.Parameters["@PrecoCusto"].Value = precocusto;
                            sqicmd.Parameters["@PrecoCompra"].Value = precocompra;
                            sqicmd.Parameters["@DescontoPromocaoValor"].Value = prdvalordeconto;
                            sqicmd.Parameters["@ProdutoComposicao"].Value = afectaproduto;
                            sqicmd.Parameters["@ProdutoPreco"].Value = productoprecotipo;
                            sqicmd.Parameters["@InibirMensagemAviso"].Value = inibirmensagemaviso;
                            sqicmd.Parameters["@ControloRef_DtValidade"].Value = ctrl_refdtvalidade;
                            sqicmd.Parameters["@Movimenta"].Value = movimenta;
                            sqicmd.ExecuteNonQuery();
                        }
                    }
                }
                // With an identifica, the existing MovProduto line, together with its serial
                // number from MovProdutoOutrosDados, is copied into RegistoLancado. The column
                // names differ between the two tables, so each value is paired by hand and passed
                // as the raw column value.
                if (identifica.Trim().Length > 0)
                {
                    sqldonlycmd.CommandText = "Select MovProduto.*, MovProdutoOutrosDados.Saft_SerialNumber from MovProduto Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP=MovProduto.identifica Where MovProduto.Identifica=@identifica";
                    sqldonlycmd.Parameters.Clear();
                    sqldonlycmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                    // The Produto insert's parameters are cleared here because RegistoLancado
                    // needs a different set of names.
                    sqicmd.Parameters.Clear();
                    sqicmd.CommandText = "Insert into RegistoLancado (Identifica,Codigo,IvaTabVenda,IvaTaxaVenda,IvaIncluido,Localizacao,Ref0,Ref1,RefDtValidade, Preco, PVPAplicado, Desconto1,Desconto2, Desconto3, UnidadeVenda, Vendedor, Observacoes, SAFT_SerialNumber ) Values ( @Identifica, @Codigo, @IvaTabVenda, @IvaTaxaVenda, @IvaIncluido, @Localizacao, @Ref0, @Ref1, @RefDtValidade, @Preco, @PVPAplicado, @Desconto1, @Desconto2, @Desconto3, @UnidadeVenda, @Vendedor, @Observacoes, @SAFT_SerialNumber) ";

                    sqicmd.Parameters.Add("@Identifica", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Codigo", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@IvaTabVenda", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@IvaTaxaVenda", System.Data.DbType.Decimal);
                    sqicmd.Parameters.Add("@IvaIncluido", System.Data.DbType.Int32);
                    sqicmd.Parameters.Add("@Localizacao", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Ref0", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Ref1", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@RefDtValidade", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Preco", System.Data.DbType.Decimal);
                    sqicmd.Parameters.Add("@PVPAplicado", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Desconto1", System.Data.DbType.Decimal);
                    sqicmd.Parameters.Add("@Desconto2", System.Data.DbType.Decimal);
                    sqicmd.Parameters.Add("@Desconto3", System.Data.DbType.Decimal);
                    sqicmd.Parameters.Add("@UnidadeVenda", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Vendedor", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@Observacoes", System.Data.DbType.String);
                    sqicmd.Parameters.Add("@SAFT_SerialNumber", System.Data.DbType.String);

                    sqldr00 = sqldonlycmd.ExecuteReader();
                    if (sqldr00.Read())
                    {

                        sqicmd.Parameters["@Identifica"].Value = sqldr00["Identifica"];
                        sqicmd.Parameters["@Codigo"].Value = sqldr00["Codigo"];
                        sqicmd.Parameters["@IvaTabVenda"].Value = sqldr00["IvaTabela"];
                        sqicmd.Parameters["@IvaTaxaVenda"].Value = sqldr00["IvaTaxa"];
                        sqicmd.Parameters["@Localizacao"].Value = sqldr00["Localizacao"];
                        sqicmd.Parameters["@Ref0"].Value = sqldr00["Ref0"];
                        sqicmd.Parameters["@Ref1"].Value = sqldr00["Ref1"];
                        sqicmd.Parameters["@RefDtValidade"].Value = sqldr00["RefDtValidade"];
                        sqicmd.Parameters["@Preco"].Value = sqldr00["Preco"];
                        sqicmd.Parameters["@PVPAplicado"].Value = sqldr00["PVPAplicado"];
                        sqicmd.Parameters["@Desconto1"].Value = sqldr00["DescontoPer1"];
                        sqicmd.Parameters["@Desconto2"].Value = sqldr00["DescontoPer2"];
                        sqicmd.Parameters["@Desconto3"].Value = sqldr00["DescontoPer3"];
                        sqicmd.Parameters["@UnidadeVenda"].Value = sqldr00["Unidade"];
                        sqicmd.Parameters["@Vendedor"].Value = sqldr00["Vendedor"];
                        sqicmd.Parameters["@Observacoes"].Value = sqldr00["ObsLinha"];
                        sqicmd.Parameters["@SAFT_SerialNumber"].Value = sqldr00["SAFT_SerialNumber"];


                        sqicmd.ExecuteNonQuery();
                    }
                    sqldr00.Close();

                }


                sqldonlycmd.Parameters.Clear();
                // Stored price and discount values for this client and product are copied to
                // ClienteProdutoValores. Only the first row read is copied.
                sqldonlycmd.CommandText = "Select * from ClienteProdutoValores Where Cliente=@Cliente and Produto = @Produto";
                sqldonlycmd.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar, 10).Value = cliente;
                sqldonlycmd.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;

                sqldr00 = sqldonlycmd.ExecuteReader();

                if (sqldr00.Read())
                {
                    // Parameters are cleared again, because the previous insert's parameters would
                    // otherwise be sent with this one.
                    sqicmd.Parameters.Clear();

                    sqicmd.Parameters.Add("@Cliente", System.Data.DbType.String).Value = sqldr00["Cliente"].ToString();
                    sqicmd.Parameters.Add("@Produto", System.Data.DbType.String).Value = sqldr00["Produto"].ToString();
                    sqicmd.Parameters.Add("@Condicao", System.Data.DbType.String).Value = sqldr00["Condicao"].ToString();
                    sqicmd.Parameters.Add("@Preco", System.Data.DbType.Decimal).Value = MainMod.drdecimal(sqldr00["Preco"]);
                    sqicmd.Parameters.Add("@Desc1", System.Data.DbType.Decimal).Value = MainMod.drdecimal(sqldr00["Desc1"]);
                    sqicmd.Parameters.Add("@Desc2", System.Data.DbType.Decimal).Value = MainMod.drdecimal(sqldr00["Desc2"]);
                    sqicmd.Parameters.Add("@Desc3", System.Data.DbType.Decimal).Value = MainMod.drdecimal(sqldr00["Desc3"]);

                    sb = new StringBuilder();
                    sb.AppendLine("Insert Into ClienteProdutoValores (");
                    sb.AppendLine("Cliente, Produto, Condicao, Preco, Desc1, Desc2, Desc3");
                    sb.AppendLine(") values (");
                    sb.AppendLine("@Cliente, @Produto, @Condicao, @Preco, @Desc1, @Desc2, @Desc3");
                    sb.AppendLine(")");

                    sqicmd.CommandText = sb.ToString();

                    sqicmd.ExecuteNonQuery();
                }
                sqldr00.Close();
                sqldr00.Dispose();
            }
            catch (Exception exp6)
            {
                // A failure in the product, line or client-product steps returns exp_Produto
                // followed by the message.
                exp = exp6;
                sqlconn1.Dispose();
                sqicmd.Dispose();
                sqiconn.Close();
                sqiconn.Dispose();
                sqldonlycmd.Dispose();
                sqlconn.Close();
                sqlconn.Dispose();
                ret = "exp_" + "Produto" + " " + exp.Message;
                return ret;
            }
            #endregion
            #endregion

            #region <<Out Unidades>>

            sb = new StringBuilder();
            sb2 = new StringBuilder();

            // Every OutUnidades row with NumRegisto above 0 is copied, with its code and
            // description only.
            sb.Append("Select Codigo, Descricao ");
            sb.Append("From OutUnidades with (nolock) ");
            sb.Append("Where NumRegisto>0 ");

            sqldonlycmd.Parameters.Clear();
            sqldonlycmd.CommandText = sb.ToString();
            sqldonlycmd.CommandTimeout = MainMod.cmdTimeout;

            sqicmd.Parameters.Clear();
            sqicmd.Parameters.Add("@Codigo", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Descricao", System.Data.DbType.String);


            sb2.Append("Insert Into OutUnidades (");
            sb2.Append("Codigo, Descricao ");
            sb2.Append(") Values (");
            sb2.Append("@Codigo, @Descricao ");
            sb2.Append(")");

            sqicmd.Parameters.Clear();
            sqicmd.CommandText = sb2.ToString();
            sqicmd.Parameters.Add("@Codigo", System.Data.DbType.String);
            sqicmd.Parameters.Add("@Descricao", System.Data.DbType.String);
            #endregion
            try
            {
                sqldr00 = sqldonlycmd.ExecuteReader();

                while (sqldr00.Read())
                {
                    try
                    {
                        sqicmd.Parameters["@Codigo"].Value = sqldr00["Codigo"].ToString();
                        sqicmd.Parameters["@Descricao"].Value = sqldr00["Descricao"].ToString();

                        sqicmd.ExecuteNonQuery();
                    }
                    catch (Exception exp4)
                    {
                        // A failed insert on any row stops the copy, closes the connections and
                        // returns exp_OutUnidades with the message.
                        exp = exp4;
                        sqldr00.Close();
                        sqlconn2.Close();
                        sqlconn2.Dispose();

                        sqicmd.Dispose();
                        sqiconn.Close();
                        sqiconn.Dispose();

                        sqldonlycmd.Dispose();
                        sqlconn.Close();
                        sqlconn.Dispose();
                        sqlconn1.Dispose();

                        ret = "exp_" + "OutUnidades" + " " + exp.Message;
                        return ret;
                    }
                }
                sqldr00.Close();
            }
            catch (Exception exp4)
            {
                // This handler covers a failure of the OutUnidades query itself or of reading its
                // rows.
                exp = exp4;
                sqlconn2.Close();
                sqlconn2.Dispose();

                sqicmd.Dispose();
                sqiconn.Close();
                sqiconn.Dispose();

                sqldonlycmd.Dispose();
                sqlconn.Close();
                sqlconn.Dispose();
                sqlconn1.Dispose();
                ret = "exp_" + "OutUnidades" + " " + exp.Message;
                return ret;
            }
            sqlconn2.Close();
            sqlconn2.Dispose();
            sqlconn1.Dispose();


            // The SQLite connection is closed before the file is opened, so its writes are
            // finished and the file is free to be read.
            sqlconn.Close();
            sqlconn.Dispose();
            sqicmd.Dispose();
            sqiconn.Close();
            sqiconn.Dispose();

            string strb64;
            strb64 = "";

            FileStream fil_rd;
            // The whole file is read into memory and turned into Base64, which becomes the
            // method's result.
            fil_rd = System.IO.File.Open(strfilename, FileMode.Open);
            byte[] b;
            b = new byte[fil_rd.Length];
            fil_rd.Read(b, 0, (int)fil_rd.Length);

            strb64 = Convert.ToBase64String(b);

            fil_rd.Close();

            try
            {
                // A failed delete is ignored, and the encoded content is still returned.
                System.IO.File.Delete(strfilename);
            }
            catch (Exception exp5)
            {
                exp = exp5;
            }


            ret = strb64;
            return ret;
        }
    }
}
