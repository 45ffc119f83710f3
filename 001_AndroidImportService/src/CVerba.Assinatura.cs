/*
 * Produces Base64 RSA signatures over semicolon-separated text, and checks a seller's
 * reinforcement products against what the Android device already received. Assina_Nova is the
 * single signing step. HashRegisto_Gera signs a short phrase built from its arguments.
 * GeraHashElsif_ reads a MovCliente row, joins its fields into a phrase and can store the
 * signature back in Hash_Elsif, or it hands newer movement versions to NewHashElsif. Both signing
 * callers first pass eight class members through clsEncripta.Desencripta to get the key components
 * as Base64 text. AVVendedor_VerificaProdutosReforco runs two queries on a caller-supplied command
 * and reports stocked products that have no equipment record for that seller.
 */
using System;
using System.Security.Cryptography;
using EncDec;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text;
using System.ServiceModel;
using System.IO.Ports;
using System.Linq;
using ElsifWsClientLib;
using System.Net.Http.Headers;

namespace AndroidImportService
{
    partial class CVerba
    {
        /// <summary>
        /// Every key argument must be Base64 text, or Convert.FromBase64String throws
        /// FormatException. ImportParameters throws CryptographicException if the components do not
        /// form a consistent private key. The result is the signature of sToHash, Base64 encoded.
        /// </summary>
        public static string Assina_Nova(string sToHash, string Modulus, string Exponent, string P, string Q, string DP, string DQ, string InverseQ, string D)
        {
            string sResult = "";

            try
            {
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSAParameters Key = new RSAParameters();
                // The eight arguments map one to one onto RSAParameters, and every private
                // component is set. SignData needs them, because a key with only Modulus and
                // Exponent cannot sign.
                Key.Modulus = Convert.FromBase64String(Modulus);
                Key.Exponent = Convert.FromBase64String(Exponent);
                Key.P = Convert.FromBase64String(P);
                Key.Q = Convert.FromBase64String(Q);
                Key.DP = Convert.FromBase64String(DP);
                Key.DQ = Convert.FromBase64String(DQ);
                Key.InverseQ = Convert.FromBase64String(InverseQ);
                Key.D = Convert.FromBase64String(D);
                // The imported parameters replace any key the provider holds, so each call signs
                // with exactly the components passed in.
                RSA.ImportParameters(Key);
                // The text becomes bytes through the Windows-1252 code page, so a verifier must
                // encode the same way. Characters the code page lacks are replaced under the
                // default fallback, so the signed bytes then differ from the original text.
                Byte[] ByteConverter = System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(sToHash);
                // SignData hashes the bytes with SHA-1 and signs the digest with PKCS#1 v1.5
                // padding. The signature has as many bytes as the modulus: for example, 128 bytes
                // for a 1024-bit key, which Base64 turns into 172 characters.
                Byte[] SignatureBytes = RSA.SignData(ByteConverter, "SHA1");
                sResult = Convert.ToBase64String(SignatureBytes);
            }
            catch (Exception erro)
            {
                // Any failure in decoding, import or signing reaches the caller, so no empty
                // result is ever returned on error.
                throw erro;
            }
            return sResult;
        }

        /// <summary>
        /// Signs the five arguments joined by semicolons with no trailing separator. For example,
        /// arguments a, b, c, d, e give the phrase "a;b;c;d;e".
        /// </summary>
        public static string HashRegisto_Gera(string Tipo, string Numero, string Ano, string VersaoApp, string contribEmpresa)
        {
            string Hash = "";
            string FrasePorAssinar = string.Format("{0};{1};{2};{3};{4}", Tipo, Numero, Ano, VersaoApp, contribEmpresa);
            EncDec.clsEncripta objEncDec = new EncDec.clsEncripta();
            // Each component comes from a class member passed through Desencripta with
            // MainMod.assembly and the same numeric argument. The eight results are handed to
            // Assina_Nova by position, so their order must stay Modulus, Exponent, P, Q, DP, DQ,
            // InverseQ, D.
            string moduluss = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, modulus, 475869);
            string exponents = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, exponent, 475869);
            string ps = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, p, 475869);
            string qs = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, q, 475869);
            string dps = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, dp, 475869);
            string dqs = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, dq, 475869);
            string inverseQs = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, inverseQ, 475869);
            string ds = objEncDec.Desencripta(EncDec.TipoEnc.RSA, MainMod.assembly, d, 475869);

            // Exceptions from decryption or Assina_Nova are not caught here and go to the caller.
            Hash = CVerba.Assina_Nova(FrasePorAssinar, moduluss, exponents, ps, qs, dps, dqs, inverseQs, ds);
            return Hash;
        }
        /// <summary>
        /// Returns the Base64 signature of the MovCliente row identified by Tipo, Numero and Ano.
        /// Keyp takes the place of MainMod.assembly in the decryption calls. Modulo, GuiaTransp and
        /// DocAnulado are used only when forwarding to NewHashElsif.
        /// </summary>
        public static string GeraHashElsif_(SqlConnection conn, SqlTransaction trans, string Keyp, string Modulo, string Tipo, string Numero, string Ano, bool Update, string VersaoMov, int GuiaTransp, bool DocAnulado)
        {
            string JsonStr = "";
            // On this fixed-width, zero-padded version code, string order matches numeric order.
            // For example, "000100000210" sorts before the literal and takes the path below, while
            // "000100000211" or higher goes to NewHashElsif. A null VersaoMov throws here.
            if (VersaoMov.CompareTo("000100000211") < 0)
            {


                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = conn;
                // SqlClient requires a command on a connection with an open local transaction to
                // carry that transaction, so trans is attached whenever it is given. A null trans
                // runs the command outside any transaction.
                if (trans != null) cmdSQL.Transaction = trans;

                try
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("Select Tipo, Numero, Data, Ano, Codigo, Descricao, Contribuinte, Morada, Local, CodPostal, ");
                    sql.Append("Pais, Afecta, Modulo, Utilizador, IsNull(Matricula,'') as Matricula, IsNull(DescFinPer,0) as DescFinPer, ");
                    sql.Append("IsNull(DescFinVal,0) as DescFinVal, IsNull(Carga,'') as Carga, IsNull(Descarga,'') as Descarga, ");
                    sql.Append("NotaCertificacao, VersaoApp, TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, ");
                    sql.Append("TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, Valor1, Valor2, Valor3, Valor4, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ");
                    sql.Append("ValIva1, ValIva2, ValIva3, ValIva4, IsNull(Portes,0) as Portes, IncidIRS, ValorIRS, DescontoPP, DescontoFinanceiroPerc, ");
                    sql.Append("DescontoFinanceiro, Valor, Iva, Desconto, TotalDoc, VersaoApp ");
                    sql.Append("From MovCliente ");
                    sql.Append("Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");
                    // The parameter sizes limit Tipo to 3, Numero to 8 and Ano to 4 characters;
                    // longer values are truncated to that size when sent.
                    cmdSQL.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmdSQL.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmdSQL.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmdSQL.CommandText = sql.ToString();
                    // The order of fields in the phrase is fixed. Changing, adding or dropping a
                    // field gives a different signature for the same row.
                    StringBuilder sFrasePorAssinar = new StringBuilder();

                    SqlDataReader ds = cmdSQL.ExecuteReader();
                    // Only the first matching row is used. If no row matches, the phrase stays
                    // empty, and that empty text is still signed and, when Update is set, stored.
                    if (ds.Read())
                    {
                        // Text columns are appended with plain ToString, so a DBNull becomes empty
                        // text. Every field, including the last, ends with ";".
                        sFrasePorAssinar.AppendFormat("{0};", ds["Tipo"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Numero"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Data"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Ano"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Codigo"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Descricao"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Contribuinte"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Morada"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Local"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["CodPostal"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Pais"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Afecta"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Modulo"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Utilizador"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Matricula"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Carga"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["Descarga"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["NotaCertificacao"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["VersaoApp"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["TabIva1"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["TabIva2"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["TabIva3"].ToString());
                        sFrasePorAssinar.AppendFormat("{0};", ds["TabIva4"].ToString());
                        // Each numeric column goes through MainMod.drdecimal, is formatted with
                        // "R" and is then passed to MainMod.AlteraSepValorParaPonto before being
                        // appended.
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["TaxIva1"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["TaxIva2"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["TaxIva3"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["TaxIva4"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Valor1"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Valor2"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Valor3"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Valor4"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Desconto1"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Desconto2"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Desconto3"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Desconto4"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["ValIva1"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["ValIva2"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["ValIva3"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["ValIva4"])).ToString("R")));
                        // Portes, DescFinPer and DescFinVal already come back from the query as 0
                        // when NULL, through IsNull.
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Portes"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["IncidIRS"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["ValorIRS"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["DescFinPer"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["DescFinVal"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["DescontoPP"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["DescontoFinanceiroPerc"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["DescontoFinanceiro"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Valor"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Iva"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["Desconto"])).ToString("R")));
                        sFrasePorAssinar.AppendFormat("{0};", MainMod.AlteraSepValorParaPonto((MainMod.drdecimal(ds["TotalDoc"])).ToString("R")));
                    }
                    // The reader is closed before the same command runs the UPDATE below, since a
                    // connection without MARS allows only one open reader.
                    ds.Close();
                    ds.Dispose();
                    cmdSQL.Dispose();
                    EncDec.clsEncripta objEncDec = new EncDec.clsEncripta();
                    string moduluss = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, modulus, 475869);
                    string exponents = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, exponent, 475869);
                    string ps = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, p, 475869);
                    string qs = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, q, 475869);
                    string dps = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, dp, 475869);
                    string dqs = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, dq, 475869);
                    string inverseQs = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, inverseQ, 475869);
                    string dss = objEncDec.Desencripta(EncDec.TipoEnc.RSA, Keyp, d, 475869);
                    JsonStr = CVerba.Assina_Nova(sFrasePorAssinar.ToString(), moduluss, exponents, ps, qs, dps, dqs, inverseQs, dss);
                    // The UPDATE reuses cmdSQL with its @Tipo, @Numero and @Ano parameters still
                    // attached, so it writes to the same row that was signed; only @Hash is added.
                    // When trans is given, the stored hash commits or rolls back with that
                    // transaction.
                    if (Update)
                    {
                        cmdSQL.CommandText = "Update MovCliente Set Hash_Elsif=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                        cmdSQL.Parameters.Add("@Hash", SqlDbType.Text).Value = JsonStr;
                        cmdSQL.ExecuteNonQuery();
                    }
                }
                catch(Exception ex)
                {
                    // Query, decryption and signing errors propagate to the caller.
                    throw ex;
                }

            }
            else
            {
                // Newer versions are delegated with every argument unchanged, and the result of
                // NewHashElsif is returned as is.
                return NewHashElsif(conn, trans, Keyp, Modulo, Tipo, Numero, Ano, Update, VersaoMov, GuiaTransp, DocAnulado);
            }
            return JsonStr;

        }

        /// <summary>
        /// Returns "" when no stocked product at the seller's location lacks an
        /// AndroidImport_ProdutosEquipamento record for that seller; otherwise it returns a message
        /// prefixed "exp_". It changes the caller's command: CommandText is left as the product
        /// query.
        /// </summary>
        public string AVVendedor_VerificaProdutosReforco(SqlCommand cmdSQL, string vendedor)
        {
            string ret = "";

            DataTable dtLocal = new DataTable();
            // The adapter keeps cmdSQL as its SelectCommand, so the CommandText and parameter set
            // afterwards still apply to Fill.
            SqlDataAdapter oDatAdapt = new SqlDataAdapter(cmdSQL);
            cmdSQL.CommandText = "Select Localizacao from ConfiguraExportVendedores Where Vendedor=@vendedor";
            cmdSQL.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            oDatAdapt.Fill(dtLocal);
            // If the seller has no ConfiguraExportVendedores row, Rows[0] throws
            // IndexOutOfRangeException. This is outside the try, so it propagates instead of
            // becoming an "exp_" message, and @vendedor stays on the command. If several rows
            // exist, only the first Localizacao is used.
            string Localizacao = dtLocal.Rows[0]["Localizacao"].ToString();

            StringBuilder stringSql = new StringBuilder();
            StringBuilder stringSqlINN = new StringBuilder();
            //Verificar se o reforço vai conter produtos que não foram na inicialização da android
            stringSql.AppendLine("Select Produtos.Codigo, Produtos.ControloRef, Produtos.ControloRef_DtValidade, v_ProdutosRefExistencia.Localizacao, ");
            // The two halves of the UNION differ only in ControloRef = 0 or 1, so products with
            // any other ControloRef never appear. The left join together with "NumRegisto is null"
            // keeps only stock rows, matched on product, Ref0, Ref1 and RefDtValidade, that have
            // no record for this seller. UNION also drops duplicate rows.
            stringSql.AppendLine("v_ProdutosRefExistencia.Ref0, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.RefDtValidade, ");
            stringSql.AppendLine("v_ProdutosRefExistencia.QuantExiste    "); stringSql.AppendLine("from Produtos  ");
            stringSql.AppendLine("Inner Join v_ProdutosRefExistencia on v_ProdutosRefExistencia.Codigo = Produtos.Codigo  ");
            stringSql.AppendLine("Left Outer Join AndroidImport_ProdutosEquipamento on AndroidImport_ProdutosEquipamento.Produto=Produtos.Codigo and AndroidImport_ProdutosEquipamento.Ref0=v_ProdutosRefExistencia.Ref0 and AndroidImport_ProdutosEquipamento.Ref1=v_ProdutosRefExistencia.Ref1 and AndroidImport_ProdutosEquipamento.RefDtValidade=v_ProdutosRefExistencia.RefDtValidade and AndroidImport_ProdutosEquipamento.Vendedor=@vendedor");
            stringSql.AppendLine("Where Produtos.ControloRef = 0 ");
            stringSql.AppendLine("and v_ProdutosRefExistencia.Localizacao = @Localizacao and AndroidImport_ProdutosEquipamento.NumRegisto is null ");
            stringSql.AppendLine("Union ");
            stringSql.AppendLine("Select Produtos.Codigo, Produtos.ControloRef, Produtos.ControloRef_DtValidade, v_ProdutosRefExistencia.Localizacao,  ");
            stringSql.AppendLine("v_ProdutosRefExistencia.Ref0, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.RefDtValidade, ");
            stringSql.AppendLine("v_ProdutosRefExistencia.QuantExiste    "); stringSql.AppendLine("from Produtos  ");
            stringSql.AppendLine("Inner Join v_ProdutosRefExistencia on v_ProdutosRefExistencia.Codigo = Produtos.Codigo  ");
            stringSql.AppendLine("Left Outer Join AndroidImport_ProdutosEquipamento on AndroidImport_ProdutosEquipamento.Produto=Produtos.Codigo and AndroidImport_ProdutosEquipamento.Ref0=v_ProdutosRefExistencia.Ref0 and AndroidImport_ProdutosEquipamento.Ref1=v_ProdutosRefExistencia.Ref1 and AndroidImport_ProdutosEquipamento.RefDtValidade=v_ProdutosRefExistencia.RefDtValidade and AndroidImport_ProdutosEquipamento.Vendedor=@vendedor");
            stringSql.AppendLine("Where Produtos.ControloRef = 1 ");
            stringSql.AppendLine("and v_ProdutosRefExistencia.Localizacao = @Localizacao and AndroidImport_ProdutosEquipamento.NumRegisto is null ");
            stringSql.AppendLine("Order By Produtos.Codigo ");

            // Clearing drops the @vendedor parameter added for the location query, so the product
            // query starts with only the two parameters added next.
            cmdSQL.Parameters.Clear();
            // The parameter sizes limit Localizacao to 5 characters and vendedor to 2.
            cmdSQL.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
            cmdSQL.Parameters.Add("@vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            cmdSQL.CommandText = stringSql.ToString();
            try
            {
                oDatAdapt = new SqlDataAdapter(cmdSQL);
                DataTable dt = new DataTable();
                oDatAdapt.Fill(dt);
                //Verificar se da reforço vai conter produtos que não foram na inicialização da android
                if (dt.Rows.Count > 0)
                {
                    cmdSQL.Parameters.Clear();
                    ret = "exp_Não é possível efectuar reforço.\nExistem Produtos no reforço que não foram na importação inicial.\nTem que exportar e importar novamente todos os dados.";
                }
                dt.Dispose();
            }
            catch (System.Exception exp)
            {
                cmdSQL.Parameters.Clear();
                // A database error here is returned as text built from "exp_", the method name and
                // the exception message, not thrown, so callers must check the prefix.
                return String.Format("exp_{0} {1}", "VerificaProdutosReforco", exp.Message);
            }
            // Clearing on the normal and caught-error exits leaves the shared command with no
            // parameters for its next use.
            cmdSQL.Parameters.Clear();
            return ret;

        }
    }

}
