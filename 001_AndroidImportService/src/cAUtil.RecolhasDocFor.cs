using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Retorna 0 ou Informação a reportar
        ///         0 = Correctamente processado
        ///      inf_ = Informação a informar o utilizador
        ///      exp_ = Erro de execução que a App deve informar en que vai terminar a execução
        /// </summary>
        /// <param name="pp">Constante de Segurança</param>
        /// <param name="Data">Dia em editar</param>
        /// <param name="AssemblyKeyp">Chave de segurança</param>
        /// <param name="s">Servidor da database</param>
        /// <param name="db">Base de dados</param>
        /// <param name="u">Utilizador conexão a db</param>
        /// <param name="p">Password conexão a db</param>
        /// <param name="db_filename">Nome do ficheiro</param>
        /// <param name="db_data">Data</param>
        /// <param name="sl">TordaRexLicer ip</param>
        /// <param name="ul">TordaRexLicer user</param>
        /// <param name="pl">TordaRexLicer password</param>
        /// <returns></returns>
        public string AUtil_RecolhasDocFor(Int32 pp, string Data, string AssemblyKeyp,
                                          string s, string db, string u, string p, string db_filename, byte[] db_data,
                                          string sl, string ul, string pl)
        {
            string ret = "";
            
            if (pp != 451263) return "";


            //tordaRexLicencing-begin
            try
            {
                FenraTroLic cW = new FenraTroLic();
                LicencasMan.Licenca_File licFile = cW.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao App = null;
                App = licFile.Lic.GetAplicacao("GES123");
                if(App != null)
                {
                    if(App.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd"))<0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", App.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            //tordaRexLicencing-end
            return AUtil_RecolhasDocFor_AposLicenca(s, db, u, p, db_filename, db_data);
        }

        /// <summary>
        /// The work of AUtil_RecolhasDocFor once the pass-phrase and the licence have passed.
        /// </summary>
        internal string AUtil_RecolhasDocFor_AposLicenca(string s, string db, string u, string p, string db_filename, byte[] db_data)
        {
            string ret = "";

            string serverBasePath = MainMod.GetServerBasePath();
            string mtmFile = string.Format(@"{0}\{1}", serverBasePath, db_filename);
            if (!FicheiroDentroDaPasta(string.Format(@"{0}\", serverBasePath), mtmFile))
            {
                return "exp_Nome de ficheiro inválido!";
            }
            int InseridosComSucesso = 0;
            int InseridosComInsucesso = 0;
            try
            {
                byte[] FicheiroArray = db_data;
                try
                {
                    //guardar a base de dados enviada
                    FileStream intsreamSQLite = new FileStream(mtmFile, FileMode.Create);
                    intsreamSQLite.Write(FicheiroArray, 0, FicheiroArray.Length);
                    intsreamSQLite.Close();

                }
                catch (Exception eb)
                {
                    ret = eb.Message;
                }

                //limpar as plicas 
                MainMod.LimpaPlicasInSQLiteDB(mtmFile, "", "");

                //abrir o sqlite
                SQLiteConnection cnnS = new SQLiteConnection(MainMod.ConnStrDB(mtmFile));
                cnnS.Open();
                //conexão a bd do SQLite
                SQLiteCommand dtrSQLiteLite = new SQLiteCommand(cnnS);
                try
                {
                    dtrSQLiteLite.Connection = cnnS;
                    StringBuilder sqlZA = new StringBuilder();

                    sqlZA.AppendLine("Alter Table DocFor ADD DescricaoAgeMar text null COLLATE NOCASE ");
                    dtrSQLiteLite.CommandText = sqlZA.ToString();
                    dtrSQLiteLite.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                try
                {
                    dtrSQLiteLite.CommandText = "Update DocFor set DescricaoAgeMar='' Where DescricaoAgeMar is null";
                    dtrSQLiteLite.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }

                dtrSQLiteLite.CommandText = "Select * from DocFor Order by Tipo,Fornecedor, NumRegisto";
                SQLiteDataAdapter daSQLite = new SQLiteDataAdapter(dtrSQLiteLite);
                DataTable dtSQLite = new DataTable();
                daSQLite.Fill(dtSQLite);

                //Abrir conexão para a BD do dispositvo
                SqlConnection cnnPda = new SqlConnection();
                cnnPda.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                cnnPda.Open();

                //abrir conexão para efectuar lançamentos
                SqlConnection cnn = new SqlConnection();
                cnn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                cnn.Open();

                SqlCommand cmdSql;
                cmdSql = new SqlCommand();

                try
                {
                    cmdSql.Connection = cnn;
                    StringBuilder xz = new StringBuilder();
                    xz.AppendLine("Alter Table PDA_DocFor ADD Agrupamento varchar(20) NULL ");
                    cmdSql.CommandText = xz.ToString();
                    cmdSql.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                try
                {
                    cmdSql.Connection = cnn;
                    StringBuilder xz = new StringBuilder();
                    xz.AppendLine("Alter Table PDA_DocFor ADD Preco money NULL ");
                    cmdSql.CommandText = xz.ToString();
                    cmdSql.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                try
                {
                    cmdSql.Connection = cnn;
                    StringBuilder xz = new StringBuilder();
                    xz.AppendLine("Alter Table PDA_DocFor ADD PrecoAlterado smallint NULL ");
                    cmdSql.CommandText = xz.ToString();
                    cmdSql.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                try
                {
                    cmdSql.Connection = cnn;
                    StringBuilder xz = new StringBuilder();
                    xz.AppendLine("Alter Table PDA_DocFor ADD NumOrdem varchar(6) NULL ");
                    cmdSql.CommandText = xz.ToString();
                    cmdSql.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
                string Comando_EMDB = "";
                string Comando_EMDBStr = "";
                string Comando_DO = "";
                string Comando_DOStr = "";
                //versoes
                SQLiteCommand cmdSQLite = new SQLiteCommand();
                cmdSQLite.CommandText = "Select Comando from Configura";
                cmdSQLite.Connection = cnnS;
                SQLiteDataReader drSQLite = cmdSQLite.ExecuteReader();
                if (drSQLite.Read())
                {
                    Comando_EMDBStr = drSQLite["Comando"].ToString();
                    if (Comando_EMDBStr.Trim().Length != 0)
                    {
                        string[] words = Comando_EMDBStr.Split(';');
                        Comando_EMDB = words[0];
                    }
                }
                drSQLite.Close();
                drSQLite.Dispose();

                SqlCommand cmdSqlConfigura = new SqlCommand();

                cmdSqlConfigura.Connection = cnn;
                cmdSqlConfigura.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader drSql = cmdSqlConfigura.ExecuteReader();
                if (drSql.Read())
                {
                    Comando_DOStr = drSql["Comando"].ToString();
                    if (Comando_DOStr.Trim().Length != 0)
                    {
                        string[] spo = Comando_DOStr.Split(';');
                        Comando_DO = spo[0];
                    }
                }
                drSql.Close();
                drSql.Dispose();

                if (Comando_EMDB.CompareTo(Comando_DO) > 0)
                {
                    if (Comando_EMDBStr.Trim().Length != 0)
                    {
                        cmdSqlConfigura.CommandText = "Delete from PDA_Servico";
                        cmdSqlConfigura.ExecuteNonQuery();
                        cmdSqlConfigura.Parameters.Add("@Comando", SqlDbType.Text).Value = Comando_EMDBStr;
                        cmdSqlConfigura.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
                        cmdSqlConfigura.ExecuteNonQuery();
                    }
                }
                cmdSqlConfigura.Dispose();

                List<String> identificacoes = new List<string>();

                SqlCommand cmdSqlInsert = new SqlCommand();
                cmdSqlInsert.Connection = cnn;
                SqlTransaction Trans = cnn.BeginTransaction();
                cmdSqlInsert.Transaction = Trans;

                try
                {
                    var Agrupamento = DateTime.Now.ToString("yyyyMMddHHmmss");

                    SqlCommand cmdSelect = new SqlCommand();
                    cmdSelect.Connection = cnnPda;
                    cmdSelect.CommandText = "Select NumRegisto,Processado from PDA_DocFor with (nolock) Where identifica=@identifica";
                    cmdSelect.Parameters.Add("@identifica", SqlDbType.VarChar, 50);

                    foreach (DataRow drLocal in dtSQLite.Rows)
                    {
                        var Utilizador = drLocal["Utilizador"].ToString();
                        var Vendedor = drLocal["Vendedor"].ToString();
                        var Fornecedor = drLocal["Fornecedor"].ToString();
                        var Tipo = drLocal["Tipo"].ToString();
                        var Armazem = drLocal["Armazem"].ToString();
                        var Localizacao = drLocal["Localizacao"].ToString();
                        var Produto = drLocal["Produto"].ToString();
                        var Descricao = drLocal["Descricao"].ToString();
                        var DescricaoAgeMar = drLocal["DescricaoAgeMar"].ToString();
                        decimal Quantidade = MainMod.drdecimal(drLocal["Quantidade"].ToString());
                        string Lote = drLocal["LoteC"].ToString();
                        string LoteD = drLocal["LoteD"].ToString();
                        var LoteDataFabrico = drLocal["LoteDataFabrico"].ToString();
                        var LoteDataValidade = drLocal["LoteDataValidade"].ToString();

                        var EstacaoC = drLocal["EstacaoC"].ToString();
                        var EstacaoD = drLocal["EstacaoD"].ToString();
                        var SexoC = drLocal["SexoC"].ToString();
                        var SexoD = drLocal["SexoD"].ToString();

                        var ReferenciaC = drLocal["ReferenciaC"].ToString();
                        var ReferenciaD = drLocal["ReferenciaD"].ToString();
                        var ModeloC = drLocal["ModeloC"].ToString();
                        var ModeloD = drLocal["ModeloD"].ToString();
                        var CorC = drLocal["CorC"].ToString();
                        var CorD = drLocal["CorD"].ToString();

                        var TamanhoC = drLocal["TamanhoC"].ToString();
                        var TamanhoD = drLocal["TamanhoD"].ToString();
                        var ComprimentoC = drLocal["ComprimentoC"].ToString();
                        var ComprimentoD = drLocal["ComprimentoD"].ToString();
                        var Fornece = drLocal["Fornece"].ToString();
                        var Identifica = drLocal["identifica"].ToString();
                        var Saft_SerialNumber = drLocal["SAFT_SerialNumber"].ToString();
                        int PrecoAlterado = MainMod.drint(drLocal["PrecoAlterado"]);
                        decimal Preco = MainMod.drdecimal(drLocal["Preco"]);
                        var UDI = drLocal["UDI"].ToString();

                        decimal Margens_MC_Arm_Perc = MainMod.drdecimal(drLocal["MC_Arm_Perc"]);
                        decimal Margens_MC_Arm_Valor = MainMod.drdecimal(drLocal["MC_Arm_Valor"]);
                        decimal Margens_MC_Farm_Perc = MainMod.drdecimal(drLocal["MC_Farm_Perc"]);
                        decimal Margens_MC_Farm_Valor = MainMod.drdecimal(drLocal["MC_Farm_Valor"]);
                        decimal Margens_MC_Farm_Fee = MainMod.drdecimal(drLocal["MC_Farm_Fee"]);
                        decimal Margens_MC_Farm_INF = MainMod.drdecimal(drLocal["MC_Farm_INF"]);
                        decimal Margens_MC_PrecoBase = MainMod.drdecimal(drLocal["MC_PrecoBase"]);
                        decimal Margens_MC_ValorMargem = MainMod.drdecimal(drLocal["MC_ValorMargem"]);
                        string Margens_MC_Escalao = drLocal["MC_Escalao"].ToString();
                        decimal Margens_MC_PVP = MainMod.drdecimal(drLocal["MC_PVP"]);
                        decimal Margens_MC_PVPMax = MainMod.drdecimal(drLocal["MC_PVPMax"]);
                        decimal Margens_MC_PVA = MainMod.drdecimal(drLocal["MC_PVA"]);
                        decimal Margens_MC_IvaTaxaCompra = MainMod.drdecimal(drLocal["MC_IvaTaxaCompra"]);
                        decimal Margens_MC_Port1041 = MainMod.drdecimal(drLocal["MC_Port1041"]);

                        var NumEnc = drLocal["NumEnc"].ToString();
                        if (NumEnc == null) NumEnc = "";

                        var NumOrdem = "";
                        try
                        {
                            NumOrdem = drLocal["NumOrdem"].ToString();
                        }
                        catch { }
                        if (NumOrdem == null) NumOrdem = "";

                        cmdSelect.Parameters["@identifica"].Value = Identifica;

                        identificacoes.Add(Identifica);

                        string status = "";

                        SqlDataReader drSql1 = cmdSelect.ExecuteReader();
                        if (drSql1.Read())
                        {
                            if (drSql1["Processado"].ToString().Equals("N"))
                            {
                                //eliminar e inserir de novo
                                status = "A";
                            }
                            else if (drSql1["Processado"].ToString().Equals("S"))
                            {
                                //já processado 
                                InseridosComInsucesso = InseridosComInsucesso + 1;
                            }
                        }
                        else
                        {
                            //inserir
                            status = "N";
                        }
                        drSql1.Close();

                        if (status.Equals("A"))
                        {
                            cmdSqlInsert.CommandText = "Delete from pda_docfor where identifica=@identifica";
                            cmdSqlInsert.Parameters.Clear();
                            cmdSqlInsert.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            cmdSqlInsert.ExecuteNonQuery();
                            status = "N";
                        }

                        StringBuilder ssql = new StringBuilder();
                        if (status.Equals("N"))
                        {
                            InseridosComSucesso = InseridosComSucesso + 1;
                            
                            ssql.Append("Insert into PDA_DocFor (Agrupamento, Utilizador,Vendedor,Fornecedor,Tipo,Armazem,Localizacao,Produto,Descricao, DescricaoAgemar, Quantidade,LoteC, ");
                            ssql.Append("LoteD,LoteDataFabrico,LoteDataValidade,EstacaoC,EstacaoD,SexoC,SexoD,ReferenciaC,ReferenciaD,ModeloC,ModeloD,CorC,CorD,TamanhoC, ");
                            ssql.Append("TamanhoD,ComprimentoC,ComprimentoD,Fornece,Identifica,Processado, Saft_SerialNumber, Preco, PrecoAlterado, UDI, ");
                            ssql.Append("MC_Arm_Perc, MC_Arm_Valor, MC_Farm_Perc, MC_Farm_Valor, MC_Farm_Fee, MC_Farm_INF, MC_PrecoBase, ");
                            ssql.Append("MC_ValorMargem, MC_Escalao, MC_PVP, MC_PVPMax, MC_PVA, MC_IvaTaxaCompra, MC_Port1041, NumEnc, NumOrdem ");
                            ssql.Append(") VALUES (");
                            ssql.Append("@Agrupamento,@Utilizador,@Vendedor,@Fornecedor,@Tipo,@Armazem,@Localizacao,@Produto,@Descricao, @DescricaoAgemar, @Quantidade,@LoteC, ");
                            ssql.Append("@LoteD,@LoteDataFabrico,@LoteDataValidade,@EstacaoC,@EstacaoD,@SexoC,@SexoD,@ReferenciaC,@ReferenciaD,@ModeloC,@ModeloD,@CorC,@CorD,@TamanhoC, ");
                            ssql.Append("@TamanhoD, @ComprimentoC, @ComprimentoD, @Fornece, @Identifica,'N', @Saft_SerialNumber, @Preco, @PrecoAlterado, @UDI,");
                            ssql.Append("@MC_Arm_Perc, @MC_Arm_Valor, @MC_Farm_Perc, @MC_Farm_Valor, @MC_Farm_Fee, @MC_Farm_INF, @MC_PrecoBase, ");
                            ssql.Append("@MC_ValorMargem, @MC_Escalao, @MC_PVP, @MC_PVPMax, @MC_PVA, @MC_IvaTaxaCompra, @MC_Port1041, @NumEnc, @NumOrdem ");
                            ssql.Append(")");
                            cmdSqlInsert.CommandText = ssql.ToString();
                            cmdSqlInsert.Parameters.Clear();
                            cmdSqlInsert.Parameters.Add("@Agrupamento", SqlDbType.VarChar, 20).Value = Agrupamento;
                            cmdSqlInsert.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                            cmdSqlInsert.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            cmdSqlInsert.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = Fornecedor;

                            cmdSqlInsert.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                            cmdSqlInsert.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Armazem;
                            cmdSqlInsert.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
                            cmdSqlInsert.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                            cmdSqlInsert.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;

                            cmdSqlInsert.Parameters.Add("@DescricaoAgeMar", SqlDbType.VarChar, 50).Value = DescricaoAgeMar;

                            cmdSqlInsert.Parameters.Add("@Quantidade", SqlDbType.Money).Value = Quantidade;

                            cmdSqlInsert.Parameters.Add("@LoteC", SqlDbType.VarChar, 20).Value = Lote;
                            cmdSqlInsert.Parameters.Add("@LoteD", SqlDbType.VarChar, 30).Value = LoteD;

                            cmdSqlInsert.Parameters.Add("@LoteDataFabrico", SqlDbType.VarChar, 10).Value = LoteDataFabrico;
                            cmdSqlInsert.Parameters.Add("@LoteDataValidade", SqlDbType.VarChar, 10).Value = LoteDataValidade;

                            cmdSqlInsert.Parameters.Add("@EstacaoC", SqlDbType.VarChar, 1).Value = EstacaoC;
                            cmdSqlInsert.Parameters.Add("@EstacaoD", SqlDbType.VarChar, 15).Value = EstacaoD;
                            cmdSqlInsert.Parameters.Add("@SexoC", SqlDbType.VarChar, 1).Value = SexoC;
                            cmdSqlInsert.Parameters.Add("@SexoD", SqlDbType.VarChar, 15).Value = SexoD;

                            cmdSqlInsert.Parameters.Add("@ReferenciaC", SqlDbType.VarChar, 20).Value = ReferenciaC;
                            cmdSqlInsert.Parameters.Add("@ReferenciaD", SqlDbType.VarChar, 20).Value = ReferenciaD;
                            cmdSqlInsert.Parameters.Add("@ModeloC", SqlDbType.VarChar, 10).Value = ModeloC;
                            cmdSqlInsert.Parameters.Add("@ModeloD", SqlDbType.VarChar, 15).Value = ModeloD;

                            cmdSqlInsert.Parameters.Add("@CorC", SqlDbType.VarChar, 10).Value = CorC;
                            cmdSqlInsert.Parameters.Add("@CorD", SqlDbType.VarChar, 15).Value = CorD;

                            cmdSqlInsert.Parameters.Add("@TamanhoC", SqlDbType.VarChar, 5).Value = TamanhoC;
                            cmdSqlInsert.Parameters.Add("@TamanhoD", SqlDbType.VarChar, 15).Value = TamanhoD;

                            cmdSqlInsert.Parameters.Add("@ComprimentoC", SqlDbType.VarChar, 5).Value = ComprimentoC;
                            cmdSqlInsert.Parameters.Add("@ComprimentoD", SqlDbType.VarChar, 15).Value = ComprimentoD;

                            cmdSqlInsert.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = Fornece;
                            cmdSqlInsert.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = Identifica;
                            cmdSqlInsert.Parameters.Add("@Saft_SerialNumber", SqlDbType.Text).Value = Saft_SerialNumber;
                            cmdSqlInsert.Parameters.Add("@Preco", SqlDbType.Money).Value = Preco;
                            cmdSqlInsert.Parameters.Add("@PrecoAlterado", SqlDbType.SmallInt).Value = PrecoAlterado;
                            cmdSqlInsert.Parameters.Add("@UDI", SqlDbType.Text).Value = UDI;

                            cmdSqlInsert.Parameters.Add("@MC_Arm_Perc", SqlDbType.Money).Value = Margens_MC_Arm_Perc;
                            cmdSqlInsert.Parameters.Add("@MC_Arm_Valor", SqlDbType.Money).Value = Margens_MC_Arm_Valor;
                            cmdSqlInsert.Parameters.Add("@MC_Farm_Perc", SqlDbType.Money).Value = Margens_MC_Farm_Perc;
                            cmdSqlInsert.Parameters.Add("@MC_Farm_Valor", SqlDbType.Money).Value = Margens_MC_Farm_Valor;
                            cmdSqlInsert.Parameters.Add("@MC_Farm_Fee", SqlDbType.Money).Value = Margens_MC_Farm_Fee;
                            cmdSqlInsert.Parameters.Add("@MC_Farm_INF", SqlDbType.Money).Value = Margens_MC_Farm_INF;
                            cmdSqlInsert.Parameters.Add("@MC_PrecoBase", SqlDbType.Money).Value = Margens_MC_PrecoBase;
                            cmdSqlInsert.Parameters.Add("@MC_ValorMargem", SqlDbType.Money).Value = Margens_MC_ValorMargem;
                            cmdSqlInsert.Parameters.Add("@MC_Escalao", SqlDbType.VarChar, 2).Value = Margens_MC_Escalao;
                            cmdSqlInsert.Parameters.Add("@MC_PVP", SqlDbType.Money).Value = Margens_MC_PVP;
                            cmdSqlInsert.Parameters.Add("@MC_PVPMax", SqlDbType.Money).Value = Margens_MC_PVPMax;
                            cmdSqlInsert.Parameters.Add("@MC_PVA", SqlDbType.Money).Value = Margens_MC_PVA;
                            cmdSqlInsert.Parameters.Add("@MC_IvaTaxaCompra", SqlDbType.Money).Value = Margens_MC_IvaTaxaCompra;
                            cmdSqlInsert.Parameters.Add("@MC_Port1041", SqlDbType.Money).Value = Margens_MC_Port1041;

                            cmdSqlInsert.Parameters.Add("@NumEnc", SqlDbType.VarChar, 10).Value = NumEnc;
                            cmdSqlInsert.Parameters.Add("@NumOrdem", SqlDbType.VarChar, 6).Value = NumOrdem;   
                        
                            cmdSqlInsert.ExecuteNonQuery();
                        }//fim do if para status N
                    }
                    //limpar os parametros
                    dtrSQLiteLite.Parameters.Clear();


                    //-------------------------------------------------------------------------------------
                    //fazer os movimentos dos lotes
                    StringBuilder sqlm = new StringBuilder();
                    sqlm.Append("Select * from MVO_Movimentos Where NumRegisto >= 0 ");
                    
                    var stringW = new StringBuilder();
                    
                    for (var xi = 0; xi < identificacoes.Count; xi++)
                    {
                        if (identificacoes[xi].Length > 0)
                        {
                            if (stringW.Length > 0)
                            {
                                stringW.Append(" Or ");
                            }
                            stringW.AppendFormat("IdentificaOrigem=@Id{0}", xi.ToString());
                            dtrSQLiteLite.Parameters.Add(string.Format("Id{0}",xi.ToString()), DbType.String).Value = identificacoes[xi];
                        }
                    }
                    

                    if (stringW.Length > 0)
                    {
                        var sqlReader = new StringBuilder();
                        sqlReader.Append(sqlm.ToString());
                        sqlReader.AppendFormat(" and ({0}) ", stringW.ToString());

                        dtrSQLiteLite.CommandText = sqlReader.ToString();

                        SQLiteDataAdapter daSQLitem = new SQLiteDataAdapter(dtrSQLiteLite);
                        DataTable dtSQLitem = new DataTable();
                        daSQLite.Fill(dtSQLitem);

                        foreach (DataRow drMov in dtSQLitem.Rows)
                        {
                            string IdentificaOrigem = drMov["IdentificaOrigem"].ToString();
                            string Acao = drMov["Acao"].ToString();
                            string TipoCodigo = drMov["TipoCodigo"].ToString();
                            string ProdutoWelraNor = drMov["ProdutoWelraNor"].ToString();
                            string Produto = drMov["Produto"].ToString();
                            string NumeroSerie = drMov["NumeroSerie"].ToString();
                            string LoteMov = drMov["Lote"].ToString();
                            string DataValidade = drMov["DataValidade"].ToString();
                            string NumeroNacional = drMov["NumeroNacional"].ToString();
                            string ProcessadoMov = drMov["Processado"].ToString();
                            string Utilizador = drMov["Utilizador"].ToString();

                            cmdSqlInsert.Parameters.Clear();
                            cmdSqlInsert.Parameters.Add("@IdentificaOrigem", SqlDbType.VarChar, 40).Value = IdentificaOrigem;
                            cmdSqlInsert.Parameters.Add("@ProdutoWelraNor", SqlDbType.VarChar, 15).Value = ProdutoWelraNor;
                            cmdSqlInsert.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = LoteMov;
                            cmdSqlInsert.Parameters.Add("@NumeroSerie", SqlDbType.VarChar, 20).Value = NumeroSerie;

                            cmdSqlInsert.CommandText = "Delete from PDA_MVO_Movimentos Where IdentificaOrigem=@IdentificaOrigem and ProdutoWelraNor=@ProdutoWelraNor and Lote=@Lote and NumeroSerie=@NumeroSerie";
                            cmdSqlInsert.ExecuteNonQuery();

                            cmdSqlInsert.Parameters.Add("@Acao", SqlDbType.VarChar, 5).Value = Acao;
                            cmdSqlInsert.Parameters.Add("@TipoCodigo", SqlDbType.VarChar, 5).Value = TipoCodigo;
                            cmdSqlInsert.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;                            
                            cmdSqlInsert.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = DataValidade;
                            cmdSqlInsert.Parameters.Add("@NumeroNacional", SqlDbType.VarChar, 20).Value = NumeroNacional;
                            cmdSqlInsert.Parameters.Add("@Processado", SqlDbType.VarChar, 1).Value = ProcessadoMov;
                            cmdSqlInsert.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;

                            StringBuilder sqlMM = new StringBuilder();
                            sqlMM.AppendLine("Insert Into PDA_MVO_Movimentos (");
                            sqlMM.AppendLine("IdentificaOrigem, Acao, TipoCodigo, ProdutoWelraNor, Produto, NumeroSerie, Lote, DataValidade, NumeroNacional, Processado, Utilizador, DataSys ");
                            sqlMM.AppendLine(") values (");
                            sqlMM.AppendLine("@IdentificaOrigem, @Acao, @TipoCodigo, @ProdutoWelraNor, @Produto, @NumeroSerie, @Lote, @DataValidade, @NumeroNacional, @Processado, @Utilizador, getDate() ");
                            sqlMM.AppendLine(") ");
                            cmdSqlInsert.CommandText = sqlMM.ToString();

                            cmdSqlInsert.ExecuteNonQuery();
                        }

                        daSQLitem.Dispose();
                        dtSQLitem.Dispose();
                    }

                    //-------------------------------------------------------------------------------------
                    //fazer a actualizacao de precos
                    dtrSQLiteLite.CommandText = "Select * from MedicAlteraPrecos Where IfNull(Enviado,0) = 0";
                    SQLiteDataAdapter daSQLitek = new SQLiteDataAdapter(dtrSQLiteLite);
                    DataTable dtSQLitek = new DataTable();
                    daSQLitek.Fill(dtSQLitek);

                    foreach (DataRow drMov in dtSQLitek.Rows)
                    {
                        string Produto = drMov["Produto"].ToString();
                        string campo = drMov["Campo"].ToString();
                        decimal preco = MainMod.drdecimal(drMov["PrecoAlt"]);
                        cmdSqlInsert.CommandText = string.Format("Update Produtos Set [{0}] = @Preco Where Codigo = @Codigo", campo.Replace("]", "]]"));
                        cmdSqlInsert.Parameters.Clear();
                        cmdSqlInsert.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
                        cmdSqlInsert.Parameters.Add("@Preco", SqlDbType.Money).Value = preco;
                        cmdSqlInsert.ExecuteNonQuery();
                    }

                    daSQLitek.Dispose();
                    dtSQLitek.Dispose();

                    //-------------------------------------------------------------------------------------
                    //fazer os preços de lotes
                    dtrSQLiteLite.CommandText = "Select * from TabProdutoLotePreco Where Act_Activa=1";
                    SQLiteDataAdapter daSQLitem1 = new SQLiteDataAdapter(dtrSQLiteLite);
                    DataTable dtSQLitem1 = new DataTable();
                    daSQLitem1.Fill(dtSQLitem1);

                    foreach (DataRow drMov in dtSQLitem1.Rows)
                    {
                        string Produto = drMov["Produto"].ToString();
                        string LoteMov = drMov["Lote"].ToString();
                        decimal PrecoVenda = MainMod.drdecimal(drMov["PrecoVenda"]);
                        string userid = drMov["Utilizador"].ToString();
                        int Act_Activo = MainMod.drint(drMov["Act_Activa"]);
                        decimal PVP1 = MainMod.drdecimal(drMov["Act_PVP1"]);
                        decimal PVP2 = MainMod.drdecimal(drMov["Act_PVP2"]);
                        decimal PVP3 = MainMod.drdecimal(drMov["Act_PVP3"]);
                        decimal PVP4 = MainMod.drdecimal(drMov["Act_PVP4"]);
                        decimal PVP5 = MainMod.drdecimal(drMov["Act_PVP5"]);
                        decimal PVP6 = MainMod.drdecimal(drMov["Act_PVP6"]);
                        decimal PVP7 = MainMod.drdecimal(drMov["Act_PVP7"]);
                        decimal PrecoArm = MainMod.drdecimal(drMov["Act_PrecoVendaArm"]);
                        decimal Act_PrecoVendaArmPVP = MainMod.drdecimal(drMov["Act_PrecoVendaArmPVP"]);
                        decimal Act_PrecoVendaArmPVPMax = MainMod.drdecimal(drMov["Act_PrecoVendaArmPVPMax"]);
                        string Armazem = drMov["Armazem"].ToString();

                        cmdSqlInsert.Parameters.Clear();
                        cmdSqlInsert.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                        cmdSqlInsert.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = LoteMov;
                        cmdSqlInsert.CommandText = "Delete from TabProdutoLotePreco Where Produto=@Produto and Lote=@Lote";
                        cmdSqlInsert.ExecuteNonQuery();

                        cmdSqlInsert.Parameters.Add("@PrecoVenda", SqlDbType.Money).Value = PrecoVenda;
                        cmdSqlInsert.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = userid;
                        cmdSqlInsert.Parameters.Add("@Act_Activa", SqlDbType.SmallInt).Value = Act_Activo;
                        cmdSqlInsert.Parameters.Add("@Act_PVP1", SqlDbType.Money).Value = PVP1;
                        cmdSqlInsert.Parameters.Add("@Act_PVP2", SqlDbType.Money).Value = PVP2;
                        cmdSqlInsert.Parameters.Add("@Act_PVP3", SqlDbType.Money).Value = PVP3;
                        cmdSqlInsert.Parameters.Add("@Act_PVP4", SqlDbType.Money).Value = PVP4;
                        cmdSqlInsert.Parameters.Add("@Act_PVP5", SqlDbType.Money).Value = PVP5;
                        cmdSqlInsert.Parameters.Add("@Act_PVP6", SqlDbType.Money).Value = PVP6;
                        cmdSqlInsert.Parameters.Add("@Act_PVP7", SqlDbType.Money).Value = PVP7;
                        cmdSqlInsert.Parameters.Add("@Act_PrecoVendaArm", SqlDbType.Money).Value = PrecoArm;
                        cmdSqlInsert.Parameters.Add("@Act_PrecoVendaArmPVP", SqlDbType.Money).Value = Act_PrecoVendaArmPVP;
                        cmdSqlInsert.Parameters.Add("@Act_PrecoVendaArmPVPMax", SqlDbType.Money).Value = Act_PrecoVendaArmPVPMax;
                        cmdSqlInsert.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Armazem;

                        StringBuilder sqlMM = new StringBuilder();
                        sqlMM.Append("Insert Into TabProdutoLotePreco (");
                        sqlMM.Append("Produto, Lote, PrecoVenda, Utilizador, DataSys, Act_Activa, Act_PVP1, Act_PVP2, Act_PVP3, Act_PVP4, Act_PVP5, Act_PVP6, Act_PVP7, ");
                        sqlMM.Append("Act_PrecoVendaArm, Act_PrecoVendaArmPVP, Act_PrecoVendaArmPVPMax, Armazem ");
                        sqlMM.Append(") values (");
                        sqlMM.Append("@Produto, @Lote, @PrecoVenda, @Utilizador, getDate(), @Act_Activa, @Act_PVP1, @Act_PVP2, @Act_PVP3, @Act_PVP4, @Act_PVP5, @Act_PVP6, @Act_PVP7, ");
                        sqlMM.Append("@Act_PrecoVendaArm, @Act_PrecoVendaArmPVP, @Act_PrecoVendaArmPVPMax, @Armazem ");
                        sqlMM.Append(") ");
                        cmdSqlInsert.CommandText = sqlMM.ToString();
                        cmdSqlInsert.ExecuteNonQuery();
                    }

                    daSQLitem1.Dispose();
                    dtSQLitem1.Dispose();

                    ret = "0";
                    Trans.Commit();
                }
                catch (Exception e)
                {
                    ret = string.Format("exp_{0}",e.Message);
                    Trans.Rollback();
                }

                //fechar conexões
                cnn.Close();
                cnn.Dispose();
                cnnPda.Close();
                cnnPda.Dispose();


                daSQLite.Dispose();
                dtrSQLiteLite.Dispose();
                cmdSQLite.Dispose();
                cnnS.Close();
                cnnS.Dispose();
            }
            catch (Exception ex)
            {
                ret = string.Format("exp_{0}", ex.Message);
            }
            //apagar a base de dados;
            try
            {
                File.Delete(mtmFile);
            }
            catch
            {
            }

            //informar numero de registos inseridos com sucesso
            if (ret.ToLower().StartsWith("exp_"))
            {
                //situação de erro, não fazer informação
                return ret;
            }

            if (InseridosComSucesso > 0 && InseridosComInsucesso > 0)
            {
                ret = string.Format("inf_Existem {0} produtos já processados da recolha enviada que foram ignorados.\nOs restantes {1} foram processados com sucesso.", InseridosComInsucesso, InseridosComSucesso);
            }
            else if (InseridosComInsucesso>0 && InseridosComSucesso==0)
            {
                ret = string.Format("inf_{0} produtos enviados foram ignorados porque já foram processados!", InseridosComInsucesso);
            }
            else if(InseridosComSucesso>0)
            {
                ret = string.Format("inf_{0} produtos enviados e processados com sucesso !", InseridosComSucesso);
            }
          
            return ret;
        }

        // Repeat: the built FicheiroDentroDaPasta is the one in cAUtil.RecolhaDocCliGrava.cs (it also takes a base path without a trailing separator).
#if ORIGINAL_DUPLICATE
        private static bool FicheiroDentroDaPasta(string pasta, string ficheiro)
        {
            try
            {
                string pastaCompleta = Path.GetFullPath(pasta);
                string ficheiroCompleto = Path.GetFullPath(ficheiro);
                return ficheiroCompleto.Length > pastaCompleta.Length
                    && ficheiroCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase)
                    && ficheiroCompleto.IndexOf(Path.DirectorySeparatorChar, pastaCompleta.Length) < 0
                    && ficheiroCompleto.IndexOf(Path.AltDirectorySeparatorChar, pastaCompleta.Length) < 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
#endif
    }
}
