using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Xml.Serialization;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cAwVendedor
    {
        /// <summary>
        /// This imports one device database, read from the server folder, into the SQL Server
        /// database given by s, db, u and p. It returns "ok" or an "exp_" message and never throws.
        /// It runs in this order: licence and device check, machines, works, photos, work lines,
        /// action lines, then notes and their sales. Each later stage relies on the device ids
        /// rewritten by the earlier ones.
        /// </summary>
        public string ServicosToSQL(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp,
                                    string did, string db_filename, string utilizador,
                                    string  ultnumobra)
        {
            // A zero pp is refused before the licence is even read.
            if (pp == 0)
            {
                return "exp_Não Autorizado";
            }
            String _ls = ls;
            //licença
            try
            {
                FenraTroLic lc = new FenraTroLic();
                LicencasMan.Licenca_File lf = lc.LicInfo(154826, _ls, lu, lp);
                LicencasMan.Aplicacao c = null;
                c = lf.Lic.GetAplicacao("AWV963");
                if (c != null)
                {
                    // This is an ordinal text comparison against today's yyyy-MM-dd. It orders
                    // dates correctly only when DataFimContrato is written in the same form. A
                    // contract ending today is still accepted, because only a strictly earlier
                    // date compares below zero.
                    if (c.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return String.Format("exp_Contrato Expirado a {0}", c.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
                if (!lf.Lic.ExisteImeiApp("AWV963", did))
                {
                    return String.Format("exp_Equipamento não registado ( {0} )!", did);
                }

            }
            catch (Exception __ex)
            {
                // Licence failures of any kind come back as an "exp_" string, not an exception.
                // Callers detect failure by that prefix throughout.
                return String.Format("exp_{0}", __ex.Message);

            }
            return ServicosToSQL0(pp, s, db, u, p, db_filename, utilizador, ultnumobra);
        }

        /// <summary>
        /// What ServicosToSQL does once the licence check above lets it through.
        /// </summary>
        private string ServicosToSQL0(int pp, string s, string db, string u, string p, string db_filename, string utilizador, string ultnumobra)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbecra = new StringBuilder();
            String vRetorno = "ok";

            string vBasePath = MainMod.GetServerBasePath();
            string vOrigemSQLITE = string.Format(@"{0}\{1}", vBasePath, db_filename);
            // The file name comes from the caller, so it must resolve inside the server base
            // folder before it is opened or later deleted.
            if (!FicheiroDentroDaPasta(vBasePath, vOrigemSQLITE))
            {
                return String.Format("exp_Ficheiro inválido ( {0} )!", db_filename);
            }
            MainMod.LimpaPlicasInSQLiteDB(vOrigemSQLITE, "", "");

            SqlConnection cn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // This second connection is outside oT. It serves the lookups and the control-table
            // reads, which therefore do not see uncommitted work done on cn.
            SqlConnection cnCtrl = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            SQLiteConnection cnSqlite = new SQLiteConnection(MainMod.ConnStrDB(vOrigemSQLITE));
            DateTime Entrada = DateTime.Now;
            // One GUID per run tags every AndroidImportIDCtrl row written below, so the rows of a
            // single import can be grouped.
            string v_session = System.Guid.NewGuid().ToString();
            // Only these two pp values run the import. Any other non-zero value skips everything
            // below, leaves the SQLite file in place and returns "ok".
            if ((pp == 784512) || (pp == 451263))
            {
                cn.Open();
                // Every server write made through c0 or passed oT joins this transaction, and the
                // whole import commits or rolls back as one.
                SqlTransaction oT = cn.BeginTransaction();
                cnSqlite.Open();
                cnCtrl.Open();

                FenraTroGest gs = new FenraTroGest();
                gs.Init(s, db, u, p, utilizador, "");

                //cria maquinas caso necessario
                SQLiteCommand sc = new SQLiteCommand(cnSqlite);
                try
                {
                    sc.CommandText = "Select * from ObrasServicos ORDER BY NumRegisto";
                    SQLiteDataAdapter da = new SQLiteDataAdapter(sc);
                    DataTable dtObrasServicos = new DataTable();

                    // The control table is created on cnCtrl, outside oT, so its creation is not
                    // undone by a rollback.
                    MainMod.CriaAndroidImportIDCtrl_Table(cnCtrl);
                    String vRetObra = "";

                    SqlCommand c0 = new SqlCommand();
                    c0.Transaction = oT;
                    c0.Connection = cn;

                    // Machines are imported before works. Rewriting ObrasServicos.Maquina to the
                    // server code lets CriaObra and the Obras update below use server machine
                    // numbers instead of device codes.
                    sc.CommandText = "Select * from TabMaquinas ORDER BY NumRegisto ";
                    DataTable dtMaquinas = new DataTable();
                    // The adapter was built on sc while it held the ObrasServicos query, but Fill
                    // runs whatever sc.CommandText holds now. This fill therefore reads
                    // TabMaquinas.
                    da.Fill(dtMaquinas);
                    if (dtMaquinas.Rows.Count > 0)
                    {
                        foreach (DataRow x in dtMaquinas.Rows)
                        {

                            String v_Codigo = x["Codigo"].ToString();
                            String v_Descricao = x["Descricao"].ToString();
                            String v_Motor = x["Motor"].ToString();
                            String v_Marca = x["Marca"].ToString();


                            String v_Modelo = x["Modelo"].ToString();

                            String v_numnota = x["NumNota"].ToString();
                            String v_numobra = x["NumObra"].ToString();

                            // c0 is reused for every server command in this method, so its
                            // parameters are cleared before each new statement.
                            c0.Transaction = oT;
                            try
                            {
                                String vocret = gs.CriaMaquina(cnCtrl, c0, v_Codigo, v_Descricao, v_Marca, v_Modelo, v_Motor);
                                // A machine that cannot be created aborts the whole import through
                                // the outer catch. No partial machine list is kept.
                                if (vocret.StartsWith("exp_"))
                                {
                                    throw new Exception(vocret);
                                }
                                else
                                {
                                  
                                    // The device rows that referenced the device machine code now
                                    // point to the server code. The machine year is blanked along
                                    // with it.
                                    sc.CommandText = "Update ObrasServicos Set Maquina=@nummaquina, MaquinaAno='' where Maquina=@codigo";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codigo", DbType.String).Value = v_Codigo;
                                    sc.Parameters.Add("@nummaquina", DbType.String).Value = vocret;
                                    sc.ExecuteNonQuery();

                                    c0.Parameters.Clear();
                                    c0.CommandText = "INSERT INTO MovNotasServ_Maq (NumNotaServico, NumObra, Codigo, Descricao, Marca, Modelo, Motor, Utilizador, DataSys) " +
                                        "VALUES (@NumNotaServico, @NumObra, @Codigo, @Descricao, @Marca, @Modelo, @Motor, @Utilizador, getdate()) ";
                                    c0.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = v_numnota;
                                    c0.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = v_numobra;
                                    c0.Parameters.Add("@Codigo", SqlDbType.VarChar, 12).Value = vocret;
                                    c0.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = v_Descricao;
                                    c0.Parameters.Add("@Marca", SqlDbType.VarChar, 50).Value = v_Marca;
                                    c0.Parameters.Add("@Modelo", SqlDbType.VarChar, 50).Value = v_Modelo;
                                    c0.Parameters.Add("@Motor", SqlDbType.VarChar, 20).Value = v_Motor;
                                    c0.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = gs.gstrUtilizador;

                                    c0.ExecuteNonQuery();

                                    c0.Parameters.Clear();
                                    // This records that device code v_Codigo became server machine
                                    // vocret in this session.
                                    c0.CommandText = "Insert into AndroidImportIDCtrl (id,ret,origem,session) VALUES (@id,@ret,'MAQ', @session)";
                                    c0.Parameters.Clear();
                                    c0.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = v_Codigo;
                                    c0.Parameters.Add("@ret", SqlDbType.VarChar, 50).Value = vocret;
                                    c0.Parameters.Add("@session", SqlDbType.VarChar, 50).Value = v_session;
                                    c0.ExecuteNonQuery();
                                    vRetObra = v_numobra;
                                }
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                        }
                    }


                    // The parameters from the last machine update are still on sc and must go
                    // before the select runs.
                    sc.Parameters.Clear();
                    sc.CommandText = "Select * from ObrasServicos ORDER BY NumRegisto";
                    da = new SQLiteDataAdapter(sc);
                    da.Fill(dtObrasServicos);


                    if (dtObrasServicos.Rows.Count > 0)
                    {
                        foreach (DataRow x in dtObrasServicos.Rows)
                        {
                            Int32 v_numregisto = MainMod.drint(x["numregisto"]);
                            // Device ids are upper-cased here and in every later loop, so the
                            // mapping lookup and the id rewrites compare in the same case.
                            string v_id = x["id"].ToString().ToUpper();
                            String v_descricao = x["descricao"].ToString();
                            String v_cliente = x["Cliente"].ToString();
                            String v_descliente = x["DesCliente"].ToString();

                            string v_Dataini = x["DataInicio"].ToString();
                            string v_Horaini = x["HoraInicio"].ToString();
                            String @v_DataPrevista = x["DataPrevista"].ToString();
                            string v_HoraPrevista = x["HoraPrevista"].ToString();
                            String v_vendedor = x["Vendedor"].ToString();
                            String v_Tipoobra = x["TipoObra"].ToString();

                            String v_Maquina = x["Maquina"].ToString();


                            String v_MaquinaAno = x["MaquinaAno"].ToString();

                            String v_Observacoes = x["Observacoes"].ToString();

                            String v_NumRequisicao = x["NumRequisicao"].ToString();

                            Int32 v_AguardarReq = MainMod.drint(x["AguardarRequisicao"]);

                            String v_Codigo = x["Codigo"].ToString();

                            String v_Estado = x["Estado"].ToString();

                            String v_Responsavel = x["Responsavel"].ToString();


                            // The order of preference is: an id already mapped in an earlier
                            // import, then a Codigo the device already holds, and only then a new
                            // work. A device id that was already mapped is never created twice.
                            String _Codigo = MainMod.CheckAndroidImportIDCtrl(cnCtrl, v_id);

                            if (_Codigo.Trim().Length == 0)
                            {
                                if (v_Codigo.Trim().Length > 0) _Codigo = v_Codigo;
                            }


                            c0.Transaction = oT;
                            try
                            {
                                if (_Codigo.Trim().Length == 0)
                                {
                                    String v_numobra = gs.CriaObra(cnCtrl, c0, ultnumobra,
                                    v_descricao,
                                    v_cliente,
                                    v_descliente,
                                    v_Dataini,
                                    v_Horaini,
                                    v_DataPrevista,
                                    v_HoraPrevista,
                                    v_vendedor,
                                    v_Tipoobra,
                                    v_Maquina,
                                    v_MaquinaAno,
                                    v_Observacoes,
                                    v_NumRequisicao,
                                    v_AguardarReq,
                                    v_Estado,
                                    v_Responsavel);
                                    // A work that fails to be created does not abort the import.
                                    // Its message, without the "exp_" prefix, is stored on the
                                    // device row, and its child rows keep the device id.
                                    if (v_numobra.StartsWith("exp_"))
                                    {
                                        sc.CommandText = "Update ObrasServicos Set SyncStatus=@syncstatus where numregisto=@numregisto";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                        sc.Parameters.Add("@syncstatus", DbType.String).Value = v_numobra.Substring(4);
                                        sc.ExecuteNonQuery();

                                    }
                                    else
                                    {
                                        // From here on, every device table that refers to this
                                        // work by its device id is rewritten to the new server
                                        // number. This must finish before the photo, MovObras,
                                        // MovAcoes and MovNotas loops below, which send those ids
                                        // to the server as work numbers.
                                        sc.CommandText = "Update ObrasServicos Set Codigo=@codigo where numregisto=@numregisto";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                        sc.Parameters.Add("@codigo", DbType.String).Value = v_numobra;
                                        sc.ExecuteNonQuery();

                                        ////Update SQLite
                                        sc.CommandText = "Update MovObrasFotos Set id=@codobra where id=@id ";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@codobra", DbType.String).Value = v_numobra;
                                        sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                        sc.ExecuteNonQuery();

                                        sc.CommandText = "Update TabMaquinas Set NumObra=@codobra where numobra=@id ";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@codobra", DbType.String).Value = v_numobra;
                                        sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                        sc.ExecuteNonQuery();


                                        sc.CommandText = "Update MovAcoes Set id=@codobra where id=@id ";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@codobra", DbType.String).Value = v_numobra;
                                        sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                        sc.ExecuteNonQuery();

                                        sc.CommandText = "Update MovNotas Set NumObra=@codobra where numobra=@id ";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@codobra", DbType.String).Value = v_numobra;
                                        sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                        sc.ExecuteNonQuery();


                                        sc.CommandText = "Update MovObras Set id=@codobra where id=@id ";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@codobra", DbType.String).Value = v_numobra;
                                        sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                        sc.ExecuteNonQuery();

                                        c0.Parameters.Clear();
                                        // The mapping row is written inside oT, so a rollback
                                        // forgets it and a later import will try to create the
                                        // work again.
                                        c0.CommandText = "Insert into AndroidImportIDCtrl (id,ret,origem,session) VALUES (@id,@ret,'OBRAS', @session)";
                                        c0.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = v_id;
                                        c0.Parameters.Add("@ret", SqlDbType.VarChar, 50).Value = v_numobra;
                                        c0.Parameters.Add("@session", SqlDbType.VarChar, 50).Value = v_session;
                                        c0.ExecuteNonQuery();
                                        vRetObra = v_numobra;
                                    }
                                }
                                else
                                {
                                    sc.CommandText = "Update ObrasServicos Set Codigo=@codigo where numregisto=@numregisto";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                    sc.Parameters.Add("@codigo", DbType.String).Value = _Codigo;
                                    sc.ExecuteNonQuery();
                                    vRetObra = _Codigo;

                                    c0.Parameters.Clear();
                                    // For an existing work, only a changed machine is written, and
                                    // the machine year is cleared with it.
                                    c0.CommandText = "UPDATE Obras Set Maquina=@maquina, MaquinaAno='' Where NumObra=@numobra and Maquina<>@maquina";
                                    c0.Parameters.Add("@maquina", SqlDbType.VarChar, 12).Value = v_Maquina;
                                    c0.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = _Codigo;
                                    c0.ExecuteNonQuery();

                                    ////Update SQLite


                                    sc.CommandText = "Update MovObrasFotos Set id=@codobra where id=@id ";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codobra", DbType.String).Value = _Codigo;
                                    sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                    sc.ExecuteNonQuery();

                                    sc.CommandText = "Update TabMaquinas Set NumObra=@codobra where numobra=@id ";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codobra", DbType.String).Value = _Codigo;
                                    sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                    sc.ExecuteNonQuery();


                                    sc.CommandText = "Update MovAcoes Set id=@codobra where id=@id ";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codobra", DbType.String).Value = _Codigo;
                                    sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                    sc.ExecuteNonQuery();

                                    sc.CommandText = "Update MovNotas Set NumObra=@codobra where numobra=@id ";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codobra", DbType.String).Value = _Codigo;
                                    sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                    sc.ExecuteNonQuery();


                                    sc.CommandText = "Update MovObras Set id=@codobra where id=@id ";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codobra", DbType.String).Value = _Codigo;
                                    sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                    sc.ExecuteNonQuery();

                                    // The line's work is filled in only where the device left it
                                    // empty. A work the technician set explicitly is kept.
                                    sc.CommandText = "Update MovObras Set obra=@codobra where id=@id and length(ifnull(obra,''))=0 ";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@codobra", DbType.String).Value = _Codigo;
                                    sc.Parameters.Add("@id", DbType.String).Value = v_id;
                                    sc.ExecuteNonQuery();

                                }

                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                        }
                    }
                    //////FOTOS
                    sc.CommandText = "Select * from MovObrasFotos ORDER BY NumRegisto ";
                    DataTable dtObrasFotos = new DataTable();
                    // As above, da still wraps sc, so this fill reads MovObrasFotos, the text just
                    // set on sc, and not the adapter's original query.
                    da.Fill(dtObrasFotos);
                    if (dtObrasFotos.Rows.Count > 0)
                    {
                        foreach (DataRow x in dtObrasFotos.Rows)
                        {
                            String v_id = x["id"].ToString().ToUpper();          //Nº da obra
                            String v_id_foto = x["id_foto"].ToString().ToUpper();  //Nº da Foto
                            String v_Obs = x["Obs"].ToString().ToUpper();
                            String v_numnota = x["NumNota"].ToString().ToUpper(); // Nota de Obras
                            // A NULL Foto makes this cast throw, and the whole import rolls back.
                            byte[] v_VarBytes = (byte[])x["Foto"];
                            Image vI = MainMod.BlobToImage(v_VarBytes);
                            MemoryStream ms = new MemoryStream();
                            // Every photo is re-encoded as JPEG, whatever format the device
                            // stored.
                            vI.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            byte[] tmpBytes = ms.GetBuffer();

                            c0.Parameters.Clear();
                            c0.CommandText = "INSERT INTO MovNotasServ_Fotos (NumNotaServico,NumObra, Imagem, Observacao, Utilizador, DataSys) " +
                                "VALUES (@NumNotaServico,@NumObra, @Imagem, @Observacao, @Utilizador, getdate())";
                            c0.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = v_numnota;
                            c0.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = v_id;
                            c0.Parameters.Add("@Imagem", SqlDbType.Image).Value = tmpBytes;
                            c0.Parameters.Add("@Observacao", SqlDbType.Text).Value = v_Obs;
                            c0.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                            c0.ExecuteNonQuery();

                        }

                    }




                    // The SQLite command is recreated so the next stage starts with no leftover
                    // parameters.
                    da.Dispose();
                    sc.Dispose();

                    sc = new SQLiteCommand(cnSqlite);

                    //////Move bOBRAS

                    StringBuilder sqlMovObras = new StringBuilder();
                    // The inner join sends only MovObras lines whose note exists in MovNotas.
                    // Lines without a note are never read.
                    sqlMovObras.Append("Select MovObras.*, MovNotas.Tipo,MovNotas.Data, MovNotas.Numero ");
                    sqlMovObras.Append(" from MovObras ");
                    sqlMovObras.Append(" Inner Join MovNotas on MovNotas.NumNota=MovObras.NumNota ");
                    sqlMovObras.Append(" Order By MovObras.NumRegisto");
                    sc.CommandText = sqlMovObras.ToString();
                    da = new SQLiteDataAdapter(sc);
                    DataTable dtMovObras = new DataTable();
                    da.Fill(dtMovObras);
                    if (dtMovObras.Rows.Count > 0)
                    {
                        foreach (DataRow x in dtMovObras.Rows)
                        {

                            Int32 v_numregisto = MainMod.drint(x["NumRegisto"]);
                            string v_id = x["id"].ToString().ToUpper();
                            string v_RecID = x["recid"].ToString().ToUpper();
                            string v_NumObra = v_id;
                            String v_armazem = x["armazem"].ToString();
                            String v_Localizacao = x["Localizacao"].ToString();


                            String v_TipoLancamento = x["TipoLancamento"].ToString();


                            String v_Data = x["Data"].ToString();


                            string v_Produto = x["Produto"].ToString();

                            string v_Lote = x["Lote"].ToString();

                            string v_Estacao = x["Estacao"].ToString();

                            String v_Sexo = x["Sexo"].ToString();

                            string v_Referencia = x["Referencia"].ToString();
                            String v_Modelo = x["Modelo"].ToString();
                            string v_Cor = x["Cor"].ToString();

                            string v_Tamanho = x["Tamanho"].ToString();
                            string v_Comprimento = x["Comprimento"].ToString();

                            String v_Fornecedor = x["Fornecedor"].ToString();
                            Decimal v_Quantidade = MainMod.drdecimal(x["Quantidade"]);

                            String v_Fase = x["Fase"].ToString();
                            String v_Auto = x["Auto"].ToString();

                            String v_Seccao = x["Seccao"].ToString();

                            String v_Observacoes = x["Observacoes"].ToString();
                            Int32 v_AutoFechado = MainMod.drint(x["AutoFechado"]);

                            String v_Utilizador = x["Utilizador"].ToString();

                            String v_Vendedor = x["Vendedor"].ToString();
                            Int32 v_RComposicao = MainMod.drint(x["Rcomposicao"]);

                            string v_TipoPrecoAplicar = x["TipoPrecoAplicar"].ToString();

                            Decimal v_Preco = MainMod.drdecimal(x["preco"]);


                            String v_OutUniCod = x["OutUniCod"].ToString();


                            Decimal v_OutUniQuant = MainMod.drdecimal(x["OutUniQuant"]);
                            Decimal v_UPCompra = MainMod.drdecimal(x["UPCompra"]);
                            Decimal v_UPCusto = MainMod.drdecimal(x["UPCusto"]);

                            Decimal v_PVendaDiv = MainMod.drdecimal(x["PVendaDiv"]);
                            Int32 v_ActualizaCustosDiversos = MainMod.drint(x["ActualizaCustosDiversos"]);

                            Int32 v_PDiversos = MainMod.drint(x["PDiversos"]);
                            Int32 v_PRequisitado = MainMod.drint(x["PRequisitado"]);


                            Int32 v_POutUni = MainMod.drint(x["POutUni"]);
                            String v_SAFT_SerialNumber = x["SAFT_SerialNumber"].ToString();

                            String v_Extra = x["Extra"].ToString();

                            String v_numnota = x["NumNota"].ToString();

                            String v_tipo = x["Tipo"].ToString();
                            String v_numero = x["Numero"].ToString();
                            String v_data = x["data"].ToString();

                            int v_ForceDeduct = MainMod.drint(x["FO"]);

                            // vRetObra tracks the last work touched. It is not sent anywhere in
                            // the code shown.
                            vRetObra = v_NumObra;




                            // The device record id is passed as the line's identifier on the
                            // server.
                            String v_numobra = String.Format("{0}", v_RecID.ToUpper());

                            // RComposicao 0 marks a plain material line. Any other value is a line
                            // of a product composition, posted against its base product.
                            if (v_RComposicao == 0)
                            {
                                try
                                {
                                    vRetorno = gs.GravaLinhaObras_Ext_Trans(cnCtrl, cn, oT, v_NumObra, v_Data, v_armazem, v_Localizacao, v_TipoLancamento,
                                          v_Produto, v_Lote, v_Estacao, v_Sexo, v_Referencia, v_Modelo, v_Cor, v_Tamanho, v_Comprimento,
                                          v_Fornecedor, v_Quantidade, v_Fase, v_Auto, v_Seccao, v_Observacoes, v_Utilizador,
                                         v_Vendedor,
                                          v_OutUniCod, v_OutUniQuant, v_UPCompra,
                                          v_UPCusto, v_PVendaDiv, v_ActualizaCustosDiversos, v_PDiversos, v_PRequisitado, v_numobra, "", v_SAFT_SerialNumber, v_Extra,
                                          v_numnota, v_tipo, v_numero, v_data, v_ForceDeduct);

                                    // An empty result means the line was posted, and it is marked
                                    // as sent. A result with "exp_" aborts the import. Any other
                                    // text is stored as the line's SyncStatus without marking it
                                    // sent, and the import carries on.
                                    if (vRetorno.Trim().Length == 0)
                                    {
                                        sc.CommandText = "Update MovObras Set SyncStatus=@syncstatus, Enviado=1  where numregisto=@numregisto";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                        sc.Parameters.Add("@syncstatus", DbType.String).Value = "";
                                        sc.ExecuteNonQuery();

                                    }
                                    else
                                    {
                                        if (vRetorno.StartsWith("exp_"))
                                        {
                                            throw new Exception(vRetorno);
                                        }
                                        sc.CommandText = "Update MovObras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                        sc.Parameters.Add("@syncstatus", DbType.String).Value = vRetorno;
                                        sc.ExecuteNonQuery();
                                    }

                                  
                                }
                                catch (Exception ex)
                                {
                                    // The SyncStatus write goes to SQLite, outside oT, and
                                    // survives the rollback that the rethrow causes. The rethrow
                                    // keeps the "exp_" text, if any, in the message.
                                    String vmMsg = ex.Message;
                                    if (vmMsg.StartsWith("exp_")) vmMsg = vmMsg.Substring(4);
                                    sc.CommandText = "Update MovObras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                    sc.Parameters.Add("@syncstatus", DbType.String).Value = vmMsg;
                                    sc.ExecuteNonQuery();
                                    throw new Exception(ex.Message);
                                }
                            }
                            else//composicao de produtos
                            {
                                // The base product is found on the server by its identifier. When
                                // no MovProduto row matches, type and number stay empty and are
                                // passed on as such.
                                String v_pbase_recid = x["pbase_recid"].ToString().ToUpper();
                                String v_pbase_tipo = "";
                                String v_pbase_numero = "";

                                c0.Parameters.Clear();
                                c0.CommandType = CommandType.Text;
                                c0.CommandText = "Select Tipo,Numero from MovProduto Where identifica=@identifica";
                                c0.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = v_pbase_recid;
                                // The reader must be closed before c0 or cn runs another command,
                                // because the connection allows only one open reader.
                                SqlDataReader dr = c0.ExecuteReader();
                                if (dr.Read())
                                {
                                    v_pbase_tipo = dr["Tipo"].ToString();
                                    v_pbase_numero = dr["Numero"].ToString();
                                }
                                dr.Close();

                                try
                                {
                                    vRetorno = gs.GravaLinhaObras_Composicao_NotasServicos(oT, cnCtrl, cn, v_NumObra, v_Data, v_armazem, v_Localizacao, v_TipoLancamento,
                                          v_Produto, v_Lote, v_Estacao, v_Sexo, v_Referencia, v_Modelo, v_Cor, v_Tamanho, v_Comprimento,
                                          v_Fornecedor, v_Quantidade, v_Fase, v_Auto, v_Seccao, v_Observacoes, v_Utilizador,
                                         v_Vendedor,
                                         v_TipoPrecoAplicar, v_Preco,
                                         v_pbase_tipo, v_pbase_numero, v_numobra, v_SAFT_SerialNumber);


                                    // In the composition path, a non-empty result without an
                                    // exception leaves the device row as it was. Only exceptions
                                    // are recorded and abort the import.
                                    if (vRetorno.Trim().Length == 0)
                                    {
                                        sc.CommandText = "Update MovObras Set SyncStatus=@syncstatus, Enviado=1  where numregisto=@numregisto";
                                        sc.Parameters.Clear();
                                        sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                        sc.Parameters.Add("@syncstatus", DbType.String).Value = "";
                                        sc.ExecuteNonQuery();

                                    }
                                }
                                catch (Exception ex)
                                {
                                    String vmMsg = ex.Message;
                                    if (vmMsg.StartsWith("exp_")) vmMsg = vmMsg.Substring(4);
                                    sc.CommandText = "Update MovObras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                                    sc.Parameters.Clear();
                                    sc.Parameters.Add("@numregisto", DbType.Int32).Value = v_numregisto;
                                    sc.Parameters.Add("@syncstatus", DbType.String).Value = vmMsg;
                                    sc.ExecuteNonQuery();
                                    throw new Exception(ex.Message);
                                }
                            }


                        }
                    }
                    da.Dispose();

                    sc = new SQLiteCommand(cnSqlite);

                    //////Move bAcoes
                    sbecra = new StringBuilder();
                    sbecra.Append(" Select MovAcoes.*, TabAcoes.HoraProduto, TabAcoes.KMProduto, TabAcoes.HoraIntegraObra, TabAcoes.KMIntegraObra, ");
                    sbecra.Append(" TabAcoes.HoraSeccao, TabAcoes.KmSeccao ");
                    sbecra.Append(" from MovAcoes ");
                    sbecra.Append(" Inner Join TabAcoes on Tabacoes.Codigo=MovAcoes.Acao ");
                    // The inner join drops actions whose code is missing from TabAcoes.
                    sbecra.Append(" ORDER BY TabAcoes.NumRegisto ");
                    sc.CommandText = sbecra.ToString();
                    da = new SQLiteDataAdapter(sc);
                    DataTable dtMovAcoes = new DataTable();
                    da.Fill(dtMovAcoes);

                    // These per-user settings are read once per import from cnCtrl and reused for
                    // every action and document below.
                    string vVendedor = gs.ResultaCampo("UtilConfGeral", "VendedorUtil", "Utilizador", gs.gstrUtilizador, "", cnCtrl).ToString();
                    string vArm = gs.ResultaCampo("UtilConfGeral", "Armazem", "Utilizador", gs.gstrUtilizador, "", cnCtrl).ToString();

                    //Caixa Credito Doc. FINAIS(VD)
                    string vCaixa = gs.ResultaCampo("UtilConfGeral", "Caixa", "Utilizador", gs.gstrUtilizador, "", cnCtrl).ToString();

                    String vTipoDoc_Venda = gs.ResultaCampo("UtilConfGeral", "VendedorFObra", "Utilizador", gs.gstrUtilizador, "", cnCtrl).ToString();

                    string _QRCode_AnoIniValidaSeries = MainMod.GetFieldValue(cnCtrl, "Select QRCode_AnoIniValidaSeries from ParamGeral_OutrosDados").ToString();
                    SqlCommand cTipoMov = new SqlCommand("Select TipoMovClassifica from TabTipoMov Where Codigo=@codigo", cnCtrl);
                    cTipoMov.Parameters.AddWithValue("@codigo", vTipoDoc_Venda);
                    // Convert.ToString turns a missing row, which gives a null scalar, into an
                    // empty string.
                    string vMovClassifica = Convert.ToString(cTipoMov.ExecuteScalar());

                    String v_CAE = "";
                    v_CAE = MainMod.GetFieldValue(cnCtrl, "Select Codigo from TabCAE Where CaePrinc=1").ToString();
                    cTipoMov.CommandText = "Select CAE from TabTipoMov Where Codigo=@codigo";
                    String v_CAETipoMov = Convert.ToString(cTipoMov.ExecuteScalar());
                    // A CAE set on the movement type overrides the company's main CAE. An empty
                    // one keeps the main CAE.
                    if (v_CAETipoMov.Trim().Length > 0)
                    {
                        v_CAE = v_CAETipoMov;
                    }

                    String vVwSaftVStamp = MainMod.GetFieldValue(cnCtrl, "Select Versao from Actualiza with (nolock) ").ToString();

                    if (dtMovAcoes.Rows.Count > 0)
                    {
                        foreach (DataRow x in dtMovAcoes.Rows)
                        {

                            Int32 v_numregisto = MainMod.drint(x["NumRegisto"]);
                            String v_numnota = x["NumNota"].ToString();  //Nota de obras
                            String v_horaproduto = x["HoraProduto"].ToString();
                            String v_kmproduto = x["KMProduto"].ToString();
                            string v_idoricaj = x["id"].ToString();

                            string v_acao = x["Acao"].ToString();

                            String v_data = x["Data"].ToString();


                            string v_HoraIni = x["HoraIni"].ToString();
                            string v_horafim = x["HoraFim"].ToString();
                            Decimal v_horastotal = MainMod.drdecimal(x["HorasTotal"]);


                            Int32 v_KMIni = MainMod.drint(x["KMIni"]);
                            Int32 v_KMFim = MainMod.drint(x["KMFim"]);
                            Int32 v_KMTotal = MainMod.drint(x["KMTotal"]);
                            string v_HoraSeccao = x["HoraSeccao"].ToString();
                            string v_KmSeccao = x["KmSeccao"].ToString();
                            string v_latitude = x["Latitude"].ToString();
                            string v_longitude = x["Longitude"].ToString();

                            Int32 v_HoraIntregaObra = MainMod.drint(x["HoraIntegraObra"]);
                            Int32 v_KMIntegraObra = MainMod.drint(x["KMIntegraObra"]);

                            String v_IdOricajHora = "";
                            String v_IdOricajKM = "";

                            String v_idHora = "";
                            String v_idKM = "";

                            // When an action posts its hours into the work, a fresh GUID links
                            // this note line to the work line posted below with the same value. An
                            // empty GUID means no such line.
                            if (v_HoraIntregaObra == 1)
                            {
                                v_IdOricajHora = System.Guid.NewGuid().ToString();
                                v_idHora = gs.VerLocalizacao(v_horaproduto, vArm, "", false, false, cnCtrl, "");

                            }
                            else
                            {
                                v_IdOricajHora = "";
                            }
                            if (v_KMIntegraObra == 1)
                            {
                                v_IdOricajKM = System.Guid.NewGuid().ToString();
                                v_idKM = gs.VerLocalizacao(v_kmproduto, vArm, "", false, false, cnCtrl, "");

                            }
                            else
                            {
                                v_IdOricajKM = "";
                            }

                            
                            StringBuilder mov = new StringBuilder();
                            mov.Append(" INSERT INTO MovNotasServ_Lin (NumNotaServico, NumObra, Vendedor, Acao, Data, HoraIni, HoraFim, HoraTotal, HoraProduto, HoraIntegraNaObra, HoraIdentificaMovObra, KmViatura, KmIni, KmFim, KmTotal, KmProduto, KmIntegraNaObra, KmIdentificaMovObra, IniLati, IniLong, FimLati, FimLong, Utilizador, DataSys) VALUES (@NumNotaServico, @NumObra, @Vendedor, @Acao, @Data, @HoraIni, @HoraFim, @HoraTotal, @HoraProduto, @HoraIntegraNaObra, @HoraIdentificaMovObra, @KmViatura, @KmIni, @KmFim, @KmTotal, @KmProduto, @KmIntegraNaObra, @KmIdentificaMovObra, @IniLati, @IniLong, @FimLati, @FimLong, @Utilizador, getdate())");
                            c0.CommandText = mov.ToString();
                            c0.Parameters.Clear();
                            c0.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = v_numnota;
                            // MovAcoes.id was rewritten earlier to the server work number, so this
                            // is already the server work.
                            c0.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = v_idoricaj;

                            c0.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vVendedor;
                            c0.Parameters.Add("@Acao", SqlDbType.VarChar, 3).Value = v_acao;
                            c0.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = v_data;
                            c0.Parameters.Add("@HoraIni", SqlDbType.VarChar, 5).Value = v_HoraIni;
                            c0.Parameters.Add("@HoraFim", SqlDbType.VarChar, 5).Value = v_horafim;
                            c0.Parameters.Add("@HoraTotal", SqlDbType.Money).Value = v_horastotal;
                            c0.Parameters.Add("@HoraProduto", SqlDbType.VarChar, 15).Value = v_horaproduto;
                            c0.Parameters.Add("@HoraIntegraNaObra", SqlDbType.SmallInt).Value = v_HoraIntregaObra;
                            c0.Parameters.Add("@HoraIdentificaMovObra", SqlDbType.VarChar, 50).Value = v_IdOricajHora;
                            c0.Parameters.Add("@KmViatura", SqlDbType.VarChar, 50).Value = "";
                            c0.Parameters.Add("@KmIni", SqlDbType.Int).Value = v_KMIni;
                            c0.Parameters.Add("@KmFim", SqlDbType.Int).Value = v_KMFim;
                            c0.Parameters.Add("@KmTotal", SqlDbType.Int).Value = v_KMTotal;
                            c0.Parameters.Add("@KmProduto", SqlDbType.VarChar, 15).Value = v_kmproduto;
                            c0.Parameters.Add("@KmIntegraNaObra", SqlDbType.SmallInt).Value = v_KMIntegraObra;
                            c0.Parameters.Add("@KmIdentificaMovObra", SqlDbType.VarChar, 50).Value = v_IdOricajKM;
                            c0.Parameters.Add("@IniLati", SqlDbType.VarChar, 20).Value = v_latitude;
                            c0.Parameters.Add("@IniLong", SqlDbType.VarChar, 20).Value = v_longitude;
                            // The device row holds only one coordinate pair, so start and end get
                            // the same position.
                            c0.Parameters.Add("@FimLati", SqlDbType.VarChar, 20).Value = v_latitude;
                            c0.Parameters.Add("@FimLong", SqlDbType.VarChar, 20).Value = v_longitude;
                            c0.Parameters.Add("@Utilizador", SqlDbType.VarChar, 20).Value = gs.gstrUtilizador;
                            c0.ExecuteNonQuery();



                            // Any text returned by these two postings aborts the import through
                            // the outer catch, which rolls back the transaction.
                            if (v_KMIntegraObra == 1)
                            {
                                // A kilometre posting uses the distance as quantity. An hour
                                // posting uses the total hours.
                                vRetorno = gs.GravaLinhaObras_Ext_Trans(cnCtrl, cn, oT, v_idoricaj, v_data, vArm, v_idKM, "S",
                                     v_kmproduto, "", "", "", "", "", "", "", "", "", v_KMTotal, "0000",
                                    "0000", v_KmSeccao, "",
                                    gs.gstrUtilizador, vVendedor, "", 0, 0, 0, 0, 0, 0, 0, v_IdOricajKM, "", "", "", v_numnota, "", "", "", 0);
                                if (vRetorno.Trim().Length > 0) throw new Exception(vRetorno);
                            
                            }
                            if (v_HoraIntregaObra == 1)
                            {
                                vRetorno = gs.GravaLinhaObras_Ext_Trans(cnCtrl, cn, oT, v_idoricaj, v_data, vArm, v_idHora, "S",
                                   v_horaproduto, "", "", "", "", "", "", "", "", "", v_horastotal, "0000",
                                    "0000", v_HoraSeccao
                                    , "",
                                    gs.gstrUtilizador, vVendedor, "", 0, 0, 0, 0, 0, 0, 0, v_IdOricajHora, "", "", "", v_numnota, "", "", "", 0);
                                if (vRetorno.Trim().Length > 0) throw new Exception(vRetorno);
                            }

                        }
                    }
                    da.Dispose();

                    ///Entrada na Facturacao
                    sc = new SQLiteCommand(cnSqlite);

                    
                    StringBuilder sqlMovNotas = new StringBuilder();
                    sqlMovNotas.Append(" Select MovNotas.* ");
                    sqlMovNotas.Append(" from MovNotas ");
                    sqlMovNotas.Append(" ORDER BY MovNotas.NumRegisto ");
                    sc.Parameters.Clear();
                    sc.CommandText = sqlMovNotas.ToString();
                    da = new SQLiteDataAdapter(sc);
                    DataTable dtMovNotas = new DataTable();
                    da.Fill(dtMovNotas);

                    foreach (DataRow x in dtMovNotas.Rows)
                    {

                        String v_numnota = x["NumNota"].ToString();  //Nota de obras
                        string v_tipo = x["Tipo"].ToString();
                        string v_numero = x["Numero"].ToString();
                        string v_data = x["data"].ToString();
                        // The year is the first four characters of the note date. A date shorter
                        // than four characters gives an empty year.
                        string v_ano = v_data.Length >= 4 ? v_data.Substring(0, 4) : "";

                        decimal v_totaldoc = MainMod.drdecimal(x["TotalDoc"]);
                        string v_notacertificacao = x["NotaCertificacao"].ToString();
                        string v_hash = x["hash"].ToString();
                        int v_hash_seq = 1;
                        String v_ATCUD = x["ATCUD"].ToString();
                        String v_NumDocAT = x["NumDocAT"].ToString();

                        String v_numobra = x["NumObra"].ToString();

                        String v_asssinatura = x["Assinatura"].ToString();
                        String v_cliente = x["cliente"].ToString();

                        // An empty signature gives an empty byte array. Text that is not valid
                        // Base64 throws and rolls back the import.
                        byte[] v_varbytes = System.Convert.FromBase64String(v_asssinatura);

                        String v_Obs = x["Observacoes"].ToString();

                        String v_carga_armazem = x["Carga_Armazem"].ToString();
                        String v_carga_codpos = x["Carga_CodPostal"].ToString();
                        String v_carga_police = x["Carga_Policia"].ToString();
                        String v_carga_morada = x["Carga_Morada"].ToString();
                        String v_carga_local = x["Carga_Localidade"].ToString();
                        String v_carga_pais = x["Carga_Pais"].ToString();
                        String v_data_carga = x["Data_Inicio"].ToString();
                        String v_data_chg = x["Data_Fim"].ToString();
                        String v_hora_carga = x["Hora_Inicio"].ToString();
                        String v_hora_chg = x["Hora_Fim"].ToString();

                        String v_descarga_codpos = x["Descarga_CodPostal"].ToString();
                        String v_descarga_morada = x["Descarga_Morada"].ToString();
                        String v_descarga_local = x["Descarga_Localidade"].ToString();
                        String v_descarga_pais = x["Descarga_Pais"].ToString();
                        DateTime v_DataSys = MainMod.drDateTime(x["DataSys"]);
                        
                        StringBuilder relatx = new StringBuilder();
                        relatx.Append(" INSERT INTO MovNotasServ (NumNotaServico, NumObra, FOB_Tipo, FOB_Numero, FOB_Ano, Data, Observacao, Assinatura, Utilizador, DataSys, Vendedor) VALUES (@NumNotaServico, @NumObra, @FOB_Tipo, @FOB_Numero, @FOB_Ano, @Data, @Observacao, @Assinatura, @Utilizador, @DataSys, @Vendedor) ");
                        c0.CommandText = relatx.ToString();
                        c0.Parameters.Clear();
                        c0.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = v_numnota;
                        c0.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = v_numobra;

                        c0.Parameters.Add("@FOB_Tipo", SqlDbType.VarChar, 3).Value = v_tipo;
                        c0.Parameters.Add("@FOB_Numero", SqlDbType.VarChar, 8).Value = v_numero;
                        // A note with no document type is stored with no document year, even
                        // though its date has one.
                        if (v_tipo.Trim().Length == 0)
                        {
                            c0.Parameters.Add("@FOB_Ano", SqlDbType.VarChar, 4).Value = "";
                        }
                        else
                        {
                            c0.Parameters.Add("@FOB_Ano", SqlDbType.VarChar, 4).Value = v_ano;
                        }
                        c0.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = v_data;
                        c0.Parameters.Add("@Observacao", SqlDbType.Text).Value = v_Obs;
                        c0.Parameters.Add("@Assinatura", SqlDbType.Image).Value = v_varbytes;
                        c0.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = gs.gstrUtilizador;

                        c0.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vVendedor;
                        c0.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = v_DataSys;
                        c0.ExecuteNonQuery();

                        //entrada na facturação

                        if (v_tipo.Trim().Length > 0 && v_numero.Trim().Length > 0 && v_data.Trim().Length > 0)
                        {
                            sbecra = new StringBuilder();
                            sbecra.Append("select distinct Movproduto.Codigo, MovProduto.IvaTaxa, ");
                            sbecra.Append("(Case  ");
                            sbecra.Append("    when ClientesTabIVA.TabIvaEquivalente IS Null then PRDT.IvaTabVenda  ");
                            sbecra.Append("    Else ClientesTabIVA.TabIvaEquivalente  ");
                            sbecra.Append("    End) as IvaTab,  ");
                            sbecra.Append("(Case  ");
                            sbecra.Append("    when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Taxa  ");
                            sbecra.Append("    Else TabIvaEquiv.Taxa  ");
                            sbecra.Append("    End) as IvaTaxa,  ");
                            sbecra.Append("(Case  ");
                            sbecra.Append("    when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.Incluido  ");
                            sbecra.Append("    Else TabIvaEquiv.Incluido ");
                            sbecra.Append("    End) as IvaIncluido,   ");
                            sbecra.Append("(Case  ");
                            sbecra.Append("    when ClientesTabIVA.TabIvaEquivalente IS Null then TabIva.MotivoIseIva  ");
                            sbecra.Append("    Else TabIvaEquiv.MotivoIseIva   ");
                            sbecra.Append("    End) as MotivoIseIva,   ");


                            sbecra.Append(" Clientes.Descricao as CliNome,Clientes.Morada as CliMorada, Clientes.[Local] as CliLocal, ");
                            sbecra.Append(" Clientes.CodPost as CliCodPostal, Clientes.Deferencia as CliDefere, Clientes.PagaComo as CliPagaComo, ");
                            sbecra.Append(" Clientes.Contribuinte as CliContrib, Clientes.Pais as CliPais,Clientes.TipoRetencao as CliTipoRetencao, ");
                            sbecra.Append(" Clientes.MotivoRetencao as CliMotivoRetencao, ClienteIRS as CliIRS ");


                            sbecra.Append(" from movproduto with(nolock) ");
                            sbecra.Append(" Inner Join Produtos as PRDT with(nolock) on PRDT.Codigo=MovProduto.Codigo ");
                            sbecra.Append(" Inner Join TabIva with(nolock) on TabIva.Codigo = PRDT.IvaTabVenda ");
                            sbecra.Append(" Inner Join Clientes with(nolock) on Clientes.Codigo=MovProduto.Terceiro ");

                            // The client's equivalent VAT table, when one exists for the product's
                            // sales table, replaces that table's code, rate, inclusion and
                            // exemption reason.
                            sbecra.Append(" Left Outer Join ClientesTabIVA with(nolock) on ClientesTabIVA.Cliente=@cliente and ClientesTabIVA.TabIva = PRDT.IvaTabVenda ");
                            sbecra.Append(" Left Outer Join TabIva as TabIvaEquiv with(nolock) on TabIvaEquiv.Codigo = ClientesTabIVA.TabIvaEquivalente ");


                            sbecra.Append(" where MovProduto.Tipo=@tipo and MovProduto.Numero=@numero and MovProduto.Ano=@ano ");

                            sbecra.Append(" ORDER BY MovProduto.IvaTaxa ");
                            c0.Parameters.Clear();
                            c0.CommandText = sbecra.ToString();
                            c0.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = v_tipo;
                            c0.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = v_numero;
                            c0.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = v_ano;
                            c0.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = v_cliente;

                            DataTable td = new DataTable();
                            SqlDataAdapter sdata = new SqlDataAdapter(c0);
                            sdata.Fill(td);
                            List<FenraTroGest.TotaisIva> vTotaisIva = new List<FenraTroGest.TotaisIva>();

                            String v_Cli_TabTipoRetencao = "";
                            String v_Cli_MotivoRetencao = "";


                            String vCliNome = "";
                            String vCliMorada = "";
                            String vCliLocal = "";
                            String vCliCodPostal = "";
                            String vCliDefere = "";
                            String vCliPagaComo = "";
                            String vCliContrib = "";
                            String vCliPais = "";

                            Int32 vCliIRS = 0;

                            if (td.Rows.Count > 0)
                            {
                                // The client's name, address and retention data are taken from the
                                // first product row.
                                DataRow r = td.Rows[0];
                                vCliNome = r["CliNome"].ToString();
                                vCliMorada = r["CliMorada"].ToString();
                                vCliLocal = r["CliLocal"].ToString();
                                vCliCodPostal = r["CliCodPostal"].ToString();
                                vCliDefere = r["CliDefere"].ToString();
                                vCliPagaComo = r["CliPagaComo"].ToString();
                                vCliContrib = r["CliContrib"].ToString();
                                vCliPais = r["CliPais"].ToString();

                                v_Cli_TabTipoRetencao = r["CliTipoRetencao"].ToString();
                                v_Cli_MotivoRetencao = r["CliMotivoRetencao"].ToString();
                                vCliIRS = MainMod.drint(r["CliIRS"]);


                            }

                            foreach (DataRow r in td.Rows)
                            {
                                FenraTroGest.TotaisIva _ti = new FenraTroGest.TotaisIva();
                                _ti.Tabela = r["IvaTab"].ToString();
                                _ti.Taxa = MainMod.drdecimal(r["IvaTaxa"]);
                                _ti.MotivoIse = r["MotivoIseIva"].ToString();

                                // VAT entries are deduplicated by table code. The first row seen
                                // for each table wins, and rows arrive ordered by rate.
                                FenraTroGest.TotaisIva _x = vTotaisIva.Find(t => t.Tabela == _ti.Tabela);

                                if (_x == null)
                                {
                                    vTotaisIva.Add(_ti);
                                }
                            }

                            // The document supports at most six VAT tables. More aborts the whole
                            // import.
                            if (vTotaisIva.Count > 6)
                            {
                                throw new Exception(String.Format("Folha de Obra ({0}{1}/{2})com mais do que seis taxas de Iva!", v_tipo, v_ano, v_numero));
                            }


                            // The list is padded to exactly six entries so indexes 0 to 5 below
                            // always exist. For example, 2 distinct tables get 4 new TotaisIva
                            // appended. Only Tabela, Taxa and MotivoIse are filled in here.
                            if (vTotaisIva.Count < 6)
                            {
                                Int32 ifalta = 6 - vTotaisIva.Count;
                                for (Int32 fal = 1; fal <= ifalta; fal++)
                                {
                                    vTotaisIva.Add(new FenraTroGest.TotaisIva());
                                }

                            }

                            //carga & descarga se caso

                            string v_Cli_CargaDescarga = "";
                            string v_Cli_CargaDescargaMorada = "";
                            // The load and unload strings come back through the ref parameters and
                            // are passed to MeteNoMovCli.
                            gs.getCargaDescarga(c0, vArm, v_DataSys.ToString(), gs.gstrUtilizador, v_cliente,
                                true, true, ref v_Cli_CargaDescarga, ref v_Cli_CargaDescargaMorada);


                            gs.MeteNoMovCli(cn, oT, v_cliente, vCliNome, vCliMorada, vCliLocal, vCliCodPostal, vCliDefere, vCliContrib,
                                v_data, v_tipo, v_numero, v_ano, vVendedor, 0, v_data, 0, 0, 0, 0, 0, 0, 0, "NA", "FC", vCliPagaComo,

                              vTotaisIva[0].Incidencia,
                              vTotaisIva[1].Incidencia,
                              vTotaisIva[2].Incidencia,
                              vTotaisIva[3].Incidencia,
                              vTotaisIva[4].Incidencia,
                              vTotaisIva[5].Incidencia,

                              vTotaisIva[0].Desconto,
                              vTotaisIva[1].Desconto,
                              vTotaisIva[2].Desconto,
                              vTotaisIva[3].Desconto,
                              vTotaisIva[4].Desconto,
                              vTotaisIva[5].Desconto,

                              vTotaisIva[0].Valor,
                              vTotaisIva[1].Valor,
                              vTotaisIva[2].Valor,
                              vTotaisIva[3].Valor,
                              vTotaisIva[4].Valor,
                              vTotaisIva[5].Valor,

                              vTotaisIva[0].Taxa,
                              vTotaisIva[1].Taxa,
                              vTotaisIva[2].Taxa,
                              vTotaisIva[3].Taxa,
                              vTotaisIva[4].Taxa,
                              vTotaisIva[5].Taxa,

                              vTotaisIva[0].Tabela,
                              vTotaisIva[1].Tabela,
                              vTotaisIva[2].Tabela,
                              vTotaisIva[3].Tabela,
                              vTotaisIva[4].Tabela,
                              vTotaisIva[5].Tabela,

                              String.Format("Ref. Obra n.º {0}", v_numobra),

                              "",
                              gs.gstrCambio, 1, gs.gstrUtilizador
                              , v_DataSys.ToString(), 0, v_Cli_CargaDescarga, v_Cli_CargaDescargaMorada, 0, "", "", "", 0, 0, vCaixa, 0, 0, 0, 0, 0, 0, "000", "",
                              vCliPais, 0, 0, 0, v_hash, v_hash_seq, v_notacertificacao, vVwSaftVStamp, "", 0,

                              vTotaisIva[0].MotivoIse,
                              vTotaisIva[1].MotivoIse,
                              vTotaisIva[2].MotivoIse,
                              vTotaisIva[3].MotivoIse,
                              vTotaisIva[4].MotivoIse,
                              vTotaisIva[5].MotivoIse,
                              vCliIRS, v_Cli_TabTipoRetencao,v_Cli_MotivoRetencao, v_CAE, "",
                               "NA", true, true, vArm, vMovClassifica, _QRCode_AnoIniValidaSeries);

                            c0.Parameters.Clear();
                            c0.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = v_tipo;
                            c0.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = v_numero;
                            c0.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = v_ano;
                            c0.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = v_DataSys;

                            // The document's system date is set to the device's timestamp for the
                            // note.
                            c0.CommandText = "Update MovProduto Set DataSys=@DataSys Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                            c0.ExecuteNonQuery();

                            //altera dados dos transportes
                            c0.Parameters.Clear();
                            StringBuilder dte = new StringBuilder();
                            dte.Append(" UPDATE DadosTransporte SET Data_Inicio=@Data_Inicio, Hora_Inicio=@Hora_Inicio, Data_Fim=@Data_Fim, Hora_Fim=@Hora_Fim, ");
                            dte.Append(" Carga_CodPostal=@Carga_CodPostal, Carga_Policia=@Carga_Policia, Carga_Morada=@Carga_Morada, Carga_Localidade=@Carga_Localidade, Carga_Pais=@Carga_Pais, ");
                            dte.Append(" Descarga_CodPostal=@Descarga_CodPostal, Descarga_Morada=@Descarga_Morada, Descarga_Localidade=@Descarga_Localidade, Descarga_Pais=@Descarga_Pais ");
                            dte.Append(" WHERE Tipo=@tipo and Numero=@numero and Ano=@ano ");
                            c0.CommandText = dte.ToString();
                            c0.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = v_tipo;
                            c0.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = v_numero;
                            c0.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = v_ano;
                            c0.Parameters.Add("@Data_Inicio", SqlDbType.VarChar, 10).Value = v_data_carga;
                            c0.Parameters.Add("@Hora_Inicio", SqlDbType.VarChar, 5).Value = v_hora_carga;
                            c0.Parameters.Add("@Data_Fim", SqlDbType.VarChar, 10).Value = v_data_chg;
                            c0.Parameters.Add("@Hora_Fim", SqlDbType.VarChar, 5).Value = v_hora_chg;
                            c0.Parameters.Add("@Carga_Armazem", SqlDbType.VarChar, 3).Value = v_carga_armazem;
                            c0.Parameters.Add("@Carga_CodPostal", SqlDbType.VarChar, 10).Value = v_carga_codpos;
                            c0.Parameters.Add("@Carga_Policia", SqlDbType.VarChar, 10).Value = v_carga_police;
                            c0.Parameters.Add("@Carga_Morada", SqlDbType.VarChar, 50).Value = v_carga_morada;
                            c0.Parameters.Add("@Carga_Localidade", SqlDbType.VarChar, 50).Value = v_carga_local;
                            c0.Parameters.Add("@Carga_Pais", SqlDbType.VarChar, 2).Value = v_carga_pais;
                            c0.Parameters.Add("@Descarga_CodPostal", SqlDbType.VarChar, 10).Value = v_descarga_codpos;
                            c0.Parameters.Add("@Descarga_Morada", SqlDbType.VarChar, 50).Value = v_descarga_morada;
                            c0.Parameters.Add("@Descarga_Localidade", SqlDbType.VarChar, 50).Value = v_descarga_local;
                            c0.Parameters.Add("@Descarga_Pais", SqlDbType.VarChar, 2).Value = v_descarga_pais;
                            c0.ExecuteNonQuery();
                            //nova hash

                            FenraTroGest.GeraHashElsif_AntesWeFatLine(cn, oT, MainMod.assembly, "FC", v_tipo, v_numero, v_ano,
                                true, 0, vVwSaftVStamp);

                            c0.Parameters.Clear();
                            // The last number of the document type is only ever raised, never
                            // lowered.
                            c0.CommandText = " Update TabTipoMov Set UltNumero=@numero Where Codigo=@codigo and UltNumero<@numero ";
                            c0.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = v_numero;
                            c0.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = v_tipo;
                            c0.CommandText = " Update TabTipoMov Set UltNumero=@numero Where Codigo=@codigo and UltNumero<@numero ";
                            c0.ExecuteNonQuery();



                        }

                        // This update also runs for notes without a document, using whatever type
                        // and number the note holds.
                        c0.Parameters.Clear();
                        c0.CommandText = " Update TabTipoMov Set UltNumero=@numero Where Codigo=@codigo and UltNumero<@numero ";
                        c0.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = v_numero;
                        c0.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = v_tipo;
                        c0.CommandText = " Update TabTipoMov Set UltNumero=@numero Where Codigo=@codigo and UltNumero<@numero ";
                        c0.ExecuteNonQuery();

                    }

                    da.Dispose();




                    // The commit is reached only if every stage above finished without an
                    // exception. The SQLite changes made meanwhile are not part of this
                    // transaction.
                    oT.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failed rollback is ignored, so that the original error message is the
                        // one reported.
                        oT.Rollback();
                    }
                    catch { }
                    // The result always carries a single "exp_" prefix, whether or not the message
                    // already had one.
                    if (ex.Message.StartsWith("exp_"))
                    {
                        vRetorno = ex.Message;
                    }
                    else
                    {
                        vRetorno = string.Format("exp_{0}", ex.Message);
                    }


                }


                // The connections are closed whether the import committed or rolled back.
                cnSqlite.Close();
                cn.Close();
                cnCtrl.Close();
                cnSqlite.Dispose();
                cn.Dispose();
                cnCtrl.Dispose();
                try
                {
                    // The device database is deleted after both success and failure. An error
                    // while deleting is ignored.
                    File.Delete(vOrigemSQLITE);
                }
                catch { }
            }

            // An empty result counts as success.
            if (vRetorno.Trim().Length == 0)
                vRetorno = "ok";

            return vRetorno;
        }

        // Repeat: the built FicheiroDentroDaPasta is the one in cAwVendedor.DeviceToSQL.cs.
#if ORIGINAL_DUPLICATE
        /// <summary>
        /// Tells whether filePath resolves to a file strictly inside basePath. Both paths go
        /// through Path.GetFullPath first, so ".." segments and relative parts are resolved before
        /// the prefix test.
        /// </summary>
        private static bool FicheiroDentroDaPasta(string basePath, string filePath)
        {
            try
            {
                // A null base is treated as empty. Any trailing slashes are replaced by exactly
                // one backslash, so "C:\data\\" and "C:\data" compare the same.
                string vBase = Path.GetFullPath((basePath ?? "").TrimEnd('\\', '/') + @"\");
                string vFile = Path.GetFullPath(filePath);
                // The base always ends in a separator, so a sibling folder sharing the prefix is
                // rejected. For example, base "C:\data" becomes "C:\data\", which
                // "C:\database\x.db" does not start with. The length test rejects the base folder
                // itself. The comparison ignores case, as Windows paths do.
                return vFile.Length > vBase.Length && vFile.StartsWith(vBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath cannot resolve counts as outside the folder, so the
                // caller refuses the file.
                return false;
            }
        }
#endif

        



    }
}
