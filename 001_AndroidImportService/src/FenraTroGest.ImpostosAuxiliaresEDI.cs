/*
 * Supplies helper routines for building EDI documents from the SQL Server database. Lookups (VAT
 * exemption reason, tax totals, document type labels) each read from the connection the caller
 * passes in, and one routine inserts a default EDI_Produtos row. The rest handle text and files:
 * parsing compact dates, checking whether a file is locked, and building XML elements with
 * culture-independent number text. PreencheReferenciaConGuiaRef takes the transport-guide
 * reference by ref and clears it once used, so the caller's variable carries state across
 * successive calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Xml;
using System.Web;
using Ionic.Zip;
using System.Data.OleDb;
using System.Xml.Serialization;
using System.ServiceModel;


namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        #region RUBRICA DE IVA MOTIVOS ISENCAO

        /// <summary>
        /// Looks up the official exemption reason for a movement's exemption code in
        /// TabMotivosIseIva. Returns "" when the code is blank or the lookup yields null. The code
        /// argument must not be null, because Trim is called on it first.
        /// </summary>
        public string Get_MotivoIsencaoIVA(SqlConnection conn, string strMotivoIsencaoMOV)
        {
            string strResult = "";

            if (!(strMotivoIsencaoMOV.Trim().Equals("")))
            {
                // The code is placed inside a quoted SQL literal, so each single quote is doubled
                // to keep the literal closed. The trimmed check above does not trim the value used
                // here, so surrounding spaces still take part in the match.
                object objMotivoIsenIva = MainMod.GetFieldValue(conn, "Select MotivoOficial from TabMotivosIseIva with (nolock) where Codigo='" + strMotivoIsencaoMOV.Replace("'", "''") + "'");
                if (objMotivoIsenIva != null)
                {
                    strResult = objMotivoIsenIva.ToString();
                }
            }
            return strResult;
        }

        #endregion RUBRICA DE IVA MOTIVOS ISENCAO

        #region IMPOSTOS

        /// <summary>
        /// Adds up tax amounts from ImpostosMovTerceiro for one document of one third party,
        /// identified by type, number, year and CliFor. With no VAT table and column 0 it sums
        /// Imposto over all matching rows. With a VAT table given, it sums IncidIVA1 to IncidIVA6,
        /// each over the rows whose matching TabIvaN equals that table. For example, with table X,
        /// a row holding TabIva1=X and IncidIVA1=100 and another holding TabIva3=X and IncidIVA3=50
        /// give 150. strSQL_Extra is pasted into the WHERE clause as raw SQL, so it must be empty
        /// or a complete condition starting with " and ".
        /// </summary>
        public decimal Get_Imposto_ImpostosMovTerceiro(SqlConnection conn, string strCliFor, string strTerceiro, string strTipo, string strNumero, string strAno, string strTabIVA, int intColuna, string strSQL_Extra = "")
        {
            decimal decResult = 0;

            SqlDataReader rs = null;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            // Both the blank-table and zero-column conditions must hold for the plain Imposto sum;
            // a zero column with a table given falls through to the per-slot sums below.
            if (strTabIVA.Trim().Equals("") && intColuna == 0)
            {
                cmd.Parameters.Clear();

                cmd.CommandText = " Select Imposto " +
                                  " from ImpostosMovTerceiro With (NoLock) " +
                                  " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                  " and Terceiro=@terceiro  " + strSQL_Extra +
                                  " Order By CodigoImposto ";
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;

                // drdecimal turns each column value into a decimal before it is added. The ORDER
                // BY has no effect on the total.
                rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    decResult += MainMod.drdecimal(rs["Imposto"]);
                }
                // Each reader is closed before the command is reused, because a SqlConnection
                // without multiple active result sets allows only one open reader at a time.
                rs.Close();
            }
            else
            {
                // With a blank table and a column from 1 to 6 (or negative), nothing is queried
                // and 0 is returned. With a blank table and a column above 6, the six queries run
                // with an empty @tabiva. Apart from these tests, intColuna takes no part in the
                // result.
                if (!(strTabIVA.Trim().Equals("") && intColuna <= 6))
                {
                    string varCondTabIVA;

                    cmd.Parameters.Clear();
                    // The same command is rebuilt six times, once per VAT slot. Only the filtered
                    // TabIvaN column and the summed IncidIVAN column change; all results add into
                    // the same decResult.
                    varCondTabIVA = " and TabIva1=@tabiva ";
                    cmd.CommandText = " Select IncidIVA1 " +
                                      " from ImpostosMovTerceiro With (NoLock) " +
                                      " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                      " and Terceiro=@terceiro " + varCondTabIVA + strSQL_Extra +
                                      " Order By CodigoImposto ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                    cmd.Parameters.Add("@tabiva", SqlDbType.VarChar).Value = strTabIVA;

                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        decResult += MainMod.drdecimal(rs["IncidIVA1"]);
                    }
                    rs.Close();

                    // Parameters are cleared before being added again, since adding @tipo twice to
                    // the same collection would make the command fail.
                    cmd.Parameters.Clear();
                    varCondTabIVA = " and TabIva2=@tabiva ";
                    cmd.CommandText = " Select IncidIVA2 " +
                                      " from ImpostosMovTerceiro With (NoLock) " +
                                      " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                      " and Terceiro=@terceiro " + varCondTabIVA + strSQL_Extra +
                                      " Order By CodigoImposto ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                    cmd.Parameters.Add("@tabiva", SqlDbType.VarChar).Value = strTabIVA;

                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        decResult += MainMod.drdecimal(rs["IncidIVA2"]);
                    }
                    rs.Close();

                    cmd.Parameters.Clear();
                    varCondTabIVA = " and TabIva3=@tabiva ";
                    cmd.CommandText = " Select IncidIVA3 " +
                                      " from ImpostosMovTerceiro With (NoLock) " +
                                      " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                      " and Terceiro=@terceiro " + varCondTabIVA + strSQL_Extra +
                                      " Order By CodigoImposto ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                    cmd.Parameters.Add("@tabiva", SqlDbType.VarChar).Value = strTabIVA;

                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        decResult += MainMod.drdecimal(rs["IncidIVA3"]);
                    }
                    rs.Close();

                    cmd.Parameters.Clear();
                    varCondTabIVA = " and TabIva4=@tabiva ";
                    cmd.CommandText = " Select IncidIVA4 " +
                                      " from ImpostosMovTerceiro With (NoLock) " +
                                      " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                      " and Terceiro=@terceiro " + varCondTabIVA + strSQL_Extra +
                                      " Order By CodigoImposto ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                    cmd.Parameters.Add("@tabiva", SqlDbType.VarChar).Value = strTabIVA;

                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        decResult += MainMod.drdecimal(rs["IncidIVA4"]);
                    }
                    rs.Close();

                    cmd.Parameters.Clear();
                    varCondTabIVA = " and TabIva5=@tabiva ";
                    cmd.CommandText = " Select IncidIVA5 " +
                                      " from ImpostosMovTerceiro With (NoLock) " +
                                      " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                      " and Terceiro=@terceiro " + varCondTabIVA + strSQL_Extra +
                                      " Order By CodigoImposto ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                    cmd.Parameters.Add("@tabiva", SqlDbType.VarChar).Value = strTabIVA;

                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        decResult += MainMod.drdecimal(rs["IncidIVA5"]);
                    }
                    rs.Close();

                    cmd.Parameters.Clear();
                    varCondTabIVA = " and TabIva6=@tabiva ";
                    cmd.CommandText = " Select IncidIVA6 " +
                                      " from ImpostosMovTerceiro With (NoLock) " +
                                      " where Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor " +
                                      " and Terceiro=@terceiro " + varCondTabIVA + strSQL_Extra +
                                      " Order By CodigoImposto ";
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                    cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                    cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                    cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
                    cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                    cmd.Parameters.Add("@tabiva", SqlDbType.VarChar).Value = strTabIVA;

                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        decResult += MainMod.drdecimal(rs["IncidIVA6"]);
                    }
                    rs.Close();
                }
            }

            // The result stays 0 when no rows match or when no branch runs.
            return decResult;
        }

        #endregion IMPOSTOS

        #region Preenche Campo Ref de acordo com a Guia de Transporte

        /// <summary>
        /// Fills a reference field with the transport-guide reference when the field is blank. If
        /// the guide reference is blank, the field is returned unchanged. If the field has text, it
        /// is kept and the guide reference stays pending for a later field.
        /// </summary>
        private string PreencheReferenciaConGuiaRef(string strVariavel, ref string strGuiaRef)
        {
            string strResult = "";

            strResult = strVariavel;

            if (strGuiaRef.Trim().Length == 0)
            {
                return strResult;
            }

            //Caso o campo de linha de documento esteja vazio
            //e existam guias de transporte para ler, vai escrever a informação da guia
            //no campo de referencias      
            if (strVariavel.Trim().Length == 0)
            {
                // The guide reference is passed to MainMod.ZerarD with length 35 and a space fill.
                // The ref variable is then emptied so the same guide is written into only one
                // field. Calling this for fields A (blank) then B (blank) puts the guide in A and
                // leaves B blank.
                strResult = MainMod.ZerarD(strGuiaRef, 35, " ");
                strGuiaRef = "";
            }

            return strResult;
        }

        #endregion Preenche Campo Ref de acordo com a Guia de Transporte

        /// <summary>
        /// Reads only the first eight characters as day (0-1), month (2-3) and year (4-7). Any
        /// trailing HHMM time part is ignored. The date is rebuilt with dashes and parsed by
        /// MainMod.drDateTime. Input shorter than eight characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private DateTime ConvDataSemSep(string data)
        {
            //DDMMYYYYHHMM e DDMMYYYY
            string varData;
            varData = String.Format("{0}-{1}-{2}", data.Substring(0, 2), data.Substring(2, 2), data.Substring(4, 4));
            return MainMod.drDateTime(varData);
        }

        /// <summary>
        /// Reports whether another handle holds the file by trying to open it for reading with
        /// FileShare.None. A missing file counts as not locked. An IOException on open counts as
        /// locked. Other exceptions, such as access denial, propagate to the caller.
        /// </summary>
        private bool IsFileLocked(System.IO.FileInfo file)
        {
            System.IO.FileStream stream = null;

            if (!file.Exists) return false;

            try
            {
                stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            }
            catch (System.IO.IOException)
            {
                return true;
            }
            finally
            {
                // The probe stream is released in finally, so the check itself does not leave the
                // file locked for the code that follows.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a child element, sets its text, appends it to the parent, and returns it so
        /// callers can nest further elements under it. The element is appended even when the value
        /// is empty, which yields an empty tag.
        /// </summary>
        private XmlElement addElementWithValue(XmlDocument doc, string tagname, object tagvalue, XmlElement tagparent)
        {
            //Criar um sub elemento, "child", dentro de "root".
            XmlElement child = doc.CreateElement(tagname);
            setElementValue(child, tagvalue);
            tagparent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// Leaves the element without text for null, DBNull and whitespace-only values. Other
        /// values are written through ToString without trimming. For numbers ToString follows the
        /// current culture, whereas ValorToXML fixes the decimal separator to a dot.
        /// </summary>
        private void setElementValue(XmlElement ele, object value)
        {
            if (value == null) return;
            if (value.Equals(DBNull.Value)) return;
            if (value.ToString().Trim().Length == 0) return;
            ele.InnerText = value.ToString();
        }

        /// <summary>
        /// Formats a value as XML number text, with a dot as the decimal separator, no grouping,
        /// and a leading minus sign. casasdec gives the number of decimals. The value is rounded to
        /// that many places, so 1234.567 with 2 becomes "1234.57".
        /// </summary>
        private string ValorToXML(object v, int casasdec)
        {
            double valor = MainMod.drdouble(v);
            // A casasdec of -1 means the decimals are worked out from the value itself. The
            // fractional part is printed and its leading "0." is discounted, so 12.25 gives
            // "0.25", length 4, hence 2 decimals. A whole value such as 12 gives "0", length 1,
            // hence -1, which the next check raises to 0.
            if (casasdec == -1)
            {
                int parteInteira = (int)Math.Abs(valor);
                double valorAbs = Math.Abs(valor);
                double parteDecimal = Math.Abs(valorAbs - parteInteira);
                string strVal = parteDecimal.ToString();
                casasdec = strVal.Length - 2;

            }
            if (casasdec <= 0)
            {
                casasdec = 0;
            }
            string res = "0";
            System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
            nfi.NegativeSign = "-";
            nfi.NumberDecimalDigits = 12;
            nfi.NumberDecimalSeparator = ".";
            nfi.NumberNegativePattern = 1;
            nfi.NumberGroupSeparator = "";
            nfi.NumberGroupSizes = new int[1];
            string zeros = new String('0', casasdec);
            // The custom pattern has one compulsory integer digit followed by exactly casasdec
            // compulsory decimal digits. With casasdec 3, the value 5 prints as "5.000".
            string numformat = String.Format("##################0.{0}", zeros);
            res = valor.ToString(numformat, nfi);
            return res;
        }

        /// <summary>
        /// Inserts an EDI_Produtos row linking a product code to its EAN. Every mapping text field
        /// is blank and every Para_ flag is 0. The row records gstrUtilizador and the server time
        /// from getdate(). No existing row is checked first, so any duplicate handling depends on
        /// the table and surfaces as a SqlException.
        /// </summary>
        private void Insert_EDI_Produtos(SqlConnection conn, string produto, string produto_EAN)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            StringBuilder strSQL = new StringBuilder();
            strSQL.Append(" INSERT INTO EDI_Produtos ");
            strSQL.Append("(Produto, Produto_EAN, Observa, Utilizador, DataSys, TipoDesconto, Para_TipoDesconto, TipoPercentagem, Para_TipoPercentagem, DataHoraEntregaDesejada, Para_DataHoraEntregaDesejada, DataHoraLimiteEntrega, Para_DataHoraLimiteEntrega, QuantidadeGratuita, Para_QuantidadeGratuita, QuantidadePorEmbalagem, Para_QuantidadePorEmbalagem, TipoEmbalagem, Para_TipoEmbalagem, PackSize, Para_PackSize, Niveis, Para_Niveis, Lastro, Para_Lastro) ");
            strSQL.Append(" VALUES ");
            strSQL.Append("(@Produto, @Produto_EAN, @Observa, @Utilizador, getdate(), @TipoDesconto, @Para_TipoDesconto, @TipoPercentagem, @Para_TipoPercentagem, @DataHoraEntregaDesejada, @Para_DataHoraEntregaDesejada, @DataHoraLimiteEntrega, @Para_DataHoraLimiteEntrega, @QuantidadeGratuita, @Para_QuantidadeGratuita, @QuantidadePorEmbalagem, @Para_QuantidadePorEmbalagem, @TipoEmbalagem, @Para_TipoEmbalagem, @PackSize, @Para_PackSize, @Niveis, @Para_Niveis, @Lastro, @Para_Lastro)");

            // The declared sizes (15 for the product, 20 for the EAN, 2 for the user) limit how
            // many characters of each value are sent.
            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
            cmd.Parameters.Add("@Produto_EAN", SqlDbType.VarChar, 20).Value = produto_EAN;
            cmd.Parameters.Add("@Observa", SqlDbType.Text).Value = "Registo Criado Automaticamente";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = gstrUtilizador;
            cmd.Parameters.Add("@TipoDesconto", SqlDbType.VarChar, 3).Value = "";
            cmd.Parameters.Add("@TipoPercentagem", SqlDbType.VarChar, 1).Value = "";
            cmd.Parameters.Add("@DataHoraEntregaDesejada", SqlDbType.VarChar, 12).Value = "";
            cmd.Parameters.Add("@DataHoraLimiteEntrega", SqlDbType.VarChar, 12).Value = "";
            cmd.Parameters.Add("@QuantidadeGratuita", SqlDbType.VarChar, 12).Value = "";
            cmd.Parameters.Add("@QuantidadePorEmbalagem", SqlDbType.VarChar, 12).Value = "";
            cmd.Parameters.Add("@TipoEmbalagem", SqlDbType.VarChar, 3).Value = "";
            cmd.Parameters.Add("@PackSize", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Niveis", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Lastro", SqlDbType.VarChar, 10).Value = "";

            // The Para_ counterparts of the blank fields are all set to 0 as SmallInt.
            cmd.Parameters.Add("@Para_TipoDesconto", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_TipoPercentagem", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_DataHoraEntregaDesejada", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_DataHoraLimiteEntrega", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_QuantidadeGratuita", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_QuantidadePorEmbalagem", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_TipoEmbalagem", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_PackSize", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_Niveis", SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Para_Lastro", SqlDbType.SmallInt).Value = 0;


            cmd.CommandText = strSQL.ToString();
            // The command runs on the caller's connection and in any transaction already open on
            // it. The command has no transaction of its own set here.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps a movement type to a document-type label for XML. The type's CodigoEDI is fetched
        /// from TabTipoMov via ResultaCampo, trimmed, and cut to its first three characters. So
        /// "380A" is read as "380" and gives CommercialInvoice. Codes shorter than three characters
        /// are kept whole by Math.Min. Anything other than 380 to 383 returns "DESCONHECIDO".
        /// </summary>
        private string TipoDocumento_INFLUE_XML(SqlConnection conn, string strTipo)
        {
            string strResult = "DESCONHECIDO";

            string strCodEDI = ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", strTipo, "", conn).ToString().Trim();
            strCodEDI = strCodEDI.Substring(0, Math.Min(3, strCodEDI.Length));

            //FA
            if (strCodEDI.Equals("380"))
                strResult = "CommercialInvoice";
            //NC
            if (strCodEDI.Equals("381"))
                strResult = "CreditMemo";
            //ND
            if (strCodEDI.Equals("382"))
                strResult = "DebitMemo";
            //GR
            if (strCodEDI.Equals("383"))
                strResult = "DeliveryNote";

            return strResult;
        }

        /// <summary>
        /// Uses the same TabTipoMov lookup and three-character cut as the mapping above, but with a
        /// different label set. Here 383 yields the same "debitNote" as 382, and unmatched codes
        /// return "DESCONHECIDO".
        /// </summary>
        private string TipoDocumento_Saphety_XML_V2(SqlConnection conn, string strTipo)
        {
            string strResult = "DESCONHECIDO";

            string strCodEDI = ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", strTipo, "", conn).ToString().Trim();
            strCodEDI = strCodEDI.Substring(0, Math.Min(3, strCodEDI.Length));

            //FA
            if (strCodEDI.Equals("380"))
                strResult = "invoice";
            //NC
            if (strCodEDI.Equals("381"))
                strResult = "creditNote";
            //ND
            if (strCodEDI.Equals("382"))
                strResult = "debitNote";
            //GR
            if (strCodEDI.Equals("383"))
                strResult = "debitNote";

            return strResult;
        }


    }
}
