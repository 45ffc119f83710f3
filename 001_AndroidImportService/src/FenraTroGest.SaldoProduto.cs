using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;

namespace AndroidImportService
{
    /// <summary>
    /// Data access for the handheld import: it writes MVO verification movements, computes stock
    /// balances and reads single field values. Every method runs on the connection (and optional
    /// transaction) the caller supplies, except SaldoProduto_STR_PRC, which can open its own
    /// connection.
    /// </summary>
    public partial class FenraTroGest
    {
        // Repeat of m_connstrDB: the copy in CWelraNor.CalculoLinha.cs is built.
#if ORIGINAL_DUPLICATE
        /// <summary>
        /// Used only by SaldoProduto_STR_PRC, and only when it is given no connection.
        /// </summary>
        private string m_connstrDB;
#endif

        /// <summary>
        /// Inserts one MVO_Movimentos row for a verified product. It returns 1 when both statements
        /// run, and any database error reaches the caller as an exception. Pass the caller's
        /// transaction so the optional delete and the insert commit or roll back together.
        /// </summary>
        public int MVO_LancaMVOMovimentos(SqlConnection conn, SqlTransaction trans, string strIdentificaMovPro, string strProdutoWelraNor, string strAccao, string strTipoCodigoBarras
                        , string strProduto, string strNumeroSerie, string strLote, string strPDataValidade, string strNumeroNacional, string strUtilizador, string strAfecta, string strTipo, string numero, string strAno, string strModulo,
                        bool Com_DeleteInicial = true, string strIdentificaRelacionado = "", int intWeb_Estado = 0)
        {
            int intRetVal = 0;

            SqlCommand Cmd_Ins = new SqlCommand();
            Cmd_Ins.Connection=conn;
            Cmd_Ins.Transaction = trans;

                // Removes earlier rows with the same group, product, lot and serial, so importing
                // the same read again replaces the row instead of duplicating it. Pass false when
                // one group must keep several rows with the same key.
                if (Com_DeleteInicial)
                {
                    //DELETE de segurança
                    Cmd_Ins.Parameters.Add("@IdentificaGrupo", SqlDbType.VarChar, 40).Value = strIdentificaMovPro;
                    Cmd_Ins.Parameters.Add("@ProdutoWelraNor", SqlDbType.VarChar, 15).Value = strProdutoWelraNor;
                    Cmd_Ins.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = strLote;
                    Cmd_Ins.Parameters.Add("@NumeroSerie", SqlDbType.VarChar, 20).Value = strNumeroSerie;
                    
                    Cmd_Ins.CommandText = "Delete from MVO_Movimentos Where IdentificaGrupo=@IdentificaGrupo and ProdutoWelraNor=@ProdutoWelraNor and Lote=@Lote and NumeroSerie=@NumeroSerie";
                    
                    Cmd_Ins.ExecuteNonQuery();
                }
                
                // The insert re-adds parameters with the same names as the delete, so the
                // collection must be empty first or Add would fail on the duplicate names.
                Cmd_Ins.Parameters.Clear();

                // A new braced, upper-case GUID is 38 characters, so it fits the VarChar(40)
                // column. Each call therefore creates a distinct Identifica.
                Cmd_Ins.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = "{" + String.Format("{0}", Guid.NewGuid().ToString().ToUpper()) + "}";
                Cmd_Ins.Parameters.Add("@IdentificaRelacionado", SqlDbType.VarChar, 40).Value = strIdentificaRelacionado;
                Cmd_Ins.Parameters.Add("@IdentificaGrupo", SqlDbType.VarChar, 40).Value = strIdentificaMovPro;              
                Cmd_Ins.Parameters.Add("@Acao", SqlDbType.VarChar, 5).Value = strAccao;
                Cmd_Ins.Parameters.Add("@Web_Estado", SqlDbType.SmallInt).Value = intWeb_Estado;
                Cmd_Ins.Parameters.Add("@TipoCodigo", SqlDbType.VarChar, 5).Value = strTipoCodigoBarras;
                Cmd_Ins.Parameters.Add("@ProdutoWelraNor", SqlDbType.VarChar, 15).Value = strProdutoWelraNor;
                Cmd_Ins.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
                Cmd_Ins.Parameters.Add("@NumeroSerie", SqlDbType.VarChar, 20).Value = strNumeroSerie;
                Cmd_Ins.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = strLote;
                Cmd_Ins.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = strPDataValidade;
                Cmd_Ins.Parameters.Add("@NumeroNacional", SqlDbType.VarChar, 10).Value = strNumeroNacional;
                Cmd_Ins.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = strUtilizador;
                // The Ret_ and Body fields start empty, and Identifica_Delete starts blank.
                Cmd_Ins.Parameters.Add("@Ret_Estado", SqlDbType.VarChar, 20).Value = "";
                Cmd_Ins.Parameters.Add("@Ret_EstadoRazao", SqlDbType.Text).Value = "";
                Cmd_Ins.Parameters.Add("@Ret_Identifica", SqlDbType.VarChar, 20).Value = "";
                Cmd_Ins.Parameters.Add("@Afecta", SqlDbType.VarChar, 2).Value = strAfecta;
                Cmd_Ins.Parameters.Add("@Identifica_Delete", SqlDbType.VarChar, 40).Value = "";
                Cmd_Ins.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
                Cmd_Ins.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = numero;
                Cmd_Ins.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = strAno;
                Cmd_Ins.Parameters.Add("@Modulo", SqlDbType.VarChar, 3).Value = strModulo;
                Cmd_Ins.Parameters.Add("@Ret_BodyEstado", SqlDbType.VarChar, 20).Value = "";
                Cmd_Ins.Parameters.Add("@Ret_BodyRazao", SqlDbType.Text).Value = "";
                // Envio_Acao gets the same action code as Acao.
                Cmd_Ins.Parameters.Add("@Envio_Acao", SqlDbType.Text).Value = strAccao;
                
                StringBuilder sbInsert = new StringBuilder();
                sbInsert.Append("INSERT INTO MVO_Movimentos (");
                sbInsert.Append("Identifica, IdentificaRelacionado, IdentificaGrupo, Acao, Web_Estado, TipoCodigo, ProdutoWelraNor, Produto, NumeroSerie, Lote, DataValidade, NumeroNacional, ");
                sbInsert.Append("Utilizador, DataSys, Ret_Estado, Ret_EstadoRazao, Ret_Identifica, Afecta, Identifica_Delete, Tipo, Numero, Ano, Modulo, Ret_BodyEstado,");
                sbInsert.Append("Ret_BodyRazao,Envio_Acao, PodeDevolver ");
                sbInsert.Append(") values (");
                sbInsert.Append("@Identifica, @IdentificaRelacionado, @IdentificaGrupo, @Acao, @Web_Estado, @TipoCodigo, @ProdutoWelraNor, @Produto, @NumeroSerie, @Lote, @DataValidade, @NumeroNacional, ");
                // DataSys takes the server clock from getDate(), not the client's.
                sbInsert.Append("@Utilizador, getDate(), @Ret_Estado, @Ret_EstadoRazao, @Ret_Identifica, @Afecta, @Identifica_Delete, @Tipo, @Numero, @Ano, @Modulo, @Ret_BodyEstado,");
                // PodeDevolver is always inserted as 1.
                sbInsert.Append("@Ret_BodyRazao, @Envio_Acao, 1 ");
                sbInsert.Append(") ");

                Cmd_Ins.CommandText = sbInsert.ToString();
                Cmd_Ins.ExecuteNonQuery();
           
            Cmd_Ins.Dispose();
             
            intRetVal = 1;
                     
            return intRetVal;
        }



        /// <summary>
        /// Stock of one product for one SAFT serial number inside one warehouse and location. The
        /// balance is the sum of E+ and S- quantities minus the sum of E- and S+ quantities. For
        /// example, E+ 5 plus S- 1, minus S+ 2, gives 4. It returns 0 when the product code does
        /// not exist in Produtos.
        /// </summary>
        public decimal SaldoProduto_SerialNumber(string strProduto, string strArmazem, string strLocalizacao, string strLote, string strEstacao, string strSexo, string strReferencia,
                            string strModelo, string strCor, string strTamanho, string strComprimento, string strFornece, string TipoProduto, string SAFT_SerialNumber, SqlConnection conn)
        {
            decimal result = 0;

            StringBuilder sqlText = new StringBuilder();
            SqlCommand Cmd_AUX = new SqlCommand();
            Cmd_AUX.Connection = conn;

            Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
            Cmd_AUX.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = strArmazem;
            Cmd_AUX.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = strLocalizacao;
            Cmd_AUX.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = strLote;
            Cmd_AUX.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = strEstacao;
            Cmd_AUX.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = strSexo;
            Cmd_AUX.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = strReferencia;
            Cmd_AUX.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = strModelo;
            Cmd_AUX.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = strCor;
            Cmd_AUX.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = strTamanho;
            Cmd_AUX.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = strComprimento;
            Cmd_AUX.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = strFornece;
            Cmd_AUX.Parameters.Add("@SAFT_SerialNumber", SqlDbType.VarChar, 500).Value = SAFT_SerialNumber;
           

            sqlText.AppendLine("Select Produtos.Codigo, " );
            sqlText.AppendLine("(Select IsNull(Sum(MP.QuantNormal),0)  " );
            sqlText.AppendLine("from MovProduto as MP With (NoLock)  " );
            // The left join keeps movements that have no MovProdutoOutrosDados row. Their serial
            // then reads as '' through the ISNULL below.
            sqlText.AppendLine("Left Outer Join MovProdutoOutrosDados as MPOutrosDados With (NoLock) on MPOutrosDados.IdentificaMP = MP.Identifica " );
            sqlText.AppendLine("where MP.Codigo=Produtos.Codigo and (MP.AfectaStk='E+' or MP.AfectaSTK='S-') " );
            sqlText.AppendLine("and MP.Armazem = @Armazem  " );
                sqlText.AppendLine("and MP.Localizacao = @Localizacao  " );
                // Type "L" also filters by lot, and type "R" filters by all eight variant fields.
                // Any other type filters only by warehouse, location and serial. A null
                // TipoProduto throws here. The same branch is repeated in the subtracted subquery,
                // so edit both together.
                if(TipoProduto.Equals("L")){
                    sqlText.AppendLine("and MP.Lote=@Lote " );
                }
                else if(TipoProduto.Equals("R")){
                    sqlText.AppendLine("and MP.Estacao=@Estacao " );
                    sqlText.AppendLine("and MP.Sexo=@Sexo " );
                    sqlText.AppendLine("and MP.Referencia = @Referencia " );
                    sqlText.AppendLine("and MP.Modelo = @Modelo " );
                    sqlText.AppendLine("and MP.Cor = @Cor " );
                    sqlText.AppendLine("and MP.Tamanho = @Tamanho " );
                    sqlText.AppendLine("and MP.Comprimento = @Comprimento " );
                    sqlText.AppendLine("and MP.Fornece = @Fornece " );
                }
            // Compared as text after conversion to Varchar(500). An empty argument therefore
            // matches movements with no serial or no extra-data row.
            sqlText.AppendLine("and ISNULL(CONVERT(Varchar (500), MPOutrosDados.SAFT_SerialNumber),'')=@SAFT_SerialNumber " );
            sqlText.AppendLine(") " );
            sqlText.AppendLine("- " );
            sqlText.AppendLine("(Select IsNull(Sum(MP.QuantNormal),0)  ");
            sqlText.AppendLine("from MovProduto as MP With (NoLock)  " );
            sqlText.AppendLine("Left Outer Join MovProdutoOutrosDados as MPOutrosDados With (NoLock) on MPOutrosDados.IdentificaMP = MP.Identifica " );
            // The opposite signs are subtracted. Keep this pair mirrored with the additive pair
            // above, or the balance will be wrong.
            sqlText.AppendLine("where MP.Codigo=Produtos.Codigo and (MP.AfectaStk='E-' or MP.AfectaSTK='S+') " );
            sqlText.AppendLine("and MP.Armazem = @Armazem  " );
                sqlText.AppendLine("and MP.Localizacao = @Localizacao  " );
                if(TipoProduto.Equals("L")){
                    sqlText.AppendLine("and MP.Lote=@Lote " );
                }
                else if(TipoProduto.Equals("R")){
                    sqlText.AppendLine("and MP.Estacao=@Estacao " );
                    sqlText.AppendLine("and MP.Sexo=@Sexo " );
                    sqlText.AppendLine("and MP.Referencia = @Referencia " );
                    sqlText.AppendLine("and MP.Modelo = @Modelo " );
                    sqlText.AppendLine("and MP.Cor = @Cor " );
                    sqlText.AppendLine("and MP.Tamanho = @Tamanho " );
                    sqlText.AppendLine("and MP.Comprimento = @Comprimento " );
                    sqlText.AppendLine("and MP.Fornece = @Fornece " );
                }
            sqlText.AppendLine("and ISNULL(CONVERT(Varchar (500), MPOutrosDados.SAFT_SerialNumber),'')=@SAFT_SerialNumber " );
            sqlText.AppendLine(") as Existencia " );
            sqlText.AppendLine(" " );
            sqlText.AppendLine("From Produtos  with(nolock) " );
            sqlText.AppendLine("Where Produtos.Codigo=@Produto " );          
           
            Cmd_AUX.CommandText = sqlText.ToString();
            // Opens a reader on the caller's connection. That connection must have no other open
            // reader at this point.
            SqlDataReader Rec_AUX = Cmd_AUX.ExecuteReader();
            if (Rec_AUX.Read())
            {
                result = MainMod.drdecimal(Rec_AUX["Existencia"]);
            }
            Rec_AUX.Close();
            Rec_AUX.Dispose();
            Cmd_AUX.Dispose();
            return result;
        }


        /// <summary>
        /// Opens and closes its own connection, built from m_connstrDB, with no transaction.
        /// </summary>
        public decimal SaldoProduto_STR_PRC(string strProduto, string strArmazem, string strLocalizacao, string strLote, string strEstacao, string strSexo, string strReferencia,
                            string strModelo, string strCor, string strTamanho, string strComprimento, string strFornece, string strPDataFabrico, string strPDataValidade, bool blnPreencherTodasReferencias)
        {
            return SaldoProduto_STR_PRC(strProduto, strArmazem, strLocalizacao, strLote, strEstacao, strSexo, strReferencia,
                            strModelo, strCor, strTamanho, strComprimento, strFornece, strPDataFabrico, strPDataValidade, blnPreencherTodasReferencias, null, null);
        }
        public decimal SaldoProduto_STR_PRC(string strProduto, string strArmazem, string strLocalizacao, string strLote, string strEstacao, string strSexo, string strReferencia,
                            string strModelo, string strCor, string strTamanho, string strComprimento, string strFornece, string strPDataFabrico, string strPDataValidade, bool blnPreencherTodasReferencias, SqlConnection conn)
        {
            return SaldoProduto_STR_PRC(strProduto, strArmazem, strLocalizacao, strLote, strEstacao, strSexo, strReferencia,
                            strModelo, strCor, strTamanho, strComprimento, strFornece, strPDataFabrico, strPDataValidade, blnPreencherTodasReferencias, conn, null);
        }
        public decimal SaldoProduto_STR_PRC(string strProduto, string strArmazem, string strLocalizacao, string strLote, string strEstacao, string strSexo, string strReferencia,
                                            string strModelo, string strCor, string strTamanho, string strComprimento, string strFornece, string strPDataFabrico, string strPDataValidade, bool blnPreencherTodasReferencias, SqlConnection conn, SqlTransaction trans)
        {
            decimal Decim_Qtd = 0;

            SqlCommand Cmd_AUX = new SqlCommand();
            Cmd_AUX.CommandType = CommandType.Text;
            // Only the transaction is attached here. The connection is assigned below, once it is
            // known whether the method opens its own.
            if (trans != null)
            {
                Cmd_AUX.Transaction = trans;
            }
            Cmd_AUX.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = strProduto;
            bool BDesligaBD = false;  //Desliga a bd se a base de dados foi ligada dentro da função, se o parametro conn for passado já não fecha
            SqlConnection cnn1;
            if (conn == null)
            {
                BDesligaBD = true;
                cnn1 = new SqlConnection();
                cnn1.ConnectionString = m_connstrDB;
                cnn1.Open();
            }
            else
            {
                cnn1 = conn;
            }

            Cmd_AUX.Connection = cnn1;
            
            //Se o artigo nao esta referenciado limpa campos
            Int32 drint_Referencia = MainMod.drint(MainMod.GetFieldValue(Cmd_AUX, "Select Referencia from Produtos With (NoLock) Where Codigo=@Codigo"));
            // A product whose Referencia is 0 (or null, or missing) has its variant filters
            // cleared. This stops stray variant values from routing the call to SaldoProduto.
            if (drint_Referencia == 0)
            {
                strEstacao = "";
                strSexo = "";
                strReferencia = "";
                strModelo = "";
                strCor = "";
                strTamanho = "";
                strComprimento = "";
                strFornece = "";
            }


            // Drops @Codigo, which only the lookup above uses, before the command becomes a stored
            // procedure call with its own parameters.
            Cmd_AUX.Parameters.Clear();

            Cmd_AUX.CommandType = CommandType.StoredProcedure;


            // Any non-blank variant field goes straight to the full SaldoProduto procedure,
            // whatever the warehouse, location or lot.
            if (strEstacao.Trim().Length + strSexo.Trim().Length + strReferencia.Trim().Length + strModelo.Trim().Length + strCor.Trim().Length + strTamanho.Trim().Length + strComprimento.Trim().Length + strFornece.Trim().Length > 0)
            {
                Cmd_AUX.CommandText = "SaldoProduto";
            }
            else
            {
                // The checks below are not exclusive. Each later match overwrites the earlier one,
                // so their order sets the priority. For example, warehouse "01", location "A1" and
                // no lot ends on SaldoProduto_ProArmLoc.
                if (strArmazem.Trim().Length > 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto_ProArm";
                }
                if (strArmazem.Trim().Length > 0 && strLocalizacao.Trim().Length > 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto_ProArmLoc";
                }
                if (strArmazem.Trim().Length > 0 && strLocalizacao.Trim().Length > 0 && strLote.Trim().Length > 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto_ProArmLocLote";
                }
                // Lot alone, with no warehouse or location, uses the lot-only procedure.
                if (strLote.Trim().Length > 0 && strArmazem.Trim().Length == 0 && strLocalizacao.Trim().Length == 0 && strEstacao.Trim().Length + strSexo.Trim().Length + strReferencia.Trim().Length + strModelo.Trim().Length + strCor.Trim().Length + strTamanho.Trim().Length + strComprimento.Trim().Length + strFornece.Trim().Length == 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto_ProLote";
                }
                // Both dates must be non-blank, besides warehouse, location and lot, to reach the
                // date-specific procedure.
                if (strArmazem.Trim().Length > 0 && strLocalizacao.Trim().Length > 0 && strLote.Trim().Length > 0 &
                    strPDataFabrico.Trim().Length > 0 && strPDataValidade.Trim().Length > 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto_ProArmLocLote_DtFabricoValidade";
                }

                // With every filter blank, only the product code is sent.
                if (strArmazem.Trim().Length + strLocalizacao.Trim().Length + strLote.Trim().Length + strEstacao.Trim().Length + strSexo.Trim().Length + strReferencia.Trim().Length + strModelo.Trim().Length + strCor.Trim().Length + strTamanho.Trim().Length + strComprimento.Trim().Length + strFornece.Trim().Length == 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto_Pro";
                }

                // Combinations not listed above fall back to SaldoProduto. Location without
                // warehouse is one example, and the wildcards below then fill the blanks.
                if (Cmd_AUX.CommandText.Trim().Length == 0)
                {
                    Cmd_AUX.CommandText = "SaldoProduto";
                }
            }

            if (Cmd_AUX.CommandText.ToUpper() == "SALDOPRODUTO")
            {
                // Each procedure gets a different parameter list. The names and sizes here must
                // match the procedure signatures on the server.
                Cmd_AUX.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                Cmd_AUX.Parameters["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
                Cmd_AUX.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5);
                Cmd_AUX.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
                Cmd_AUX.Parameters.Add("@Estacao", SqlDbType.VarChar, 1);
                Cmd_AUX.Parameters.Add("@Sexo", SqlDbType.VarChar, 1);
                Cmd_AUX.Parameters.Add("@Referencia", SqlDbType.VarChar, 20);
                Cmd_AUX.Parameters.Add("@Modelo", SqlDbType.VarChar, 10);
                Cmd_AUX.Parameters.Add("@Cor", SqlDbType.VarChar, 10);
                Cmd_AUX.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5);
                Cmd_AUX.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5);
                Cmd_AUX.Parameters.Add("@Fornece", SqlDbType.VarChar, 10);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
                // A blank warehouse, location or lot is sent as "%" instead of an empty string.
                Cmd_AUX.Parameters["@Armazem"].Value = "%";
                if (strArmazem.Trim().Length > 0)
                {
                    Cmd_AUX.Parameters["@Armazem"].Value = strArmazem;
                }
                Cmd_AUX.Parameters["@Localizacao"].Value = "%";
                if (strLocalizacao.Trim().Length > 0)
                {
                    Cmd_AUX.Parameters["@Localizacao"].Value = strLocalizacao;
                }
                Cmd_AUX.Parameters["@Lote"].Value = "%";
                if (strLote.Trim().Length > 0)
                {
                    Cmd_AUX.Parameters["@Lote"].Value = strLote;
                }

                // When true, blank variant fields are sent as "" rather than "%", so they take the
                // empty string instead of the wildcard.
                if (blnPreencherTodasReferencias)
                {
                    Cmd_AUX.Parameters["@Estacao"].Value = "";
                    if (strEstacao.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Estacao"].Value = strEstacao;
                    }
                    Cmd_AUX.Parameters["@Sexo"].Value = "";
                    if (strSexo.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Sexo"].Value = strSexo;
                    }
                    Cmd_AUX.Parameters["@Referencia"].Value = "";
                    if (strReferencia.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Referencia"].Value = strReferencia;
                    }
                    Cmd_AUX.Parameters["@Modelo"].Value = "";
                    if (strModelo.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Modelo"].Value = strModelo;
                    }
                    Cmd_AUX.Parameters["@Cor"].Value = "";
                    if (strCor.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Cor"].Value = strCor;
                    }
                    Cmd_AUX.Parameters["@Tamanho"].Value = "";
                    if (strTamanho.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Tamanho"].Value = strTamanho;
                    }
                    Cmd_AUX.Parameters["@Comprimento"].Value = "";
                    if (strComprimento.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Comprimento"].Value = strComprimento;
                    }
                    Cmd_AUX.Parameters["@Fornece"].Value = "";
                    if (strFornece.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Fornece"].Value = strFornece;
                    }
                }
                else
                {
                    Cmd_AUX.Parameters["@Estacao"].Value = "%";
                    if (strEstacao.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Estacao"].Value = strEstacao;
                    }
                    Cmd_AUX.Parameters["@Sexo"].Value = "%";
                    if (strSexo.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Sexo"].Value = strSexo;
                    }
                    Cmd_AUX.Parameters["@Referencia"].Value = "%";
                    if (strReferencia.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Referencia"].Value = strReferencia;
                    }
                    Cmd_AUX.Parameters["@Modelo"].Value = "%";
                    if (strModelo.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Modelo"].Value = strModelo;
                    }
                    Cmd_AUX.Parameters["@Cor"].Value = "%";
                    if (strCor.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Cor"].Value = strCor;
                    }
                    Cmd_AUX.Parameters["@Tamanho"].Value = "%";
                    if (strTamanho.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Tamanho"].Value = strTamanho;
                    }
                    Cmd_AUX.Parameters["@Comprimento"].Value = "%";
                    if (strComprimento.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Comprimento"].Value = strComprimento;
                    }
                    Cmd_AUX.Parameters["@Fornece"].Value = "%";
                    if (strFornece.Trim().Length > 0)
                    {
                        Cmd_AUX.Parameters["@Fornece"].Value = strFornece;
                    }
                }
            }
            else if (Cmd_AUX.CommandText.ToUpper() == "SALDOPRODUTO_PRO")
            {
                Cmd_AUX.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                Cmd_AUX.Parameters["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
            }
            else if (Cmd_AUX.CommandText.ToUpper() == "SALDOPRODUTO_PROLOTE")
            {
                Cmd_AUX.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                Cmd_AUX.Parameters["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
                Cmd_AUX.Parameters["@Lote"].Value = strLote;
            }
            else if (Cmd_AUX.CommandText.ToUpper() == "SALDOPRODUTO_PROARM")
            {
                // This branch declares no RETURN_VALUE parameter, unlike the others.
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
                Cmd_AUX.Parameters["@Armazem"].Value = strArmazem;
            }
            else if (Cmd_AUX.CommandText.ToUpper() == "SALDOPRODUTO_PROARMLOC")
            {
                Cmd_AUX.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                Cmd_AUX.Parameters["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
                Cmd_AUX.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
                Cmd_AUX.Parameters["@Armazem"].Value = strArmazem;
                Cmd_AUX.Parameters["@Localizacao"].Value = strLocalizacao;
            }
            else if (Cmd_AUX.CommandText.ToUpper() == "SALDOPRODUTO_PROARMLOCLOTE")
            {
                Cmd_AUX.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                Cmd_AUX.Parameters["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
                Cmd_AUX.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5);
                Cmd_AUX.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
                Cmd_AUX.Parameters["@Armazem"].Value = strArmazem;
                Cmd_AUX.Parameters["@Localizacao"].Value = strLocalizacao;
                Cmd_AUX.Parameters["@Lote"].Value = strLote;
            }
            else if (Cmd_AUX.CommandText.ToUpper() == "SaldoProduto_ProArmLocLote_DtFabricoValidade".ToUpper())
            {
                Cmd_AUX.Parameters.Add("RETURN_VALUE", SqlDbType.Int);
                Cmd_AUX.Parameters["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
                Cmd_AUX.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
                Cmd_AUX.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
                Cmd_AUX.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5);
                Cmd_AUX.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
                Cmd_AUX.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10);
                Cmd_AUX.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10);
                Cmd_AUX.Parameters.Add("@Existencia", SqlDbType.Money);
                Cmd_AUX.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                Cmd_AUX.Parameters["@Produto"].Value = strProduto;
                Cmd_AUX.Parameters["@Armazem"].Value = strArmazem;
                Cmd_AUX.Parameters["@Localizacao"].Value = strLocalizacao;
                Cmd_AUX.Parameters["@Lote"].Value = strLote;
                Cmd_AUX.Parameters["@DataFabrico"].Value = strPDataFabrico;
                Cmd_AUX.Parameters["@DataValidade"].Value = strPDataValidade;
            }

            // Every branch above adds @Existencia. It is an InputOutput parameter, so it starts at
            // 0 before the call.
            Cmd_AUX.Parameters["@Existencia"].Value = 0;

            try
            {
                // MainMod.cmdTimeout applies only here, not to the Referencia lookup above.
                Cmd_AUX.CommandTimeout = MainMod.cmdTimeout;
                Cmd_AUX.ExecuteNonQuery();
                Decim_Qtd = MainMod.drdecimal(Cmd_AUX.Parameters["@Existencia"].Value);
            }
            catch (Exception)
            {
                // A failed procedure is no balance: its error goes to the caller, after a
                // connection opened here is closed.
                if (BDesligaBD)
                {
                    cnn1.Close();
                    cnn1.Dispose();
                }
                throw;
            }


            // Only a connection opened by this method is closed. A connection the caller passed
            // stays open.
            if (BDesligaBD)
            {
                cnn1.Close();
                cnn1.Dispose();
            }

            return Decim_Qtd;
        }


        /// <summary>
        /// Returns one column from the first row that matches, or an empty string from the server
        /// when no row matches.
        /// </summary>
        public object ResultaCampo(string strTabela, string strCampoResult, string strCampoChave, string strChave, string strSQL_Adicional, SqlConnection connLiga)
        {
            return ResultaCampo0(strTabela, strCampoResult, strCampoChave, strChave, strSQL_Adicional, connLiga, null);
        }

        public object ResultaCampo(string strTabela, string strCampoResult, string strCampoChave, string strChave, string strSQL_Adicional, SqlConnection connLiga, SqlTransaction trans)
        {
            return ResultaCampo0(strTabela, strCampoResult, strCampoChave, strChave, strSQL_Adicional, connLiga, trans);
        }


        /// <summary>
        /// The table, field names and strSQL_Adicional are placed into the SQL text as given. Only
        /// the key value goes in as a parameter.
        /// </summary>
        private object ResultaCampo0(string strTabela, string strCampoResult, string strCampoChave, string strChave, string strSQL_Adicional, SqlConnection connLiga, SqlTransaction trans)
        {
            object ResultaCampo_Ret = null;
            StringBuilder strSQL = new StringBuilder();
            bool blnComChave = false;

            // With no key field and no key value there is no WHERE clause, so the result is that
            // column from the first row the server returns. strSQL_Adicional is ignored in that
            // case.
            if ((strCampoChave == "" && strChave == ""))
            {
                strSQL.Append("select ");
                strSQL.Append(strCampoResult);
                strSQL.Append("  from  ");
                strSQL.Append(strTabela);
                strSQL.Append(" with (nolock) ");
            }
            else
            {
                strSQL.Append("select ");
                strSQL.Append(strCampoResult);
                strSQL.Append("  from  ");
                strSQL.Append(strTabela);
                strSQL.Append(" with (nolock) where ");
                strSQL.Append(strCampoChave);
                strSQL.Append("=@Chave");
                strSQL.Append(" ");
                // Extra SQL follows the key condition directly, so it must start with something
                // that can continue a WHERE, such as "and ...", or an ORDER BY.
                strSQL.Append(strSQL_Adicional);
                blnComChave = true;
            }

            SqlCommand StrCmd = new SqlCommand();
            StrCmd.Connection = connLiga;
            StrCmd.CommandText = strSQL.ToString();
            if (blnComChave)
            {
                // A null key is sent as an empty string.
                StrCmd.Parameters.AddWithValue("@Chave", strChave ?? "");
            }
            if (trans != null)
            {
                StrCmd.Transaction = trans;
            }



            try
            {
                SqlDataReader strDt = StrCmd.ExecuteReader();
                if (strDt.Read())
                {
                    // The result is read by the name strCampoResult. An expression or a qualified
                    // name only works if the column returned carries exactly that name.
                    ResultaCampo_Ret = strDt[strCampoResult];

                    strDt.Close();
                    strDt.Dispose();
                }
                else
                {
                    strDt.Close();
                    strDt.Dispose();
                    // No matching row yields '' from the server rather than null, so callers
                    // receive a string in that case.
                    ResultaCampo_Ret = getEmptyObject(connLiga, trans);
                }

            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, and the reader is left unclosed on this
                // path.
                throw;
            }

            return ResultaCampo_Ret;
        }
        
        
        /// <summary>
        /// Runs "Select ''" on the same connection and transaction and returns that empty string as
        /// the "not found" value.
        /// </summary>
        private object getEmptyObject(SqlConnection connLiga, SqlTransaction trans)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "Select '' as vazio ";
            cmd.Connection = connLiga;
            if (trans != null)
            {
                cmd.Transaction = trans;
            }
            return cmd.ExecuteScalar();
        }
    }

}
