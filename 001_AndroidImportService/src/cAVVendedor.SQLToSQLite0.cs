/*
 * Builds the SQLite database for one vendor's device by copying rows from the company's SQL Server
 * database. SQLToSQLite0 checks the licence, contract expiry and device registration and logs
 * access when that is enabled; it then hands off to SQLToSQLite0_AposLicenca. That method runs a
 * fixed sequence of copy steps over one SQL Server connection (cnss, with cmd) and one SQLite
 * connection (cn, with cmdLite). A global temporary table of the vendor's filtered customer codes
 * is built early, and the later customer-related copies join to it. Values read back from the
 * copied ConfiguraExportVendedores row steer the later steps: the movement window, the customer
 * lists, the last guide document and the company address. A failed step closes both connections
 * and returns text beginning "exp_"; success returns an empty string after the working file is
 * renamed.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Data.SQLite;
using System.Drawing;

namespace AndroidImportService
{
    public partial class cAVVendedor
    {

        /// <summary>
        /// Prepares a value to sit between single quotes in the T-SQL text built below by doubling
        /// each quote. For example, a'b becomes a''b, so the quote cannot end the literal early.
        /// Null gives an empty string, so a null vendor code or list compares as ''. Only quoted
        /// literals go through it; the bracketed temporary table name escapes ']' on its own.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the result of SQLToSQLite0_AposLicenca once the licence checks pass, or text
        /// beginning with "exp_" when a check fails or throws. The i_ser, i_l, i_p and i_db values
        /// go to CVerbaLic.LicInfo and MainMod.getInfoAdd here, and on to MainMod.ConnStrManual in
        /// the next method. i_pp is only passed along.
        /// </summary>
        private string SQLToSQLite0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string vendedor, string deviceid, int importaImg, int fontSize, int imgSize, string appversion, string androidversion)
        {
            string contrato_validade = "";
            //Validar Equipamento
            string erro = "";
            try
            {
                CVerbaLic c_vl = new CVerbaLic();
                // The expiry, device and access-log checks below run inside this branch, which is
                // entered when LicInfo returns true.
                if (c_vl.LicInfo(i_ser, i_l, i_p, i_db, ref erro))
                {
                    contrato_validade = c_vl.getDataExpiraContrato();
                    // Compares the expiry text with today formatted yyyy-MM-dd using string
                    // CompareTo. With both in that fixed-width form, text order matches date
                    // order, so a negative result means the contract ended before today. A
                    // contract expiring today compares equal and passes. The returned message ends
                    // with the expiry text.
                    if (c_vl.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0) return "exp_Contrato Expirado a " + c_vl.getDataExpiraContrato();
                    // Rejects a device whose id ExisteImeiApp does not find (called with "0" as
                    // the first argument). The id is put in the message so the device can be
                    // identified when registering it.
                    if (!c_vl.ExisteImeiApp("0", deviceid)) return "exp_Equipamento não registado ( " + deviceid + " )!";
                    // Only the value 1 from LogAcessoAtivo writes an access entry. The entry
                    // carries the app and Android versions, the device id, the vendor description
                    // and company code from MainMod.getInfoAdd, and the contributor number from
                    // the licence object.
                    if (c_vl.LogAcessoAtivo() == 1)
                    {
                        InfoAddPregos ifAdd = MainMod.getInfoAdd(i_ser, i_l, i_p, i_db, vendedor);
                        c_vl.LogAcesso("AVV963", appversion, deviceid, androidversion, ifAdd.vendedor_desc, ifAdd.empresa_codigo, c_vl.getContribuinte(), ifAdd.vendedor_desc, "Importação");
                    }
                }
            }
            catch (Exception p_x)
            {
                // Any exception from the licence calls or the info lookup becomes a failed result
                // instead of propagating. The text is the exception message, a CRLF, and whatever
                // LicInfo had placed in erro.
                return "exp_" + p_x.Message + "\r\n" + erro;
            }
            // Every argument is passed on unchanged; the import itself and the final result come
            // from the next method.
            return SQLToSQLite0_AposLicenca(i_pp, i_ser, i_db, i_l, i_p, connstrLite, db_filename, vendedor, deviceid, importaImg, fontSize, imgSize, appversion, androidversion);
        }

        /// <summary>
        /// The work of SQLToSQLite0 once the licence has passed.
        /// </summary>
        private string SQLToSQLite0_AposLicenca(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string vendedor, string deviceid, int importaImg, int fontSize, int imgSize, string appversion, string androidversion)
        {
            CVerba vb = new CVerba();
            // Called before any connection is opened here. Its text result is not treated as
            // fatal. When it is not blank, it is stored further below in the vendor's
            // LastGuiaATDocCodeID and the vendor's last guide fields are blanked. pp is later
            // reused for the stock-loading result.
            string pp = vb.AVVendedor_GeraGTR(i_ser, i_db, i_l, i_p, vendedor,null);
            // Zero means not set. fontSize 0 becomes 1, which keeps the 240 by 80 button size and
            // is the base given to MainMod.getFontSize. imgSize 0 becomes 120 pixels for the
            // square product and auxiliary images. Any other value, negatives included, is used as
            // given.
            if (fontSize == 0) fontSize = 1;
            if (imgSize == 0) imgSize = 120;
            // cnss is the single SQL Server connection for every server read, every bulk copy and
            // the temporary customer table. If it cannot be opened, the message is returned before
            // anything is created or changed.
            SqlConnection cnss = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                cnss.Open();
            }
            catch (Exception ep)
            {
                return "exp_" + ep.Message;
            }
            // Runs on the open connection before any vendor check or data copy.
            MainMod.CriaTabelaApoio(cnss);
            // A second connection with the same string is opened and closed at once, only to check
            // that a further connection can be made. It is not kept for any later step.
            SqlConnection tlcnn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                tlcnn.Open();
                tlcnn.Close();
            }
            catch (Exception et)
            {
                return "exp_" + et.Message;
            }
            // cmd is reused for every server statement below. Each step sets its own CommandText
            // and, where it uses parameters, clears those left from the step before. The timeout
            // comes from MainMod.cmdTimeout and is set again before the longer queries.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = cnss;
            cmd.CommandTimeout = MainMod.cmdTimeout;
            // cn writes to the SQLite database named by connstrLite. The statements this method
            // issues on it directly are inserts and updates.
            SQLiteConnection cn = new SQLiteConnection(connstrLite);
            try
            {
                cn.Open();
            }
            catch (Exception en)
            {
                return "exp_" + en.Message;
            }
            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = cn;
            try
            {
                cmdLite.CommandText = "PRAGMA journal_mode = OFF";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "PRAGMA synchronous = 0";
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + ex.Message;
            }
            string querySmall;
            StringBuilder strSQL;
            SqlDataReader dr;
            // These locals receive values read back from the vendor's copied
            // ConfiguraExportVendedores row. If that row is missing, they keep these defaults.
            // NumDiasMovCli 0 makes the movement window start today, empty lists apply no customer
            // filter, and ListaFiltraCliVendedor 0 skips the vendor filter. An empty LastGuiaTipo
            // makes the window queries exclude only documents whose type is empty.
            string NomeMesa = "";
            bool ExisteVend = false;
            int NumDiasMovCli = 0;
            string UtilAssoc = "";
            string ListaGrupoCli = "";
            string ListaFamCli = "";
            string ListaSubFamCli = "";
            int ListaFiltraCliVendedor = 0;
            string EmpresaRua = "";
            string EmpresaPolicia = "";
            string EmpresaMorada = "";
            string EmpresaLocalidade = "";
            string EmpresaCodpost = "";
            string EmpresaDistrito = "";
            string EmpresaFisico_IvaIseRegiao = "";
            string Empresa_Carga_ArmazemDescricao = "";
            string Empresa_Carga_Localizacao = "";
            string LastGuiaTipo = "";
            string LastGuiaNum = "";
            string LastGuiaAno = "";
            string LastGuiaErro = "";

            // Name of a SQL Server global temporary table (the ## prefix) holding the codes of the
            // customers sent to the device. Global temporary tables are visible to every session,
            // so the name is keyed by the vendor code: vendor 01 gives [##Clientes_01]. Doubling
            // ']' keeps a code such as a]b inside the brackets as [##Clientes_a]]b].
            querySmall = string.Format("[##Clientes_{0}]", (vendedor ?? "").Replace("]", "]]"));

            // Checks that the vendor code exists in TabVendedor before any server data is changed.
            // Only whether a row comes back matters; NumRegisto itself is not used. The parameter
            // is declared as VarChar of size 2.
            cmd.CommandText = "Select NumRegisto from TabVendedor Where Codigo=@Codigo";
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = vendedor;
            dr = cmd.ExecuteReader();
            ExisteVend = dr.Read();
            dr.Close();

            // An unknown vendor ends the run with a configuration message. At this point nothing
            // has been written to either database.
            if (!ExisteVend)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Configuração de Vendedor" + " " + "O vendedor configurado na criação da empresa no dispositivo não existe na empresa selecionada!";
            }

            // The version read from Actualiza is only stamped into VersaoApp of the balance
            // documents built later. If the query fails, or finds no row, the empty default is
            // kept and the import goes on. With no row, ExecuteScalar returns null, so ToString
            // throws into the empty catch.
            string AppVersion = "";
            try
            {
                cmd.CommandText = "Select Versao from Actualiza";
                AppVersion = cmd.ExecuteScalar().ToString();
            }
            catch
            {

            }

            // Records this device id as the vendor's ChaveEquipamento on the server. This server
            // change is made before any copy, and the failure paths further down do not undo it.
            cmd.CommandText = string.Format("Update ConfiguraExportVendedores Set ChaveEquipamento=@deviceid where Vendedor=@vendedor");
            cmd.Parameters.Add("@deviceid", SqlDbType.VarChar, 40).Value = deviceid;
            cmd.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            cmd.ExecuteNonQuery();


            // When AVVendedor_GeraGTR returned text, the vendor's last guide type, number and year
            // are blanked and that text is stored in LastGuiaATDocCodeID. This runs before
            // ConfiguraExportVendedores is copied. So the device receives the blanked fields, and
            // the locals read back below get '' for all three. The last-document steps near the
            // end then look for rows whose type, number and year are all empty.
            if (pp.Trim().Length > 0)
            {
                StringBuilder sbu = new StringBuilder();
                sbu.AppendLine("Update ConfiguraExportVendedores Set ");
                sbu.AppendLine("LastGuiaTipo = '', ");
                sbu.AppendLine("LastGuiaNum = '', ");
                sbu.AppendLine("LastGuiaAno = '', ");
                sbu.AppendLine("LastGuiaATDocCodeID=@Erro ");
                sbu.AppendLine("Where Vendedor=@Vendedor ");


                // Clearing removes the @Codigo, @deviceid and @vendedor parameters still attached
                // from the earlier statements before this statement's own two are added.
                cmd.Parameters.Clear();
                cmd.CommandText = sbu.ToString();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                // Replace removes every occurrence of exp_ in the text, not only a leading one.
                cmd.Parameters.Add("@Erro", SqlDbType.Text).Value = pp.Replace("exp_","");
                cmd.ExecuteNonQuery();
            }

            try
            {
                // Today's date and time are taken once here. They are written into the copied row
                // as DataUltExport and HoraUltExport, together with the value from
                // CVerba.GetDataAltIva, as extra columns appended to the copy.
                string timeNow = DateTime.Now.ToString("yyyy-MM-dd");
                string hourNow = DateTime.Now.ToString("HH:mm:ss");
                string nwDataAltIva = CVerba.GetDataAltIva(cmd);
                // Only the current vendor's row is copied, with the code embedded as a quoted
                // literal through SqlLiteral. with (nolock) reads without taking shared locks, so
                // the copy does not wait on writers but may see uncommitted changes. The later
                // copies use the same hint.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, string.Format("Select * from ConfiguraExportVendedores with (nolock) Where Vendedor='{0}'", SqlLiteral(vendedor)), "ConfiguraExportVendedores", addfields_sql: ",DataUltExport,HoraUltExport,DataAltIva", addfieldsdefvalues_sql: string.Format(",'{0}', '{1}', '{2}'", timeNow, hourNow, nwDataAltIva));
                // The row just written is read back from SQLite rather than from the server, so
                // the locals hold exactly what the device received, including the blanked
                // last-guide fields.
                cmdLite.CommandText = string.Format("Select * from ConfiguraExportVendedores Where Vendedor=@vendedor", vendedor);
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@vendedor", DbType.String).Value = vendedor;
                SQLiteDataReader dlr = cmdLite.ExecuteReader();
                // Only the first matching row is used; if none was copied, the defaults set above
                // stay. NumDiasMovCli and FiltraCliVendedor go through MainMod.drint. The rest are
                // read as text, and a database null becomes an empty string through
                // DBNull.ToString.
                if (dlr.Read())
                {
                    NomeMesa = dlr["Localizacao"].ToString();
                    NumDiasMovCli = MainMod.drint(dlr["NumDiasMovCli"]);
                    UtilAssoc = dlr["UtilAssoc"].ToString();
                    ListaGrupoCli = dlr["ListaGrupoCli"].ToString();
                    ListaFamCli = dlr["ListaFamCli"].ToString();
                    ListaSubFamCli = dlr["ListaSubFamCli"].ToString();
                    ListaFiltraCliVendedor = MainMod.drint(dlr["FiltraCliVendedor"]);
                    EmpresaRua = dlr["Rua"].ToString();
                    EmpresaPolicia = dlr["Policia"].ToString();
                    EmpresaMorada = dlr["Morada"].ToString();
                    EmpresaLocalidade = dlr["Localidade"].ToString();
                    EmpresaCodpost = dlr["CodPost"].ToString();
                    EmpresaDistrito = dlr["Distrito"].ToString();
                    EmpresaFisico_IvaIseRegiao = dlr["Saft_IvaIseRegiao"].ToString();
                    Empresa_Carga_ArmazemDescricao = dlr["Carga_ArmazemDescricao"].ToString();
                    Empresa_Carga_Localizacao = dlr["Carga_Localizacao"].ToString();
                    LastGuiaTipo = dlr["LastGuiaTipo"].ToString();
                    LastGuiaNum = dlr["LastGuiaNum"].ToString();
                    LastGuiaAno = dlr["LastGuiaAno"].ToString();
                    LastGuiaErro = dlr["LastGuiaAtDocCodeID"].ToString();
                    
                }
                dlr.Close();
                dlr.Dispose();
            }
            catch (Exception ex)
            {
                // A failure here, or in any later copy step, closes and disposes both connections
                // and the commands and returns a message naming the step. Rows already written to
                // the SQLite file stay there, and the file keeps its working name.
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ConfiguraExportVendedores" + " " + ex.Message;
            }
            // Dropping first clears a table of the same name left from an earlier run, since
            // Create Table fails when the name already exists. The empty catch ignores the error
            // raised when there is nothing to drop.
            cmd.CommandText = string.Format("Drop Table {0}", querySmall);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch { }
            strSQL = new StringBuilder();
            // The table has a single nullable Codigo column; each copy below that must be limited
            // to this vendor's customers joins on it.
            strSQL.AppendFormat("Create Table {0} (Codigo varchar (10) null) ", querySmall);
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + querySmall + " " + ex.Message;
            }

            strSQL = new StringBuilder();
            strSQL.AppendFormat("Insert into {0} (Codigo) ", querySmall);
            // The candidates are Clientes rows with NumRegisto above zero. The optional conditions
            // added below are joined with "and", so a customer must pass every list that is set.
            strSQL.Append("(Select Codigo from Clientes Where Clientes.NumRegisto > 0 ");
            // Each list is ';'-terminated text. A customer matches when its code enclosed in ';'
            // occurs in the list prefixed by ';': group "A" matches "A;B;". An empty list applies no filter.
            if (ListaGrupoCli.Trim().Length > 0) strSQL.AppendFormat(" and CharIndex(';' + Clientes.Grupo + ';', ';' + '{0}') > 0 ", SqlLiteral(ListaGrupoCli));
            if (ListaFamCli.Trim().Length > 0) strSQL.AppendFormat(" and CharIndex(';' + Clientes.Familia + ';', ';' + '{0}') > 0 ", SqlLiteral(ListaFamCli));
            if (ListaSubFamCli.Trim().Length > 0) strSQL.AppendFormat(" and CharIndex(';' + Clientes.SubFamilia + ';', ';' + '{0}') > 0 ", SqlLiteral(ListaSubFamCli));
            // With FiltraCliVendedor equal to 1, only customers whose Vendedor is this vendor
            // remain; any other value keeps customers of all vendors. For example, with all three
            // lists empty and the flag 0, every Clientes row with NumRegisto above zero goes into
            // the table.
            if (ListaFiltraCliVendedor == 1) strSQL.AppendFormat(" and Clientes.Vendedor='{0}'", SqlLiteral(vendedor));
            strSQL.Append(") ");

            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Insert no " + querySmall + " " + ex.Message;
            }


            strSQL = new StringBuilder();
            strSQL.Append("Select * ");
            strSQL.Append(" From Actualiza with (nolock) ");

            try
            {
                // Actualiza is copied whole; the two empty strings mean no extra columns are
                // added.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Actualiza", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Actualiza" + " " + ex.Message;
            }

            string tipoSiCliC = "";
            string tipoSiCliD = "";
            string anoCalculo = "";
            string cambioDef = "";
            try
            {
                // ParamGeral is copied whole. The first row on the device then supplies the two
                // document types for the opening-balance documents, the AnoCalculo lower year
                // bound for the balance sums, and the default currency for those documents. If the
                // table is empty, all four stay empty strings.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, string.Format("Select * from ParamGeral with (nolock) ", querySmall), "ParamGeral", "", "");
                cmdLite.CommandText = string.Format("Select TipoSiCliC, TipoSiCliD, AnoCalculo, CambioDef from ParamGeral ", querySmall);
                cmdLite.Parameters.Clear();
                SQLiteDataReader dlr = cmdLite.ExecuteReader();
                if (dlr.Read())
                {
                    tipoSiCliC = dlr["TipoSiCliC"].ToString();
                    tipoSiCliD = dlr["TipoSiCliD"].ToString();
                    anoCalculo = dlr["AnoCalculo"].ToString();
                    cambioDef = dlr["CambioDef"].ToString();
                }
                dlr.Close();
                dlr.Dispose();
                // Replaces the device's company address and related ParamGeral fields with the
                // values from the vendor's ConfiguraExportVendedores row. The Update has no Where
                // clause, so every ParamGeral row on the device gets them. With no config row, all
                // of them become empty strings.
                cmdLite.CommandText = string.Format(
                    "Update ParamGeral Set"
                    + " RuaEmpresa=@rua, PoliciaEmpresa=@policia, MoradaEmpresa=@morada, LocalidadeEmpresa=@localidade, CodPostEmpresa=@codpost, DistritoEmpresa=@distrito"
                    + ", Saft_IvaIseRegiao=@saft_ivaiseregiao, Carga_ArmazemDescricao=@carga_armazemdescricao, Carga_Localizacao=@carga_localizacao"
                );
                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@rua", DbType.String).Value = EmpresaRua;
                cmdLite.Parameters.Add("@policia", DbType.String).Value = EmpresaPolicia;
                cmdLite.Parameters.Add("@morada", DbType.String).Value = EmpresaMorada;
                cmdLite.Parameters.Add("@localidade", DbType.String).Value = EmpresaLocalidade;
                cmdLite.Parameters.Add("@codpost", DbType.String).Value = EmpresaCodpost;
                cmdLite.Parameters.Add("@distrito", DbType.String).Value = EmpresaDistrito;
                cmdLite.Parameters.Add("@saft_ivaiseregiao", DbType.String).Value = EmpresaFisico_IvaIseRegiao;
                cmdLite.Parameters.Add("@carga_armazemdescricao", DbType.String).Value = Empresa_Carga_ArmazemDescricao;
                cmdLite.Parameters.Add("@carga_localizacao", DbType.String).Value = Empresa_Carga_Localizacao;
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ParamGeral" + " " + ex.Message;
            }


            try
            {
                // Only customers listed in the temporary table are copied, each given
                // RegistoServer 1 as an extra column.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, string.Format("Select Clientes.* from Clientes with (nolock) inner join  {0} as FiltroCli on  FiltroCli.Codigo = Clientes.Codigo ", querySmall), "Clientes", addfields_sql: ",RegistoServer", addfieldsdefvalues_sql: ",1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Clientes" + " " + ex.Message;
            }

            try
            {
                // Customer addresses are limited to the filtered customers by joining
                // ClientesMoradas.Cliente to the temporary table.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, string.Format("Select ClientesMoradas.* from ClientesMoradas with (nolock) inner join  {0} as FiltroCli on  FiltroCli.Codigo = ClientesMoradas.Cliente ", querySmall), "ClientesMoradas", "", "", "", false);
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ClientesMoradas" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select TabTipoMov.* ");
                strSQL.Append(" From TabTipoMov with (nolock) ");
                // Only movement types of modules FC, EC and CL are sent, and of those only types
                // where CopiaDocumentoOriginal is 0 or Recibo is 1. A type with
                // CopiaDocumentoOriginal 1 and Recibo 0 stays on the server.
                strSQL.Append(" Where (TabTipoMov.Modulo='FC' or TabTipoMov.Modulo='EC' or TabTipoMov.Modulo='CL') and (TabTipoMov.CopiaDocumentoOriginal=0 or TabTipoMov.Recibo=1) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabTipoMov", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabTipoMov" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select TabTipoMovSeriesAT.* ");
                strSQL.Append(" From TabTipoMovSeriesAT with (nolock) ");
                // Every series row is copied, whichever movement types the previous step sent.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabTipoMovSeriesAT", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabTipoMovSeriesAT" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                // Only these five columns are selected for the customer group table, and likewise
                // for the customer family and subfamily tables that follow. The Img and ImgHi
                // columns updated in the image section are therefore not taken from the server.
                strSQL.Append("Select Codigo,Descricao,Utilizador,DataSys,Observa" );
                strSQL.Append(" From TabGrupoCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabGrupoCli", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabGrupoCli" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select Codigo,Descricao,Utilizador,DataSys,Observa");
                strSQL.Append(" From TabFamCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabFamCli", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabFamCli" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select Codigo,Descricao,Utilizador,DataSys,Observa");
                strSQL.Append(" From TabSubFamCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabSubFamCli", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabSubFamCli" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append("From Produtos with (nolock) ");
                // Only products with NumRegisto above zero are copied, the same lower bound used
                // for customers.
                strSQL.Append("Where NumRegisto>0 ");
                // The device's Produtos has no Foto column (CriaDB); with images asked for, the
                // photo reaches it as the Img/ImgHi buttons further below.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Produtos", "", "", "foto;");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Produtos" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabGrupoPro with (nolock) ");
                // Product groups, families and subfamilies are copied whole. When importaImg is 1,
                // the group and family Img and ImgHi on the device are overwritten later by drawn
                // buttons.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabGrupoPro", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabGrupoPro" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabFamPro with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabFamPro", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabFamPro" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabSubFamPro with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabSubFamPro", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabSubFamPro" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabIva with (nolock) ");
                // The VAT table and the lookup tables that follow are copied whole, with no
                // customer or vendor filter.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabIva", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabIva" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                // TabPostal is built from four selects joined by Union. The first matches filtered
                // customers by postal prefix, the second the company code in ParamGeral, the third
                // the codes in ConfiguraExportVendedores, and the fourth the codes in
                // ClientesMoradas.
                strSQL.Append("Select distinct TabPostal.Codigo as Codigo, TabPostal.Descricao, TabPostal.Rua, TabPostal.Distrito,");
                strSQL.Append(" TabPostal.DataSys, TabPostal.Utilizador");
                strSQL.Append(" from TabPostal");
                // Matches on the first two characters only, so every postal code sharing a
                // two-character prefix with a filtered customer's CodPost is sent. For example, a
                // customer whose CodPost begins 12 brings in every TabPostal code beginning 12.
                strSQL.Append(" Inner Join Clientes on Substring(Clientes.CodPost,1,2)=Substring(TabPostal.Codigo,1,2)");
                strSQL.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = Clientes.Codigo ", querySmall);
                strSQL.AppendLine("Union ");
                strSQL.Append("Select distinct TabPostal.Codigo as Codigo, TabPostal.Descricao, TabPostal.Rua, TabPostal.Distrito,");
                strSQL.Append(" TabPostal.DataSys, TabPostal.Utilizador");
                strSQL.Append(" from TabPostal");
                strSQL.Append(" Inner Join ParamGeral on ParamGeral.CodPostEmpresa = TabPostal.Codigo ");
                strSQL.AppendLine("Union ");
                strSQL.Append("Select distinct TabPostal.Codigo as Codigo, TabPostal.Descricao, TabPostal.Rua, TabPostal.Distrito,");
                strSQL.Append(" TabPostal.DataSys, TabPostal.Utilizador");
                strSQL.Append(" from TabPostal");
                // This branch is not restricted to the current vendor, so the CodPost of every
                // ConfiguraExportVendedores row is included. The next branch likewise takes every
                // ClientesMoradas row, not only those of the filtered customers.
                strSQL.Append(" Inner Join ConfiguraExportVendedores on ConfiguraExportVendedores.CodPost = TabPostal.Codigo ");
                strSQL.AppendLine("Union ");
                strSQL.Append("Select distinct TabPostal.Codigo as Codigo, TabPostal.Descricao, TabPostal.Rua, TabPostal.Distrito,");
                strSQL.Append(" TabPostal.DataSys, TabPostal.Utilizador");
                strSQL.Append(" from TabPostal");
                strSQL.Append(" Inner Join ClientesMoradas on ClientesMoradas.CodPost = TabPostal.Codigo ");
                // Union drops rows repeated across the four branches. The combined result is
                // ordered by code and copied with RegistoServer 1 added.
                strSQL.Append(" Order by Codigo");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabPostal", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ",1 ");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabPostal" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabVendedor with (nolock) ");
                // Every vendor row is copied, not only the current vendor's.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabVendedor", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabVendedor" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabUnidades with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabUnidades", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabUnidades" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Cambios with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Cambios", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Cambios" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From HistoricoObs with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "HistoricoObs", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "HistoricoObs" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From UtilConfGeral with (nolock) ");
                // Only the settings of the user in UtilAssoc are sent. With no config row,
                // UtilAssoc is empty and the filter becomes Utilizador=''.
                strSQL.AppendFormat(" Where Utilizador='{0}'", SqlLiteral(UtilAssoc));
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "UtilConfGeral", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "UtilConfGeral" + " " + ex.Message;
            }

            #region Config Impostos

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ImpostosConfig with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ImpostosConfig", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ImpostosConfig" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabMotivosIseIva with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabMotivosIseIva", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabMotivosIseIva" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select ClientesTabIva.* ");
                strSQL.Append(" From ClientesTabIVA with (nolock) ");
                // VAT settings per customer are limited to the filtered customers through the
                // temporary table.
                strSQL.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = ClientesTabIva.Cliente ", querySmall);
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ClientesTabIVA", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ClientesTabIVA" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Composicao with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Composicao", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Composicao" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ConfigEnc with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ConfigEnc", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ConfigEnc" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ConfigEncBloqCli with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ConfigEncBloqCli", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ConfigEncBloqCli" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ConfigEncModelos with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ConfigEncModelos", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ConfigEncModelos" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ConfigEncUtil with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ConfigEncUtil", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ConfigEncUtil" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ConfigSIBS with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ConfigSIBS", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ConfigSIBS" + " " + ex.Message;
            }

            #endregion

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Localizacao with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Localizacao", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Localizacao" + " " + ex.Message;
            }

            strSQL = new StringBuilder();
            // Subtracting the millisecond, second, minute and hour parts leaves today at midnight.
            // With NumDiasMovCli 30, dtXi is the date 30 days back and dtXiPor 31 days back. With
            // 0, dtXi is today and dtXiPor yesterday. Both are written as yyyy-MM-dd text and
            // compared with server dates in the queries below.
            DateTime myDate = DateTime.Now;
            myDate = myDate.AddMilliseconds(myDate.Millisecond * -1);
            myDate = myDate.AddSeconds(myDate.Second * -1);
            myDate = myDate.AddMinutes(myDate.Minute * -1);
            myDate = myDate.AddHours(myDate.Hour * -1);
            string dtXi = myDate.AddDays(NumDiasMovCli * -1).ToString("yyyy-MM-dd");
            string dtXiPor = myDate.AddDays((NumDiasMovCli + 1) * -1).ToString("yyyy-MM-dd");

            //MOV CLIENTE
            strSQL = new StringBuilder();
            strSQL = new StringBuilder();
            StringBuilder sbPars = new StringBuilder();

            //Movimentos mais recentes que x dias
            strSQL.Append("Select Movcliente.* ");
            // Selects the filtered customers' documents dated on or after dtXi. Every document of
            // type LastGuiaTipo is left out here; the last-document step near the end adds back
            // just the one matching the stored number and year.
            strSQL.Append(" From MovCliente with (nolock) ");
            strSQL.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovCliente.Codigo ", querySmall);
            strSQL.AppendFormat(" Where Data >='{0}' ", dtXi);
            strSQL.AppendFormat(" and MovCliente.Tipo <> '{0}' ", SqlLiteral(LastGuiaTipo));
            try
            {
                // SoParaAtrib is named in the skip list and also given as an extra column. The
                // flag written for these rows is therefore the constant in the value list, 0,
                // rather than the server column.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovCliente", addfields_sql: ", RegistoServer, SoParaAtrib", addfieldsdefvalues_sql: ", 1, 0", listacolumnsskip: "SoParaAtrib;");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovCliente" + " " + ex.Message;
            }
            //Movimentos em Dívida ainda, independentemente da sua data
            strSQL = new StringBuilder();
            strSQL.Append("Select Movcliente.* ");
            strSQL.Append(" From MovCliente with (nolock) ");
            strSQL.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovCliente.Codigo ", querySmall);
            // Older documents, dated before dtXi, are sent only while SaldoDoc is above zero and
            // their Afecta is neither NA nor starting with S. The two date conditions do not
            // overlap, so no document is copied by both queries.
            strSQL.AppendFormat(" Where Data <'{0}' ", dtXi);
            strSQL.Append(" and SaldoDoc > 0 ");
            strSQL.Append(" and Afecta <> 'NA' and Left(Afecta,1) <> 'S' ");
            try
            {
                // These rows get SoParaAtrib 1, which tells them apart on the device from the 0
                // given to the recent set.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovCliente", addfields_sql: ", RegistoServer, SoParaAtrib", addfieldsdefvalues_sql: ", 1, 1", listacolumnsskip: "SoParaAtrib;");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovCliente" + " " + ex.Message;
            }

            //Criar SI
            cmdLite.Parameters.Clear();
            cmdLite.Parameters.Add("@Codigo", DbType.String);
            cmdLite.Parameters.Add("@Descricao", DbType.String);
            cmdLite.Parameters.Add("@Morada", DbType.String);
            cmdLite.Parameters.Add("@Local", DbType.String);
            cmdLite.Parameters.Add("@CodPostal", DbType.String);
            cmdLite.Parameters.Add("@Deferencia", DbType.String);
            cmdLite.Parameters.Add("@Contribuinte", DbType.String);
            cmdLite.Parameters.Add("@Data", DbType.String);
            cmdLite.Parameters.Add("@Tipo", DbType.String);
            cmdLite.Parameters.Add("@Numero", DbType.String);
            cmdLite.Parameters.Add("@Ano", DbType.String);
            cmdLite.Parameters.Add("@Vendedor", DbType.String);
            cmdLite.Parameters.Add("@CondPag", DbType.Int32);
            cmdLite.Parameters.Add("@DataVenc", DbType.String);
            cmdLite.Parameters.Add("@DescFinPer", DbType.Double);
            cmdLite.Parameters.Add("@DescFinVal", DbType.Double);
            cmdLite.Parameters.Add("@Valor", DbType.Double);
            cmdLite.Parameters.Add("@Iva", DbType.Double);
            cmdLite.Parameters.Add("@TotalDoc", DbType.Double);
            cmdLite.Parameters.Add("@SaldoDoc", DbType.Double);
            cmdLite.Parameters.Add("@Entregou", DbType.Double);
            cmdLite.Parameters.Add("@Afecta", DbType.String);
            cmdLite.Parameters.Add("@Modulo", DbType.String);
            cmdLite.Parameters.Add("@PagaComo", DbType.String);
            cmdLite.Parameters.Add("@Valor1", DbType.Double);
            cmdLite.Parameters.Add("@Valor2", DbType.Double);
            cmdLite.Parameters.Add("@Valor3", DbType.Double);
            cmdLite.Parameters.Add("@Valor4", DbType.Double);
            cmdLite.Parameters.Add("@Valor5", DbType.Double);
            cmdLite.Parameters.Add("@Valor6", DbType.Double);
            cmdLite.Parameters.Add("@Desconto1", DbType.Double);
            cmdLite.Parameters.Add("@Desconto2", DbType.Double);
            cmdLite.Parameters.Add("@Desconto3", DbType.Double);
            cmdLite.Parameters.Add("@Desconto4", DbType.Double);
            cmdLite.Parameters.Add("@Desconto5", DbType.Double);
            cmdLite.Parameters.Add("@Desconto6", DbType.Double);
            cmdLite.Parameters.Add("@ValIva1", DbType.Double);
            cmdLite.Parameters.Add("@ValIva2", DbType.Double);
            cmdLite.Parameters.Add("@ValIva3", DbType.Double);
            cmdLite.Parameters.Add("@ValIva4", DbType.Double);
            cmdLite.Parameters.Add("@ValIva5", DbType.Double);
            cmdLite.Parameters.Add("@ValIva6", DbType.Double);
            cmdLite.Parameters.Add("@TaxIva1", DbType.Double);
            cmdLite.Parameters.Add("@TaxIva2", DbType.Double);
            cmdLite.Parameters.Add("@TaxIva3", DbType.Double);
            cmdLite.Parameters.Add("@TaxIva4", DbType.Double);
            cmdLite.Parameters.Add("@TaxIva5", DbType.Double);
            cmdLite.Parameters.Add("@TaxIva6", DbType.Double);
            cmdLite.Parameters.Add("@Tabiva1", DbType.String);
            cmdLite.Parameters.Add("@Tabiva2", DbType.String);
            cmdLite.Parameters.Add("@Tabiva3", DbType.String);
            cmdLite.Parameters.Add("@Tabiva4", DbType.String);
            cmdLite.Parameters.Add("@Tabiva5", DbType.String);
            cmdLite.Parameters.Add("@Tabiva6", DbType.String);
            cmdLite.Parameters.Add("@ObservaExt", DbType.String);
            cmdLite.Parameters.Add("@Observa", DbType.String);
            cmdLite.Parameters.Add("@Cambio", DbType.String);
            cmdLite.Parameters.Add("@ValCambio", DbType.Double);
            cmdLite.Parameters.Add("@Utilizador", DbType.String);
            cmdLite.Parameters.Add("@DataSys", DbType.DateTime);
            cmdLite.Parameters.Add("@Desconto", DbType.Double);
            cmdLite.Parameters.Add("@Carga", DbType.String);
            cmdLite.Parameters.Add("@Descarga", DbType.String);
            cmdLite.Parameters.Add("@Portes", DbType.Double);
            cmdLite.Parameters.Add("@DataVencComb", DbType.String);
            cmdLite.Parameters.Add("@ObsVencComb", DbType.String);
            cmdLite.Parameters.Add("@Matricula", DbType.String);
            cmdLite.Parameters.Add("@IncidIRS", DbType.Double);
            cmdLite.Parameters.Add("@ValorIRS", DbType.Double);
            cmdLite.Parameters.Add("@Caixa", DbType.String);
            cmdLite.Parameters.Add("@IvaIntra1", DbType.Double);
            cmdLite.Parameters.Add("@IvaIntra2", DbType.Double);
            cmdLite.Parameters.Add("@IvaIntra3", DbType.Double);
            cmdLite.Parameters.Add("@IvaIntra4", DbType.Double);
            cmdLite.Parameters.Add("@IvaIntra5", DbType.Double);
            cmdLite.Parameters.Add("@IvaIntra6", DbType.Double);
            cmdLite.Parameters.Add("@CodigoMorada", DbType.String);
            cmdLite.Parameters.Add("@Expedicao", DbType.String);
            cmdLite.Parameters.Add("@Pais", DbType.String);
            cmdLite.Parameters.Add("@DescontoPP", DbType.Double);
            cmdLite.Parameters.Add("@DescontoFinanceiroPerc", DbType.Double);
            cmdLite.Parameters.Add("@DescontoFinanceiro", DbType.Double);
            cmdLite.Parameters.Add("@Hash", DbType.String);
            cmdLite.Parameters.Add("@HashControl", DbType.Int32);
            cmdLite.Parameters.Add("@NotaCertificacao", DbType.String);
            cmdLite.Parameters.Add("@VersaoApp", DbType.String);
            cmdLite.Parameters.Add("@Hash_Jalridor", DbType.String);
            cmdLite.Parameters.Add("@ValorVencComb", DbType.Double);
            cmdLite.Parameters.Add("@NumeroRecuperado", DbType.String);
            cmdLite.Parameters.Add("@CustomerID", DbType.String);
            cmdLite.Parameters.Add("@SerieRecuperado", DbType.String);
            cmdLite.Parameters.Add("@Exportou", DbType.Int32);
            cmdLite.Parameters.Add("@TabIva1MotivoIse", DbType.String);
            cmdLite.Parameters.Add("@TabIva2MotivoIse", DbType.String);
            cmdLite.Parameters.Add("@TabIva3MotivoIse", DbType.String);
            cmdLite.Parameters.Add("@TabIva4MotivoIse", DbType.String);
            cmdLite.Parameters.Add("@TabIva5MotivoIse", DbType.String);
            cmdLite.Parameters.Add("@TabIva6MotivoIse", DbType.String);
            cmdLite.Parameters.Add("@EnviouAT", DbType.Int32);
            cmdLite.Parameters.Add("@RetornoAT", DbType.Int32);
            cmdLite.Parameters.Add("@SujeitoPassivo", DbType.Int32);
            cmdLite.Parameters.Add("@Atribuicoes", DbType.String);
            cmdLite.Parameters.Add("@AT_Enviou", DbType.Int32);
            cmdLite.Parameters.Add("@AT_RetError", DbType.Int32);
            cmdLite.Parameters.Add("@AT_RetMsg", DbType.String);
            cmdLite.Parameters.Add("@FormCaption", DbType.String);
            cmdLite.Parameters.Add("@TipoRetencao", DbType.String);
            cmdLite.Parameters.Add("@MotivoRetencao", DbType.String);
            cmdLite.Parameters.Add("@ATDocCodeID", DbType.String);
            cmdLite.Parameters.Add("@CAE", DbType.String);
            cmdLite.Parameters.Add("@ModeloFact", DbType.String);
            cmdLite.Parameters.Add("@ModeloFactDocID", DbType.String);
            cmdLite.Parameters.Add("@Saft_IvaIseRegiao", DbType.String);
            cmdLite.Parameters.Add("@IVACaixa_DataVenc", DbType.String);
            cmdLite.Parameters.Add("@CtrlTFS", DbType.Int32);
            cmdLite.Parameters.Add("@Estado", DbType.String);
            cmdLite.Parameters.Add("@Estado_DataSys", DbType.DateTime);
            cmdLite.Parameters.Add("@Estado_Utilizador", DbType.String);
            cmdLite.Parameters.Add("@Estado_Motivo", DbType.String);
            cmdLite.Parameters.Add("@ReferenciaMB", DbType.String);
            cmdLite.Parameters.Add("@SoParaAtrib", DbType.Int32);

            sbPars = new StringBuilder();
            // RegistoServer is written as the literal 1 in the Values list. It is the same marker
            // the bulk copies add as an extra column, and it has no parameter of its own.
            sbPars.Append("Insert Into MovCliente (");
            sbPars.Append("RegistoServer, Codigo, Descricao, Morada, Local, CodPostal, Deferencia, Contribuinte, Data, Tipo, Numero, Ano, Vendedor, CondPag, DataVenc, DescFinPer, DescFinVal, Valor, Iva, TotalDoc, SaldoDoc, Entregou, Afecta, Modulo, PagaComo, Valor1, Valor2, Valor3, Valor4,Valor5,Valor6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, Tabiva1, Tabiva2, Tabiva3, Tabiva4, Tabiva5, Tabiva6, ObservaExt, Observa, Cambio, ValCambio, Utilizador, DataSys, Desconto, Carga, Descarga, Portes, DataVencComb, ObsVencComb, Matricula, IncidIRS, ValorIRS, Caixa, IvaIntra1, IvaIntra2, IvaIntra3, IvaIntra4, IvaIntra5, IvaIntra6, CodigoMorada, Expedicao, Pais, DescontoPP, DescontoFinanceiroPerc, DescontoFinanceiro, Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Jalridor, ValorVencComb, NumeroRecuperado, CustomerID, SerieRecuperado, Exportou, TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, EnviouAT, RetornoAT, SujeitoPassivo, Atribuicoes, AT_Enviou, AT_RetError, AT_RetMsg, FormCaption, TipoRetencao, MotivoRetencao, ATDocCodeID, CAE, ModeloFact, ModeloFactDocID, Saft_IvaIseRegiao, IVACaixa_DataVenc, CtrlTFS, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, ReferenciaMB, SoParaAtrib");

            sbPars.Append(") Values (");
            sbPars.Append("1, @Codigo, @Descricao, @Morada, @Local, @CodPostal, @Deferencia, @Contribuinte, @Data, @Tipo, @Numero, @Ano, @Vendedor, @CondPag, @DataVenc, @DescFinPer, @DescFinVal, @Valor, @Iva, @TotalDoc, @SaldoDoc, @Entregou, @Afecta, @Modulo, @PagaComo, @Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, @ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, @Tabiva1, @Tabiva2, @Tabiva3, @Tabiva4, @Tabiva5, @Tabiva6, @ObservaExt, @Observa, @Cambio, @ValCambio, @Utilizador, @DataSys, @Desconto, @Carga, @Descarga, @Portes, @DataVencComb, @ObsVencComb, @Matricula, @IncidIRS, @ValorIRS, @Caixa, @IvaIntra1, @IvaIntra2, @IvaIntra3, @IvaIntra4, @IvaIntra5, @IvaIntra6, @CodigoMorada, @Expedicao, @Pais, @DescontoPP, @DescontoFinanceiroPerc, @DescontoFinanceiro, @Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Jalridor, @ValorVencComb, @NumeroRecuperado, @CustomerID, @SerieRecuperado, @Exportou, @TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, @EnviouAT, @RetornoAT, @SujeitoPassivo, @Atribuicoes, @AT_Enviou, @AT_RetError, @AT_RetMsg, @FormCaption, @TipoRetencao, @MotivoRetencao, @ATDocCodeID, @CAE, @ModeloFact, @ModeloFactDocID, @Saft_IvaIseRegiao, @IVACaixa_DataVenc, @CtrlTFS, @Estado, @Estado_DataSys, @Estado_Utilizador, @Estado_Motivo, @ReferenciaMB, @SoParaAtrib");
            sbPars.Append(")");
            cmdLite.CommandText = sbPars.ToString();
            try
            {
                int ctr = 0;
                strSQL = new StringBuilder();
                // Returns one row per filtered customer that has at least one MovCliente document
                // on the server, with the customer's current data from Clientes. Four correlated
                // subqueries sum TotalDoc by Afecta, up to the cut-off date and from AnoCalculo.
                // IsNull turns a missing sum into 0.
                strSQL.AppendLine("Select distinct MovCliente.Codigo, Clientes.Descricao, Clientes.Morada, Clientes.CodPost, Clientes.Local, ");
                strSQL.AppendLine("Clientes.Deferencia, Clientes.Contribuinte, Clientes.Vendedor, Clientes.CondPag, Clientes.PagaComo, Clientes.Pais, ");
                strSQL.AppendLine("Clientes.SujeitoPassivo, ");
                strSQL.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                strSQL.AppendLine("Where  ");
                strSQL.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='D+' and Mcli.Data <= @DataSaldo and Mcli.Ano>=@AnoCalculo),0) + ");
                strSQL.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                strSQL.AppendLine("Where  ");
                strSQL.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='C-' and Mcli.Data <=@DataSaldo and Mcli.Ano>=@AnoCalculo),0) as ValDeb, ");
                strSQL.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                strSQL.AppendLine("Where  ");
                strSQL.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='C+' and Mcli.Data <=@DataSaldo and Mcli.Ano>=@AnoCalculo),0) + ");
                strSQL.AppendLine("IsNull((Select Sum(Mcli.TotalDoc) from MovCliente as Mcli ");
                strSQL.AppendLine("Where  ");
                strSQL.AppendLine("Mcli.Codigo = MovCliente.Codigo and Mcli.Afecta='D-' and Mcli.Data <=@DataSaldo and Mcli.Ano>=@AnoCalculo),0) as ValCred ");
                strSQL.AppendLine("From MovCliente ");
                strSQL.AppendLine("Inner Join Clientes on Clientes.Codigo = MovCliente.Codigo ");
                strSQL.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovCliente.Codigo ", querySmall);
                cmd.CommandText = strSQL.ToString();
                cmd.Parameters.Clear();
                // The cut-off is dtXiPor, the day before dtXi, the first day of the
                // recent-document window. Both parameters are sent as VarChar: the date in
                // yyyy-MM-dd form and AnoCalculo as read from the device's ParamGeral.
                cmd.Parameters.Add("@DataSaldo", SqlDbType.VarChar, 10).Value = dtXiPor;
                cmd.Parameters.Add("@AnoCalculo", SqlDbType.VarChar, 4).Value = anoCalculo;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // ValDeb adds the D+ and C- totals, and ValCred adds the C+ and D- totals, up
                    // to dtXiPor and from AnoCalculo onward. For example, D+ 500, C- 0, C+ 200 and
                    // D- 50 give 500 - 250 = 250. A positive result becomes a D+ document of type
                    // tipoSiCliD; a negative one becomes C+ of type tipoSiCliC.
                    decimal saldo = MainMod.drdecimal(dr["ValDeb"]) - MainMod.drdecimal(dr["ValCred"]);
                    string tp_gtr = "";
                    string afecta = "";
                    // A zero balance leaves the type and Afecta empty and then fails the non-zero
                    // test below, so settled customers get no document.
                    if (saldo > 0)
                    {
                        tp_gtr = tipoSiCliD;
                        afecta = "D+";
                    }
                    else if (saldo < 0)
                    {
                        tp_gtr = tipoSiCliC;
                        afecta = "C+";
                    }
                    // The stored amount is the absolute balance, and the direction is carried by
                    // Afecta. For example, a balance of -80 gives Afecta C+, type tipoSiCliC and
                    // Valor, TotalDoc and Entregou of 80.
                    saldo = Math.Abs(saldo);
                    if (saldo != 0)
                    {
                        // ctr rises only when a document is written, so the SI numbers follow the
                        // order in which rows come back, with no gaps. The part after SI comes
                        // from MainMod.Zerar applied to the counter with 6 and "0".
                        ctr++;
                        string numero = "SI" + MainMod.Zerar(ctr.ToString(), 6, "0");
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"];
                        cmdLite.Parameters["@Descricao"].Value = dr["Descricao"];
                        cmdLite.Parameters["@Morada"].Value = dr["Morada"];
                        cmdLite.Parameters["@Local"].Value = dr["Local"];
                        cmdLite.Parameters["@CodPostal"].Value = dr["CodPost"];
                        cmdLite.Parameters["@Deferencia"].Value = dr["Deferencia"];
                        cmdLite.Parameters["@Contribuinte"].Value = dr["Contribuinte"];
                        // The date and due date are both the cut-off day, and Ano takes the first
                        // four characters of it, the year in the yyyy-MM-dd text.
                        cmdLite.Parameters["@Data"].Value = dtXiPor;
                        cmdLite.Parameters["@Tipo"].Value = tp_gtr;
                        cmdLite.Parameters["@Numero"].Value = numero;
                        cmdLite.Parameters["@Ano"].Value = dtXiPor.Substring(0, 4);
                        cmdLite.Parameters["@Vendedor"].Value = dr["Vendedor"];
                        cmdLite.Parameters["@CondPag"].Value = dr["CondPag"];
                        cmdLite.Parameters["@DataVenc"].Value = dtXiPor;
                        cmdLite.Parameters["@DescFinPer"].Value = 0;
                        cmdLite.Parameters["@DescFinVal"].Value = 0;
                        cmdLite.Parameters["@Valor"].Value = saldo;
                        cmdLite.Parameters["@Iva"].Value = 0;
                        cmdLite.Parameters["@TotalDoc"].Value = saldo;
                        // SaldoDoc 0 with Entregou equal to the total records nothing as still
                        // open on this document, while Valor and TotalDoc carry the amount. Iva,
                        // discounts and VAT breakdowns are all 0.
                        cmdLite.Parameters["@SaldoDoc"].Value = 0;
                        cmdLite.Parameters["@Entregou"].Value = saldo;
                        cmdLite.Parameters["@Afecta"].Value = afecta;
                        cmdLite.Parameters["@Modulo"].Value = "CL";
                        cmdLite.Parameters["@PagaComo"].Value = dr["PagaComo"];
                        cmdLite.Parameters["@Valor1"].Value = 0;
                        cmdLite.Parameters["@Valor2"].Value = 0;
                        cmdLite.Parameters["@Valor3"].Value = 0;
                        cmdLite.Parameters["@Valor4"].Value = 0;
                        cmdLite.Parameters["@Valor5"].Value = 0;
                        cmdLite.Parameters["@Valor6"].Value = 0;
                        cmdLite.Parameters["@Desconto1"].Value = 0;
                        cmdLite.Parameters["@Desconto2"].Value = 0;
                        cmdLite.Parameters["@Desconto3"].Value = 0;
                        cmdLite.Parameters["@Desconto4"].Value = 0;
                        cmdLite.Parameters["@Desconto5"].Value = 0;
                        cmdLite.Parameters["@Desconto6"].Value = 0;
                        cmdLite.Parameters["@ValIva1"].Value = 0;
                        cmdLite.Parameters["@ValIva2"].Value = 0;
                        cmdLite.Parameters["@ValIva3"].Value = 0;
                        cmdLite.Parameters["@ValIva4"].Value = 0;
                        cmdLite.Parameters["@ValIva5"].Value = 0;
                        cmdLite.Parameters["@ValIva6"].Value = 0;
                        cmdLite.Parameters["@TaxIva1"].Value = 0;
                        cmdLite.Parameters["@TaxIva2"].Value = 0;
                        cmdLite.Parameters["@TaxIva3"].Value = 0;
                        cmdLite.Parameters["@TaxIva4"].Value = 0;
                        cmdLite.Parameters["@TaxIva5"].Value = 0;
                        cmdLite.Parameters["@TaxIva6"].Value = 0;
                        cmdLite.Parameters["@Tabiva1"].Value = "";
                        cmdLite.Parameters["@Tabiva2"].Value = "";
                        cmdLite.Parameters["@Tabiva3"].Value = "";
                        cmdLite.Parameters["@Tabiva4"].Value = "";
                        cmdLite.Parameters["@Tabiva5"].Value = "";
                        cmdLite.Parameters["@Tabiva6"].Value = "";
                        // The description is fixed text. The currency is ParamGeral's default at
                        // rate 1, and the document user is UtilAssoc, the user from the vendor's
                        // config row.
                        cmdLite.Parameters["@ObservaExt"].Value = "Saldo até à data indicada";
                        cmdLite.Parameters["@Observa"].Value = "";
                        cmdLite.Parameters["@Cambio"].Value = cambioDef;
                        cmdLite.Parameters["@ValCambio"].Value = 1;
                        cmdLite.Parameters["@Utilizador"].Value = UtilAssoc;
                        cmdLite.Parameters["@DataSys"].Value = DateTime.Now;
                        cmdLite.Parameters["@Desconto"].Value = 0;
                        cmdLite.Parameters["@Carga"].Value = "";
                        cmdLite.Parameters["@Descarga"].Value = "";
                        cmdLite.Parameters["@Portes"].Value = 0;
                        cmdLite.Parameters["@DataVencComb"].Value = "";
                        cmdLite.Parameters["@ObsVencComb"].Value = "";
                        cmdLite.Parameters["@Matricula"].Value = "";
                        cmdLite.Parameters["@IncidIRS"].Value = 0;
                        cmdLite.Parameters["@ValorIRS"].Value = 0;
                        cmdLite.Parameters["@Caixa"].Value = "";
                        cmdLite.Parameters["@IvaIntra1"].Value = 0;
                        cmdLite.Parameters["@IvaIntra2"].Value = 0;
                        cmdLite.Parameters["@IvaIntra3"].Value = 0;
                        cmdLite.Parameters["@IvaIntra4"].Value = 0;
                        cmdLite.Parameters["@IvaIntra5"].Value = 0;
                        cmdLite.Parameters["@IvaIntra6"].Value = 0;
                        // The address code is fixed at "000" and the state at "N".
                        // Customer-specific fields such as Pais, PagaComo, CondPag and
                        // SujeitoPassivo come from the server row.
                        cmdLite.Parameters["@CodigoMorada"].Value = "000";
                        cmdLite.Parameters["@Expedicao"].Value = "";
                        cmdLite.Parameters["@Pais"].Value = dr["Pais"];
                        cmdLite.Parameters["@DescontoPP"].Value = 0;
                        cmdLite.Parameters["@DescontoFinanceiroPerc"].Value = 0;
                        cmdLite.Parameters["@DescontoFinanceiro"].Value = 0;
                        cmdLite.Parameters["@Hash"].Value = "";
                        cmdLite.Parameters["@HashControl"].Value = 0;
                        cmdLite.Parameters["@NotaCertificacao"].Value = "";
                        cmdLite.Parameters["@VersaoApp"].Value = AppVersion;
                        cmdLite.Parameters["@Hash_Jalridor"].Value = "";
                        cmdLite.Parameters["@ValorVencComb"].Value = 0;
                        cmdLite.Parameters["@NumeroRecuperado"].Value = "";
                        cmdLite.Parameters["@CustomerID"].Value = "";
                        cmdLite.Parameters["@SerieRecuperado"].Value = "";
                        cmdLite.Parameters["@Exportou"].Value = 0;
                        cmdLite.Parameters["@TabIva1MotivoIse"].Value = "";
                        cmdLite.Parameters["@TabIva2MotivoIse"].Value = "";
                        cmdLite.Parameters["@TabIva3MotivoIse"].Value = "";
                        cmdLite.Parameters["@TabIva4MotivoIse"].Value = "";
                        cmdLite.Parameters["@TabIva5MotivoIse"].Value = "";
                        cmdLite.Parameters["@TabIva6MotivoIse"].Value = "";
                        cmdLite.Parameters["@EnviouAT"].Value = 0;
                        cmdLite.Parameters["@RetornoAT"].Value = 0;
                        cmdLite.Parameters["@SujeitoPassivo"].Value = dr["SujeitoPassivo"];
                        cmdLite.Parameters["@Atribuicoes"].Value = "";
                        cmdLite.Parameters["@AT_Enviou"].Value = 0;
                        cmdLite.Parameters["@AT_RetError"].Value = 0;
                        cmdLite.Parameters["@AT_RetMsg"].Value = "";
                        cmdLite.Parameters["@FormCaption"].Value = "AndroidImportService";
                        cmdLite.Parameters["@TipoRetencao"].Value = "";
                        cmdLite.Parameters["@MotivoRetencao"].Value = "";
                        cmdLite.Parameters["@ATDocCodeID"].Value = "";
                        cmdLite.Parameters["@CAE"].Value = "";
                        cmdLite.Parameters["@ModeloFact"].Value = "";
                        cmdLite.Parameters["@ModeloFactDocID"].Value = "";
                        cmdLite.Parameters["@Saft_IvaIseRegiao"].Value = "";
                        cmdLite.Parameters["@IVACaixa_DataVenc"].Value = "";
                        cmdLite.Parameters["@CtrlTFS"].Value = 0;
                        cmdLite.Parameters["@Estado"].Value = "N";
                        // Estado_DataSys takes the value just given to @DataSys, so both carry the
                        // same DateTime.Now instant for this row.
                        cmdLite.Parameters["@Estado_DataSys"].Value = cmdLite.Parameters["@DataSys"].Value;
                        cmdLite.Parameters["@Estado_Utilizador"].Value = UtilAssoc;
                        cmdLite.Parameters["@Estado_Motivo"].Value = "";
                        cmdLite.Parameters["@ReferenciaMB"].Value = "";
                        cmdLite.Parameters["@SoParaAtrib"].Value = 0;
                        cmdLite.ExecuteNonQuery();
                    }
                }
                // A failure anywhere in this block, including an insert, returns the "MovCliente
                // SI" message; balance documents already inserted stay in the file.
                dr.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovCliente SI" + " " + ex.Message;
            }

            //MOV PRODUTO
            strSQL = new StringBuilder();
            //Movimentos mais recentes que x dias
            myDate = DateTime.Now;
            // The window start is worked out again from a fresh DateTime.Now. It equals the
            // earlier dtXi unless the run has passed midnight since then.
            myDate = myDate.AddMilliseconds(myDate.Millisecond * -1);
            myDate = myDate.AddSeconds(myDate.Second * -1);
            myDate = myDate.AddMinutes(myDate.Minute * -1);
            myDate = myDate.AddHours(myDate.Hour * -1);
            dtXi = myDate.AddDays(NumDiasMovCli * -1).ToString("yyyy-MM-dd");
            strSQL.Append("Select MovProduto.* ");
            strSQL.Append(" From MovProduto with (nolock) ");
            // Product lines are tied to the filtered customers through Terceiro. They are limited
            // to Aplic FC, the same date window, any type except LastGuiaTipo, and a non-empty
            // Numero. Each copied line gets RegistoServer 1.
            strSQL.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovProduto.Terceiro ", querySmall);
            strSQL.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Data >='{0}' and MovProduto.Tipo <> '{1}'", dtXi, SqlLiteral(LastGuiaTipo));
            strSQL.AppendFormat(" and MovProduto.Numero <> '' ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovProduto", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovProduto" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From OutUnidades with (nolock) ");
                // Units, unit conversions, payment methods and the general parameter tables that
                // follow are copied whole.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "OutUnidades", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "OutUnidades" + " " + ex.Message;
            }

            //OutUnidadesConverte
            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From OutUnidadesConverte with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "OutUnidadesConverte", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "OutUnidadesConverte" + " " + ex.Message;
            }

            //pagamentos
            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From PagaComo with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "PagaComo", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "PagaComo" + " " + ex.Message;
            }


            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ParamGeral_IvaCaixa with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ParamGeral_IvaCaixa", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ParamGeral_IvaCaixa" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ParamGeralDiv with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ParamGeralDiv", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ParamGeralDiv" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ProdutosCodigosBarras with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ProdutosCodigosBarras", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ProdutosCodigosBarras" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ProdutosEquivalentes with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ProdutosEquivalentes", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ProdutosEquivalentes" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ProdutosImpostos with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ProdutosImpostos", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ProdutosImpostos" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select TabDescontos.* ");
                strSQL.Append(" From TabDescontos with (nolock) ");
                strSQL.AppendFormat("Inner Join {0} as FiltroCli on FiltroCli.Codigo = TabDescontos.Cliente ", querySmall);
                // Discounts are limited to the filtered customers by joining TabDescontos.Cliente
                // to the temporary table; the tabled discounts that follow are copied whole.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabDescontos", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabDescontos" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabDescontosTabelados with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabDescontosTabelados", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabDescontosTabelados" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabExpedicoes with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabExpedicoes", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabExpedicoes" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabIva_Alteracoes with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabIva_Alteracoes", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabIva_Alteracoes" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabPais with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabPais", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabPais" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabSituacao with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabSituacao", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabSituacao" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabTipBanConta with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabTipBanConta", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabTipBanConta" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabVendedorProduto with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabVendedorProduto", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabVendedorProduto" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabVendedorTipos with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabVendedorTipos", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabVendedorTipos" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Utilizador with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Utilizador", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Utilizador" + " " + ex.Message;
            }

            //ProdutosExistencias
            pp = CVerba.LoadProdutosExistenciasToSQLite(cmd, cmdLite, MainMod.cmdTimeout, NomeMesa, vendedor,false);
            if (pp.Trim().Length > 0)
            {
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return pp;
            }

            // ProdutosChaves
            strSQL = new StringBuilder();
            sbPars = new StringBuilder();
            // Builds alternative keys for each product: its own code, its CodigoProForneceExterno,
            // each barcode whose ProdutoBase is the product, and each MovProduto barcode with that
            // line's Ref0, Ref1 and RefDtValidade. The last branch reads the whole server
            // MovProduto, not the windowed copy. Union removes rows identical in all eight
            // columns, and Localizacao is written empty.
            strSQL.AppendLine("Select Produtos.Codigo, Produtos.Codigo as CodigoAlt, Produtos.ControloRef, Produtos.ControloRef_DtValidade, '' as Localizacao, '' as Ref0, '' as Ref1, '' as RefDtValidade ");
            strSQL.AppendLine("From Produtos ");
            strSQL.AppendLine("Union ");
            strSQL.AppendLine("Select Produtos.Codigo, Produtos.CodigoProForneceExterno as CodigoAlt, Produtos.ControloRef, Produtos.ControloRef_DtValidade, '' as Localizacao, '' as Ref0, '' as Ref1, '' as RefDtValidade ");
            strSQL.AppendLine("From Produtos ");
            strSQL.AppendLine("Union ");
            strSQL.AppendLine("Select Produtos.Codigo, ProdutosCodigosBarras.CodigoBarras as CodigoAlt, Produtos.ControloRef, Produtos.ControloRef_DtValidade, '' as Localizacao, '' as Ref0, '' as Ref1, '' as RefDtValidade ");
            strSQL.AppendLine("from ProdutosCodigosBarras  ");
            strSQL.AppendLine("Inner Join Produtos on Produtos.Codigo = ProdutosCodigosBarras.ProdutoBase ");
            strSQL.AppendLine("Union ");
            strSQL.AppendLine("Select Distinct Produtos.Codigo, MovProduto.CodigoBarras as CodigoAlt, Produtos.ControloRef, Produtos.ControloRef_DtValidade, '' as Localizacao, MovProduto.Ref0, MovProduto.Ref1, MovProduto.RefDtValidade  ");
            strSQL.AppendLine("from Produtos ");
            strSQL.AppendLine("Inner Join MovProduto on MovProduto.Codigo = Produtos.Codigo ");
            strSQL.AppendLine("Order By Codigo ");
            cmd.CommandText = strSQL.ToString();
            // The timeout is set again here because this Union reads across the whole product and
            // movement tables.
            cmd.CommandTimeout = MainMod.cmdTimeout;
            cmd.Parameters.Clear();
            cmdLite.Parameters.Clear();
            cmdLite.Parameters.Add("@Codigo", DbType.String);
            cmdLite.Parameters.Add("@CodigoAlt", DbType.String);
            cmdLite.Parameters.Add("@ControloRef", DbType.Int32);
            cmdLite.Parameters.Add("@ControloRef_DtValidade", DbType.Int32);
            cmdLite.Parameters.Add("@Localizacao", DbType.String);
            cmdLite.Parameters.Add("@Ref0", DbType.String);
            cmdLite.Parameters.Add("@Ref1", DbType.String);
            cmdLite.Parameters.Add("@RefDtValidade", DbType.String);
            sbPars = new StringBuilder();
            sbPars.Append("Insert Into ProdutosChaves (");
            sbPars.Append("  Codigo, CodigoAlt, ControloRef, ControloRef_DtValidade, Localizacao, Ref0, Ref1, RefDtValidade");
            sbPars.Append(") Values (");
            sbPars.Append("  @Codigo, @CodigoAlt, @ControloRef, @ControloRef_DtValidade, @Localizacao, @Ref0, @Ref1, @RefDtValidade");
            sbPars.Append(")");
            cmdLite.CommandText = sbPars.ToString();

            try
            {
                // Rows are streamed from the server reader and inserted one at a time on the
                // separate SQLite connection. A failing insert closes the reader and both
                // connections and returns at once; rows already inserted stay in the file.
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"];
                        cmdLite.Parameters["@CodigoAlt"].Value = dr["CodigoAlt"];
                        cmdLite.Parameters["@ControloRef"].Value = dr["ControloRef"];
                        cmdLite.Parameters["@ControloRef_DtValidade"].Value = dr["ControloRef_DtValidade"];
                        cmdLite.Parameters["@Localizacao"].Value = dr["Localizacao"];
                        cmdLite.Parameters["@Ref0"].Value = dr["Ref0"];
                        cmdLite.Parameters["@Ref1"].Value = dr["Ref1"];
                        cmdLite.Parameters["@RefDtValidade"].Value = dr["RefDtValidade"];
                        cmdLite.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        dr.Close();
                        cmdLite.Dispose();
                        cn.Close();
                        cn.Dispose();
                        cmd.Dispose();
                        cnss.Close();
                        cnss.Dispose();
                        return "exp_" + "Utilizador" + " " + ex.Message;
                    }
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Utilizador" + " " + ex.Message;
            }

            //ImpDocImpostosMovProduto
            try
            {
                // Tax lines for product movements are copied whole, not limited by the date window
                // or the customer filter.
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ImpDocImpostosMovProduto with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ImpDocImpostosMovProduto", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ImpDocImpostosMovProduto" + " " + ex.Message;
            }

            //Tipos doc modulo vendas
            try
            {
                strSQL = new StringBuilder();
                sbPars = new StringBuilder();
                // For each type and year of MovCliente documents whose type equals one of the
                // thirteen type columns of this vendor's ConfiguraExportVendedores row, takes the
                // hash, date and number of the document with the highest Numero. The hash is cut
                // to its first 4000 characters. The MovEnc branch does the same for the Encomenda
                // type. Only years from ParamGeral.AnoCalculo on are included.
                strSQL.Append("Select Distinct MovCliente.Tipo as Tipo ,MovCliente.Ano as Ano, ");
                strSQL.Append(" (Select top 1 substring(Hash,1,4000) from MovCliente as mc with (nolock) Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc) as UltHash,");
                strSQL.Append(" (Select top 1 Data from MovCliente as mc with (nolock) Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc) as UltData,");
                strSQL.Append(" (Select top 1 Numero from MovCliente as mc with (nolock) Where mc.Tipo=MovCliente.Tipo and mc.Ano=MovCliente.Ano Order By Numero Desc) as UltNum");
                strSQL.Append(" from MovCliente with (nolock)");
                // These joins have conditions that do not reference MovCliente, so every document
                // gets the columns of ParamGeral and of the config row. Distinct collapses the
                // copies if several ParamGeral rows have NumRegisto above zero.
                strSQL.Append(" Inner Join ParamGeral with (nolock) on ParamGeral.NumRegisto>0");
                strSQL.AppendFormat(" Inner Join ConfiguraExportVendedores as CEV  with (nolock) on CEV.Vendedor='{0}'", SqlLiteral(vendedor));
                strSQL.Append(" Where MovCliente.Ano>=ParamGeral.AnoCalculo");
                strSQL.Append(" and ( MovCliente.Tipo=CEV.VendaPronto ");
                strSQL.Append(" or MovCliente.Tipo=CEV.VendaProntoB ");
                strSQL.Append(" or MovCliente.Tipo=CEV.VendaCredito ");
                strSQL.Append(" or MovCliente.Tipo=CEV.VendaCreditoB ");
                strSQL.Append(" or MovCliente.Tipo=CEV.DVendaPronto ");
                strSQL.Append(" or MovCliente.Tipo=CEV.DVendaProntoB ");
                strSQL.Append(" or MovCliente.Tipo=CEV.DVendaCredito ");
                strSQL.Append(" or MovCliente.Tipo=CEV.DVendaCreditoB ");
                strSQL.Append(" or MovCliente.Tipo=CEV.CredCli ");
                strSQL.Append(" or MovCliente.Tipo=CEV.CredCliB");
                strSQL.Append(" or MovCliente.Tipo=CEV.DescPP");
                strSQL.Append(" or MovCliente.Tipo=CEV.GuiaRemessa");
                strSQL.Append(" or MovCliente.Tipo=CEV.DocConf)");

                strSQL.Append(" Union ");

                strSQL.Append(" Select Distinct MovEnc.Tipo as Tipo, MovEnc.Ano as Ano, ");
                strSQL.Append(" (Select top 1 substring(Hash,1,4000) from MovEnc as me with (nolock) Where me.Tipo=MovEnc.Tipo and me.Ano=MovEnc.Ano Order By Numero Desc) as UltHash,");
                strSQL.Append(" (Select top 1 Data from MovEnc as me with (nolock) Where me.Tipo=MovEnc.Tipo and me.Ano=MovEnc.Ano Order By Numero Desc) as UltData,");
                strSQL.Append(" (Select top 1 Numero from MovEnc as me with (nolock) Where me.Tipo=MovEnc.Tipo and me.Ano=MovEnc.Ano Order By Numero Desc) as UltNum");
                strSQL.Append(" from MovEnc with (nolock) ");
                strSQL.Append(" Inner Join ParamGeral with (nolock) on ParamGeral.NumRegisto>0");
                strSQL.AppendFormat(" Inner Join ConfiguraExportVendedores as CEV with (nolock) on CEV.Vendedor='{0}' ", SqlLiteral(vendedor));
                strSQL.Append(" Where MovEnc.Ano>=ParamGeral.AnoCalculo");
                strSQL.Append(" and ( MovEnc.Tipo=CEV.Encomenda)");

                // This ordering applies to the combined result of the Union.
                strSQL.Append(" Order by Tipo,Ano");

                cmd.CommandText = strSQL.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;
                cmd.Parameters.Clear();
                // SqlDataAdapter loads the whole result into a DataTable before any SQLite insert,
                // so no server reader is open on cmd while the loop runs.
                DataTable dtblvnd = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da1 = new SqlDataAdapter(cmd);
                da1.Fill(dtblvnd);

                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Tipo", DbType.String);
                cmdLite.Parameters.Add("@Ano", DbType.String);
                cmdLite.Parameters.Add("@UltHash", DbType.String);
                cmdLite.Parameters.Add("@UltData", DbType.String);
                cmdLite.Parameters.Add("@UltNum", DbType.String);

                sbPars.Append("Insert Into TipoMovHash (");
                sbPars.Append("  Tipo, Ano, UltHash, UltData, UltNum ");
                sbPars.Append(") Values (");
                sbPars.Append("  @Tipo, @Ano, @UltHash, @UltData, @UltNum ");
                sbPars.Append(")");
                cmdLite.CommandText = sbPars.ToString();

                // Each row becomes one TipoMovHash row. A failing insert ends the run with rows
                // already written left in place.
                foreach (DataRow dr1 in dtblvnd.Rows)
                {
                    try
                    {
                        cmdLite.Parameters["@Tipo"].Value = dr1["Tipo"];
                        cmdLite.Parameters["@Ano"].Value = dr1["Ano"];
                        cmdLite.Parameters["@UltHash"].Value = dr1["UltHash"];
                        cmdLite.Parameters["@UltData"].Value = dr1["UltData"];
                        cmdLite.Parameters["@UltNum"].Value = dr1["UltNum"];
                        cmdLite.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        cmdLite.Dispose();
                        cn.Close();
                        cn.Dispose();
                        cmd.Dispose();
                        cnss.Close();
                        cnss.Dispose();
                        return "exp_" + "TipoMovHash" + " " + ex.Message;
                    }
                }
                da1.Dispose();

            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TipoMovHash" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                sbPars = new StringBuilder();
                // Every distinct Tecnico value in MovEnc, across all orders on the server, becomes
                // one TabFuncionarios row with that value as Descricao. Distinct treats a null
                // Tecnico as one value, so it is inserted once if present.
                strSQL.Append("Select Distinct MovEnc.Tecnico ");
                strSQL.Append(" from MovEnc with (nolock)");
                strSQL.Append(" Order by MovEnc.Tecnico");
                cmd.CommandText = strSQL.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;
                cmd.Parameters.Clear();
                DataTable dtblvnd = new DataTable();
                System.Data.SqlClient.SqlDataAdapter da1 = new SqlDataAdapter(cmd);
                da1.Fill(dtblvnd);

                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Descricao", DbType.String);
                sbPars.Append("Insert Into TabFuncionarios (");
                sbPars.Append("  Descricao ");
                sbPars.Append(") Values (");
                sbPars.Append("  @Descricao ");
                sbPars.Append(")");
                cmdLite.CommandText = sbPars.ToString();

                foreach (DataRow dr1 in dtblvnd.Rows)
                {
                    try
                    {
                        cmdLite.Parameters["@Descricao"].Value = dr1["Tecnico"];
                        cmdLite.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        cmdLite.Dispose();
                        cn.Close();
                        cn.Dispose();
                        cmd.Dispose();
                        cnss.Close();
                        cnss.Dispose();
                        return "exp_" + "TabFuncionarios" + " " + ex.Message;
                    }
                }
                da1.Dispose();

            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabFuncionarios" + " " + ex.Message;
            }

            #region Imagens Família, Grupo, Item Menu

            // The drawn and scaled images, ProdutosDia, the customer division list and the
            // auxiliary images are produced only when importaImg is 1. Any other value skips this
            // whole block.
            if (importaImg == 1)
            {
                // Group and family buttons use a base size of 24 passed with fontSize to
                // MainMod.getFontSize. The background is dark grey at alpha 200, and the text and
                // border are opaque grey.
                Font textoImg = new Font("Arial", MainMod.getFontSize(24f, fontSize));
                Color background = Color.FromArgb(200, 55, 55, 55);
                Color border = Color.FromArgb(255, 169, 169, 169);
                Color text = Color.FromArgb(255, 169, 169, 169);
                double iw = 240.0;
                double ih = 80.0;
                double val = 1d;
                // Buttons grow with fontSize above 1, by a factor of fontSize divided by 10 plus
                // 1. For example, fontSize 5 gives 1.5, making 360 by 120. fontSize 1, the value 0
                // is mapped to, keeps 240 by 80. The sizes are truncated to int when drawn.
                if (fontSize > 1)
                {
                    val = ((double)fontSize) / 10.0;
                    val++;
                }
                iw *= val;
                ih *= val;
                #region grupos de produtos
                try
                {
                    // Each server product group gets a button drawn with its Descricao and stored
                    // as Img. A copy passed through ImageBrightAndContrast with 1.5 and 1 is
                    // stored as ImgHi. The Update matches on Codigo, so a code with no row on the
                    // device changes nothing.
                    cmdLite.CommandText = "Update TabGrupoPro Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    cmdLite.Parameters.Clear();
                    cmdLite.Parameters.Add("@Codigo", DbType.String);
                    cmdLite.Parameters.Add("@Img", DbType.Object);
                    cmdLite.Parameters.Add("@ImgHi", DbType.Object);
                    cmd.CommandText = "Select Codigo, Descricao from TabGrupoPro Order By Codigo";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        Image imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, dr["Descricao"].ToString(), background, text, border);
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                        cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                        cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                        cmdLite.ExecuteNonQuery();
                    }
                    // The reader is closed before the next block reuses cmd, because without MARS
                    // SqlClient allows only one open reader per connection.
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ep)
                {
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "ImgTabGrupoPro" + " " + ep.Message;
                }
                #endregion
                #region famílias de produtos
                try
                {
                    // Product families are drawn the same way as the groups, one button per server
                    // row, matched on Codigo.
                    cmdLite.CommandText = "Update TabFamPro Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    cmdLite.Parameters.Clear();
                    cmdLite.Parameters.Add("@Codigo", DbType.String);
                    cmdLite.Parameters.Add("@Img", DbType.Object);
                    cmdLite.Parameters.Add("@ImgHi", DbType.Object);
                    cmd.CommandText = "Select Codigo, Descricao from TabFamPro Order By Codigo";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        Image imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, dr["Descricao"].ToString(), background, text, border);
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                        cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                        cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                        cmdLite.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ep)
                {
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "ImgTabFamPro" + " " + ep.Message;
                }
                #endregion
                #region grupos de clientes
                try
                {
                    // Customer groups get the same buttons. Their device table was copied with
                    // only five columns, so Img and ImgHi are first filled here.
                    cmdLite.CommandText = "Update TabGrupoCli Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    cmdLite.Parameters.Clear();
                    cmdLite.Parameters.Add("@Codigo", DbType.String);
                    cmdLite.Parameters.Add("@Img", DbType.Object);
                    cmdLite.Parameters.Add("@ImgHi", DbType.Object);
                    cmd.CommandText = "Select Codigo, Descricao from TabGrupoCli Order By Codigo";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        Image imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, dr["Descricao"].ToString(), background, text, border);
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                        cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                        cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                        cmdLite.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ep)
                {
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "ImgTabGrupoCli" + " " + ep.Message;
                }
                #endregion
                #region famílias de clientes
                try
                {
                    // Customer families get the same treatment as customer groups.
                    cmdLite.CommandText = "Update TabFamCli Set Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    cmdLite.Parameters.Clear();
                    cmdLite.Parameters.Add("@Codigo", DbType.String);
                    cmdLite.Parameters.Add("@Img", DbType.Object);
                    cmdLite.Parameters.Add("@ImgHi", DbType.Object);
                    cmd.CommandText = "Select Codigo, Descricao from TabFamCli Order By Codigo";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        Image imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, dr["Descricao"].ToString(), background, text, border);
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                        cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                        cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                        cmdLite.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ep)
                {
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "ImgTabFamCli" + " " + ep.Message;
                }
                #endregion
                #region artigos
                // Product images use a smaller base font size, 22 instead of 24, and are drawn or
                // scaled square at imgSize rather than at iw by ih.
                textoImg = new Font("Arial", MainMod.getFontSize(22f, fontSize));
                try
                {
                    cmdLite.CommandText = "Update Produtos Set PoeCaption=@PoeCaption, Img = @Img, ImgHi = @ImgHi Where Codigo=@Codigo";
                    cmdLite.Parameters.Clear();
                    cmdLite.Parameters.Add("@Codigo", DbType.String);
                    cmdLite.Parameters.Add("@Img", DbType.Object);
                    cmdLite.Parameters.Add("@ImgHi", DbType.Object);
                    cmdLite.Parameters.Add("@PoeCaption", DbType.Int16);
                    // Reads every server Produtos row together with Foto. Rows with NumRegisto 0
                    // or below were not copied, so their Update matches no row on the device
                    // unless the same code exists there.
                    cmd.CommandText = "Select Codigo, Descricao, DescricaoAgeMar, Foto from Produtos Order By Codigo";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        cmdLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                        Image imgptr = null;
                        try
                        {
                            // A photo that MainMod.DBToImage throws on, or returns null for,
                            // leaves imgptr null, and the product falls back to a drawn button
                            // below.
                            imgptr = MainMod.DBToImage(dr["Foto"]);
                        }
                        catch { }
                        // The label is DescricaoAgeMar when it still has text after trimming,
                        // otherwise Descricao.
                        string foto_label = dr["DescricaoAgeMar"].ToString().Trim();
                        if(foto_label.Length == 0)foto_label = dr["Descricao"].ToString();
                        // PoeCaption records which path was taken: 1 for a scaled photo, 0 for a
                        // button drawn with the label. ImgHi is derived from whichever image
                        // resulted.
                        if (imgptr != null)
                        {
                            imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                            cmdLite.Parameters["@PoeCaption"].Value = 1;
                        }
                        else
                        {
                            imgptr = MainMod.DrawButton(imgSize, imgSize, textoImg, foto_label, background, text, border);
                            cmdLite.Parameters["@PoeCaption"].Value = 0;
                        }
                        cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                        cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                        cmdLite.ExecuteNonQuery();
                    }
                    dr.Close();
                    dr.Dispose();
                }
                catch (Exception ep)
                {
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "ImgProdutos" + " " + ep.Message;
                }
                #endregion
                #region prod do dia
                // ProdutosDia is copied only inside this branch, so with importaImg other than 1
                // the device gets no ProdutosDia rows.
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ProdutosDia with (nolock) ");
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ProdutosDia", "", "");
                }
                catch (Exception ex)
                {
                    dr.Close();
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "Actualiza" + " " + ex.Message;
                }
                dr.Close();
                dr.Dispose();
                #endregion
                #region Divisão de clientes
                try
                {
                    // ClientesDiv for the user in UtilAssoc holds customer codes joined by '£'.
                    // Convert.ToString turns a missing row or a null into an empty string, which
                    // the length test skips.
                    cmd.CommandText = "Select UtilConfGeral.ClientesDiv from UtilConfGeral Where Utilizador=@Utilizador";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = UtilAssoc;
                    string lcds = Convert.ToString(cmd.ExecuteScalar());
                    if (lcds != null)
                    {
                        if (lcds.Trim().Length > 0)
                        {
                            // Empty pieces are dropped before numbering. For example, "C1££C2"
                            // gives C1 with Ordem 0 and C2 with Ordem 1, so Ordem follows the kept
                            // codes, not their raw position.
                            string[] lcd = lcds.Split(new char[] { '£' }, System.StringSplitOptions.RemoveEmptyEntries);
                            cmdLite.Parameters.Clear();
                            cmdLite.CommandText = "Insert Into UtilConfGeralCliDiv (Utilizador, Cliente, Ordem) Values (@Utilizador, @Cliente, @Ordem)";
                            cmdLite.Parameters.Add("@Utilizador", DbType.String);
                            cmdLite.Parameters.Add("@Cliente", DbType.String);
                            cmdLite.Parameters.Add("@Ordem", DbType.Int16);
                            for (int cx = 0; cx < lcd.Length; cx++)
                            {
                                cmdLite.Parameters["@Utilizador"].Value = UtilAssoc;
                                cmdLite.Parameters["@Cliente"].Value = lcd[cx];
                                cmdLite.Parameters["@Ordem"].Value = cx;
                                cmdLite.ExecuteNonQuery();
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    dr.Close();
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "Actualiza" + " " + ex.Message;
                }
                #endregion
                #region imagens auxiliares
                // Three fixed buttons, keyed PROFAV, PRODIA and an empty key, are drawn at the
                // group-button size and stored in ImgAux with their bright copies.
                try
                {
                    textoImg = new Font("Arial", MainMod.getFontSize(22f, fontSize));
                    cmd.CommandText = strSQL.ToString();
                    cmdLite.Parameters.Clear();
                    cmdLite.Parameters.Add("@Chave", DbType.String);
                    cmdLite.Parameters.Add("@Img", DbType.Object);
                    cmdLite.Parameters.Add("@ImgHi", DbType.Object);
                    cmdLite.CommandText = "Insert Into ImgAux (Chave, Img, ImgHi) values (@Chave, @Img, @ImgHi)";
                    Image imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, "Favoritos", background, text, border);
                    cmdLite.Parameters["@Chave"].Value = "PROFAV";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, "Produtos do Dia", background, text, border);
                    cmdLite.Parameters["@Chave"].Value = "PRODIA";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = MainMod.DrawButton((int)iw, (int)ih, textoImg, "", background, text, border);
                    cmdLite.Parameters["@Chave"].Value = "";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.5f, 1f));
                    cmdLite.ExecuteNonQuery();
                    // The ML and MO keys and their variants start from the green or red 256
                    // resources scaled to imgSize. Variants ending in R get the date-time overlay
                    // at the top right, MOC the cashier overlay at the bottom right, and MORC
                    // both. Their ImgHi uses 1.3 instead of 1.5.
                    imgptr = AndroidImportService.Properties.Resources.Mesa_Green_256;
                    imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                    cmdLite.Parameters["@Chave"].Value = "ML";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.3f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = AndroidImportService.Properties.Resources.Mesa_Green_256;
                    Graphics g = Graphics.FromImage(imgptr);
                    Image img2 = AndroidImportService.Properties.Resources.Datetime_Overlay_256;
                    // The overlay is drawn before scaling, at x equal to the base width minus the
                    // overlay width, so its right edge meets the image's right edge at the top.
                    // For example, a 256 base with a 96 overlay gives x of 160.
                    g.DrawImage(img2, new Point(imgptr.Width - img2.Width, 0));
                    g.Dispose();
                    imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                    cmdLite.Parameters["@Chave"].Value = "MLR";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.3f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = AndroidImportService.Properties.Resources.Mesa_red_256;
                    imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                    cmdLite.Parameters["@Chave"].Value = "MO";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.3f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = AndroidImportService.Properties.Resources.Mesa_red_256;
                    g = Graphics.FromImage(imgptr);
                    img2 = AndroidImportService.Properties.Resources.Datetime_Overlay_256;
                    g.DrawImage(img2, new Point(imgptr.Width - img2.Width, 0));
                    g.Dispose();
                    imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                    cmdLite.Parameters["@Chave"].Value = "MOR";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.3f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = AndroidImportService.Properties.Resources.Mesa_red_256;
                    g = Graphics.FromImage(imgptr);
                    img2 = AndroidImportService.Properties.Resources.Cashier_Overlay_256;
                    // The cashier overlay is placed with both offsets subtracted, so it sits in
                    // the bottom-right corner.
                    g.DrawImage(img2, new Point(imgptr.Width - img2.Width, imgptr.Height - img2.Height));
                    g.Dispose();
                    imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                    cmdLite.Parameters["@Chave"].Value = "MOC";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.3f, 1f));
                    cmdLite.ExecuteNonQuery();
                    imgptr = AndroidImportService.Properties.Resources.Mesa_red_256;
                    g = Graphics.FromImage(imgptr);
                    img2 = AndroidImportService.Properties.Resources.Datetime_Overlay_256;
                    g.DrawImage(img2, new Point(imgptr.Width - img2.Width, 0));
                    img2 = AndroidImportService.Properties.Resources.Cashier_Overlay_256;
                    g.DrawImage(img2, new Point(imgptr.Width - img2.Width, imgptr.Height - img2.Height));
                    g.Dispose();
                    imgptr = MainMod.ScaleImage(imgptr, imgSize, imgSize);
                    cmdLite.Parameters["@Chave"].Value = "MORC";
                    cmdLite.Parameters["@Img"].Value = MainMod.ImageToDB(imgptr);
                    cmdLite.Parameters["@ImgHi"].Value = MainMod.ImageToDB(MainMod.ImageBrightAndContrast(imgptr, 1.3f, 1f));
                    cmdLite.ExecuteNonQuery();
                }
                catch (Exception ep)
                {
                    cmdLite.Dispose();
                    cn.Close();
                    cn.Dispose();
                    cmd.Dispose();
                    cnss.Close();
                    cnss.Dispose();
                    return "exp_" + "ImgAux" + " " + ep.Message;
                }
                #endregion
            }

            #endregion

            strSQL = new StringBuilder();
            //Movimentos mais recentes que x dias
            myDate = DateTime.Now;
            // The window is computed again from the current time, for the same reason as before
            // the MovProduto copy.
            myDate = myDate.AddMilliseconds(myDate.Millisecond * -1);
            myDate = myDate.AddSeconds(myDate.Second * -1);
            myDate = myDate.AddMinutes(myDate.Minute * -1);
            myDate = myDate.AddHours(myDate.Hour * -1);
            dtXi = myDate.AddDays(NumDiasMovCli * -1).ToString("yyyy-MM-dd");
            strSQL.Append("Select MovProdutoOutrosDados.* ");
            strSQL.Append(" From MovProdutoOutrosDados with (nolock) ");
            // Extra data for product lines is found through MovProduto.Identifica equal to
            // IdentificaMP. It uses the same customer, FC, window and type filters as the
            // MovProduto copy, without the non-empty Numero condition.
            strSQL.Append(" Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
            strSQL.AppendFormat(" Inner Join {0} as FiltroCli on FiltroCli.Codigo = MovProduto.Terceiro ", querySmall);
            strSQL.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Data >='{0}' and MovProduto.Tipo <> '{1}'", dtXi, SqlLiteral(LastGuiaTipo));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovProdutoOutrosDados", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovProduto" + " " + ex.Message;
            }


            #region Produtos do Cliente
            // Customer products and customer product values are copied whole, not limited to the
            // filtered customers.
            StringBuilder sbx = new StringBuilder();
            sbx.Append("Select * ");
            sbx.Append(" From ProdutosCliente with (nolock) ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, sbx.ToString(), "ProdutosCliente", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ProdutosCliente" + " " + ex.Message;
            }

            sbx = new StringBuilder();
            sbx.Append("Select * ");
            sbx.Append(" From ClienteProdutoValores with (nolock) ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, sbx.ToString(), "ClienteProdutoValores", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ClienteProdutoValores" + " " + ex.Message;
            }

            #endregion

            //Últimos documentos emitidos
            strSQL = new StringBuilder();
            // Adds back the single last guide document that the window queries left out, matched
            // on the stored type, number and year. It is not joined to the temporary table, so it
            // is sent even if its customer was filtered out. After the blanking done when
            // AVVendedor_GeraGTR returned text, it selects documents whose three fields are empty.
            strSQL.Append("Select MovCliente.* ");
            strSQL.Append(" From MovCliente with (nolock) ");
            strSQL.AppendFormat(" Where MovCliente.Tipo='{0}' and MovCliente.Numero='{1}' and MovCliente.Ano = '{2}'", SqlLiteral(LastGuiaTipo), SqlLiteral(LastGuiaNum), SqlLiteral(LastGuiaAno));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovCliente", addfields_sql: ", RegistoServer, SoParaAtrib", addfieldsdefvalues_sql: ", 1, 0", listacolumnsskip: "SoParaAtrib;");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovCliente" + " " + ex.Message;
            }
            strSQL = new StringBuilder();
            myDate = DateTime.Now;
            myDate = myDate.AddMilliseconds(myDate.Millisecond * -1);
            myDate = myDate.AddSeconds(myDate.Second * -1);
            myDate = myDate.AddMinutes(myDate.Minute * -1);
            myDate = myDate.AddHours(myDate.Hour * -1);
            dtXi = myDate.AddDays(NumDiasMovCli * -1).ToString("yyyy-MM-dd");
            strSQL.Append("Select MovProduto.* ");
            strSQL.Append(" From MovProduto with (nolock) ");
            // The lines of that same document, limited to Aplic FC, each with RegistoServer 1.
            strSQL.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", SqlLiteral(LastGuiaTipo), SqlLiteral(LastGuiaNum), SqlLiteral(LastGuiaAno));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovProduto", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovProduto" + " " + ex.Message;
            }

            //Dados transporte
            strSQL = new StringBuilder();
            myDate = DateTime.Now;
            myDate = myDate.AddMilliseconds(myDate.Millisecond * -1);
            myDate = myDate.AddSeconds(myDate.Second * -1);
            myDate = myDate.AddMinutes(myDate.Minute * -1);
            myDate = myDate.AddHours(myDate.Hour * -1);
            dtXi = myDate.AddDays(NumDiasMovCli * -1).ToString("yyyy-MM-dd");
            strSQL.Append("Select DadosTransporte.* ");
            strSQL.Append(" From DadosTransporte with (nolock) ");
            // Transport data for the last document is matched on type, number and year alone.
            strSQL.AppendFormat(" Where DadosTransporte.Tipo='{0}' and DadosTransporte.Numero='{1}' and DadosTransporte.Ano = '{2}'", SqlLiteral(LastGuiaTipo), SqlLiteral(LastGuiaNum), SqlLiteral(LastGuiaAno));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "DadosTransporte", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovProduto" + " " + ex.Message;
            }

            strSQL = new StringBuilder();
            strSQL.Append("Select MovProdutoOutrosDados.* ");
            strSQL.Append(" From MovProdutoOutrosDados with (nolock) ");
            strSQL.Append(" Inner Join MovProduto on MovProduto.Identifica = MovProdutoOutrosDados.IdentificaMP ");
            // Extra line data for the last document is found through its FC lines in MovProduto.
            strSQL.AppendFormat(" Where MovProduto.Aplic='FC' and MovProduto.Tipo='{0}' and MovProduto.Numero='{1}' and MovProduto.Ano = '{2}'", SqlLiteral(LastGuiaTipo), SqlLiteral(LastGuiaNum), SqlLiteral(LastGuiaAno));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "MovProdutoOutrosDados", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "MovProdutoOutrosDados" + " " + ex.Message;
            }

            strSQL = new StringBuilder();
            strSQL.Append("Select ImpostosMovProduto.* ");
            strSQL.Append(" From ImpostosMovProduto with (nolock) ");
            // Product and third-party tax rows for the last document are matched on type, number
            // and year, with no Aplic condition.
            strSQL.AppendFormat(" Where  ImpostosMovProduto.Tipo='{0}' and ImpostosMovProduto.Numero='{1}' and ImpostosMovProduto.Ano = '{2}'", SqlLiteral(LastGuiaTipo), SqlLiteral(LastGuiaNum), SqlLiteral(LastGuiaAno));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ImpostosMovProduto", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ImpostosMovProduto" + " " + ex.Message;
            }

            strSQL = new StringBuilder();
            strSQL.Append("Select ImpostosMovTerceiro.* ");
            strSQL.Append(" From ImpostosMovTerceiro with (nolock) ");
            strSQL.AppendFormat(" Where ImpostosMovTerceiro.Tipo='{0}' and ImpostosMovTerceiro.Numero='{1}' and ImpostosMovTerceiro.Ano = '{2}'", SqlLiteral(LastGuiaTipo), SqlLiteral(LastGuiaNum), SqlLiteral(LastGuiaAno));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ImpostosMovTerceiro", addfields_sql: ", RegistoServer", addfieldsdefvalues_sql: ", 1");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ImpostosMovTerceiro" + " " + ex.Message;
            }

            //Telecobranca
            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Tbc_Config with (nolock) ");
                // The Tbc_ tables, TabCAE, TabDescProQuant, ECU4_EPagamentos_Configura and
                // ParamGeral_LimRetFonte are copied whole.
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Tbc_Config", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Tbc_Config" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Tbc_TabTipoMov with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Tbc_TabTipoMov", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Tbc_TabTipoMov" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Tbc_EventType with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Tbc_EventType", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Tbc_EventType" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Tbc_RegistosEO with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Tbc_RegistosEO", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Tbc_RegistosEO" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From Tbc_RegistosInst with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "Tbc_RegistosInst", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "Tbc_RegistosInst" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabCAE with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabCAE", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabCAE" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From TabDescProQuant with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "TabDescProQuant", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "TabDescProQuant" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ECU4_EPagamentos_Configura with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ECU4_EPagamentos_Configura", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ECU4_EPagamentos_Configura" + " " + ex.Message;
            }

            try
            {
                strSQL = new StringBuilder();
                strSQL.Append("Select * ");
                strSQL.Append(" From ParamGeral_LimRetFonte with (nolock) ");
                CSQLSQLite.SQLiteBulkInsert(cnss, cn, strSQL.ToString(), "ParamGeral_LimRetFonte", "", "");
            }
            catch (Exception ex)
            {
                dr.Close();
                cmdLite.Dispose();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                cnss.Close();
                cnss.Dispose();
                return "exp_" + "ParamGeral_LimRetFonte" + " " + ex.Message;
            }

            // SQLite is closed and disposed first. The temporary customer table is then dropped
            // while cnss is still open, with errors ignored, and only after that is the server
            // connection closed.
            cmdLite.Dispose();
            cn.Close();
            cn.Dispose();
            cmd.Parameters.Clear();
            cmd.CommandText = string.Format("Drop Table {0}", querySmall);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch { }
            cmd.Dispose();
            cnss.Close();
            cnss.Dispose();

            // The file is renamed only after every step has succeeded and both connections are
            // closed. The last three characters are cut off the name, so CriaDB's "x.db3___" becomes
            // "x.db3", the name SQLToSQLite returned. If any step returned early, the file keeps its
            // working name.
            File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));

            // An empty string is the success result. Failures return text beginning "exp_", except
            // for the text passed back unchanged from LoadProdutosExistenciasToSQLite.
            return "";

        }


    }
}
