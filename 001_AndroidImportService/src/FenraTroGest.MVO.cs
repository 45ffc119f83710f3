/*
 * Marks, checks and dispatches the MVO records tied to a group of movement lines, all through
 * plain SqlClient commands on a connection the caller supplies. MVO_Envia reads the selected lines
 * of a document and decides, line by line, whether their MVO_Movimentos records still at
 * Web_Estado 0 become 1 or 5. It also reports whether any line still needs checking.
 * MVO_LancaServico asks a remote service, whose host and port come from MVO_Config, to process
 * records. MVO_CheckResposta_VerificaDevolucao and MVO_FechaDoc read back the response fields of
 * records with Web_Estado from 1 to 4 and turn them into "[OK]", an empty string, or four fields
 * joined by "<@>"; ActTabTipoMov raises the last number of a movement type.
 */
namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Returns true only when at least one selected line ends with controla at 1 and has at
        /// least one MVO_Movimentos record. Every other path returns false, including the early
        /// return for types found in MovConferencia_Config. Records are still updated as a side
        /// effect when the result is false, for example when every controlled line ends at 5.
        /// </summary>
        public bool MVO_Envia(System.Data.SqlClient.SqlConnection conn, string strTipo, string strNumero, string strAno, string strUtilizador, string strTerceiro, string identifica_mp)
    {
        bool Res = false;
            bool aplicaTodosMov = false;


            // This general parameter switches on the extra G110 rules in the record loop below;
            // any value other than 1 leaves them off.
            if (MainMod.drint(ResultaCampo("ParamGeral", "AplicaControloMVOTodosMov", "", "", "", conn)) == 1)
            {
                aplicaTodosMov = true;
            }
            //verificar se o tipo de movimento faz conferencia..
            object objTpMov = ResultaCampo("MovConferencia_Config", "PreFac_Tipo", "PreFac_Tipo", strTipo, "", conn);
            // A null lookup result counts as no match, so the method carries on.
            if (objTpMov == null) objTpMov = "";
            if (!objTpMov.ToString().Trim().Equals(""))
            {
                return Res;
            }


        System.Text.StringBuilder sql = new System.Text.StringBuilder();
            sql.Append("Select MovProduto.Codigo,MovProduto.AfectaSTK,MovProduto.Identifica,MovProduto.Aplic");
            sql.Append(",Produtos.ControloMVO,Produtos.Grupo,Produtos.Familia,Produtos.SubFamilia ");
            sql.Append(" from MovProduto With (NoLock) ");
            //verificar se o artigo tem que controlar MVO
            sql.Append(" inner join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo ");
           
            sql.Append(" Where MovProduto.Tipo=@tipo and MovProduto.Numero=@numero ");             
            // An empty year becomes a self-comparison that keeps every year; the @ano parameter is
            // still added below but is then not referenced.
            if (!strAno.Trim().Equals(""))
            {
                sql.Append(" and MovProduto.Ano=@ano");
            }
            else
            {
                sql.AppendFormat(" and MovProduto.Ano=MovProduto.Ano ");
            }            
            sql.Append(" and MovProduto.Terceiro=@terceiro ");            
            sql.AppendFormat(" and MovProduto.CliFor=MovProduto.CliFor ");
            // An empty user drops the user filter entirely, in the same way.
            if (!strUtilizador.Trim().Equals(""))
            {
                sql.Append(" and MovProduto.Utilizador=@utilizador ");
            }            
            // Only lines flagged SelecFecha=1 that belong to the given line group are read.
            sql.AppendFormat(" and MovProduto.SelecFecha=1 ");
            sql.Append(" and MovProduto.Identifica=@identifica ");


            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();            
            cmd.Connection = conn;
            cmd.CommandText = sql.ToString();
            cmd.Parameters.AddWithValue("@tipo", strTipo);
            cmd.Parameters.AddWithValue("@numero", strNumero);
            cmd.Parameters.AddWithValue("@ano", strAno);
            cmd.Parameters.AddWithValue("@terceiro", strTerceiro);
            cmd.Parameters.AddWithValue("@utilizador", strUtilizador);
            cmd.Parameters.AddWithValue("@identifica", identifica_mp);
            // The lines are buffered into a DataTable before the loop, so no reader stays open and
            // the same command can be reused for the supplier and record queries.
            System.Data.SqlClient.SqlDataAdapter adap = new System.Data.SqlClient.SqlDataAdapter( cmd);            
            System.Data.DataTable dtFor = new System.Data.DataTable();
            adap.Fill(dtFor);

            

            bool mov_OK = false;
            int controla = 0;
            if (dtFor.Rows.Count > 0)
            {
                System.Data.SqlClient.SqlDataReader dr;
                System.Data.DataTable dtC;
                foreach (System.Data.DataRow dRow in dtFor.Rows)
                {
                    // controla works per line: 0 means no MVO control, 1 means the records must be
                    // checked, and 5 means a supplier row matched. Records written with 5 fall
                    // outside the Web_Estado>0 and <5 filters of the two check methods.
                    controla = 0;
                     

                        if (MainMod.drint(dRow["ControloMVO"])==1) //item verifica MVO
                        {
                            controla = 1;

                            // Supplier lookups apply only to incoming stock (E+) on FF or ST
                            // lines; every other controlled line keeps controla at 1.
                            if (dRow["Aplic"].ToString().Equals("FF") || dRow["Aplic"].ToString().Equals("ST")) 
                            {
                                if (dRow["AfectaSTK"].ToString().Equals("E+"))
                                {
                                    //verificar se o for atual verifica o item atual
                                    if (controla == 1)
                                    {
                                        cmd.CommandText = " Select NumRegisto from MVO_TabFornecePro With (NoLock) where Fornecedor=@fornecedor and (Produto='<TODOS>' or Produto=@produto) ";
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.AddWithValue("@fornecedor", strTerceiro);
                                        cmd.Parameters.AddWithValue("@produto", dRow["Codigo"].ToString());
                                        // Each reader is closed before the command is used again,
                                        // since the connection cannot run a new command while a
                                        // reader is open unless multiple active result sets are
                                        // enabled.
                                        dr = cmd.ExecuteReader();
                                        if (dr.Read())
                                        {
                                            controla = 5;
                                        }
                                        dr.Close();
                                    }
                                    //verificar se o for atual verifica uma das familias do produto...
                                    if (controla == 1)
                                    {
                                        // This lookup runs only when the product lookup found
                                        // nothing. It needs a row with an empty Produto whose
                                        // group, family or subfamily equals any one of the line's
                                        // three classifications.
                                        cmd.CommandText = "Select NumRegisto from MVO_TabFornecePro With (NoLock) where Fornecedor=@fornecedor and Produto='' and (Grupo=@grupo or Familia=@familia or Subfamilia=@subfamilia)";
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.AddWithValue("@fornecedor", strTerceiro);
                                        cmd.Parameters.AddWithValue("@grupo", dRow["Grupo"].ToString());
                                        cmd.Parameters.AddWithValue("@familia", dRow["Familia"].ToString());
                                        cmd.Parameters.AddWithValue("@subfamilia", dRow["SubFamilia"].ToString());
                                        dr = cmd.ExecuteReader();
                                        if (dr.Read())
                                        {
                                            controla = 5;
                                        }
                                        dr.Close();                                      
                                    }

                                }
                            }

                        }

                       

                        // Lines without MVO control (controla 0) leave their records untouched.
                        if (controla > 0)
                        {
                            cmd.CommandText = "Select * from MVO_Movimentos where IdentificaGrupo=@identificagrupo";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@identificagrupo", dRow["Identifica"].ToString());
                            dtC = new System.Data.DataTable();
                            adap = new System.Data.SqlClient.SqlDataAdapter(cmd);
                            adap.Fill(dtC);
                            if (dtC.Rows.Count > 0)
                            {
                                // Only a line still at 1 counts towards the true result; a line
                                // matched by supplier (5) does not, even when it has records.
                                if (controla == 1)                                
                                    mov_OK = true;

                                // The line's value is kept so each record starts from it; the G110
                                // rules can raise one record to 5 without carrying that over to
                                // the next record.
                                int controlaLinha = controla;
                                foreach (System.Data.DataRow drC in dtC.Rows)
                                {
                                    controla = controlaLinha;
                                    // Only records still at Web_Estado 0 are written, so a repeat
                                    // run leaves records that are already marked alone.
                                    if (MainMod.drint(drC["Web_Estado"]) == 0)
                                    {
                                        //verificar se o movimento afeta stocks...em caso de ser as devoluções, o mesmo não se deve aplicar a movmentos MVO, que são apenas para desativar
                                        if (aplicaTodosMov)
                                        {
                                            // With the parameter on, a G110 record goes to 5
                                            // unless the stock direction fits the module: FC
                                            // expects S-, FF expects E+. Example: an FF line with
                                            // AfectaSTK S- gives 5, while an FF line with E+ keeps
                                            // the line's value.
                                            if (drC["Acao"].ToString().Equals("G110"))
                                            {
                                                if (dRow["Aplic"].ToString().Equals("FC") && !dRow["AfectaSTK"].ToString().Equals("S-"))
                                                {
                                                    // controla becomes 5 for this record only; the
                                                    // next record starts again from the line's value.
                                                    controla = 5;
                                                }

                                                if (dRow["Aplic"].ToString().Equals("FF") && !dRow["AfectaSTK"].ToString().Equals("E+"))
                                                {
                                                    controla = 5;
                                                }

                                                // For ST lines the record's Modulo chooses which
                                                // direction is expected; a Modulo other than FC or
                                                // FF leaves controla unchanged.
                                                if (dRow["Aplic"].ToString().Equals("ST"))
                                                {
                                                    if (drC["Modulo"].ToString().Equals("FC") && !dRow["AfectaSTK"].ToString().Equals("S-"))
                                                    {
                                                        controla = 5;
                                                    }
                                                    if (drC["Modulo"].ToString().Equals("FF") && !dRow["AfectaSTK"].ToString().Equals("E+"))
                                                    {
                                                        controla = 5;
                                                    }

                                                }
                                            }
                                        }

                                        


                                        // Web_Estado takes the final controla, which is 1 or 5
                                        // here, because this block only runs when controla is
                                        // above 0.
                                        cmd.CommandText = "Update MVO_Movimentos SET Web_Estado=@webs WHERE NumRegisto=@nr";
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("@nr", System.Data.SqlDbType.Int).Value = drC["NumRegisto"];
                                        cmd.Parameters.Add("@webs", System.Data.SqlDbType.Int).Value = controla;
                                        cmd.ExecuteNonQuery();

                                    }
                                }
                            }
                        }
                   

                }


            }
            cmd.Dispose();
            adap.Dispose();
            dtFor.Dispose();

            if (mov_OK)
            {
                Res = true;
            }



            return Res;
    }
        /// <summary>
        /// Judges one record of the line group with Web_Estado from 1 to 4. The query has no ORDER
        /// BY, so when several records qualify, the one judged is whichever the server returns
        /// first. With no such record the result is an empty string.
        /// </summary>
        public string MVO_CheckResposta_VerificaDevolucao(System.Data.SqlClient.SqlConnection conn, string identifica_mp)
        {
            string Res = "";

            bool ok = true;
            System.Text.StringBuilder sql = new System.Text.StringBuilder();

            sql.AppendLine("SELECT MVO_Movimentos.Acao,MVO_Movimentos.Ret_EstadoRazao, MVO_Movimentos.Ret_BodyRazao, MVO_Movimentos.Ret_BodyEstado, MVO_Movimentos.Ret_Estado, MVO_Movimentos.PodeDevolver  ");
            sql.AppendLine(" from MVO_Movimentos With (NoLock) ");
            sql.Append(" Where MVO_Movimentos.IdentificaGrupo=@identifica \r\n");
            sql.AppendLine(" and MVO_Movimentos.Web_Estado>0 and MVO_Movimentos.Web_Estado<5 ");

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.CommandText = sql.ToString();
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@identifica", identifica_mp);
            System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader();
            string estado = "";
            string acao = "";
            string bodyestado = "";
            string estadorazao = "";
            string bodyrazao = "";
             
            if (dr.Read())
            {
                estado = dr["Ret_Estado"].ToString().Trim();
                acao = dr["Acao"].ToString().Trim();
                bodyestado = dr["Ret_BodyEstado"].ToString().Trim();
                estadorazao = dr["Ret_EstadoRazao"].ToString().Trim();
                bodyrazao = dr["Ret_BodyRazao"].ToString().Trim();


                // Any state other than NMVS_SUCCESS fails the check, a blank state included.
                if (estado.Trim().Length == 0 || !estado.Equals("NMVS_SUCCESS"))
                {
                    ok = false;
                }

                // A successful G110 whose body state is INACTIVE or UNKNOWN also fails.
                if (acao.Trim().Equals("G110") && estado.Equals("NMVS_SUCCESS"))
                {
                    if (bodyestado.Equals("INACTIVE") || bodyestado.Equals("UNKNOWN"))
                    {
                        //só pode importar 
                        //se tiverem devolvido
                        ok = false;
                    }
                }


                // PodeDevolver=1 overrides both failures above, but only when a state was
                // returned; a blank state stays failed.
                if (estado.Trim().Length > 0)
                {
                    if (MainMod.drint(dr["PodeDevolver"]) == 1)
                    {
                        ok = true;
                    }
                }

            }
            else
            {
                ok = false;
            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();






            // Example: state NMVS_SUCCESS, action G110, body state INACTIVE and PodeDevolver 0
            // give "NMVS_SUCCESS<@>r1<@>INACTIVE<@>r2", where r1 and r2 are the two reason fields.
            // The same record with PodeDevolver 1 gives "[OK]".
            if (ok) Res = "[OK]";
            else
            {
                // A failure with a blank state returns an empty string, the same result as when no
                // record was found.
                if (estado.Trim().Length == 0)
                {
                    Res = "";
                }
                else
                {

                    Res = string.Format("{0}<@>{1}<@>{2}<@>{3}", estado, estadorazao, bodyestado, bodyrazao);
                }

            }

            return Res;
        }

        /// <summary>
        /// Runs the same checks as MVO_CheckResposta_VerificaDevolucao, but finds the record
        /// through the document's lines and the product in ProdutoWelraNor, and has no PodeDevolver
        /// override. When no record matches, ok stays true and the result is "[OK]".
        /// </summary>
        public string MVO_FechaDoc(System.Data.SqlClient.SqlConnection conn, string strTipoMov, string strNumero, string strAno, string strUtilizador, string strTerceiro, string strProdutoLanc, string identifica_mp)
        {
            string Res = "";
            bool ok = true;
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            
            sql.AppendFormat("SELECT MVO_Movimentos.Acao,MVO_Movimentos.Ret_EstadoRazao, MVO_Movimentos.Ret_BodyRazao, MVO_Movimentos.Ret_BodyEstado, MVO_Movimentos.Ret_Estado  ");            
            sql.AppendFormat(" from MovProduto With (NoLock) ");
            sql.AppendFormat(" Inner Join MVO_Movimentos With (NoLock) on (MVO_Movimentos.IdentificaGrupo=MovProduto.Identifica and MVO_Movimentos.Web_Estado>0 and MVO_Movimentos.Web_Estado<5)");
            // Unlike MVO_Envia, this query always filters on year and user, so empty values match
            // only lines stored with those same empty values.
            sql.Append(" where MovProduto.Tipo=@tipo and MovProduto.Numero=@numero  and MovProduto.Ano=@ano");            
            sql.Append(" and MVO_Movimentos.ProdutoWelraNor=@produto");            
            sql.Append(" and MovProduto.Terceiro=@terceiro");
            sql.Append(" and MovProduto.CliFor=CliFor and MovProduto.Utilizador=@utilizador and MovProduto.SelecFecha=1 ");            
            sql.Append(" and MovProduto.Identifica=@identifica");


           System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();            
            cmd.CommandText = sql.ToString();
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@tipo", strTipoMov);
            cmd.Parameters.AddWithValue("@numero", strNumero);
            cmd.Parameters.AddWithValue("@ano", strAno);
            cmd.Parameters.AddWithValue("@produto", strProdutoLanc);
            cmd.Parameters.AddWithValue("@terceiro", strTerceiro);
            cmd.Parameters.AddWithValue("@utilizador", strUtilizador);
            cmd.Parameters.AddWithValue("@identifica", identifica_mp);
            System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader();
            string estado = "";
            string acao = "";
            string bodyestado = "";
            string estadorazao = "";
            string bodyrazao = "";
            // Only the first joined row is judged; any further rows are ignored.
            if (dr.Read())
            {
                estado = dr["Ret_Estado"].ToString().Trim();
                acao = dr["Acao"].ToString().Trim();                
                bodyestado = dr["Ret_BodyEstado"].ToString().Trim();
                estadorazao = dr["Ret_EstadoRazao"].ToString().Trim();
                bodyrazao = dr["Ret_BodyRazao"].ToString().Trim();


                if (estado.Trim().Length == 0 || !estado.Equals("NMVS_SUCCESS"))
                {
                    ok = false;
                }

                if (acao.Trim().Equals("G110") && estado.Equals("NMVS_SUCCESS"))
                {
                    if (bodyestado.Equals("INACTIVE") || bodyestado.Equals("UNKNOWN"))
                    {
                        //só pode importar 
                        //se tiverem devolvido
                        ok = false;
                    }
                }

            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();

            
           

 

            // The result uses the same format as the other check: "[OK]", an empty string for a
            // blank state, or state, state reason, body state and body reason joined by "<@>".
            if (ok) Res = "[OK]";
            else
            {   
                if(estado.Trim().Length==0)
                {
                    Res = "";
                }
                else
                {

                    Res = string.Format("{0}<@>{1}<@>{2}<@>{3}", estado, estadorazao, bodyestado, bodyrazao);
                }
                
            }

            return Res;
        }


        //procedure para atualizar o numero do mov
        public void ActTabTipoMov(System.Data.SqlClient.SqlCommand cmd,string tipo,string numero)
        {
            // The caller's command is reused, so its connection and any transaction it carries
            // apply, and its text and parameters are overwritten. The ultnumero<@num guard moves
            // the number forward only: an equal or lower number changes nothing and raises no
            // error.
            cmd.CommandText = "Update TabTipoMov Set UltNumero=@num WHERE Codigo=@tipo and ultnumero<@num";
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@num", System.Data.SqlDbType.VarChar,8).Value =numero;
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
            // Any database error reaches the caller as the same exception object.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (System.Exception er)
            {
                throw er;
            }
        }

        /// <summary>
        /// Returns an empty string on success, and also when MVO_Config has no row. Otherwise it
        /// returns a message in Portuguese describing the failure.
        /// </summary>
        public string MVO_LancaServico(System.Data.SqlClient.SqlConnection conn, string sqlServer, string dbName, string utilizador)
        {
            string Res = "";
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            int retornoRegisto = 0;
            cmd.Connection = conn;
            cmd.Parameters.Clear();
            cmd.CommandText = "Select ServidorPedidos, ServidorPedidosPorta from MVO_Config";
            System.Data.SqlClient.SqlDataReader drC = cmd.ExecuteReader();
            // Only the first configuration row is read.
            if (drC.Read())
            {
                string serv = drC["ServidorPedidos"].ToString();
                int servPort = MainMod.drint(drC["ServidorPedidosPorta"]);
                // The service needs both a host and a positive port; otherwise the
                // missing-credentials message is returned without contacting it.
                if (serv.Trim().Length > 0 && servPort > 0)
                {
                    try
                    {
                        wcfMVOClient.AppComInterfaceClient wsApp = MainMod.BuildWsMVOClient(serv, servPort);
                        retornoRegisto = wsApp.ProcessRecords(sqlServer, dbName, utilizador);
                        // Any code from ProcessRecords other than 1 is reported inside the
                        // message; for example, 0 ends the text with "Registo de retorno: 0".
                        if (retornoRegisto != 1)
                        {
                            Res = string.Format("Não foi possível comunicar com o serviço MVO!\r\nVerifique as definições no WelraNor e no serviço\r\nRegisto de retorno: {0}", retornoRegisto);
                        }
                    }
                    catch (System.Exception erro)
                    {
                        // Connection and service exceptions are not passed on; their message text
                        // becomes the result instead.
                        Res = string.Format("Não foi possível comunicar com o serviço MVO!\r\nVerifique as definições no WelraNor e no serviço\r\n{0}", erro.Message);
                    }
                }
                else
                {
                    Res = string.Format("Não tem as credenciais para comunicação com o serviço MVO!");
                }
            }
            drC.Close();
            drC.Dispose();
            cmd.Dispose();

            return Res;
      }
    }
}
