/*
 * Works with a SQL Server database through a SqlConnection the caller supplies. It writes or
 * deletes a client's price and discount override for a product, and it builds the load point,
 * unload point, start time and end time of a transport document. It also checks a movement type,
 * blocked batches, a Portuguese taxpayer number and the withholding-tax exemption threshold, each
 * returning a Val_Msg_RET with blnRet and a Portuguese message for the user. Queries that filter
 * by user read the class field m_gstrUtilizador, so it must hold the current user code before
 * these methods are called. Only the price writer runs inside a transaction, and most reads use
 * nolock hints.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Data.Sql;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        #region Preços
        /// <summary>
        /// Stores or removes a client-specific override for one product, inside the caller's
        /// transaction. The two markers choose the action. Both 0 deletes the row. Otherwise
        /// Condicao is "T" when both are 1, "P" for price only and "D" for discounts only; it stays
        /// empty for any other marker values. A count query then chooses between INSERT and UPDATE,
        /// so one row per client and product is kept.
        /// </summary>
        public void PRECOS_PUT_ClienteProdutoValores(SqlConnection conn, SqlTransaction trans, string strCliente, string strProduto, int intMarcaPreco, int intMarcaDescontos, Decimal curPreco, Decimal curDesc1, Decimal curDesc2, Decimal curDesc3)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.Transaction = trans;
                // With both markers off the client has no override left, so the row is deleted;
                // when no row exists the delete just affects zero rows.
                if (intMarcaPreco == 0 && intMarcaDescontos == 0)
                {
                    cmd.CommandText = "Delete from ClienteProdutoValores Where Cliente=@cli and produto=@pro";
                    cmd.Parameters.Add("@cli", SqlDbType.VarChar).Value = strCliente;
                    cmd.Parameters.Add("@pro", SqlDbType.VarChar).Value = strProduto;
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    string strCondicao = "";
                    if (intMarcaPreco == 1 && intMarcaDescontos == 1)
                        strCondicao = "T";
                    else
                    {
                        if (intMarcaPreco == 1)
                            strCondicao = "P";
                        if (intMarcaDescontos == 1)
                            strCondicao = "D";
                    }
                    cmd.Parameters.Clear();
                    cmd.CommandText = "Select count(*) from ClienteProdutoValores with(nolock)  Where Cliente=@cli and Produto=@pro ";
                    cmd.Parameters.Add("@cli", SqlDbType.VarChar).Value = strCliente;
                    cmd.Parameters.Add("@pro", SqlDbType.VarChar).Value = strProduto;
                    int intNumRegistos = (Int32)cmd.ExecuteScalar();
                    // The count's parameters are removed here so the INSERT or UPDATE can add its
                    // own parameter names on the same command object.
                    cmd.Parameters.Clear();
                    StringBuilder strSQL = new StringBuilder();
                    if (intNumRegistos == 0)
                    {
                        // A new row stores all four amounts exactly as passed, whichever marker is
                        // set; only the UPDATE branch below zeroes the unmarked values.
                        strSQL.Append("INSERT INTO ClienteProdutoValores (Cliente,Produto,Condicao,Preco,Desc1,Desc2,Desc3) VALUES (@Cliente,@Produto,@Condicao,@Preco,@Desc1,@Desc2,@Desc3) ");
                        cmd.CommandText = strSQL.ToString();
                        cmd.Parameters.Add("@Cliente", SqlDbType.VarChar).Value = strCliente;
                        cmd.Parameters.Add("@Produto", SqlDbType.VarChar).Value = strProduto;
                        cmd.Parameters.Add("@Condicao", SqlDbType.VarChar).Value = strCondicao;
                        cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = curPreco;
                        cmd.Parameters.Add("@Desc1", SqlDbType.Money).Value = curDesc1;
                        cmd.Parameters.Add("@Desc2", SqlDbType.Money).Value = curDesc2;
                        cmd.Parameters.Add("@Desc3", SqlDbType.Money).Value = curDesc3;
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        strSQL.Append("UPDATE ClienteProdutoValores SET Condicao=@condicao, Preco=@preco, Desc1=@Desc1, Desc2=@Desc2, Desc3=@Desc3 WHERE Cliente=@Cliente AND Produto=@Produto ");
                        cmd.CommandText = strSQL.ToString();
                        cmd.Parameters.Add("@Cliente", SqlDbType.VarChar).Value = strCliente;
                        cmd.Parameters.Add("@Produto", SqlDbType.VarChar).Value = strProduto;
                        cmd.Parameters.Add("@Condicao", SqlDbType.VarChar).Value = strCondicao;
                        cmd.Parameters.Add("@Preco", SqlDbType.Money);
                        cmd.Parameters.Add("@Desc1", SqlDbType.Money);
                        cmd.Parameters.Add("@Desc2", SqlDbType.Money);
                        cmd.Parameters.Add("@Desc3", SqlDbType.Money);
                        // On update, any amount whose marker is not 1 is written as 0. Example:
                        // intMarcaPreco=1, intMarcaDescontos=0 and a price of 12.50 give Condicao
                        // "P", Preco 12.50 and Desc1 to Desc3 all 0.
                        if (intMarcaPreco==1)
                        {
                            cmd.Parameters["@Preco"].Value = curPreco;
                        }
                        else
                        {
                            cmd.Parameters["@Preco"].Value = 0;
                        }
                        if (intMarcaDescontos == 1)
                        {
                            cmd.Parameters["@Desc1"].Value = curDesc1;
                            cmd.Parameters["@Desc2"].Value = curDesc2;
                            cmd.Parameters["@Desc3"].Value = curDesc3;
                        }
                        else
                        {
                            cmd.Parameters["@Desc1"].Value = 0;
                            cmd.Parameters["@Desc2"].Value = 0;
                            cmd.Parameters["@Desc3"].Value = 0;
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
        #endregion
        }
        /// <summary>
        /// Counts whole calendar months between two dates. It takes the difference in months and
        /// subtracts one when the end's day of month is earlier than the start's. Example: day 15
        /// of month 1 to day 10 of month 4 in the same year gives 3, which becomes 2. Math.Abs
        /// keeps the result non-negative.
        /// </summary>
        private int DateDiffInMonths(DateTime startDate, DateTime endDate)
        {
            int months = 12 * (endDate.Year - startDate.Year) + endDate.Month - startDate.Month;
            if (endDate.Day < startDate.Day)
            {
                months--;
            }
            return Math.Abs(months);
        }

        /// <summary>
        /// Returns a Portuguese warning when a batch's expiry date is in the future and no more
        /// than intMesesControlo whole months away; otherwise it returns an empty string. A control
        /// period of 0 or less, or any blank string argument, returns the empty string at once.
        /// </summary>
        public string Lote_AvisoValidade(SqlConnection conn, string strLote, int intMesesControlo, string strPDataActual, string strPDataValidade)
        {
            string strAviso = "";
            int intMesesAteValidade = 0;

            if (!(intMesesControlo > 0))
                return strAviso;

            if (strLote.Trim().Length == 0)
                return strAviso;

            if (strPDataActual.Trim().Length == 0)
                return strAviso;

            if (strPDataValidade.Trim().Length == 0)
                return strAviso;
            
            if (intMesesControlo > 0)
            {
                // The two dates are compared as strings, so they order correctly only when both
                // use the same sortable layout, such as yyyy-MM-dd. An expiry on or before the
                // current date produces no warning.
                if (strPDataValidade.CompareTo(strPDataActual) > 0)
                {
                    intMesesAteValidade = DateDiffInMonths(MainMod.drDateTime(strPDataActual), MainMod.drDateTime(strPDataValidade));
                    // Warns when the months left are at most the control period. With a control
                    // period of 3, two remaining months warn and four do not. The message quotes
                    // the control period itself.
                    if (!(intMesesAteValidade > intMesesControlo))
                    {
                        strAviso = string.Format("A data de validade do lote [{0}] expira dentro de {1} meses!", strLote, intMesesControlo);
                    }
                }
            }
            return strAviso;
        }

        /// <summary>
        /// Builds a CDadosTransporte for a document of movement type tipo, going from warehouse
        /// armazem to client cliente on date data. It reads the warehouse row, the client row, the
        /// current user's UtilConfGeral row and the movement type row, together with the server's
        /// current date and time. It then reads the client's latest shipping mode. Each of the
        /// first four reads takes Rows[0], so a missing row throws IndexOutOfRangeException.
        /// </summary>
        public CDadosTransporte PreparaDadosTransporte(SqlConnection conn, string armazem, string cliente, string tipo, string data)
        {
            CDadosTransporte rec = new CDadosTransporte();

            string CarregaID, CarregaDesc, CarregaLocal, CarregaPost, CarregaMorada, CarregaRua, CarregaPolicia;
            string CarregaLoc, CarregaDist, CarregaPais, DescarregaID, DescarregaWMS, DescarregaDesc, DescarregaLocal;
            string DescarregaPost, DescarregaMorada, DescarregaRua, DescarregaPolicia, DescarregaLoc, DescarregaDist, DescarregaPais;
            CarregaID = "";
            CarregaDesc = "";
            CarregaLocal = "";
            CarregaPost = "";
            CarregaMorada = "";
            CarregaRua = "";
            CarregaPolicia = "";
            CarregaLoc = "";
            CarregaDist = "";
            CarregaPais = "";
            DescarregaID = "";
            DescarregaWMS = "";
            DescarregaDesc = "";
            DescarregaLocal = "";
            DescarregaPost = "";
            DescarregaMorada = "";
            DescarregaRua = "";
            DescarregaPolicia = "";
            DescarregaLoc = "";
            DescarregaDist = "";
            DescarregaPais = "";

            DataTable dt_Arm = new DataTable();
            SqlCommand cmd_Arm = new SqlCommand();
            cmd_Arm.Connection = conn;
            cmd_Arm.CommandText = "Select * from Armazens  with(nolock) Where Codigo=@arm";
            cmd_Arm.Parameters.Add("@arm", SqlDbType.VarChar, 3).Value = armazem;
            SqlDataAdapter da_Arm = new SqlDataAdapter(cmd_Arm);
            da_Arm.Fill(dt_Arm);
            DataRow dr_Arm = dt_Arm.Rows[0];

            DataTable dt_Cli = new DataTable();
            cmd_Arm = new SqlCommand();
            cmd_Arm.Connection = conn;
            cmd_Arm.CommandText = "Select * from Clientes  with(nolock) Where Codigo=@cliente";
            cmd_Arm.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
            da_Arm = new SqlDataAdapter(cmd_Arm);
            da_Arm.Fill(dt_Cli);
            DataRow dr_Cli = dt_Cli.Rows[0];

            DataTable dt_P = new DataTable();
            cmd_Arm = new SqlCommand();
            cmd_Arm.Connection = conn;
            cmd_Arm.CommandText = "Select * from UtilConfGeral  with(nolock) Where Utilizador=@util";
            cmd_Arm.Parameters.Add("@util", SqlDbType.Char).Value = m_gstrUtilizador;
            da_Arm = new SqlDataAdapter(cmd_Arm);
            da_Arm.Fill(dt_P);
            DataRow dr_P = dt_P.Rows[0];

            DataTable dt_Tipo = new DataTable();
            cmd_Arm = new SqlCommand();
            cmd_Arm.Connection = conn;
            // The server time comes back as agora_data in yyyy-MM-dd form (style 23) and
            // agora_hora as HH:mm (style 108 cut to 5 characters). These match the formats used
            // when the times are rewritten below.
            cmd_Arm.CommandText = "Select convert(varchar(10),GETDATE(),23) as agora_data,convert(varchar(5),GETDATE(),108) as agora_hora, * from TabTipoMov  with(nolock) Where Codigo=@tipo";
            cmd_Arm.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
            da_Arm = new SqlDataAdapter(cmd_Arm);
            da_Arm.Fill(dt_Tipo);
            DataRow dr_Tipo = dt_Tipo.Rows[0];

            cmd_Arm = new SqlCommand();
            cmd_Arm.Connection = conn;
            // Takes the shipping mode from the client's most recent movement (highest NumRegisto)
            // that has one. Its description comes from TabExpedicoes.
            cmd_Arm.CommandText = "Select TOP 1 Expedicao, TabExpedicoes.Descricao as Expedicao_Cap from MovCliente with(nolock) Inner Join TabExpedicoes with(nolock) on TabExpedicoes.Codigo=MovCliente.Expedicao  Where MovCliente.codigo=@cliente and MovCliente.Expedicao <> '' Order By MovCliente.NumRegisto Desc ";
            cmd_Arm.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
            SqlDataReader dr_Exp = null;
            // Any failure in this read is swallowed, and ModoExpedicao and its caption keep
            // whatever CDadosTransporte gives them. Nothing later in the method depends on them.
            try
            {
                dr_Exp = cmd_Arm.ExecuteReader();
                if (dr_Exp.Read())
                {
                    rec.ModoExpedicao = dr_Exp["Expedicao"].ToString();
                    rec.ModoExpedicao_Cap = dr_Exp["Expedicao_Cap"].ToString();
                }

                dr_Exp.Close();
            }
            catch (System.Exception e)
            {
            }
            // If ExecuteReader throws, dr_Exp is still null here, so it is disposed only when
            // it was opened.
            if (dr_Exp != null)
                dr_Exp.Dispose();


            #region Data e hora
            // Carga_DH selects the start-time rule. "D" uses the document date with the server's
            // time, and "H" uses the server's date and time. For any other value this method does
            // not set Data_Inicio or Hora_Inicio itself.
            bool blnCarga_DH = dr_P["Carga_DH"].ToString().Equals("D");
            bool blnCarga_HA = dr_P["Carga_DH"].ToString().Equals("H");
            int intCarga_HA_AdicionarHoras = MainMod.drint(dr_P["Carga_DH_AddHora"]);
            bool blnCarga_HA_HoraFixa = dr_P["Carga_LD"].ToString().Equals("F");
            int intCarga_DH_AddMin = MainMod.drint(dr_P["Carga_DH_AddMinutos"]);
            bool blnCarga_DH_DataImportacao = false;
            string strCarga_HA_HI_fixa = dr_P["Carga_DH_HoraFinal_Fixa"].ToString();
            string strCarga_DH_HoraInicial_Fixa = dr_P["Carga_DH_HoraInicial_Fixa"].ToString();
            #endregion
            rec.CliFor = "C";

            bool blnInverterCD = false;

            // Movement types classified NC or GD go in the opposite direction. The warehouse
            // becomes the unload point and the client the load point.
            if (dr_Tipo["TipoMovClassifica"].Equals("NC") || dr_Tipo["TipoMovClassifica"].Equals("GD"))
            {
                blnInverterCD = true;
            }


            CarregaID = armazem;
            CarregaDesc = "Desconhecido";
            DescarregaWMS = "";
            DescarregaID = "Desconhecido";
            DescarregaDesc = "Desconhecido";

            // A document date that differs from the server's date marks an import for another day.
            // That turns off the minute and time-zone shift below. Under rule "H" it also replaces
            // the server time with the fixed start hour.
            if (!dr_Tipo["agora_data"].Equals(data))
            {
                blnCarga_DH_DataImportacao = true;
            }

            if (blnCarga_DH == true)
            {
                rec.Data_Inicio = data;
                rec.Hora_Inicio = dr_Tipo["agora_hora"].ToString();
                rec.Data_Fim = rec.Data_Inicio;
                rec.Hora_Fim = rec.Hora_Inicio;
            }
            if (blnCarga_HA == true)
            {
                rec.Data_Inicio = dr_Tipo["agora_data"].ToString();
                if (blnCarga_DH_DataImportacao == false)
                {
                    rec.Hora_Inicio = dr_Tipo["agora_hora"].ToString();
                }
                else
                {
                    rec.Hora_Inicio = strCarga_DH_HoraInicial_Fixa;
                }
                rec.Data_Fim = rec.Data_Inicio;
                rec.Hora_Fim = rec.Hora_Inicio;
            }
            DateTime oData;

            // Only transport document types get the minute offset and time-zone correction.
            // Example: a 10:50 start with Carga_DH_AddMinutos 15 and Carga_DH_AddFuso 1 becomes
            // 11:05, then 10:05. When the import date differs from today, the value is only parsed
            // and reformatted. In both cases the end is reset to the start.
            if (IsDocTransporte(dr_Tipo["TipoMovClassifica"].ToString()))
            {
                if (intCarga_DH_AddMin > 0 || MainMod.drint(dr_P["Carga_DH_AddFuso"]) != 0)
                {
                    oData = MainMod.drDateTime(String.Format("{0} {1}", rec.Data_Inicio, rec.Hora_Inicio));
                    if (!blnCarga_DH_DataImportacao)
                    {
                        oData = oData.AddMinutes(intCarga_DH_AddMin);
                        oData = oData.AddHours(-1 * MainMod.drint(dr_P["Carga_DH_AddFuso"]));
                    }
                    rec.Data_Inicio = oData.ToString("yyyy-MM-dd");
                    rec.Hora_Inicio = oData.ToString("HH:mm");
                    rec.Data_Fim = rec.Data_Inicio;
                    rec.Hora_Fim = rec.Hora_Inicio;
                }
            }

            // Without a fixed end hour, the end is the start plus Carga_DH_AddHora hours, which
            // can move to the next day: 23:30 plus 2 gives 01:30 on the following date. With a
            // fixed end hour, the end keeps the start date and takes the fixed hour. If that hour
            // sorts earlier than the start it is raised to it, so "09:00" with a 10:05 start
            // becomes "10:05".
            if (strCarga_HA_HI_fixa.Equals(""))
            {
                if (!(rec.Hora_Fim.Equals("")) && intCarga_HA_AdicionarHoras > 0)
                {
                    oData = MainMod.drDateTime(String.Format("{0} {1}", rec.Data_Inicio, rec.Hora_Inicio));
                    oData = oData.AddHours(intCarga_HA_AdicionarHoras);
                    rec.Data_Fim = oData.ToString("yyyy-MM-dd");
                    rec.Hora_Fim = oData.ToString("HH:mm");
                }
            }
            else
            {
                rec.Data_Fim = rec.Data_Inicio;
                rec.Hora_Fim = strCarga_HA_HI_fixa;
                if (string.Compare(rec.Hora_Fim, rec.Hora_Inicio) < 0)
                {
                    rec.Hora_Fim = rec.Hora_Inicio;
                }

            }
            #region Valores
            // The load side takes the warehouse's Carga_* columns. The unload side takes the
            // client's address, while its warehouse, id and description keep the defaults set
            // above.
            DescarregaLocal = dr_Arm["Carga_EntregaID"].ToString();
            CarregaDesc = dr_Arm["Carga_ArmazemDescricao"].ToString();
            CarregaLocal = dr_Arm["Carga_Localizacao"].ToString();
            CarregaPost = dr_Arm["Carga_CodPostal"].ToString();
            CarregaMorada = dr_Arm["Carga_Morada"].ToString();
            CarregaRua = dr_Arm["Carga_Rua"].ToString();
            CarregaPolicia = dr_Arm["Carga_Policia"].ToString();
            CarregaLoc = dr_Arm["Carga_Localidade"].ToString();
            CarregaDist = dr_Arm["Carga_Distrito"].ToString();
            CarregaPais = dr_Arm["Carga_Pais"].ToString();

            DescarregaPost = dr_Cli["CodPost"].ToString();
            DescarregaMorada = dr_Cli["Morada"].ToString();
            DescarregaLoc = dr_Cli["Local"].ToString();
            DescarregaDist = dr_Cli["Distrito"].ToString();
            DescarregaRua = dr_Cli["Rua"].ToString();
            DescarregaPolicia = dr_Cli["Policia"].ToString();
            DescarregaPais = dr_Cli["Pais"].ToString();
            #endregion
            // In the normal direction the warehouse values fill the Carga_* fields and the client
            // values fill the Descarga_* fields. The else branch swaps the two sets field by
            // field.
            if (!(blnInverterCD))
            {
                rec.Carga_Armazem = CarregaID;
                rec.Carga_ArmazemDescricao = CarregaDesc;
                rec.Carga_Localizacao = CarregaLocal;
                rec.Carga_CodPostal = CarregaPost;
                rec.Carga_Rua = CarregaRua;
                rec.Carga_Policia = CarregaPolicia;
                rec.Carga_Morada = CarregaMorada;
                rec.Carga_Localidade = CarregaLoc;
                rec.Carga_Distrito = CarregaDist;
                rec.Carga_Pais = CarregaPais;
                rec.Descarga_Armazem = DescarregaWMS;
                rec.Descarga_ArmazemDescricao = DescarregaDesc;
                rec.Descarga_Localizacao = DescarregaID;
                rec.Descarga_CodPostal = DescarregaPost;
                rec.Descarga_Rua = DescarregaRua;
                rec.Descarga_Policia = DescarregaPolicia;
                rec.Descarga_Morada = DescarregaMorada;
                rec.Descarga_Localidade = DescarregaLoc;
                rec.Descarga_Distrito = DescarregaDist;
                rec.Descarga_Pais = DescarregaPais;
            }
            else
            {
                rec.Carga_Armazem = DescarregaWMS;
                rec.Carga_ArmazemDescricao = DescarregaDesc;
                rec.Carga_Localizacao = DescarregaID;
                rec.Carga_CodPostal = DescarregaPost;
                rec.Carga_Rua = DescarregaRua;
                rec.Carga_Policia = DescarregaPolicia;
                rec.Carga_Morada = DescarregaMorada;
                rec.Carga_Localidade = DescarregaLoc;
                rec.Carga_Distrito = DescarregaDist;
                rec.Carga_Pais = DescarregaPais;
                rec.Descarga_Armazem = CarregaID;
                rec.Descarga_ArmazemDescricao = CarregaDesc;
                rec.Descarga_Localizacao = CarregaLocal;
                rec.Descarga_CodPostal = CarregaPost;
                rec.Descarga_Rua = CarregaRua;
                rec.Descarga_Policia = CarregaPolicia;
                rec.Descarga_Morada = CarregaMorada;
                rec.Descarga_Localidade = CarregaLoc;
                rec.Descarga_Distrito = CarregaDist;
                rec.Descarga_Pais = CarregaPais;
            }
            return rec;
        }
        /// <summary>
        /// True only for the classifications GR, GT, GA and GD. The comparison is exact and
        /// case-sensitive.
        /// </summary>
        private bool IsDocTransporte(string tipomovclassifica)
        {
            bool isdoc = false;
            if (tipomovclassifica.Equals("GR") || tipomovclassifica.Equals("GT") || tipomovclassifica.Equals("GA") || tipomovclassifica.Equals("GD"))
            {
                isdoc = true;
            }
            return isdoc;
        }

        /// <summary>
        /// Checks whether movement type strTipo may be used here. A type flagged
        /// CopiaDocumentoOriginal=1 is refused first, then one flagged IvaCaixa=1; each sets blnRet
        /// to false and gives a message. An unknown code leaves both flags at 0 and passes.
        /// </summary>
        public Val_Msg_RET Ver_TipoMovimento(SqlConnection conn, string strTipo)
        {
            Val_Msg_RET rec = new Val_Msg_RET();

            rec.blnRet = true;
            SqlDataReader dr_Tip = null;
            SqlCommand cmd_Tip = new SqlCommand();
            cmd_Tip.Connection = conn;
            cmd_Tip.CommandText = "Select CopiaDocumentoOriginal, IvaCaixa,	AutoFacturacao, AfectaBan  from TabTipoMov with(nolock) Where Codigo=@tipo";
            cmd_Tip.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            int CopiaDocumentoOriginal, IvaCaixa, AutoFacturacao;
            CopiaDocumentoOriginal = 0; IvaCaixa = 0; AutoFacturacao = 0;
            string AfectaBan;
            AfectaBan = "";
            dr_Tip = cmd_Tip.ExecuteReader();
            if (dr_Tip.Read())
            {
                CopiaDocumentoOriginal = MainMod.drint(dr_Tip["CopiaDocumentoOriginal"]);
                IvaCaixa = MainMod.drint(dr_Tip["IvaCaixa"]);
                AutoFacturacao = MainMod.drint(dr_Tip["AutoFacturacao"]);
                AfectaBan = dr_Tip["AfectaBan"].ToString();
            }
            // The reader is closed before the checks, so the connection is free for the next
            // command.
            dr_Tip.Close();
            dr_Tip.Dispose();

            if (CopiaDocumentoOriginal == 1)
            {
                rec.blnRet = false;
                rec.Msg = "Não pode utilizar um tipo de movimento de recuperação nesta aplicação\r\n(Documentos de Recuperação)!";
                return rec;
            }
            else if (IvaCaixa == 1)
            {
                rec.blnRet = false;
                rec.Msg = "Não pode utilizar este tipo de movimento nesta opção\r\n(Iva de Caixa)!";
                return rec;
            }
            return rec;
        }

        /// <summary>
        /// Refuses when the current user has selected lines (SelecFecha=1) in an open, still
        /// unnumbered client document of this type for this client, and one of those lines uses a
        /// blocked batch of a batch-controlled product. Only the first such line is reported,
        /// giving the batch, the product code and its description.
        /// </summary>
        public Val_Msg_RET VerLoteBloqueado(SqlConnection conn, string strTipo, string strCliente)
        {
            Val_Msg_RET rec = new Val_Msg_RET();
            rec.blnRet = true;
            SqlCommand cmd_periodo = new SqlCommand();

            StringBuilder strSQL = new StringBuilder();
            cmd_periodo = new SqlCommand();
            cmd_periodo.Connection = conn;
            strSQL.Append(" Select Top 1 MovProduto.Codigo, Produtos.Descricao, MovProduto.Lote ");
            strSQL.Append(" from MovProduto  with(nolock) ");
            strSQL.Append(" inner Join Produtos with(nolock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=1 ");
            strSQL.Append(" inner Join TabLotes with(nolock) on TabLotes.Produto=MovProduto.Codigo and TabLotes.Codigo=MovProduto.Lote and isnull(TabLotes.Bloqueado,0)=1 ");
            strSQL.Append(" Where MovProduto.tipo=@tipo and MovProduto.Numero='' and MovProduto.Ano=MovProduto.Ano  and MovProduto.Terceiro=@cliente and MovProduto.Clifor='C' and MovProduto.Fechado='N' and MovProduto.Utilizador=@util and MovProduto.SelecFecha=1 ");
            cmd_periodo.CommandText = strSQL.ToString();
            cmd_periodo.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd_periodo.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
            cmd_periodo.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
            DataTable dt_periodo = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmd_periodo);
            da.Fill(dt_periodo);
            if (dt_periodo.Rows.Count > 0)
            {
                rec.blnRet = false;
                StringBuilder strMsg = new StringBuilder();
                strMsg.AppendFormat("O Lote {0} está bloqueado.\n", dt_periodo.Rows[0]["Lote"]);
                strMsg.AppendFormat("Produto: {0} - {1}", dt_periodo.Rows[0]["Codigo"], dt_periodo.Rows[0]["Descricao"]);
                rec.Msg = strMsg.ToString();
            }
            cmd_periodo.Dispose();

            return rec;
        }

        /// <summary>
        /// Validates a taxpayer number and returns blnRet true when it is acceptable. A blank
        /// number with a blank third party passes at once. A blank number is looked up for the
        /// third party, in Fornece when strCliFor is "F" and in Clientes otherwise, and the stored
        /// country replaces strPais. Countries other than PT pass without checks. PT numbers must
        /// be nine digits, must not start with 0 and must match the check digit.
        /// </summary>
        public Val_Msg_RET ValidaContribuinte(SqlConnection conn, string strPais, string strContribuinte, string strCliFor, string strTerceiro)
        {
            Val_Msg_RET rec = new Val_Msg_RET();
            string strInfo1 = "Clientes";
            string strInfo2 = "Cliente";
            string strNomeCliFor = "";
            rec.blnRet = true;

            if (strContribuinte.Trim().Length == 0 && strTerceiro.Trim().Length == 0)
            { //se não preenche o campo o computador assume-o como desconhecido e não faz mais validações
                return rec;
            }

            strCliFor = strCliFor.ToUpper().Trim();
            strTerceiro = strTerceiro.Trim();
            strContribuinte = strContribuinte.Trim();

            //Se alguma informação chegar à validação de contribuinte com contribuinte e país a vazio, vai buscar-lhe a informação à tabela respectiva
            if (strContribuinte.Trim().Length == 0)
            {
                if (strCliFor.Length != 0 && strTerceiro.Length != 0)
                {
                    if (strCliFor.Equals("F"))
                    {
                        strInfo1 = "Fornece";
                        strInfo2 = "Fornecedor";
                    }
                    DataTable ds = new DataTable();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                    // Only the table name is formatted into the SQL, and it is always one of two
                    // fixed strings. The code itself goes in as a parameter.
                    cmd.CommandText = string.Format("Select Descricao,Contribuinte,Pais from {0} With (NoLock) Where Codigo=@terceiro", strInfo1);
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(ds);
                    if (ds.Rows.Count > 0)
                    {
                        strPais = ds.Rows[0]["Pais"].ToString();
                        strContribuinte = ds.Rows[0]["Contribuinte"].ToString();
                        strNomeCliFor = ds.Rows[0]["Descricao"].ToString();
                    }
                    cmd.Dispose();
                    da.Dispose();
                    ds.Dispose();
                }
            }

            // A number still blank after the lookup fails, and so does a number with no country.
            // Both messages name "Cliente" or "Fornecedor".
            if (strContribuinte.Trim().Length == 0)
            {
                rec.blnRet = false;
                rec.Msg = string.Format("{0} sem o contribuinte definido!", strInfo2);
                return rec;
            }
            if (strPais.Trim().Length == 0)
            {
                rec.blnRet = false;
                rec.Msg = string.Format("{0} sem o país definido!", strInfo2);
                return rec;
            }
            if (!(strPais.Equals("PT")))
            { //Apenas validação para Portugueses
                rec.blnRet = true;
                rec.Msg = "";
                return rec;
            }
            string strInfoCompleta = string.Format("\r\r(Este controlo é válido apenas para contribuintes portugueses).\r\rContribuinte / País: {0} / {1}", strContribuinte, strPais);

            //Validação do número já que estamos a falar de um português
            foreach (char c in strContribuinte)
            {
                // Any non-digit, such as a country prefix or a space, fails here. Because this
                // check comes before the length check, "PT1234" reports invalid characters rather
                // than a wrong length.
                if (!(char.IsDigit(c)))
                {
                    StringBuilder strMsg = new StringBuilder();
                    strMsg.Append("O número do contribuinte não deve estar correcto\rporque contém caracteres inválidos.\r\rCondições a evitar na composição do contribuinte:\r  - Prefixo do país;\r  - Espaços e letras;");
                    strMsg.Append(strInfoCompleta);

                    rec.Msg = strMsg.ToString();
                    rec.blnRet = false;
                    return rec;
                }
            }

            if (!(strContribuinte.Length == 9))
            {
                rec.blnRet = false;
                StringBuilder strMsg = new StringBuilder();
                strMsg.Append("O número do contribuinte não deve estar correcto\rporque não tem nove algarismos.");
                strMsg.Append(strInfoCompleta);

                rec.Msg = strMsg.ToString();
                return rec;
            }
            
            if (strContribuinte.Length > 0)
            {
                if (strContribuinte.StartsWith("0"))
                {
                    rec.blnRet = false;
                    StringBuilder strMsg = new StringBuilder();
                    strMsg.Append("O número do contribuinte não deve estar correcto\rporque começa pelo algarismo zero.");
                    strMsg.Append(strInfoCompleta);
                    rec.Msg = strMsg.ToString();
                    return rec;
                }                
            }

            //Algoritmo de validação do número de Contribuinte

            int intTotal = 0;
            int intDigit = 0;
            int TotResto = 0;
            // Multiplies the first eight digits by weights 9 down to 2 and adds them up. TotResto
            // is that sum modulo 11. A remainder of 0 or 1 requires a check digit of 0; otherwise
            // the check digit is 11 minus the remainder. Example: leading digits 12345678 sum to
            // 156, which leaves remainder 2, so the ninth digit must be 9.
            for (int intIdx = 1; intIdx <= 8; intIdx++)
            {
                int IntPond = MainMod.drint(strContribuinte.Substring(intIdx - 1, 1)) * (9 - intIdx + 1);
                intTotal += IntPond;
            }
            TotResto = intTotal - (intTotal / 11 * 11);
            if (TotResto > 1)
            {
                intDigit = 11 - TotResto;
            }
            else
            {
                intDigit = 0;

            }
            // The ninth digit alone decides blnRet. On a mismatch the message repeats the number
            // and the country.
            rec.blnRet = (MainMod.drint(strContribuinte.Substring(strContribuinte.Length - 1, 1)) == intDigit);
            if (!(rec.blnRet))
            {
                StringBuilder strMsg = new StringBuilder();
                strMsg.AppendFormat("O Número do Contribuinte não deve estar correcto\rporque o Check-Digit é inválido\r\r(Este controlo apenas é válido para Contribuintes Portugueses).\r\rContribuinte / País: {0} / {1}", strContribuinte, strPais);
                rec.Msg = strMsg.ToString();
            }
            return rec;
        }


        /// <summary>
        /// Decides whether to offer cancelling the withholding tax because the IRS amount is below
        /// the exemption threshold. blnRet is false on every return, so the outcome is carried by
        /// Msg alone. Msg is set only when the third party withholds, a positive threshold applies
        /// on DataRefere, and the IRS amount is non-zero and below that threshold. The third party
        /// is looked up in Clientes whatever CliFor holds.
        /// </summary>
        public Val_Msg_RET CheckLimiteRetencao_Inicio(SqlConnection conn, string DataRefere, string CliFor, string Terceiro, string TipoMov, bool ContaSelectFecha, string SQLAndWhere, decimal ValorIRS_EntMov_Simulacoes, string DocEmFecho_Tipo, string DocEmFecho_Numero, string DocEmFecho_Ano)
        {
            Val_Msg_RET rec = new Val_Msg_RET();
            rec.blnRet = false;
            //Verificar se almejado tem IRS
            string sql = "Select ClienteIRS as TercRetem,TipoRetencao from Clientes With (NoLock) Where Codigo=@terceiro ";
            int TercRetem = 0;
            string TipoRetencao = "";
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sql;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = Terceiro ?? "";
            SqlDataReader rs = cmd.ExecuteReader();
            if (rs.Read())
            {
                TercRetem = MainMod.drint(rs["TercRetem"]);
                TipoRetencao = rs["TipoRetencao"].ToString();
            }
            rs.Close();
            rs.Dispose();
            cmd.Dispose();
            if (TercRetem == 0)
            {
                return rec;
            }

            //Pegar no valor limite de retenção
            cmd = new SqlCommand();
            cmd.Connection = conn;
            decimal ValorLimite = 0;
            string DataIni = "";
            string DataFim = "";
            StringBuilder strSQL = new StringBuilder();
            // Picks the most recent rule for this withholding type that starts on or before the
            // reference date and either has no end date (blank) or ends on or after it.
            strSQL.Append("Select Top 1 DataIni, DataFim, ValMinimo from ParamGeral_LimRetFonte With (NoLock) Where TipoRetencao=@tiporetencao and ((DataIni <=@dataref and DataFim='') or (DataIni <=@dataref and DataFim >=@dataref)) order by DataIni DESC");
            cmd.CommandText = strSQL.ToString();
            cmd.Parameters.Add("@tiporetencao", SqlDbType.VarChar, 3).Value = TipoRetencao;
            cmd.Parameters.Add("@dataref", SqlDbType.VarChar).Value = DataRefere;
            rs = cmd.ExecuteReader();
            if (rs.Read())
            {
                ValorLimite = MainMod.drdecimal(rs["ValMinimo"]);
                DataIni = rs["DataIni"].ToString();
                DataFim = rs["DataFim"].ToString();
            }
            rs.Close();
            rs.Dispose();
            cmd.Dispose();

            // No matching rule, or a threshold of 0 or less, means there is nothing to exempt.
            if (ValorLimite <= 0)
            {
                rec.blnRet = false;
                return rec;
            }

            //Descobrir o valor de IRS a reter (só faz efeito nos tipos com valor de IRS)

            string strSQLMovs = "";
            string strModulo = "";
            string strWHERE = "";

            strSQL = new StringBuilder();
            strSQL.Append("Select Modulo from TabTipoMov With (NoLock) Where Codigo=@tipomov ");
            // The command still carries @tiporetencao and @dataref from the threshold query. This
            // statement does not use them, and the Clear below removes them before the WHERE
            // parameters are added.
            cmd.CommandText = strSQL.ToString();
            cmd.Parameters.Add("@tipomov", SqlDbType.VarChar, 3).Value = TipoMov;
            rs = cmd.ExecuteReader();
            if (rs.Read())
            {
                strModulo = rs["Modulo"].ToString();
            }
            rs.Close();
            rs.Dispose();
            cmd.Parameters.Clear();

            // Only modules FC and FF read IRS from MovProduto lines. With no document being
            // closed, it sums the current user's open lines for this third party and type.
            // SQLAndWhere is appended verbatim as extra WHERE text, and SelecFecha=1 is added when
            // ContaSelectFecha is set. Otherwise it sums the lines of the document identified by
            // tipo, numero and ano.
            if (strModulo.Equals("FC") || strModulo.Equals("FF"))
            {
                if (DocEmFecho_Tipo.Trim().Length == 0 && DocEmFecho_Numero.Trim().Length == 0 && DocEmFecho_Ano.Trim().Length == 0)
                {
                    strWHERE = string.Format(" Where terceiro=@terceiro And CliFor=@clifor and tipo=@tipo and utilizador=@util and fechado='N' {0}", SQLAndWhere);

                    if (ContaSelectFecha)
                    {
                        strWHERE = string.Format(" {0} and SelecFecha=1 ", strWHERE);
                    }
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = CliFor;
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 10).Value = TipoMov;
                    cmd.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
                }
                else
                {
                    strWHERE = " Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 10).Value = DocEmFecho_Tipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = DocEmFecho_Numero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = DocEmFecho_Ano;
                }
                strWHERE = string.Format(" {0} and IsNull(ValorIRS,0) <> 0 ", strWHERE);
                strSQLMovs = string.Format("Select MValorIRS=IsNull(ValorIRS,0) from MovProduto With (NoLock) {0}", strWHERE);
            }

            decimal ValorIRS = 0;
            bool blnExist = false;
            // If no line with non-zero IRS is found, or the module is not FC or FF, the caller's
            // ValorIRS_EntMov_Simulacoes is used instead.
            if (strSQLMovs.Trim().Length > 0)
            {
                cmd.CommandText = strSQLMovs;
                rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    blnExist = true;
                    ValorIRS += MainMod.drdecimal(rs["MValorIRS"]);
                }
                rs.Close();
                rs.Dispose();

                if (!(blnExist))
                {
                    ValorIRS = ValorIRS_EntMov_Simulacoes;
                }
            }
            else
            {
                ValorIRS = ValorIRS_EntMov_Simulacoes;
            }

            if (ValorIRS == 0)
            {
                return rec;
            }

            //Comparar o Valor de IRS com o valor limite
            if (ValorIRS >= ValorLimite)
            {
                return rec;
            }

            //Preparar mensagem

            string strEntre = "";
            // A rule with no end date (blank DataFim) is worded as "from" its start; a rule with
            // an end date is worded as "between" its two dates.
            if (!(DataFim.Equals("")))
            {
                strEntre = string.Format("Entre {0} e {1} ", MainMod.GData(DataIni), MainMod.GData(DataFim));
            }
            else
            {
                strEntre = string.Format("A partir de {0} ", MainMod.GData(DataIni));
            }
            strEntre = string.Format("{0} os montantes de retenção na fonte de {1} inferiores a {2}€ estão dispensados de retenção.", strEntre, TipoRetencao, MainMod.FDNum1(ValorLimite, 2));

            // For FC or FF with no simulated amount, the message adds how to undo the cancellation
            // on the saved lines.
            if (strModulo.Equals("FC") || strModulo.Equals("FF"))
            {
                if (ValorIRS_EntMov_Simulacoes == 0)
                {
                    strEntre = string.Format("{0}\r\rCaso pretenda reverter a anulação deve alterar e gravar os lançamentos sujeitos ou anulá-los e lançá-los de novo.", strEntre);
                }
            }
            strEntre = string.Format("{0}\r\rPretende anular a retenção na fonte?", strEntre);
            rec.Msg = strEntre;
            return rec;
        }

    }
}
