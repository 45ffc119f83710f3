/*
 * Records a supplier goods-return line against the oldest supplier delivery guides that still have
 * quantity pending, and deletes such a line again. Each public entry point first checks a fixed
 * access value and the application licence, then hands over to a private worker. The recording
 * worker reads settings and pending quantities on one connection and writes on a second one inside
 * a single transaction. It loops until the requested quantity is spread over as many guides as
 * needed, copying each chosen guide line and its extra-data rows into new MovProduto rows. Any
 * failure rolls back every write of the call, and results are an empty string on success or an
 * "exp_"-prefixed message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService {
    /// <summary>
    /// Classe com Métodos de apoio para os serviços
    /// </summary>
    public partial class cAUtil_Mar {
        //##MULTIEMPRESA @empSQL  -> Adaptado a MultiEmpresa
        //##CTRL_SESSAO_EMP

        #region Recolha Dev Guias
        
        /// <summary>
        /// Grava uma linha de produto numa guia de remessa de fornecedor 
        /// </summary>
        public string AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl,
                    //Dados do cabeçalho
                    string identifica, string tipomov, string fornece, 
                    //Dados do produto
                    string produto, string armazem, decimal quantidade, string localizacao, 
                    string lote, string loteDataValidade, string loteDataFabrico, 
                    string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, 
                    string ref_fornecedor, string utilizador, 
                    string outunicod, decimal outuniquant, string saft_serialnumber, string udi, string codbarras_tipo, 
                    string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional ) {
            
            //Este método pesquisa a guia mais antiga que tenha quantidade pendente

            string msgRetorno = "";

            //Valida chave de acesso
            if (pp != 451263)
                return "";

            decimal cancelaQuantidadeContinua = quantidade;
            decimal thisQuantidade = 0;

            #region Valida Licença

            //Valida licenças
            try {
                FenraTroLic cweLic = new FenraTroLic();
                // The licence information is built from the three strings sl, ul and pl; any
                // exception while reading it is returned as an exp_ message by the catch below
                // instead of propagating.
                LicencasMan.Licenca_File licFile = cweLic.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao lApp = null;
                lApp = licFile.Lic.GetAplicacao("GES123");
                // A missing application entry means the licence does not cover this application,
                // which is reported rather than let through.
                if (lApp != null) {
                    //Valida a data limite associada a aplicação
                    if (lApp.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0) {
                        // Reached when the contract end value sorts before today's date written as
                        // year-month-day text; this text comparison only follows date order if
                        // DataFimContrato uses the same layout.
                        return String.Format("exp_Contrato Expirado a {0}", lApp.DataFimContrato);
                    }
                }
                else {
                    return String.Format("exp_Aplicação não suportada!");
                }
            }
            catch (Exception e1) {
                return String.Format("exp_{0}", e1.Message);
            }
            #endregion
            // Only reached when pp matched and the licence check passed; the caller gets the
            // worker's result unchanged.
            return AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha0(sqlServer, dbName, uid, pwd, identifica, tipomov, fornece, produto, armazem, quantidade, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, ref_fornecedor, utilizador, outunicod, outuniquant, saft_serialnumber, udi, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional);
        }

        /// <summary>
        /// What AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha does once the licence check above lets it through.
        /// </summary>
        private string AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha0(string sqlServer, string dbName, string uid, string pwd, string identifica, string tipomov, string fornece,
                    string produto, string armazem, decimal quantidade, string localizacao, string lote, string loteDataValidade, string loteDataFabrico,
                    string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string ref_fornecedor, string utilizador,
                    string outunicod, decimal outuniquant, string saft_serialnumber, string udi, string codbarras_tipo,
                    string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional) {
            // Stays empty unless the catch below fills it, so an empty return means every portion
            // was written and committed.
            string msgRetorno = "";
            // Holds the part of the quantity still to place after the current pass; a value of
            // zero or less ends the loop.
            decimal thisQuantidade = 0;

            //Valida dados obrigatórios
            if (armazem.Trim().Length == 0) {
                // The checks run in this order and only the first failure is reported; a quantity
                // of 0 or below stops here before any connection is opened.
                return String.Format("exp_{0}", "Não selecionou o armazém!");
            }
            else if (fornece.Trim().Length == 0) {
                return String.Format("exp_{0}", "Cliente não preenchido!");
            }
            else if (tipomov.Trim().Length == 0) {
                return String.Format("exp_{0}", "Tipo de Movimento não preenchido!");
            }
            else if (produto.Trim().Length == 0) {
                return String.Format("exp_{0}", "Produto não preenchido!");
            }
            else if (quantidade <= 0) {
                return String.Format("exp_{0}", "A Quantidade nao pode ser igual ou inferior a zero!");
            }

            //Conexões e objetos Sql
            SqlConnection sqlconn1 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            // sqlconn1 serves reads outside the transaction and sqlconn2 carries every write
            // inside oTrans, so one rollback undoes all writes of this call together.
            SqlConnection sqlconn2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlCommand sqlcmd = new SqlCommand();
            SqlCommand sqlcmd2 = new SqlCommand();
            // Set back to null after a successful commit; the finally block rolls back whenever it
            // is still non-null.
            SqlTransaction oTrans = null;

            try {

                //##CTRL_SESSAO_EMP 
                FenraTroGest cweGes = new FenraTroGest();
                // cweGes is prepared with the connection data and user before any of its helpers
                // below are called.
                cweGes.Init(sqlServer, dbName, uid, pwd, utilizador, ""); //initMulti

                //Abre coneções
                sqlconn1.Open();
                sqlcmd.Connection = sqlconn1;
                System.Text.StringBuilder strSql = new System.Text.StringBuilder();

                sqlconn2.Open();

                oTrans = sqlconn2.BeginTransaction();
                sqlcmd2.Connection = sqlconn2;
                sqlcmd2.Transaction = oTrans;

                //Se Alguma linha tiver o mesmo identifica elimina a linha de forma a não duplicar
                if (identifica.Trim().Length > 0) {
                    sqlcmd2.CommandText = "Select NumRegisto from MovProduto Where Identifica = @Identifica";
                    sqlcmd2.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica;

                    // The found NumRegisto is deleted inside the open transaction, so resending a
                    // line with the same identifica replaces it, and the deletion is undone too if
                    // a later step fails.
                    Int32 numReg = MainMod.drint(sqlcmd2.ExecuteScalar());
                    cweGes.EliminaLinhaMovPro(sqlconn2, oTrans, sqlconn1, numReg, "AUtil - Dev. Guias Fornecedor", false, false);
                }

                //Continua a lançar itens até acabar a quantidade
                while (true) {

                    //Obtem anexar dados da guia
                    string GAfectaCli = "";         //##AFECT
                    string GAfectaFor = "";         //##AFECT
                    string GAfectaStk = "";         //##AFECT
                    string GAfectaCaixa = "";       //##AFECT
                    string Aplic = "";              //##AFECT

                    //##AFECT Ir buscar configurações do tipo de movimento (Afectações)
                    strSql = new System.Text.StringBuilder();
                    // Each pass of the loop places one portion of the quantity on one guide,
                    // re-reading the movement type and product settings first.
                    strSql.AppendLine("Select TabTipoMov.AfectaCli, TabTipoMov.AfectaFor, TabTipoMov.AfectaStk, TabTipoMov.AfectaCaixa, TabTipoMov.Modulo ");
                    strSql.AppendLine("From TabTipoMov With (NoLock) Where TabTipoMov.Codigo=@TipoMov ");
                    sqlcmd.CommandText = strSql.ToString();
                    sqlcmd.Parameters.Add("@TipoMov", System.Data.SqlDbType.VarChar, 3).Value = tipomov;
                    SqlDataReader sqlRead = sqlcmd.ExecuteReader();
                    // If the movement type code is not found, the affectation values stay empty
                    // and the new line later gets Sinal 0.
                    if (sqlRead.Read()) {
                        GAfectaCli = sqlRead["AfectaCli"].ToString();
                        GAfectaFor = sqlRead["AfectaFor"].ToString();
                        GAfectaStk = sqlRead["AfectaStk"].ToString();
                        GAfectaCaixa = sqlRead["AfectaCaixa"].ToString();
                        Aplic = sqlRead["Modulo"].ToString();
                    }
                    sqlRead.Close();
                    sqlRead.Dispose();
                    int isRef = 0;          //##REF
                    int isLot = 0;          //##LOT
                    string isSNum = "";     //##SNUM
                    int isDMedica = 0;      //##SNUM
                    int isSerieRep = 0;     //##SNUM

                    strSql = new System.Text.StringBuilder();
                    // Lote and Referencia decide how guides are matched below, while
                    // Saft_SerialNumber and the two medical-device flags choose the stock balance
                    // method later.
                    strSql.AppendLine("Select Produtos.Lote, Produtos.Referencia, Produtos.Saft_SerialNumber, DispositivoMedic, DispositivoMedicRepeteSerie ");
                    strSql.AppendLine("From Produtos With (NoLock) ");
                    strSql.AppendLine("Where Produtos.Codigo = @Produto");
                    sqlcmd.CommandText = strSql.ToString();
                    sqlcmd.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
                    SqlDataReader sqlRead2 = sqlcmd.ExecuteReader();
                    if (sqlRead2.Read()) {
                        isRef = MainMod.drint(sqlRead2["Referencia"]);
                        isLot = MainMod.drint(sqlRead2["Lote"]);
                        isSNum = sqlRead2["Saft_SerialNumber"].ToString();
                        isDMedica = MainMod.drint(sqlRead2["DispositivoMedic"]);
                        isSerieRep = MainMod.drint(sqlRead2["DispositivoMedicRepeteSerie"]);
                    }
                    sqlRead2.Close();
                    sqlRead2.Dispose();


                    strSql = new System.Text.StringBuilder();
                    // Lists the supplier guide lines for this product and supplier, one row per
                    // guide line, oldest date first. QuantGuia is the guide line's quantity and
                    // QuantFact adds what MovProduto lines and MovForneceGuias rows already link
                    // to that same guide line, each empty sum counted as 0.
                    strSql.AppendLine("Select MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, MovProduto.Ano, MovProduto.Data, MovProduto.NumOrdemGuias, ");
                    strSql.AppendLine("Sum(MovProduto.QuantNormal) as QuantGuia, ");
                    //Query de Faturas
                    strSql.AppendLine("IsNull((Select Sum(MProFac.QuantNormal) from MovProduto as MProFac With (NoLock) ");
                    strSql.AppendLine("Where MProFac.TipoGuia = MovProduto.Tipo and MProFac.NumGuia = MovProduto.Numero  and MProFac.DataGuia = MovProduto.Data ");
                    strSql.AppendLine("and MProFac.Codigo = MovProduto.Codigo  ");
                    strSql.AppendLine("and MProFac.NumOrdemGuias = MovProduto.NumOrdemGuias ");
                    strSql.AppendLine("),0) + ");
                    //Queries de Devoluns de guias
                    strSql.AppendLine("IsNull((Select Sum(MProFac.QuantNormal) from MovForneceGuias as MProFac With (NoLock) ");
                    strSql.AppendLine("Where MProFac.TipoGuia = MovProduto.Tipo and MProFac.NumGuia = MovProduto.Numero  and MProFac.DataGuia = MovProduto.Data ");
                    strSql.AppendLine("and MProFac.Codigo = MovProduto.Codigo  ");
                    strSql.AppendLine("and MProFac.NumOrdemGuias = MovProduto.NumOrdemGuias ");
                    strSql.AppendLine("),0) ");
                    strSql.AppendLine("as QuantFact ");
                    // Guides are read from HistoricoGuias under the alias MovProduto; because
                    // these reads use NoLock on sqlconn1, they can also see rows written on
                    // sqlconn2 but not yet committed.
                    strSql.AppendLine("from HistoricoGuias as MovProduto With (NoLock) ");
                    strSql.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = MovProduto.Tipo ");

                    // Only guides of application FF with stock affectation E+ whose movement type
                    // is flagged as a transport guide qualify.
                    strSql.AppendLine("Where MovProduto.Aplic='FF' and MovProduto.AfectaStk='E+' ");    //Guias de Fornecedores
                    strSql.AppendLine("and TabTipomov.GuiaTransp=1 ");      //Apenas documentos em modo de guia de transporte
                    strSql.AppendLine("and MovProduto.Codigo = @Produto ");
                    strSql.AppendLine("and MovProduto.Terceiro = @Terceiro ");

                    //Condições de Ref
                    if (isLot == 1) {
                        strSql.AppendLine("and MovProduto.Lote=@Lote ");
                    }
                    else if (isRef == 1) {
                        strSql.AppendLine("and MovProduto.Estacao = @Estacao ");
                        strSql.AppendLine("and MovProduto.Sexo = @Sexo ");
                        strSql.AppendLine("and MovProduto.Referencia = @Referencia ");
                        strSql.AppendLine("and MovProduto.Modelo = @Modelo ");
                        strSql.AppendLine("and MovProduto.Cor = @Cor ");
                        strSql.AppendLine("and MovProduto.Tamanho = @Tamanho ");
                        strSql.AppendLine("and MovProduto.Comprimento = @Comprimento ");
                    }
                    strSql.AppendLine("Group By MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, MovProduto.Ano, MovProduto.Data, MovProduto.NumOrdemGuias  ");
                    strSql.AppendLine("Order By MovProduto.Data");
                    sqlcmd.CommandText = strSql.ToString();
                    // The conditional parameters below mirror the conditions appended above and
                    // must be kept in step with them.
                    sqlcmd.Parameters.Clear();
                    sqlcmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                    sqlcmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = fornece;

                    if (isLot == 1) {
                        sqlcmd.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = lote;
                    }
                    else if (isRef == 1) {
                        sqlcmd.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = estacao;
                        sqlcmd.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = sexo;
                        sqlcmd.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = referencia;
                        sqlcmd.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = modelo;
                        sqlcmd.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = cor;
                        sqlcmd.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = tamanho;
                        sqlcmd.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = comprimento;
                    }

                    string encTipo = "";
                    string encNum = "";
                    string encAno = "";
                    string encData = "";
                    string encOrdem = "";

                    // Reset on every pass so a leftover value from the previous pass cannot keep
                    // the loop running.
                    thisQuantidade = 0;
                    SqlDataReader sqlRead3 = sqlcmd.ExecuteReader();
                    while (sqlRead3.Read()) {
                        // Pending quantity of a guide line is its quantity minus what is already
                        // linked to it. Example: a guide of 10 with 6 already linked gives 4.
                        decimal QuantGuia = MainMod.drdecimal(sqlRead3["QuantGuia"]) - MainMod.drdecimal(sqlRead3["QuantFact"]);

                        // The first guide line with any pending quantity always ends the scan;
                        // lines with 0 or less are skipped. If it covers the whole portion, all of
                        // it goes there and thisQuantidade stays 0.
                        if (QuantGuia >= quantidade) {
                            encTipo = sqlRead3["Tipo"].ToString();
                            encNum = sqlRead3["Numero"].ToString();
                            encAno = sqlRead3["Ano"].ToString();
                            encData = sqlRead3["Data"].ToString();
                            encOrdem = sqlRead3["NumOrdemGuias"].ToString();

                            //Vai lançar a compra apenas numa guia, sai do ciclo
                            break;
                        }
                        else if (QuantGuia > 0) {
                            // Example: quantidade 10 against a pending 4 gives quantidade 4 for
                            // this pass and thisQuantidade 6 for the next one.
                            thisQuantidade = quantidade - QuantGuia;
                            quantidade = QuantGuia;

                            encTipo = sqlRead3["Tipo"].ToString();
                            encNum = sqlRead3["Numero"].ToString();
                            encAno = sqlRead3["Ano"].ToString();
                            encData = sqlRead3["Data"].ToString();
                            encOrdem = sqlRead3["NumOrdemGuias"].ToString();
                            //Vai lançar a compra em varias guias, Mete quantidade máxima e move para a próxima guia
                            break;
                        }
                    }
                    sqlRead3.Close();
                    sqlRead3.Dispose();
                    // Finding no guide with pending quantity throws, which also rolls back every
                    // line already written in earlier passes.
                    if ((encTipo.Trim().Length == 0) || (encNum.Trim().Length == 0) || (encAno.Trim().Length == 0) || (encOrdem.Trim().Length == 0)) {
                        throw new Exception("Não foi possível enquadrar o produto em nenhuma guia de remessa!");
                    }

                    //Chamada 2
                    string dt = "";
                    string tm = "";
                    DateTime dtsys = new DateTime();

                    // dt and tm are filled by reference; dt must begin with a four-digit year
                    // because its first four characters become Ano below, while tm is replaced by
                    // the local clock time before use.
                    this.GetDataHoraDocAbertoEntidade(sqlconn1, cweGes, "F", fornece, tipomov, utilizador, ref dt, ref tm);

                    try {
                        sqlcmd.CommandText = "Select getDate()";
                        // Server time, stored as DataSys on the new line and passed to the tax
                        // calculation.
                        dtsys = MainMod.drDateTime(sqlcmd.ExecuteScalar());
                    }
                    catch (Exception e1) {
                        throw e1;
                    }

                    // "L" for lot products, "R" for reference products, otherwise empty; used by
                    // the serial-number balance method.
                    string idt = "";
                    if (isLot == 1) { idt = "L"; }
                    else if (isRef == 1) { idt = "R"; }

                    // The stock check only runs when CtrlExistenciaProduto returns true for this
                    // product and warehouse.
                    if (cweGes.CtrlExistenciaProduto(sqlconn1, produto, armazem)) {

                        decimal saldoprod = 0;
                        // Medical devices without repeated serials whose Saft_SerialNumber reads
                        // "nolanca" are balanced by serial number; every other product uses the
                        // general balance method.
                        if (isDMedica == 1 && isSerieRep == 0 && isSNum.ToLower().Equals("nolanca")) {
                            saldoprod = cweGes.SaldoProduto_SerialNumber(produto, armazem, localizacao, lote, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, ref_fornecedor, idt, saft_serialnumber, sqlconn1);
                        }
                        else {
                            saldoprod = cweGes.SaldoProduto_STR_PRC(produto, armazem, localizacao, lote, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, ref_fornecedor, loteDataFabrico, loteDataValidade, true, sqlconn1);
                        }

                        // The balance only has to cover this pass's portion: a balance of 3
                        // against a portion of 4 gives -1 and rejects the whole call.
                        if ((saldoprod - quantidade) < 0) {
                            throw new Exception("Não tem quantidade disponível para lançar este produto!");
                        }
                    }

                    //Obtem a hora
                    tm = DateTime.Now.ToString("HH:mm:ss");

                    string indentifica1 = "";

                    strSql = new System.Text.StringBuilder();
                    // Loads the chosen guide's lines by type, number, year and NumOrdemGuias; only
                    // the first row returned serves as the template for the new line.
                    strSql.AppendLine("Select * from MovProduto With (NoLock) Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano and NumOrdemGuias = @GuiaNumOrdem ");
                    sqlcmd.Parameters.Clear();
                    sqlcmd.CommandText = strSql.ToString();
                    sqlcmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = encTipo;
                    sqlcmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = encNum;
                    sqlcmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = encAno;
                    sqlcmd.Parameters.Add("@GuiaNumOrdem", SqlDbType.VarChar, 8).Value = encOrdem;
                    DataTable dsTable = new DataTable();
                    SqlDataAdapter sqlDA = new SqlDataAdapter(sqlcmd);
                    sqlDA.Fill(dsTable);

                    //Usa o identifica recebido na primeira linha ou gera um novo guid
                    String guidLin = (identifica.Trim().Length > 0) ? identifica : Guid.NewGuid().ToString();
                    identifica = "";


                    StringBuilder cmdIns = new StringBuilder();
                    StringBuilder cmdInsData = new StringBuilder();

                    // With no template row, nothing is inserted for this portion, yet the loop
                    // still moves on to the remainder.
                    if (dsTable.Rows.Count > 0) {
                        sqlcmd2.Parameters.Clear();
                        //Pesquisa colunas da tabela, para copiar as linhas todas com um ciclo - FORMA SIMPLES
                        foreach (var colunastabela in dsTable.Columns) {
                            // Every column except NumRegisto gets a same-named parameter holding
                            // the template's value, with the column list and value list built in
                            // the same order, so the insert starts as a copy of the guide line.
                            DataColumn theField = (DataColumn)colunastabela;
                            string campo = theField.ColumnName;
                            //Excepção do campo numregisto que é automatico
                            if (campo.ToLower().Equals("numregisto")) {

                            }
                            else {
                                if (cmdIns.Length > 0) {
                                    cmdIns.Append(", ");
                                    cmdInsData.Append(", ");
                                }
                                sqlcmd2.Parameters.AddWithValue(string.Format("@{0}", campo), dsTable.Rows[0][theField.ColumnName]);
                                cmdIns.Append(campo);
                                cmdInsData.AppendFormat("@{0}", campo);
                            }
                        }
                        //Guarda o identifica da linha da guia antes de ser alterado
                        indentifica1 = sqlcmd2.Parameters["@Identifica"].Value.ToString();

                        int sn = 0;
                        // The sign comes from the last character of the stock affectation: "-"
                        // gives -1, "+" gives 1, anything else leaves 0.
                        if (GAfectaStk.EndsWith("-")) {     //##AFECT
                            sn = -1;
                        }
                        if (GAfectaStk.EndsWith("+")) {     //##AFECT
                            sn = +1;
                        }
                        //Guid do MovProduto
                        sqlcmd2.Parameters["@Identifica"].Value = guidLin;
                        sqlcmd2.Parameters["@Utilizador"].Value = utilizador;
                        sqlcmd2.Parameters["@Data"].Value = dt;
                        sqlcmd2.Parameters["@Tipo"].Value = tipomov;
                        sqlcmd2.Parameters["@Numero"].Value = "";        //##COD Vai no insert trigger
                        sqlcmd2.Parameters["@Ano"].Value = dt.Substring(0, 4);
                        sqlcmd2.Parameters["@Hora"].Value = tm;
                        sqlcmd2.Parameters["@Fechado"].Value = "N";
                        sqlcmd2.Parameters["@TipoGuia"].Value = encTipo;
                        sqlcmd2.Parameters["@NumGuia"].Value = encNum;
                        sqlcmd2.Parameters["@DataGuia"].Value = encData;

                        sqlcmd2.Parameters["@DataSys"].Value = dtsys;
                        sqlcmd2.Parameters["@DataSys"].Value = dtsys;
                        sqlcmd2.Parameters["@AfectaCli"].Value = GAfectaCli;     //##AFECT
                        sqlcmd2.Parameters["@AfectaFor"].Value = GAfectaFor;     //##AFECT
                        sqlcmd2.Parameters["@AfectaStk"].Value = GAfectaStk;     //##AFECT
                        sqlcmd2.Parameters["@Caixa"].Value = GAfectaCaixa;       //##AFECT
                        sqlcmd2.Parameters["@Aplic"].Value = Aplic;              //##AFECT
                        sqlcmd2.Parameters["@Sinal"].Value = sn;
                        // Order links copied from the guide are cleared, and warehouse and
                        // location come from the caller instead of the guide.
                        sqlcmd2.Parameters["@TipoEncomenda"].Value = "";
                        sqlcmd2.Parameters["@NumEncomenda"].Value = "";
                        sqlcmd2.Parameters["@RegiEncomenda"].Value = 0;
                        sqlcmd2.Parameters["@Armazem"].Value = armazem;
                        sqlcmd2.Parameters["@Localizacao"].Value = localizacao;


                        sqlcmd2.CommandText = String.Format("Insert Into MovProduto ({0}) values ({1})", cmdIns.ToString(), cmdInsData.ToString()
                            );
                        sqlcmd2.ExecuteNonQuery();

                        //Vai buscar numregisto da linha
                        Int32 linMovProdNumReg1 = 0;
                        try {
                            sqlcmd2.CommandText = "Select NumRegisto from MovProduto Where Identifica=@Identifica";
                            // The new line's NumRegisto is read on sqlcmd2, inside the same
                            // transaction, so the uncommitted row is visible.
                            linMovProdNumReg1 = MainMod.drint(sqlcmd2.ExecuteScalar());
                        }
                        catch (Exception ex) {
                            throw ex;
                        }

                        //Chama método para actualizar valores do documento e da linha
                        cweGes.ActualizaValoresMovproduto(linMovProdNumReg1, quantidade, "F", "MovProduto", sqlcmd2, sqlconn1);
                        sqlcmd2.Parameters.Clear();

                        //Chama método que vai fazer update dos valores de IVA e totais (além de actualizar o doc)
                        cmdInsData = new StringBuilder();
                        cmdIns = new StringBuilder();
                        // The read command looks up extra data by the guide line's original key
                        // kept above, not by the new line's GUID.
                        sqlcmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = indentifica1;

                        decimal Imp1Perc, Imp2Perc, Imp3Perc;
                        // Taxes are calculated for the new line using its NumRegisto and the year
                        // taken from dt; the three percentages returned are not used further here.
                        cweGes.CalculaImpostosMovProduto(sqlconn1, sqlcmd2, "F", fornece, produto, linMovProdNumReg1, tipomov, "", dt.Substring(0, 4), utilizador, dtsys, out Imp1Perc, out Imp2Perc, out Imp3Perc);
                        sqlcmd2.Parameters.Clear();
                        cmdInsData = new StringBuilder();
                        cmdIns = new StringBuilder();

                        //Vai buscar dos campos ao movprodtooutrosDados
                        sqlcmd.CommandText = "Select * from MovProdutoOutrosDados Where IdentificaMP=@Identifica";
                        DataTable dsTableX = new DataTable();
                        SqlDataAdapter sqlDAx = new SqlDataAdapter(sqlcmd);
                        sqlDAx.Fill(dsTableX);

                        // On the first extra-data row, cttT is 0, so the column list and
                        // parameters are built; later rows only replace the values of those same
                        // parameters before each insert.
                        int cttT = 0;
                        foreach (DataRow row in dsTableX.Rows) {
                            foreach (var colunastabela in dsTableX.Columns) {
                                DataColumn theField = (DataColumn)colunastabela;
                                string campo = theField.ColumnName;
                                //Excepção do campo numregisto que é automatico
                                if (campo.ToLower().Equals("numregisto")) {

                                }
                                else if (cttT == 0) {
                                    if (cmdIns.Length > 0) {
                                        cmdIns.Append(", ");
                                        cmdInsData.Append(", ");
                                    }
                                    cmdIns.Append(campo);
                                    cmdInsData.AppendFormat("@{0}", campo);
                                    sqlcmd2.Parameters.AddWithValue(string.Format("@{0}", campo), row[theField.ColumnName]);
                                }
                                else {
                                    sqlcmd2.Parameters[String.Format("@{0}", campo)].Value = row[theField.ColumnName];
                                }
                            }
                            // Each copied extra-data row is re-pointed at the new line through
                            // IdentificaMP and given this movement's user, type and year.
                            sqlcmd2.Parameters["@IdentificaMP"].Value = guidLin;
                            sqlcmd2.Parameters["@Utilizador"].Value = utilizador;
                            sqlcmd2.Parameters["@Tipo"].Value = tipomov;
                            sqlcmd2.Parameters["@Numero"].Value = "";        //##COD Vai no insert trigger
                            sqlcmd2.Parameters["@Ano"].Value = dt.Substring(0, 4);
                            sqlcmd2.CommandText = String.Format("Insert Into MovProdutoOutrosDados ({0}) values ({1})", cmdIns.ToString(), cmdInsData.ToString()
                                );
                            sqlcmd2.ExecuteNonQuery();
                            cttT = 1;
                        }
                    }

                    // A remainder above zero starts another pass with it as the new quantity;
                    // otherwise the portions are complete and the loop ends.
                    if (thisQuantidade <= 0) {
                        break;
                    }
                    else {
                        quantidade = thisQuantidade;
                        continue;
                    }
                }

                //Commit
                oTrans.Commit();
                // Only reached after every pass succeeded, so all portions are committed at once.
                oTrans.Dispose();
                oTrans = null;   //##TRANS - Importante para não dar Rollback
            }
            catch (Exception e1) {
                // Every exception inside, including those thrown above on purpose, becomes the
                // exp_ message, and the finally block then rolls back.
                msgRetorno = String.Format("exp_{0}", e1.Message);
            }
            finally {
                //Fecha transação
                if (oTrans != null) {
                    // Still non-null only when the commit was not reached, so every write of this
                    // call is undone.
                    oTrans.Rollback();
                    oTrans.Dispose();
                }
                sqlcmd2.Dispose();
                sqlcmd.Dispose();

                //##IDA @empSQL -> MultiEmpresa 
                if (sqlconn1.State == ConnectionState.Open) { sqlconn1.Close(); }
                // Both connections are closed and disposed on success and on failure alike.
                sqlconn1.Dispose();
                if (sqlconn2.State == ConnectionState.Open) { sqlconn2.Close(); }
                sqlconn2.Dispose();
            }

            //Retorno
            return msgRetorno;
        }

        /// <summary>
        /// Deletes a line recorded by the method above, found by its identifica, after the same
        /// access value and licence checks; a wrong pp returns an empty string.
        /// </summary>
        public string AUtil_OL_DevGuiasFor_DelLin(int pp, string sqlServer, string dbName, string uid, string pwd, string sl, string ul, string pl, 
                                                        string utilizador, string identifica) {

            //Valida chave de acesso
            if (pp != 451263) {
                return "";
            }
            #region Valida Licença

            //Valida licenças
            try {
                FenraTroLic cweLic = new FenraTroLic();
                LicencasMan.Licenca_File licFile = cweLic.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao lApp = null;
                lApp = licFile.Lic.GetAplicacao("GES123");
                if (lApp != null) {
                    //Valida a data limite associada a aplicação
                    if (lApp.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0) {
                        return String.Format("exp_Contrato Expirado a {0}", lApp.DataFimContrato);
                    }
                }
                else {
                    return String.Format("exp_Aplicação não suportada!");
                }
            }
            catch (Exception e1) {
                return String.Format("exp_{0}", e1.Message);
            }
            #endregion
            // Only reached when the gate and licence checks passed; the worker's result is
            // returned as it is.
            return AUtil_OL_DevGuiasFor_DelLin0(sqlServer, dbName, uid, pwd, utilizador, identifica);
        }

        /// <summary>
        /// What AUtil_OL_DevGuiasFor_DelLin does once the licence check above lets it through.
        /// </summary>
        private string AUtil_OL_DevGuiasFor_DelLin0(string sqlServer, string dbName, string uid, string pwd, string utilizador, string identifica) {
            // Stays empty on success; errors are returned directly as exp_ messages.
            String msgRetorno = "";
            Int32 numReg = 0;
            try {
                SqlConnection sqlconn1 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
                sqlconn1.Open();

                SqlCommand sqlcmd = new SqlCommand();
                Boolean eOk = false;

                if (identifica.Trim().Length > 0) {
                    sqlcmd.Connection = sqlconn1;
                    // The line must exist and belong to utilizador; otherwise eOk stays false and
                    // a warning is returned without deleting anything, as also happens when
                    // identifica is empty.
                    sqlcmd.CommandText = "Select NumRegisto from MovProduto Where identifica=@identifica and utilizador=@utilizador";
                    sqlcmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
                    sqlcmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                    SqlDataReader sqlDr = sqlcmd.ExecuteReader();
                    if (sqlDr.Read()) {
                        numReg = MainMod.drint(sqlDr["NumRegisto"]);
                        eOk = true;
                    }
                    sqlDr.Close();
                }

                if (!eOk) {
                    sqlconn1.Close();
                    return String.Format("exp_{0}", "A T E N Ç Ã O !\n" + "Esta lançamento já não existe ou pertence a outro utilizador.");
                }

                //##CTRL_SESSAO_EMP
                SqlConnection sqlconn2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
                // A second connection is opened because EliminaLinhaMovPro takes two connections.
                sqlconn2.Open();
                FenraTroGest cweGes = new FenraTroGest();
                cweGes.Init(sqlServer, dbName, uid, pwd, utilizador, ""); //initMulti

                //Efectua serviço de recolha mobil fornecedor
                cweGes.EliminaLinhaMovPro(sqlconn1, null, sqlconn2, numReg, "AUtil - Dev. Guias Fornecedores", false, false);
                sqlconn1.Close();
                sqlconn1.Dispose();
                sqlconn2.Close();
                sqlconn2.Dispose();
            }
            catch (Exception e1) {
                // Any failure while finding or deleting the line comes back as an exp_ message.
                return String.Format("exp_{0}", e1.Message);
            }

            return msgRetorno;
        }
        #endregion
    }
}
