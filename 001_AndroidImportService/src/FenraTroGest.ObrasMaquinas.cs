/*
 * Creates and deletes obra records and creates machine records in SQL Server, plus the checks and
 * numbering helpers those writes depend on. Lookups run as separate commands on the open
 * connection, while every insert and delete goes through the caller's cmdTrans; its parameters are
 * cleared before each reuse, and nothing here commits or rolls back. CriaObra runs
 * SituacaoMaquinas and Controlo_Doc_Vencidos_SoObras before taking a number from GetProximoCodigo.
 * CriaMaquina uses the same helper with a per-year filter. Failures return as strings prefixed
 * "exp_" and successes return the new code.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.IO.Compression;
using System.Xml.XPath;
using System.Timers;




namespace AndroidImportService
{
    public partial class FenraTroGest
    {

        #region Obras
        #region EliminarObra
        /// <summary>
        /// Removes an obra and its dependent rows from many tables using cmdTrans, then writes one
        /// log entry. The return value is always an empty string, because strRetMsg is never
        /// reassigned.
        /// </summary>
        public string EliminarObra(SqlConnection conn, SqlCommand cmdTrans, string numobra)
        {
            string strRetMsg = "";

            DataTable ds = new DataTable();

            SqlCommand sqlCmdA = new SqlCommand();
            sqlCmdA.Connection = conn;
            // The client code and name are read before any delete runs, because the Obras row is
            // gone afterwards and the log entry at the end still needs them.
            sqlCmdA.CommandText = "Select Obras.Cliente,Obras.DesCliente from Obras  with(nolock) Where NumObra=@numobra";
            sqlCmdA.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;

            SqlDataAdapter da = new SqlDataAdapter(sqlCmdA);
            da.Fill(ds);

            // cmdTrans may still hold parameters from an earlier use, so they are cleared before
            // @numobra is bound. That one binding then serves every delete up to the ObrForMovEnc
            // block.
            cmdTrans.Parameters.Clear();

            cmdTrans.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
            cmdTrans.CommandText = "Delete from movobra where numobra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from obras where numobra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from HistReclamacao where ObraReclama=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from HistReclamacao where ObraSubs=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from MovRelogioPonto where Obra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from MovRelogioPontoNotas where Obra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from ObrasTrabalhosRealizar where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from Obras_OutrosDados where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from PDA_ObrasRecolhas where ObraNumero=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from MovObraHorario where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from MovObra_Impressao where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from MovObraProvisao where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from ObrasDocumentos where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from movobra_Copia where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();

            #region ObrForMovEnc/ObrForLinEnc
            DataTable dsObrForMovEnc = new DataTable();

            SqlCommand sqlCmdObrForMovEnc = new SqlCommand();
            sqlCmdObrForMovEnc.Connection = conn;
            // The order numbers are collected first, so their ObrForLinEnc lines can be removed
            // before the ObrForMovEnc headers that list them are deleted.
            sqlCmdObrForMovEnc.CommandText = "Select NumEnc from ObrForMovEnc  with(nolock) where NumObra=@numobra";
            sqlCmdObrForMovEnc.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;

            SqlDataAdapter daObrForMovEnc = new SqlDataAdapter(sqlCmdObrForMovEnc);
            daObrForMovEnc.Fill(dsObrForMovEnc);

            foreach (DataRow drP in dsObrForMovEnc.Rows)
            {
                cmdTrans.Parameters.Clear();
                // Each order needs its own parameter set, so @numenc replaces @numobra. The loop
                // therefore ends with @numobra bound again before the header delete.
                cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = drP["NumEnc"];
                cmdTrans.CommandText = "Delete from ObrForLinEnc where NumEnc=@numenc";
                cmdTrans.ExecuteNonQuery();
            }

            cmdTrans.Parameters.Clear();
            cmdTrans.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
            cmdTrans.CommandText = "Delete from ObrForMovEnc where NumObra=@numobra";
            cmdTrans.ExecuteNonQuery();
            #endregion

            #region Imagens Dossier Obra
            dsObrForMovEnc = new DataTable();

            sqlCmdObrForMovEnc = new SqlCommand();
            sqlCmdObrForMovEnc.Parameters.Clear();
            sqlCmdObrForMovEnc.Connection = conn;
            try
            {
                // The documents live in a sibling database named after the current one plus
                // "_Docs", reached through three-part naming. With a database "X", the query reads
                // X_Docs..HistDocBin.
                sqlCmdObrForMovEnc.CommandText = string.Format("Select NumeroMov from {0}_Docs..HistDocBin Where Chave=@chave", conn.Database);
                // Documents of an obra are keyed as "O" followed by the obra number. For example,
                // obra 0000000012 maps to the key "O0000000012".
                sqlCmdObrForMovEnc.Parameters.Add("@chave", SqlDbType.VarChar, 100).Value = string.Format("O{0}", numobra);
                daObrForMovEnc = new SqlDataAdapter(sqlCmdObrForMovEnc);
                daObrForMovEnc.Fill(dsObrForMovEnc);
                //bloco de docs

                foreach (DataRow drP in dsObrForMovEnc.Rows)
                {
                    // Rows in HistDocBinDocs are removed per NumeroMov before the HistDocBin rows
                    // are deleted by key, so the keyed rows are still there to be read.
                    cmdTrans.Parameters.Clear();
                    cmdTrans.Parameters.Add("@numeromov", SqlDbType.Int).Value = drP["NumeroMov"];
                    cmdTrans.CommandText = string.Format("Delete from {0}_Docs..HistDocBinDocs where NumeroMov=@numeromov", conn.Database);
                    cmdTrans.ExecuteNonQuery();
                }

                cmdTrans.Parameters.Clear();
                cmdTrans.Parameters.Add("@chave", SqlDbType.VarChar, 100).Value = string.Format("O{0}", numobra);
                cmdTrans.CommandText = string.Format("Delete from {0}_Docs..HistDocBin  where chave=@chave", conn.Database);
                cmdTrans.ExecuteNonQuery();
            }
            catch
            { }
            #endregion

            // When no Obras row was found, the client code and name in the log are empty strings
            // rather than an indexing failure.
            LancLogGeral(conn, cmdTrans, "TB", "E", "", "", "", "", ds.Rows.Count > 0 ? ds.Rows[0]["Cliente"].ToString() : "", string.Format("Eliminação da obra nº{0} do cliente {1}", numobra, ds.Rows.Count > 0 ? ds.Rows[0]["DesCliente"] : ""), "AUTIL", 0, "");

            return strRetMsg;
        }
        #endregion
        #region CriaObra
        /// <summary>
        /// Validates the request, chooses a number, fills defaults and inserts one Obras row
        /// through cmdTrans. It returns the new 10-character number, or an "exp_" message from a
        /// failed check or from the insert.
        /// </summary>
        public string CriaObra(SqlConnection conn, SqlCommand cmdTrans, string ultnumobra , string descricao, string cliente, string descliente, string datainicio, string horainicio, string dataprevista, string horaprevista, string vendedor, string tipoobra, string maquina, string maquinaano, string observacoes, string numrequisicao, int aguardarrequisicao, string estadoobra, string responsavel)
        {
            string strRetMsg = "";

            #region Verificações Requeridas
            // When ConfigObras.MaquinaObrigatorio is "1", a blank or whitespace-only machine stops
            // creation before any other check runs.
            if (ResultaCampo("ConfigObras", "MaquinaObrigatorio", "", "", "", conn).ToString() == "1")
            {
                if (maquina.Trim().Length == 0)
                {
                    strRetMsg = "exp_Tem que preencher a máquina da obra!";
                    return strRetMsg;
                }
            }

            if (maquina.Trim().Length > 0)
            {
                string msgret = "";
                // This runs only when a machine is given. An unknown machine code passes, because
                // SituacaoMaquinas returns true when no row matches.
                if (!SituacaoMaquinas(conn, maquina, ref msgret))
                {
                    strRetMsg = string.Format("exp_{0}", msgret);
                    return strRetMsg;
                }
            }


            // With blnMostraMensagens true, a blocked client makes this return false, and
            // strRetMsg then already holds the "exp_" message.
            if (!Controlo_Doc_Vencidos_SoObras(conn, cliente, "OBRAS", true, ref strRetMsg))
            {
                return strRetMsg;
            }
            #endregion

            // GetProximoCodigo returns the highest numeric NumObra plus one, and that value is
            // then passed through MainMod.Zerar with width 10 and fill "0".
            string strOBNumObra = GetProximoCodigo(conn, "obras", "numobra", "");
            strOBNumObra = MainMod.Zerar(strOBNumObra, 10, "0");
            //evitar problemas com rede no sql
            if (!(strOBNumObra.CompareTo(ultnumobra) > 0))
            {
                // If the generated number does not sort after ultnumobra, the number comes from
                // ultnumobra instead. For example, with "0000000005" generated and ultnumobra
                // "0000000007", the result is 7 + 1 = 8, passed through Zerar again.
                strOBNumObra = (MainMod.drint(ultnumobra) + 1).ToString();
                strOBNumObra = MainMod.Zerar(strOBNumObra, 10, "0");
            }
            //procura tipo de resultado da obra
            string strOBResult = "";
            // TipoPrevisto comes first from the obra type's TabTipoObra row. When that row is
            // missing or its value is blank, the ConfigObras.TipoResult default is used.
            object oReg = ResultaCampo("TabTipoObra", "TipoPrevisto", "Codigo", tipoobra, "", conn);
            if (oReg == null)
            {
                strOBResult = "";
            }
            else
            {
                strOBResult = oReg.ToString();
            }

            if (strOBResult.Trim().Length == 0)
            {
                strOBResult = ResultaCampo("ConfigObras", "TipoResult", "", "", "", conn).ToString();
            }
            //* obter o nome do cliente
            string strNomeCli = descliente;
            // The caller's descliente is kept only when the client is flagged Diversos = "1".
            // Otherwise the stored Clientes.Descricao replaces it.
            if (ResultaCampo("Clientes", "Diversos", "Codigo", cliente, "", conn).ToString() != "1")
            {
                strNomeCli = ResultaCampo("Clientes", "Descricao", "Codigo", cliente, "", conn).ToString();
            }

            //* se não tem horas, coloca horas a 0
            if (horaprevista.Trim().Length == 0)
            {
                // Blank times become "00:00" so the VarChar(5) hour columns always receive a
                // time-shaped value.
                horaprevista = "00:00";
            }
            if (horainicio.Trim().Length == 0)
            {
                horainicio = "00:00";
            }

            #region criar Obra
            StringBuilder strSQL1 = new StringBuilder();
            strSQL1.Append("INSERT into Obras ");
            strSQL1.Append("(NumObra,ValorDebitado,FranquiaTipo,FranquiaNumero,FranquiaData,DataFim,Tipo,Numero,TipoLista,NumeroLista,DataLista,FacPeloOrcamento,UtilizadorCriacao,TipoPrevisto,PasswordRP,Serie,Descricao,Cliente,DesCliente,ClienteTransp,Proprietario,DataInicio,HoraInicio, DataPrevista,HoraPrevista, Orcamentado,Material,Servico,Revisao,UnidadeFase,Franquia, Observa,Maquina,MaquinaAno,Vendedor,NumeroDocOrcamento,AnoDocOrcamento,TipoObra,Cambio,ContaRazaoAnalitica,CCusto,PocSnc,ObraTotalmenteExecutada,CriadapeloRP,AguardarRequisicao,NumRequisicao,DataSys, Estado, Responsavel)");
            strSQL1.Append(" VALUES ");
            strSQL1.Append("(@NumObra,@ValorDebitado,@FranquiaTipo,@FranquiaNumero,@FranquiaData,@DataFim,@Tipo,@Numero,@TipoLista,@NumeroLista,@DataLista,@FacPeloOrcamento,@UtilizadorCriacao,@TipoPrevisto,@PasswordRP,@Serie,@Descricao,@Cliente,@DesCliente,@ClienteTransp,@Proprietario,@DataInicio,@HoraInicio, @DataPrevista,@HoraPrevista,@Orcamentado,@Material,@Servico,@Revisao,@UnidadeFase,@Franquia, @Observa,@Maquina,@MaquinaAno,@Vendedor,@NumeroDocOrcamento,@AnoDocOrcamento,@TipoObra,@Cambio,@ContaRazaoAnalitica,@CCusto,@PocSnc,@ObraTotalmenteExecutada,@CriadapeloRP,@AguardarRequisicao,@NumRequisicao,getdate(), @Estado, @Responsavel)");
            // Most columns are fixed defaults, such as empty strings, zero money values, "N" flags
            // and "SNC". Proprietario repeats the client code. DataSys is set by getdate() on the
            // server.
            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = strSQL1.ToString();
            cmdTrans.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = strOBNumObra;
            cmdTrans.Parameters.Add("@ValorDebitado", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@TipoPrevisto", SqlDbType.VarChar, 3).Value = strOBResult;
            cmdTrans.Parameters.Add("@FranquiaTipo", SqlDbType.VarChar, 3).Value = "";
            cmdTrans.Parameters.Add("@FranquiaNumero", SqlDbType.VarChar, 8).Value = "";
            cmdTrans.Parameters.Add("@FranquiaData", SqlDbType.VarChar, 10).Value = "";
            cmdTrans.Parameters.Add("@DataFim", SqlDbType.VarChar, 10).Value = "";
            cmdTrans.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = "";
            cmdTrans.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = "";
            cmdTrans.Parameters.Add("@TipoLista", SqlDbType.VarChar, 3).Value = "";
            cmdTrans.Parameters.Add("@NumeroLista", SqlDbType.VarChar, 8).Value = "";
            cmdTrans.Parameters.Add("@DataLista", SqlDbType.VarChar, 10).Value = "";
            cmdTrans.Parameters.Add("@FacPeloOrcamento", SqlDbType.VarChar, 1).Value = "N";
            cmdTrans.Parameters.Add("@UtilizadorCriacao", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
            cmdTrans.Parameters.Add("@PasswordRP", SqlDbType.Text).Value = MainMod.passRP;
            cmdTrans.Parameters.Add("@Serie", SqlDbType.VarChar, 1).Value = "";
            cmdTrans.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = descricao;
            cmdTrans.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
            cmdTrans.Parameters.Add("@DesCliente", SqlDbType.VarChar, 50).Value = strNomeCli;
            cmdTrans.Parameters.Add("@ClienteTransp", SqlDbType.VarChar, 10).Value = "";
            cmdTrans.Parameters.Add("@Proprietario", SqlDbType.VarChar, 10).Value = cliente;
            cmdTrans.Parameters.Add("@DataInicio", SqlDbType.VarChar, 10).Value = datainicio;
            cmdTrans.Parameters.Add("@HoraInicio", SqlDbType.VarChar, 5).Value = horainicio;
            cmdTrans.Parameters.Add("@DataPrevista", SqlDbType.VarChar, 10).Value = dataprevista;
            cmdTrans.Parameters.Add("@HoraPrevista", SqlDbType.VarChar, 5).Value = horaprevista;
            cmdTrans.Parameters.Add("@Orcamentado", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@Material", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@Servico", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@Revisao", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@UnidadeFase", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@Franquia", SqlDbType.Money).Value = 0;
            cmdTrans.Parameters.Add("@Observa", SqlDbType.Text).Value = observacoes;
            cmdTrans.Parameters.Add("@Maquina", SqlDbType.VarChar, 12).Value = maquina;
            cmdTrans.Parameters.Add("@MaquinaAno", SqlDbType.VarChar, 4).Value = maquinaano;
            cmdTrans.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            cmdTrans.Parameters.Add("@NumeroDocOrcamento", SqlDbType.VarChar, 8).Value = "";
            cmdTrans.Parameters.Add("@AnoDocOrcamento", SqlDbType.VarChar, 4).Value = "";
            cmdTrans.Parameters.Add("@TipoObra", SqlDbType.VarChar, 2).Value = tipoobra;
            cmdTrans.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = m_gstrCambio;
            cmdTrans.Parameters.Add("@ContaRazaoAnalitica", SqlDbType.VarChar, 2).Value = "";
            cmdTrans.Parameters.Add("@CCusto", SqlDbType.VarChar, 3).Value = "";
            cmdTrans.Parameters.Add("@PocSnc", SqlDbType.VarChar, 3).Value = "SNC";
            cmdTrans.Parameters.Add("@ObraTotalmenteExecutada", SqlDbType.VarChar, 1).Value = "N";
            cmdTrans.Parameters.Add("@CriadapeloRP", SqlDbType.SmallInt).Value = 0;
            cmdTrans.Parameters.Add("@AguardarRequisicao", SqlDbType.SmallInt).Value = aguardarrequisicao;
            cmdTrans.Parameters.Add("@NumRequisicao", SqlDbType.VarChar, 50).Value = numrequisicao;
            cmdTrans.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = estadoobra;
            cmdTrans.Parameters.Add("@Responsavel", SqlDbType.VarChar, 4).Value = responsavel;
            #endregion

            // The insert is the only step wrapped in try. On success the method returns the number
            // actually used, which may differ from the caller's ultnumobra + 1.
            try
            {
                cmdTrans.ExecuteNonQuery();
                strRetMsg = strOBNumObra;
            }
            catch (Exception exc)
            {
                strRetMsg = string.Format("exp_{0}", exc.Message);
            }
            return strRetMsg;
        }
        #endregion
        /// <summary>
        /// Builds a 12-digit local timestamp as yy MM dd HH mm ss. The year is written as the
        /// offset from 2000, and each part is left-padded to two digits; for example, month 3
        /// becomes "03".
        /// </summary>
        public string ETimeStamp()
        {
            DateTime d = DateTime.Now;

            string yy = (d.Year-2000).ToString();

            return String.Format("{0}{1}{2}{3}{4}{5}",
                yy.PadLeft(2, '0'),
                d.Month.ToString().PadLeft(2, '0'),
                d.Day.ToString().PadLeft(2, '0'),
                d.Hour.ToString().PadLeft(2, '0'),
                d.Minute.ToString().PadLeft(2, '0'),
                d.Second.ToString().PadLeft(2, '0')
            );
        }
        #endregion

        #region Máquinas
        /// <summary>
        /// Inserts one TabMaquinas row through cmdTrans. It returns the code actually stored, which
        /// may be generated, or an "exp_" message.
        /// </summary>
        public string CriaMaquina(SqlConnection conn, SqlCommand cmdTrans, string codigo, string descricao, string marca, string modelo, string motor)
        {
            string strRetMsg = "";

            // The current year as four digits drives every generated code. Generated codes are 12
            // characters: the year followed by 8 digits.
            string strCodAno = System.DateTime.Now.Year.ToString();
            string strcodigo = codigo;
            // A supplied code longer than 12 characters is replaced by a generated one. Codes of
            // 12 characters or fewer are kept, and then only the duplicate loop below can replace
            // them.
            if(strcodigo.Trim().Length>12)
            {
                // The filter limits the maximum to 12-character codes starting with this year.
                // Because the whole code is converted to a number, an existing 202400000041 makes
                // the next value 202400000042.
                strcodigo = GetProximoCodigo(conn, "TabMaquinas", "Codigo", string.Format(" and substring(Codigo,1,4)='{0}' and len(Codigo)=12 ", strCodAno));
                if(strcodigo.Trim().Equals("1"))
                {
                    // A result of "1" means no code matched the filter, so the first code is built
                    // as the year followed by Zerar("1", 8, "0").
                    strcodigo = String.Format("{0}{1}",strCodAno, MainMod.Zerar(strcodigo,8,"0"));
                }
            }
            //verificar se número repetido
            //1 - proximo valor
            //2 - proximo valor
            //3 - mensagem
            int intTentativas = 0;
            SqlCommand sqlCmdA;
            do
            {
                sqlCmdA = new SqlCommand();
                sqlCmdA.Connection = conn;
                // The loop checks whether the current code already exists. A free code breaks out
                // at once, so a supplied, unused code is stored unchanged.
                sqlCmdA.CommandText = "Select count(*) as conta from TabMaquinas with(nolock) Where Codigo=@cod";
                sqlCmdA.Parameters.Add("@cod", SqlDbType.VarChar, 12).Value = strcodigo;
                int intconta = (int)sqlCmdA.ExecuteScalar();
                if (intconta <= 0)
                {
                    //se não existe, sai e vai criando a máquina nova
                    break;
                }
                else
                {
                    // The counter allows at most three lookups. It starts at 0 and is raised after
                    // each regeneration, so the third duplicate found returns the "exp_" message
                    // with the last code tried.
                    if (intTentativas >= 2)
                    {
                        strRetMsg = string.Format("exp_Código de máquina já existente ({0})", strcodigo);
                        return strRetMsg;
                    }
                    // A replacement code is built from the year and GetProximoCodigo's next value,
                    // and then checked again on the next pass.
                    strcodigo = String.Format("{0}{1}", strCodAno, MainMod.Zerar(GetProximoCodigo(conn, "TabMaquinas", "Codigo", string.Format(" and substring(Codigo,1,4)='{0}' and len(Codigo)=12 ", strCodAno)), 8, "0"));
                    intTentativas++;
                }
            } while (true);

            #region criar Máquina
            StringBuilder strSQL1 = new StringBuilder();
            strSQL1.Append("INSERT INTO TabMaquinas (Codigo, Descricao, Ano, Motor, Carrocaria, Peso, Pneumaticos, Cilindrada, Utilizador, DataSys, Marca, Modelo, Cor, Situacao, SituacaoObserva, TipoMaquina, DataRegisto, AvisoEmail, AvisoSMS) VALUES (@Codigo, @Descricao, @Ano, @Motor, @Carrocaria, @Peso, @Pneumaticos, @Cilindrada, @Utilizador, getdate(), @Marca, @Modelo, @Cor, @Situacao, @SituacaoObserva, @TipoMaquina, @DataRegisto, @AvisoEmail, @AvisoSMS ) ");
            // Only the code, description, make, model, engine and user come from input. Every
            // other column gets an empty string or 0, and DataSys comes from getdate().
            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = strSQL1.ToString();
            cmdTrans.Parameters.Add("@Codigo", SqlDbType.VarChar, 12).Value = strcodigo;
            cmdTrans.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = descricao;
            cmdTrans.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = "";
            cmdTrans.Parameters.Add("@Motor", SqlDbType.VarChar, 20).Value = motor;
            cmdTrans.Parameters.Add("@Carrocaria", SqlDbType.VarChar, 20).Value = "";
            cmdTrans.Parameters.Add("@Peso", SqlDbType.VarChar, 20).Value = "";
            cmdTrans.Parameters.Add("@Pneumaticos", SqlDbType.VarChar, 20).Value = "";
            cmdTrans.Parameters.Add("@Cilindrada", SqlDbType.VarChar, 20).Value = "";
            cmdTrans.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
            cmdTrans.Parameters.Add("@Marca", SqlDbType.VarChar, 50).Value = marca;
            cmdTrans.Parameters.Add("@Modelo", SqlDbType.VarChar, 50).Value = modelo;
            cmdTrans.Parameters.Add("@Cor", SqlDbType.VarChar, 20).Value = "";
            cmdTrans.Parameters.Add("@Situacao", SqlDbType.VarChar, 1).Value = "";
            cmdTrans.Parameters.Add("@SituacaoObserva", SqlDbType.Text).Value = "";
            cmdTrans.Parameters.Add("@TipoMaquina", SqlDbType.VarChar, 3).Value = "";
            cmdTrans.Parameters.Add("@DataRegisto", SqlDbType.VarChar, 10).Value = "";
            cmdTrans.Parameters.Add("@AvisoEmail", SqlDbType.SmallInt).Value = 0;
            cmdTrans.Parameters.Add("@AvisoSMS", SqlDbType.SmallInt).Value = 0;
            cmdTrans.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = "";
            #endregion

            // The insert is the only step wrapped in try, so a failure there becomes an "exp_"
            // message instead of an exception.
            try
            {
                cmdTrans.ExecuteNonQuery();
                strRetMsg = strcodigo;
            }
            catch (Exception exc)
            {
                strRetMsg = string.Format("exp_{0}", exc.Message);
            }
            return strRetMsg;
        }
        #endregion

        #region Controlo Doc Vencidos SO OBRAS
        /// <summary>
        /// Decides whether overdue debit balances block this client. It returns false and sets
        /// retmsg only when the sum is positive, DocVencBloqueiaObras is 1, strTipoMov is "OBRAS"
        /// and blnMostraMensagens is true. In every other case, including an unknown client, it
        /// returns true and leaves retmsg untouched.
        /// </summary>
        public bool Controlo_Doc_Vencidos_SoObras(SqlConnection conn, string strCliente, string strTipoMov, bool blnMostraMensagens, ref string retmsg)
        {
            bool blnRetorno = true;
            decimal decValor = 0;
            string strValorSQL = "";
            string strVencido = "";
            DateTime dtVencido = new DateTime();
            string strMsg = "";


            StringBuilder strWhereSQL = new StringBuilder();
            string strCLiPrinc = "";

            int intDiasTol = 0;

            // The balance filter is built as literal SQL text, so the client code goes through
            // TextoSql to double any single quote.
            strWhereSQL.AppendFormat(" Codigo='{0}'", TextoSql(strCliente));
            strCLiPrinc = "";

            #region verifica se o cliente tem mais cliemtes associados, para se calcular o total
            DataTable dsSQL_all = new DataTable();

            SqlCommand sqlCmdA = new SqlCommand();
            sqlCmdA.Connection = conn;
            // This finds the main client of a group, whether strCliente is itself the main client
            // or one of its sub-clients. If neither matches, strCLiPrinc stays empty.
            sqlCmdA.CommandText = "Select Top 1 Cliente from SubClientes With (NoLock) where (Cliente=@cliente or SubCliente=@cliente) ";
            sqlCmdA.Parameters.Add("@cliente", SqlDbType.VarChar).Value = strCliente ?? "";

            SqlDataAdapter da = new SqlDataAdapter(sqlCmdA);
            da.Fill(dsSQL_all);
            if (dsSQL_all.Rows.Count > 0)
            {
                strCLiPrinc = dsSQL_all.Rows[0]["Cliente"].ToString();
            }

            //em caso de baixa dos dív vencidos aos clientes associados, apenas faz o controlo dos associados, nunca o geral do cliente superior
            sqlCmdA.Parameters.Clear();
            // Only sub-clients flagged 'CP' widen the check. When none exist, the filter stays on
            // strCliente alone.
            sqlCmdA.CommandText = "Select SubCliente,CtrlDocVenc from SubClientes With (NoLock) where Cliente=@cliprinc and CtrlDocVenc='CP' ";
            sqlCmdA.Parameters.Add("@cliprinc", SqlDbType.VarChar).Value = strCLiPrinc;
            dsSQL_all = new DataTable();
            da = new SqlDataAdapter(sqlCmdA);
            da.Fill(dsSQL_all);
            if (dsSQL_all.Rows.Count > 0)
            {
                strWhereSQL = new StringBuilder();
                // With 'CP' sub-clients, both the balance filter and the Clientes settings read
                // below switch to the main client. The filter becomes "(Codigo='main' or
                // Codigo='sub1' ...)".
                strCliente = strCLiPrinc;
                strWhereSQL.AppendFormat(" (Codigo='{0}'", TextoSql(strCLiPrinc));

                foreach (DataRow drS in dsSQL_all.Rows)
                {
                    strWhereSQL.AppendFormat(" or Codigo='{0}'", TextoSql(drS["SubCliente"]));
                }
                strWhereSQL.Append(")  ");
            }
            #endregion

            DataTable dsSQL = new DataTable();
            sqlCmdA = new SqlCommand();
            sqlCmdA.Connection = conn;
            sqlCmdA.CommandText = "Select DocVencRecebeAviso,DocVencDiasControlo,DocVencBloqueiaFacturas,DocVencBloqueiaGuias,DocVencNumMaxGuias,DocVencBloqueiaDevolucoes,DocVencVPronto_NA,DocVencRecebimentos,DocVencBloqueiaObras from Clientes with (nolock) where Codigo=@cliente";
            sqlCmdA.Parameters.Add("@cliente", SqlDbType.VarChar).Value = strCliente ?? "";
            da = new SqlDataAdapter(sqlCmdA);
            da.Fill(dsSQL);
            if (dsSQL.Rows.Count > 0)
            {
                // A blank strTipoMov combined with DocVencRecebeAviso = 0 skips the check. Any
                // non-blank strTipoMov always goes on to the balance sum.
                if (strTipoMov.Trim().Length == 0 && MainMod.drint(dsSQL.Rows[0]["DocVencRecebeAviso"]) == 0)
                {
                }
                else
                {
                    dtVencido = MainMod.drDateTime(Get_DataSysServer(conn));
                    // The cutoff is the server date minus DocVencDiasControlo days. For example,
                    // with 30, only documents due 30 or more days before the server date count as
                    // overdue.
                    strVencido = dtVencido.AddDays(MainMod.drint(dsSQL.Rows[0]["DocVencDiasControlo"])*-1).ToString("yyyy-MM-dd");

                    strValorSQL = String.Format(" and DataVenc<='{0}'", strVencido);

                    // The sum counts only documents with a positive SaldoDoc and Afecta 'D+' that
                    // fall due on or before the cutoff. The sum is passed through
                    // MainMod.drdecimal before the comparison with 0.
                    decValor = MainMod.drdecimal(MainMod.GetFieldValue(conn, String.Format("Select Sal=sum(SaldoDoc) from MovCliente with (nolock) where {0} and SaldoDoc>0 and Afecta='D+' {1}", strWhereSQL, strValorSQL)));
                    if (decValor > 0)
                    {
                        if (MainMod.drint(dsSQL.Rows[0]["DocVencBloqueiaObras"]) == 1 && strTipoMov.Trim() == "OBRAS")
                        {
                            if (blnMostraMensagens)
                            {
                                strMsg = "exp_Não pode Movimentar Obras para este Cliente";
                            }
                        }
                    }
                }
            }

            // The message is the only signal for a block. A block found while blnMostraMensagens
            // is false sets no message, so the method still returns true.
            if (strMsg.Trim().Length > 0)
            {
                blnRetorno = false;
                retmsg = strMsg;
            }
            return blnRetorno;
        }

        private static string TextoSql(object valor)
        {
            // Convert.ToString turns a null into an empty string, and each ' is doubled for use
            // inside a quoted SQL literal. For example, a'b becomes a''b.
            return Convert.ToString(valor).Replace("'", "''");
        }
        #endregion
        #region Situaçãos Máquinas
        /// <summary>
        /// Verificar Situação Máquinas
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="maquina"></param>
        /// <returns></returns>
        public bool SituacaoMaquinas(SqlConnection conn, string maquina, ref string msgret)
        {
            // Blocking happens only when the machine exists, has a non-empty Situacao and that
            // situation's TabSituacao.Movimenta is "0". A missing machine or a blank situation
            // returns true.
            bool blnretorno = true;
            DataTable dsSQL = new DataTable();

            SqlCommand sqlCmdA = new SqlCommand();
            sqlCmdA.Connection = conn;
            sqlCmdA.CommandText = "Select Situacao,SituacaoObserva from TabMaquinas with(nolock) Where Codigo=@codigo";
            sqlCmdA.Parameters.Add("@codigo", SqlDbType.VarChar).Value = maquina;

            SqlDataAdapter da = new SqlDataAdapter(sqlCmdA);
            da.Fill(dsSQL);
            if (dsSQL.Rows.Count > 0)
            {
                if (dsSQL.Rows[0]["Situacao"].ToString() != "")
                {
                    if (ResultaCampo("TabSituacao", "Movimenta", "Codigo", dsSQL.Rows[0]["Situacao"].ToString(), "", conn).ToString() == "0")
                    {
                        // The message carries the machine code and its SituacaoObserva text,
                        // separated by a newline. CriaObra prefixes it with "exp_".
                        msgret = string.Format("Não pode movimentar a máquina {0}\nObservação:{1}", maquina, dsSQL.Rows[0]["SituacaoObserva"]);
                        blnretorno = false;
                    }
                }
            }
            return blnretorno;
        }
        #endregion

        #region Numerações

        #region GetProximoNumeroDOC
        /// <summary>
        /// Computes the next Numero for a Tipo and year in MovProcessos as the numeric maximum plus
        /// one, passed through Zerar with width 10. An empty set yields "1" before the Zerar call.
        /// </summary>
        public string GetProximoNumeroPROC(SqlConnection conn, string strTipo, string strAno, SqlTransaction trans)
        {
            string strNovoProcesso = "0";
            SqlCommand cmdMax;
            cmdMax = new SqlCommand();
            cmdMax.Connection = conn;
            // A given transaction is attached to the command, as ADO.NET requires when the
            // connection already has a local transaction open.
            if (trans != null)
            {
                cmdMax.Transaction = trans;
            }

            // The query ignores non-numeric Numero values through isnumeric and compares the rest
            // numerically. For example, "9" and "10" give a maximum of 10, not "9".
            cmdMax.CommandText = string.Format("select Top 1 MReturn=IsNull( Max(convert(numeric,Numero)),0) from MovProcessos With (NoLock) where Tipo=@tipo and isnumeric(Numero)=1 and ano=@ano");
            cmdMax.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
            cmdMax.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;

            SqlDataReader lrdr_A;
            lrdr_A = cmdMax.ExecuteReader();
            if (lrdr_A.Read())
            {
                strNovoProcesso = MainMod.drlong(lrdr_A["MReturn"]).ToString();
            }
            lrdr_A.Close();
            cmdMax.Dispose();

            strNovoProcesso = (MainMod.drlong(strNovoProcesso) + 1).ToString();
            return MainMod.Zerar(strNovoProcesso, 10, "0");
        }
        /// <summary>
        /// Outros Documentos em que necessite um numerador
        /// </summary>
        /// <returns></returns>
        public string GetProximoCodigo(SqlConnection Conn, string strTabela, string strCampo, string srtSqlAdicional)
        {
            // The no-transaction overload, used by every caller in this file.
            return GetProximoCodigo(Conn, strTabela, strCampo, srtSqlAdicional, null);
        }

        /// <summary>
        /// Returns the next numeric value of strCampo in strTabela as an unpadded string.
        /// srtSqlAdicional is appended after the WHERE clause as raw text, so it must be empty or
        /// begin with " and ".
        /// </summary>
        public string GetProximoCodigo(SqlConnection Conn, string strTabela, string strCampo, string srtSqlAdicional, SqlTransaction trans)
        {
            string strNovoCodigo = "0";
            SqlCommand cmdMax;
            cmdMax = new SqlCommand();
            cmdMax.Connection = Conn;
            if (trans != null)
            {
                cmdMax.Transaction = trans;
            }
            // Table, column and extra filter are put into the SQL text directly, not bound as
            // parameters. Only rows whose column passes isnumeric count. For example, codes "7",
            // "12" and "A3" give a maximum of 12.
            cmdMax.CommandText = string.Format("select MReturn=IsNull( Max(convert(numeric,{0})),0) from {1} With (NoLock) where isnumeric({2})=1 {3}", strCampo, strTabela, strCampo, srtSqlAdicional);
            SqlDataReader lrdr_A;
            lrdr_A = cmdMax.ExecuteReader();
            if (lrdr_A.Read())
            {
                strNovoCodigo = MainMod.drlong(lrdr_A["MReturn"]).ToString();
            }
            lrdr_A.Close();
            // IsNull turns an empty result into 0, so the first code in a table or filtered set is
            // "1". CriaMaquina relies on that value to detect an empty year.
            strNovoCodigo = (MainMod.drlong(strNovoCodigo) + 1).ToString();
            return strNovoCodigo;
        }
        #endregion

        #endregion

    }
}
