/*
 * Validation checks that run before a document is recorded. Each returns a Val_Msg_RET whose
 * blnRet flag and Msg text tell the caller whether to go on and, if not, why. Most checks query
 * SQL Server through a connection the caller has already opened. They read rules from TabTipoMov,
 * ParamGeral, TabIva, Clientes, EDI_Clientes, MovCliente and MovProduto. Dates travel as
 * yyyy-MM-dd strings and are compared as text. UtilConfig_Div_Guarda_var and
 * UtilConfig_Div_Retorna_var write and read the same UtilConfig_Div setting rows, linked by a type
 * tag.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Checks the SAF-T classification of document type strTipo against the document date
        /// strPData. strPData must be a yyyy-MM-dd string, because every boundary test here is an
        /// ordinal text comparison. A blank strTipo or strPData skips every check and passes. None
        /// of strTipo, strPData or NomeForm may be null, since each is trimmed.
        /// </summary>
        public Val_Msg_RET ValidaTipoClassifica(SqlConnection conn, SqlConnection connLock, string strTipo, string strPData, string NomeForm)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            // The result starts as a pass. Each rule that fails sets blnRet false with a message
            // and returns at once, so the first failing rule decides the outcome.
            ret.blnRet = true;

            if (strTipo.Trim().Length == 0) return ret;
            if (strPData.Trim().Length == 0) return ret;

            string Modulo = "";
            string TipoMovClassifica = "";

            if (NomeForm.Trim().Length == 0)
                NomeForm = "frmTabTipoMovAltera2013";

            SqlCommand cmdTab = new SqlCommand();
            cmdTab.Connection = conn;
            cmdTab.CommandText = "Select Modulo,AfectaCli,AfectaIva,ControloHash,CopiaDocumentoOriginal,TipoMovClassifica from TabTipoMov With (NoLock) where Codigo=@tipo ";
            cmdTab.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            // Only the first row for the code is read. If the type code does not exist, Modulo
            // stays empty, the CL/FC block below is skipped and the type passes unchecked.
            SqlDataReader rd = cmdTab.ExecuteReader();
            if (rd.Read())
            {
                Modulo = rd["Modulo"].ToString();
                TipoMovClassifica = rd["TipoMovClassifica"].ToString();
            }
            rd.Close();
            rd.Dispose();


            // ####################################################################################################################################################################################
            // Verifica se já pode definir os tipos de documentos para SAF-T 
            // VD		-	até 31-12-2012
            // FS		-	termina em 31-12-2016
            // TD,AA,DA	-	até 31-12-2012
            // TV		-	até 31-12-2012
            // FR,NC,ND	-	até 30-06-2017
            // DC		-	até 30-06-2017
            // A	-	A partir de 01-07-2017
            // C	-	A partir de 01-07-2017
            // F	-	A partir de 01-07-2017
            // I	-	A partir de 01-07-2017
            // N	-	A partir de 01-07-2017
            // O	-	A partir de 01-07-2017
            // P	-	A partir de 01-07-2017
            // U	-	A partir de 01-07-2017
            // Ações
            // a partir do 01/01/2013 : - Definir a classificação de documentos do IVA - Saft
            // No ano de 2013 apenas se dá aos documentos a respetiva definição / classificação SAF-T.
            // A partir do dia 01/01/2014 : - Deixar de utilizar a classificação de documentos do IVA 'VD', 'TD, 'TV', 'AA' ou 'DA'
            // A partir  do dia 01/07/2017:	- Qualquer tipo de documento tem de conter o código SAFT
            // ####################################################################################################################################################################################
            if (Modulo.Equals("CL") || Modulo.Equals("FC"))
            {
                // For CL and FC modules a blank classification is refused before any date rule is
                // looked at, whatever the date.
                if (TipoMovClassifica.Trim().Length == 0)
                {
                    ret.blnRet = false;
                    ret.Msg = "Não definiu a Classificação do Movimento para SAF-T PT!\r\n(Tabela de Tipos de Movimento)!";
                    return ret;
                }


                // yyyy-MM-dd text sorts in calendar order, so this ordinal comparison works as a
                // date test. A value in another layout, such as dd-MM-yyyy, would be compared by
                // its day digits and land in the wrong branch.
                if (strPData.CompareTo("2013-01-01") < 0)
                {
                    // Before the boundary only the FS classification is refused; any other
                    // classification goes on through the method and passes.
                    if (TipoMovClassifica.Equals("FS"))
                    {
                        ret.blnRet = false;
                        ret.Msg = "Os documentos classificados como Fatura Simplificada apenas podem ser movimentados a partir de 01-01-2013!";
                        return ret;
                    }
                }
                else if (strPData.CompareTo("2013-01-01") >= 0)
                {
                    // ano de 2013
                    if (TipoMovClassifica.Equals("VD") || TipoMovClassifica.Equals("TD") || TipoMovClassifica.Equals("TV") || TipoMovClassifica.Equals("AA") || TipoMovClassifica.Equals("DA"))
                    {
                        // From the boundary on, the five listed classifications are refused, and
                        // the code that matched is placed in the message.
                        ret.blnRet = false;
                        ret.Msg = string.Format("Os documentos classificados como {0} apenas podem ser movimentados até 31-12-2012!", TipoMovClassifica);
                        return ret;
                    }
                }
                else if (strPData.CompareTo("2017-01-01") >= 0)
                {
                    // Movimentação após 2017
                    if (TipoMovClassifica.Equals("DC"))
                    {
                        ret.blnRet = false;
                        ret.Msg = "Os documentos classificados como Documentos de Conferência (DC) apenas podem ser movimentados até 30-06-2017!";
                        return ret;
                    }
                }
                else if (strPData.CompareTo("2017-01-01") < 0)
                {
                    // Antes de 2017
                    if (TipoMovClassifica.Equals("CM") || TipoMovClassifica.Equals("CC") || TipoMovClassifica.Equals("FO") || TipoMovClassifica.Equals("NE") || TipoMovClassifica.Equals("OR") || TipoMovClassifica.Equals("PF") || TipoMovClassifica.Equals("OU"))
                    {
                        ret.blnRet = false;
                        ret.Msg = "Os documentos classificados como Documentos de Conferência apenas podem ser movimentados a partir de 01-07-2017!";
                        return ret;
                    }
                }



                if (!ret.blnRet)
                {
                    if (strPData.CompareTo("2013-01-01") > 0)
                    {
                        // existe tipo de movimento selecionado para o ano selecionado
                        // blnRet segundo for true, ou seja, há um tipo com a saft correta mas a alteração ainda não foi feita.
                        if (MainMod.drint(UtilConfig_Div_Retorna_var(conn, "", NomeForm, "JaUpdateTipos", 0)) == 0)
                        {
                            connLock.Open();
                            if (!Cria_Tabela_Temporaria(connLock, "WelraNor_LockTipoMovAltera2013"))
                            {
                                connLock.Close();
                                ret.blnRet = false;
                                ret.Msg = "Neste Momento está a ser efectuado o processo de alteração de tipos de movimentos!\r\nFavor de aguardar um pouco e tentar novamente";
                                return ret;
                            }
                            connLock.Close();
                            // não é permitido movimentar nada enquanto o processo de alteração não for efetuado
                        }
                        else
                        {
                            // a alteração já foi feita, pode dar entrada de DC's se for depois de 01/07/2017
                            if (TipoMovClassifica.Equals("DC") && strPData.CompareTo("2017-07-01") >= 0)
                            {
                                return ret;
                            }

                            // a alteração já foi feita
                            ret.blnRet = false;
                            ret.Msg = "Foi efectuada a alteração dos tipos de documentos.\r\nNão pode continuar sem atualizar as configurações.";
                            return ret;
                        }
                    }
                }

            }
            // ####################################################################################################################################################################################

            return ret;
        }

        /// <summary>
        /// Tries to create a global temporary table, visible to every session because of the ##
        /// prefix, with a single identity key column; strTabela names both the table and its key
        /// constraint. True means this call created the table. False means the CREATE failed for
        /// any reason, including the name being taken, because every exception is swallowed. While
        /// the creating session holds the table, a second call with the same name returns false,
        /// which lets the result act as a lock.
        /// </summary>
        public bool Cria_Tabela_Temporaria(SqlConnection conn, string strTabela)
        {
            bool blnRet = false;
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = string.Format("CREATE TABLE [##{0}] ([NumRegisto] [numeric](18, 0) IDENTITY (1, 1) NOT NULL ,CONSTRAINT [PRK_{0}] PRIMARY KEY  NONCLUSTERED([NumRegisto])  ON [PRIMARY]) ON [PRIMARY]", strTabela);
                cmd.ExecuteNonQuery();
                blnRet = true;
            }
            catch (Exception)
            {
            }

            return blnRet;
        }

        /// <summary>
        /// Upserts one setting row keyed by user, form name and key. The value is stored as text in
        /// Conteudo, with a tag in TipoConteudo that UtilConfig_Div_Retorna_var uses to convert it
        /// back.
        /// </summary>
        public bool UtilConfig_Div_Guarda_var(SqlConnection conn, string strUtilizador, string strNomeForm, string strChave, object Conteudo)
        {
            bool blnReturn = false;
            string strTipoConteudo = "";
            string strValor = "";

            // Only strings (tagged String) and int or long values (both tagged Integer) are
            // accepted. Anything else, null included, throws before the database is touched.
            if (Conteudo is string)
            {
                strValor = Conteudo.ToString();
                strTipoConteudo = "String";
            }
            else if (Conteudo is int || Conteudo is Int64)
            {
                strValor = Conteudo.ToString();
                strTipoConteudo = "Integer";
            }
            else
            {
                throw (new Exception("Não implementado"));
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            // The count decides between INSERT and UPDATE; COUNT(*) yields an int, so the cast of
            // ExecuteScalar holds. String parameters send at most their declared size, so a user
            // code longer than two characters is cut to two.
            cmd.CommandText = "Select isnull(count(*),0) from UtilConfig_Div WHERE Utilizador=@utiliz and NomeForm=@nomeform and Chave=@chave ";
            cmd.Parameters.Add("@utiliz", SqlDbType.VarChar, 2).Value = strUtilizador;
            cmd.Parameters.Add("@nomeform", SqlDbType.VarChar, 100).Value = strNomeForm;
            cmd.Parameters.Add("@chave", SqlDbType.VarChar, 100).Value = strChave;
            int cnt = (int)cmd.ExecuteScalar();
            if (cnt == 0)
            {cmd.Parameters.Clear();
                cmd.CommandText = "INSERT INTO UtilConfig_Div (Utilizador,NomeForm,Chave,Conteudo,TipoConteudo,DataSys) Values (@Utilizador,@NomeForm,@Chave,@Conteudo,@TipoConteudo,getdate())";
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = strUtilizador;
                cmd.Parameters.Add("@NomeForm", SqlDbType.VarChar, 100).Value = strNomeForm;
                cmd.Parameters.Add("@Chave", SqlDbType.VarChar, 100).Value = strChave;
                cmd.Parameters.Add("@Conteudo", SqlDbType.Text).Value = strValor;
                cmd.Parameters.Add("@TipoConteudo", SqlDbType.VarChar, 50).Value = strTipoConteudo;
            }
            else
            {
                // The UPDATE path rebuilds its parameter list the same way and also refreshes
                // DataSys to the server time.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@utiliz1", SqlDbType.VarChar, 2).Value = strUtilizador;
                cmd.Parameters.Add("@nomeform", SqlDbType.VarChar, 100).Value = strNomeForm;
                cmd.Parameters.Add("@chave", SqlDbType.VarChar, 100).Value = strChave;
                cmd.Parameters.Add("@Conteudo", SqlDbType.Text).Value = strValor;
                cmd.Parameters.Add("@TipoConteudo", SqlDbType.VarChar, 50).Value = strTipoConteudo;
                cmd.CommandText = "UPDATE UtilConfig_Div SET Conteudo=@Conteudo,TipoConteudo=@TipoConteudo,DataSys=getdate() WHERE Utilizador=@utiliz1 and NomeForm=@nomeform and Chave=@chave ";
            }

            cmd.ExecuteNonQuery();

            return blnReturn;
        }

        /// <summary>
        /// Reads one setting and converts Conteudo according to its TipoConteudo tag: Currency to
        /// decimal, Integer to int, Long to long, Single and Double both to double, Boolean through
        /// Convert.ToBoolean. Any other tag, String included, gives text.
        /// </summary>
        public object UtilConfig_Div_Retorna_var(SqlConnection conn, string strUtilizador, string strNomeForm, string strChave, object strDefault = null)
        {
            object objRetorno = null;

            SqlCommand cmdT = new SqlCommand();
            cmdT.Connection = conn;
            cmdT.CommandText = "Select * from UtilConfig_Div with(nolock) where Utilizador=@util and NomeForm=@nomeform and Chave=@chave";
            cmdT.Parameters.Add("@util", SqlDbType.VarChar, 2).Value = strUtilizador;
            cmdT.Parameters.Add("@chave", SqlDbType.VarChar, 100).Value = strChave;
            cmdT.Parameters.Add("@nomeform", SqlDbType.VarChar, 100).Value = strNomeForm;
            SqlDataReader rdT = cmdT.ExecuteReader();
            // Only the first matching row is used; when no row matches, objRetorno stays null.
            if (rdT.Read())
            {
                if (rdT["TipoConteudo"].ToString().Equals("Currency"))
                {
                    objRetorno = MainMod.drdecimal(rdT["Conteudo"]);
                }
                else if (rdT["TipoConteudo"].ToString().Equals("Integer"))
                {
                    objRetorno = MainMod.drint(rdT["Conteudo"]);
                }
                else if (rdT["TipoConteudo"].ToString().Equals("Long"))
                {
                    objRetorno = MainMod.drlong(rdT["Conteudo"]);
                }
                else if (rdT["TipoConteudo"].ToString().Equals("Single"))
                {
                    objRetorno = MainMod.drdouble(rdT["Conteudo"]);
                }
                else if (rdT["TipoConteudo"].ToString().Equals("Double"))
                {
                    objRetorno = MainMod.drdouble(rdT["Conteudo"]);
                }
                else if (rdT["TipoConteudo"].ToString().Equals("Boolean"))
                {
                    objRetorno = Convert.ToBoolean(rdT["Conteudo"]);
                }
                else
                {
                    objRetorno = Convert.ToString(rdT["Conteudo"]);
                }
            }
            rdT.Close();

            // A default replaces the result only when one is given and the row is missing or its
            // text is blank. A stored Integer 0 reads back as 0, whose text is "0", so it is kept
            // and not replaced. With no default, a missing row returns null.
            if (strDefault != null)
            {
                // verificar se foi definido um valor por defeito
                if (objRetorno == null)
                {
                    objRetorno = strDefault;
                }
                else
                {
                    if (objRetorno.ToString().Trim().Length == 0)
                    {
                        objRetorno = strDefault;
                    }
                }
            }

            return objRetorno;

        }

        /// <summary>
        /// Counts the distinct SAF-T tax regions (TabIva.Saft_TaxCountryRegion) over the lines of a
        /// document still being assembled. Those lines have an empty Numero, CliFor 'C', Fechado
        /// 'N' and SelecFecha 1, and belong to this client, user and type.
        /// </summary>
        public Val_Msg_RET VerificaRegioesIva(SqlConnection conn, string strTipo, string strPData, string strCliente, string strUtilizador)
        {
            // Só no caso de Normais e Faturas simplificadas e notas de credito asssociadas
            // FS = FATURA SIMPLIFICADA
            // BN.BL.BE.BF.BW
            // CL = FATURA

            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;
            StringBuilder strSQL = new StringBuilder();
            strSQL.Append(" Select count(distinct TabIva.Saft_TaxCountryRegion) ");
            strSQL.Append(" from MovProduto with(nolock) ");
            // The left join keeps lines whose IvaTabela has no TabIva row. Their region is NULL,
            // which COUNT(DISTINCT) ignores, so such lines add nothing to the count.
            strSQL.Append(" left outer join TabIva on TabIva.Codigo=MovProduto.IvaTabela ");

            // CONDIÇÕES WHERE
            strSQL.Append(" Where MovProduto.tipo=@tipo and MovProduto.Numero='' and MovProduto.Ano=MovProduto.Ano and ");
            strSQL.Append(" MovProduto.Terceiro=@cliente and MovProduto.CliFor='C' and MovProduto.Fechado='N' and MovProduto.Utilizador=@utiliz and MovProduto.SelecFecha=1 ");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = strSQL.ToString();
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            // strPData needs at least four characters, or Substring throws before the query runs.
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strPData.Substring(0, 4);
            cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
            cmd.Parameters.Add("@utiliz", SqlDbType.VarChar, 2).Value = strUtilizador;
            // drint converts the scalar to an int for the limit test below.
            int intCont = MainMod.drint(cmd.ExecuteScalar());
            cmd.Dispose();
            // Up to three regions pass. For example, lines taxed in regions A, A, B and C count as
            // 3 and pass; one more line in region D makes 4 and refuses the document.
            if (intCont > 3)
            {
                ret.blnRet = false;
                ret.Msg = "Um documento não pode conter mais do que três regiões do IVA diferentes.\r\nSepare por vários documentos.";
            }

            return ret;
        }

        /// <summary>
        /// Decides whether the client and the document type both go through EDI invoicing. Here
        /// blnRet true means both do, and the caller should refuse with the given Msg; false means
        /// the normal path applies. strRet carries the client's TipoFicheiroExportar whenever the
        /// client is found in EDI_Clientes, whatever the outcome.
        /// </summary>
        public Val_Msg_RET VerSeUsa_EDI(SqlConnection conn, string strTipo, string strTerceiro)
        {
            Val_Msg_RET ret = new Val_Msg_RET();

            bool blnExisteCli = false;
            bool blnUsaEDItp = false;

            // verificar na tabela EDI_Clientes
            if (ResultaCampo0("EDI_Clientes", "Cliente_EAN", "Cliente", strTerceiro, "", conn, null).ToString().Trim().Length > 0)
            {
                // The client counts as EDI when the ResultaCampo0 lookup of Cliente_EAN for it in
                // EDI_Clientes returns non-blank text.
                blnExisteCli = true;
            }

            // verificar na tabelas Tabelas_Tipos
            if (strTipo.Trim().Length == 0)
            {
                // With no type code, the type check follows the client alone, so an EDI client
                // with a blank type yields true below.
                if (blnExisteCli)
                {
                    blnUsaEDItp = true;
                }
            }
            else
            {
                // With a type code, the type counts as EDI when its CodigoEDI lookup in TabTipoMov
                // is non-blank, independent of the client.
                if (ResultaCampo0("TabTipoMov", "CodigoEDI", "Codigo", strTipo, "", conn, null).ToString().Trim().Length > 0)
                {
                    blnUsaEDItp = true;
                }
            }


            if (blnExisteCli)
            {
                SqlCommand cmdEdi = new SqlCommand();
                cmdEdi.Connection = conn;
                cmdEdi.CommandText = "Select TipoFicheiroExportar from EDI_Clientes With (NoLock) Where Cliente=@cliente";
                // A null client is sent as empty text. ExecuteScalar gives null when no row
                // matches and DBNull for a NULL column, and both end up as an empty strRet.
                cmdEdi.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strTerceiro ?? "";
                object objEdi = cmdEdi.ExecuteScalar();
                cmdEdi.Dispose();
                ret.strRet = objEdi == null ? "" : objEdi.ToString();
            }

            // Example: a client listed in EDI_Clientes with a type that has a CodigoEDI gives
            // true. An EDI client with a non-EDI type, or a non-EDI client with any type, gives
            // false.
            if (blnUsaEDItp && blnExisteCli)
            {
                ret.Msg = "Cliente e Tipo com processo de faturação EDI!\r\nNão pode movimentar nesta opção.";
                ret.blnRet = true;
            }
            else
            {
                // Msg is left unset on this path, and only strRet may have been filled.
                ret.blnRet = false;
            }

            return ret;
        }

        /// <summary>
        /// Applies only when the base type strTipoBase has DocTranspEnviaAT equal to 1. In that
        /// case the referenced MovCliente document (strTipo, strNumero, strAno) must exist and
        /// carry a non-blank ATDocCodeID. Any other flag value passes without a query.
        /// </summary>
        public Val_Msg_RET Valida_Aplicar_MovProGuias_1(SqlConnection conn, string strTipoBase, string strTipo, string strNumero, string strAno)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;

            // Validar se o Código da AT está ativo
            int intCodAt = MainMod.drint(ResultaCampo("TabTipoMov", "DocTranspEnviaAT", "Codigo", strTipoBase, "", conn));
            string strATCode = "";
            if (intCodAt == 1)
            {
                // verificar se o documento da fatura tem o código da AT
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                // IsNull turns a NULL ATDocCodeID into empty text, so a NULL code and a blank code
                // both fail the same blank test below.
                cmd1.CommandText = "Select Top 1 MATDocCodeID=IsNull(ATDocCodeID,'') from MovCliente with(nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
                cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
                cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
                SqlDataReader rd1 = cmd1.ExecuteReader();
                if (rd1.Read())
                {
                    strATCode = rd1["MATDocCodeID"].ToString();
                    if (strATCode.Trim().Length == 0)
                    {
                        ret.blnRet = false;
                        ret.Msg = "O Documento indicado não tem o código atribuido pela AT!";
                    }
                }
                else
                {
                    // No row for type, number and year gives a separate not-found message, which
                    // tells it apart from a found document without the code.
                    ret.blnRet = false;
                    ret.Msg = "O Documento indicado não foi encontrado na Base de dados!";
                }
                rd1.Close();
                rd1.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Passes when at least one MovProduto line exists for the given type, number and year;
        /// zero lines means the document counts as not found.
        /// </summary>
        public Val_Msg_RET Valida_Aplicar_MovProGuias_2(SqlConnection conn, string strTipo, string strNumero, string strAno)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;

            SqlCommand cmd1 = new SqlCommand();
            cmd1.Connection = conn;
            cmd1.CommandText = "Select isnull(count(NumRegisto),0) as conta from MovProduto with(nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano";
            cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
            cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            // COUNT returns an int, so this cast holds; IsNull never changes the value, because
            // COUNT is never NULL.
            int intCont = (int)cmd1.ExecuteScalar();
            if (intCont == 0)
            {
                ret.Msg = "O Documento indicado não foi encontrado na Base de dados!";
                ret.blnRet = false;
            }

            return ret;
        }

        /// <summary>
        /// Checks the licence of the current user (gstrUtilizador) for the company taxpayer number
        /// gstrContribuinteEmpresa at date strPDataRef. PassaContribLic_DIGF makes the decision;
        /// this method only maps it to blnRet and a message naming the number.
        /// </summary>
        public Val_Msg_RET ContratoVerificaContribuintes_WDigiFact(string strPDataRef)
        {
            Val_Msg_RET ret = new Val_Msg_RET();

            FenraTroLic lic = MainMod.get_LIC_utilizador(gstrUtilizador);
            string strContrPassa = gstrContribuinteEmpresa;
            // A blank reference date is replaced by a very early yyyy-MM-dd value before the
            // licence call; strPDataRef itself must not be null.
            if (strPDataRef.Trim().Length == 0) strPDataRef = "1000-01-01";
            if (lic.PassaContribLic_DIGF(strContrPassa, strPDataRef))
            {
                ret.blnRet = true;
            }
            else
            {
                ret.blnRet = false;
                ret.Msg = string.Format("Não é possível aceder à empresa com o contribuinte {0}!\r\n\r\nControlo de licenciamento", strContrPassa);
            }

            return ret;
        }

        /// <summary>
        /// Runs two gates in order. First, the reference date must not be later than the contract
        /// end plus a tolerance. Second, the most recent MovCliente row must still match its stored
        /// hash. The first failing gate decides, and the hash gate leaves blnRet true when it does
        /// not apply.
        /// </summary>
        public Val_Msg_RET Contrato_PodeRegistar(SqlConnection conn, FenraTroLic lic, string strPDataRef, string strTipoEntidade, string datafim)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;

            // ####################################################################################################################################################################################
            // VERIFICAÇÃO DA DATA LIMITE DE UTILIZAÇÃO DO PROGRAMA
            // ####################################################################################################################################################################################
            string strDataLimite = "";
            // The tolerance is 30 days, so the limit is the end date plus 30 days. A contract
            // ending on day 1 of a 31-day month accepts reference dates through day 31 of that
            // month and refuses the day after.
            int intDaysTol = 30;
            string datafim2 = datafim;
            // A blank end date is replaced by a far-future value, so the limit is effectively
            // open; datafim must not be null.
            if (datafim2.Trim().Length == 0) datafim2 = "2100-12-31";
            if (intDaysTol > 0)
            {
                DateTime dtAux = MainMod.drDateTime(datafim2);
                dtAux = dtAux.AddDays(intDaysTol);
                strDataLimite = dtAux.ToString("yyyy-MM-dd");
            }
            else
            {
                strDataLimite = datafim2;
            }
            // Ordinal comparison of yyyy-MM-dd strings; a reference date equal to the limit still
            // passes, since only a greater value fails.
            if (strPDataRef.CompareTo(strDataLimite) > 0)
            {
                ret.blnRet = false;
                StringBuilder strbF = new StringBuilder();
                strbF.Append("Encontra-se em situação de EXPIRADO o contrato anual sobre este programa informático que garante o acesso a todas as atualizações de carácter oficial e obrigatório que são periodicamente exigidas pela Autoridade Tributária.\r\n\r\nPor este motivo, a data ou data final não pode ser posterior à data de término do contrato / acordo!");
                // The message shows the contract end without the tolerance, so it can name an end
                // date earlier than the last date accepted.
                strbF.AppendFormat("\r\n\r\nData de Referência: {0}", MainMod.GData(strPDataRef));
                strbF.AppendFormat("\r\nTérmino do Contrato: {0}", MainMod.GData(datafim2));


                ret.Msg = strbF.ToString();

                return ret;
            }

            // ####################################################################################################################################################################################
            // VERIFICAÇÃO DE HASH NA INSERÇÃO DE DOCUMENTO
            // ####################################################################################################################################################################################
            // verifica última linha se foi alterada fora do sistema
            string strSQLCmd = "Select Top 1 Tipo,Numero,Ano,MRegisto=IsNull(Registo,''),VersaoAPP from MovCliente With (NoLock) order by NumRegisto DESC";
            string strHashBd = "";
            string strHashCalc = "";




            // Only the row with the highest NumRegisto is checked, and an empty MovCliente table
            // passes this gate.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = strSQLCmd;
            SqlDataReader rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                // Rows whose VersaoAPP text sorts below the fixed version string skip the hash
                // test, and so do rows with a blank Registo. The comparison is ordinal, so it
                // orders versions correctly only when they are written with equal width.
                if (rd["VersaoAPP"].ToString().CompareTo("000400000518") >= 0)
                {
                    strHashBd = rd["MRegisto"].ToString();
                    if (strHashBd.Trim().Length > 0)
                    {
                        // GeraHash_REGISTO_CA recomputes the value from the row's Tipo, Numero,
                        // Ano and VersaoAPP plus MainMod.assembly and m_contribuinteEmpresa. Any
                        // difference from the stored Registo fails the check, with a message about
                        // the document's issuer.
                        GeraHash_REGISTO_CA(MainMod.assembly, rd["Tipo"].ToString(), rd["Numero"].ToString(), rd["Ano"].ToString(), rd["VersaoAPP"].ToString(), m_contribuinteEmpresa, out strHashCalc);
                        if (!strHashBd.Equals(strHashCalc))
                        {
                            StringBuilder sb = new StringBuilder();

                            ret.blnRet = false;
                            sb.AppendFormat("Foi detectada uma falha ao nível do emitente do documento.\r\n");
                            sb.AppendFormat("Favor de contactar o Fornecedor do Software.");

                            ret.Msg = sb.ToString();
                        }
                    }
                }
            }
            rd.Close();
            rd.Dispose();
            cmd.Dispose();

            return ret;
        }

        /// <summary>
        /// Enforces the simplified-invoice (FS) rules from ParamGeral for a document of type
        /// strTipo to client strCliente, using the document totals and up to six VAT codes. It
        /// applies an optional ban on zero VAT rates, then a value limit chosen by retailer mode,
        /// service content and the client's SujeitoPassivo flag. Types outside CL/FC, and types not
        /// classified FS, pass at once.
        /// </summary>
        public Val_Msg_RET ControlaLimitesFS(SqlConnection conn, string strTipo, string strCliente, decimal curTotalDoc, decimal curTotalIVA, string strTabIva1, string strTabIva2, string strTabIva3, string strTabIva4, string strTabIva5, string strTabIva6)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            StringBuilder strbF = new StringBuilder();

            bool okTaxaZero = false;
            int intRetalhistaEsp = 0;
            string strTipoAux = "";
            string strTipoClassif = "";
            string strNomeCliente = "";
            decimal curLimiteTipoBensSer = 0;
            decimal curLimiteTipoBens = 0;
            // These flags hold FS_LimitesComIVA and FS_LimiteBensServicosComIVA. A value of 0
            // subtracts the VAT before comparing with the limit; any other value compares the
            // total with VAT.
            int blnLimitesSemIva = 0;
            int blnLimitesSemIva_BS = 0;
            int blnNaoFecharTaxaZero = 0;
            int intControlLimitesFS = 0;
            // curIvaDesMov stays 0 unless a limit's VAT flag is 0, so nothing is subtracted when
            // that limit includes VAT.
            decimal curIvaDesMov = 0;
            bool blnOkTx = false;

            #region Limites FS
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select FS_AplicaLimites,Retalhista,FS_LimiteBensServicos,FS_LimiteBens,FS_LimitesComIVA,FS_LimiteBensServicosComIVA,FS_NaoPermirirFecharComIvaIsento from ParamGeral With (NoLock) ";
            SqlDataReader rd = cmd.ExecuteReader();
            // Only the first ParamGeral row is read. With none, every setting stays 0, and the
            // FS_AplicaLimites test below turns the whole control off.
            if (rd.Read())
            {
                intControlLimitesFS = MainMod.drint(rd["FS_AplicaLimites"]);
                intRetalhistaEsp = MainMod.drint(rd["Retalhista"]);
                curLimiteTipoBensSer = MainMod.drdecimal(rd["FS_LimiteBensServicos"]);
                curLimiteTipoBens = MainMod.drdecimal(rd["FS_LimiteBens"]);
                blnLimitesSemIva = MainMod.drint(rd["FS_LimitesComIVA"]);
                blnLimitesSemIva_BS = MainMod.drint(rd["FS_LimiteBensServicosComIVA"]);
                blnNaoFecharTaxaZero = MainMod.drint(rd["FS_NaoPermirirFecharComIvaIsento"]);
            }
            rd.Close();

            if (intControlLimitesFS == 0)
            {
                ret.blnRet = true;
                ret.Msg = "";
                return ret;
            }

            // The same command is reused for the type lookup; no parameters were added before, so
            // @tipo can be added directly.
            cmd.CommandText = "Select Modulo,TipoMovClassifica from TabTipoMov With (NoLock) where Codigo=@tipo";
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                strTipoAux = rd["Modulo"].ToString();
                strTipoClassif = rd["TipoMovClassifica"].ToString();
            }
            rd.Close();
            rd.Dispose();


            // só faz sentido para faturação e fatura simplificada
            if (strTipoAux.Equals("CL") || strTipoAux.Equals("FC"))
            {
                // CONTROlAR à FORÇA
                if (strTipoClassif.Equals("FS"))
                {
                    // Verifica a taxa zero
                    if (blnNaoFecharTaxaZero == 1)
                    {
                        // okTaxaZero starts true. Each non-blank VAT code whose TabIva rate
                        // converts to zero turns it false; blank codes are skipped.
                        okTaxaZero = true;
                        if (strTabIva1.Trim().Length > 0)
                        {
                            if (MainMod.drdecimal(ResultaCampo("TabIva", "Taxa", "Codigo", strTabIva1, "", conn, (SqlTransaction)null)) == 0)
                            {
                                okTaxaZero = false;
                            }
                        }
                        if (strTabIva2.Trim().Length > 0)
                        {
                            if (MainMod.drdecimal(ResultaCampo("TabIva", "Taxa", "Codigo", strTabIva2, "", conn, (SqlTransaction)null)) == 0)
                            {
                                okTaxaZero = false;
                            }
                        }
                        if (strTabIva3.Trim().Length > 0)
                        {
                            if (MainMod.drdecimal(ResultaCampo("TabIva", "Taxa", "Codigo", strTabIva3, "", conn, (SqlTransaction)null)) == 0)
                            {
                                okTaxaZero = false;
                            }
                        }
                        if (strTabIva4.Trim().Length > 0)
                        {
                            if (MainMod.drdecimal(ResultaCampo("TabIva", "Taxa", "Codigo", strTabIva4, "", conn, (SqlTransaction)null)) == 0)
                            {
                                okTaxaZero = false;
                            }
                        }
                        if (strTabIva5.Trim().Length > 0)
                        {
                            if (MainMod.drdecimal(ResultaCampo("TabIva", "Taxa", "Codigo", strTabIva5, "", conn, (SqlTransaction)null)) == 0)
                            {
                                okTaxaZero = false;
                            }
                        }
                        if (strTabIva6.Trim().Length > 0)
                        {
                            if (MainMod.drdecimal(ResultaCampo("TabIva", "Taxa", "Codigo", strTabIva6, "", conn, (SqlTransaction)null)) == 0)
                            {
                                okTaxaZero = false;
                            }
                        }
                        // Se o total do documento for maior que 0 mas o iva for 0
                        if (curTotalDoc > 0 && curTotalIVA == 0)
                        {
                            // A positive total with zero VAT is refused even when every listed
                            // rate is non-zero.
                            okTaxaZero = false;
                        }

                        if (!okTaxaZero)
                        {
                            ret.Msg = "Não pode efetuar Fatura Simplificada com Taxa de IVA igual a zero!";
                            ret.blnRet = false;
                            return ret;
                        }
                    }

                }
                else
                {
                    ret.blnRet = true;
                    ret.Msg = "";
                    return ret;
                }

            }
            else
            {
                ret.blnRet = true;
                ret.Msg = "";
                return ret;
            }

            // Vendas a Dinheiro ou Faturas Não declarado
            bool commit = false;
            // The @tipo parameter from the type lookup is cleared before the client query reuses
            // the command.
            cmd.Parameters.Clear();
            cmd.CommandText = "Select Descricao, Diversos, SujeitoPassivo from Clientes With (NoLock) Where Codigo=@cliente";
            cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
            rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                strNomeCliente = rd["Descricao"].ToString();
                // SujeitoPassivo goes into ret.Val, which the retailer branch reads below and
                // which the caller also receives.
                ret.Val = MainMod.drint(rd["SujeitoPassivo"]);
            }
            else
            {
                // A missing client fails with no message. The flag delays the return until the
                // reader is closed, so the connection is free again.
                ret.blnRet = false;
                commit = true;
            }
            rd.Close();
            rd.Dispose();
            if (commit)
            {
                return ret;
            }


            // Without retailer mode, the single limit FS_LimiteBensServicos covers every FS
            // document, whether it holds goods or services.
            if (intRetalhistaEsp == 0)
            {
                if (blnLimitesSemIva_BS == 0)
                {
                    curIvaDesMov = curTotalIVA;
                }

                // Example: total 1100 with VAT 100 and flag 0 gives 1000, which passes a limit of
                // 1000 because the test is <=. With flag 1, 1100 is compared and fails.
                if ((curTotalDoc - curIvaDesMov) <= curLimiteTipoBensSer)
                {
                    ret.blnRet = true;
                    return ret;
                }
                else
                {
                    strbF = new StringBuilder();
                    // The limit is shown through FDNum with gintCasaDec decimals, next to the
                    // client's name and code.
                    strbF.AppendFormat("O Limite máximo para a Emissão de Faturas Simplificadas é de {0} !\r\nCliente: {1}  ({2})", MainMod.FDNum(curLimiteTipoBensSer, gintCasaDec), strNomeCliente, strCliente);
                    ret.Msg = strbF.ToString();
                    ret.blnRet = false;
                    return ret;
                }
            }
            else
            {
                // aferir se é bens ou serviço
                if (ret.Val == -1)
                {
                    // A SujeitoPassivo of -1 marks a client whose taxpayer status is undefined,
                    // and the document is refused before any limit is tested.
                    ret.Msg = string.Format("O Cliente {0} ainda não foi definido como sujeito passivo de IVA.", strNomeCliente);
                    ret.blnRet = false;
                    return ret;
                }
                strbF = new StringBuilder();
                // The UNION returns a row for the listed codes flagged IvaServicos '1'. Reading a
                // single row is enough to know the document has service content.
                strbF.AppendFormat(" Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@iva1 and IvaServicos='1'");
                strbF.AppendFormat(" Union ");
                strbF.AppendFormat(" Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@iva2 and IvaServicos='1'");
                strbF.AppendFormat(" Union ");
                strbF.AppendFormat(" Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@iva3 and IvaServicos='1'");
                strbF.AppendFormat(" Union ");
                strbF.AppendFormat(" Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@iva4 and IvaServicos='1'");
                strbF.AppendFormat(" Union ");
                strbF.AppendFormat(" Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@iva5 and IvaServicos='1'");
                strbF.AppendFormat(" Union ");
                strbF.AppendFormat(" Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@iva6 and IvaServicos='1'");

                cmd.CommandText = strbF.ToString();
                cmd.Parameters.Clear();
                // Each code is bound as a two-character parameter, one per branch of the UNION.
                cmd.Parameters.Add("@iva1", SqlDbType.VarChar, 2).Value = strTabIva1;
                cmd.Parameters.Add("@iva2", SqlDbType.VarChar, 2).Value = strTabIva2;
                cmd.Parameters.Add("@iva3", SqlDbType.VarChar, 2).Value = strTabIva3;
                cmd.Parameters.Add("@iva4", SqlDbType.VarChar, 2).Value = strTabIva4;
                cmd.Parameters.Add("@iva5", SqlDbType.VarChar, 2).Value = strTabIva5;
                cmd.Parameters.Add("@iva6", SqlDbType.VarChar, 2).Value = strTabIva6;



                // verifica se existe algum de serviço
                rd = cmd.ExecuteReader();
                // blnOkTx is true when at least one service row came back.
                blnOkTx = rd.Read();
                rd.Close();
                rd.Dispose();
                if (blnOkTx)
                {
                    // Any service content applies the goods-and-services limit, with the
                    // FS_LimiteBensServicosComIVA flag deciding whether VAT is subtracted.
                    if (blnLimitesSemIva_BS == 0)
                    {
                        curIvaDesMov = curTotalIVA;
                    }

                    if ((curTotalDoc - curIvaDesMov) <= curLimiteTipoBensSer)
                    {
                        ret.blnRet = true;
                        return ret;
                    }
                    else
                    {
                        ret.blnRet = false;
                        strbF = new StringBuilder();
                        strbF.AppendFormat("O Limite máximo para a Emissão de Faturas Simplificadas com Bens / Serviços é de {0} !\r\nCliente: {1}  ({2})", MainMod.FDNum(curLimiteTipoBensSer, gintCasaDec), strNomeCliente, strCliente);
                        ret.Msg = strbF.ToString();
                        return ret;
                    }
                }
                else
                {
                    if (ret.Val == 0) //0-Nao, 1-Sim
                    {
                        // Goods only, client not a taxpayer (Val 0): the goods limit FS_LimiteBens
                        // applies, with the FS_LimitesComIVA flag deciding whether VAT is
                        // subtracted.
                        if (blnLimitesSemIva == 0)
                        {
                            curIvaDesMov = curTotalIVA;
                        }
                        if ((curTotalDoc - curIvaDesMov) <= curLimiteTipoBens)
                        {
                            ret.blnRet = true;
                            return ret;
                        }
                        else
                        {
                            strbF = new StringBuilder();
                            strbF.AppendFormat("O Limite máximo para a Emissão de Faturas Simplificadas de Bens a Sujeitos não passivos é de {0} !\r\nCliente: {1}  ({2})", MainMod.FDNum(curLimiteTipoBens, gintCasaDec), strNomeCliente, strCliente);
                            ret.Msg = strbF.ToString();
                            ret.blnRet = false;
                            return ret;
                        }
                    }
                    else
                    {
                        // Goods only, with any other SujeitoPassivo value: the goods-and-services
                        // limit and its own VAT flag apply, as in the non-retailer path.
                        if (blnLimitesSemIva_BS == 0)
                        {
                            curIvaDesMov = curTotalIVA;
                        }
                        if ((curTotalDoc - curIvaDesMov) <= curLimiteTipoBensSer)
                        {
                            ret.blnRet = true;
                            return ret;
                        }
                        else
                        {
                            strbF = new StringBuilder();
                            strbF.AppendFormat("O Limite máximo para a Emissão de Faturas Simplificadas é de {0} !\r\nCliente: {1}  ({2})", MainMod.FDNum(curLimiteTipoBensSer, gintCasaDec), strNomeCliente, strCliente);
                            ret.Msg = strbF.ToString();
                            ret.blnRet = false;
                            return ret;
                        }
                    }
                }
            }
            #endregion
        }
    }
}
