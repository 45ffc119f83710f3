/*
 * Builds and checks chained signatures for movements stored in SQL Server tables. GeraHash and
 * GeralHash_MovProcessos assemble a semicolon-separated text of document date, system timestamp,
 * document number text, total, and the signature of the preceding document of the same type and
 * year. That text goes to Assina_Nova together with eight class values, each decrypted with Keyp.
 * VerificaHash rebuilds the same text for a stored client or supplier row and compares the result
 * with the saved value, while GeraHash_REGISTO_CA signs a shorter record with no database access.
 * ControloNumeroData is called before signing in GeralHash_MovProcessos, and in GeraHash when the
 * type's control flag is on; it refuses documents once a later date or number exists. The private
 * helpers collect field descriptors and assemble SELECT statements that join a header table with
 * its transport, line or guide tables.
 */
using System.Collections.Generic;
using System;
using System.Data;
using System.Data.Sql;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security;
using Org.BouncyCastle.Asn1.X509;
using AndroidImportService;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Recomputes the signature a stored movement should carry and returns true only when it
        /// equals hash exactly, using String.Equals, which is ordinal and case-sensitive.
        /// TipoEntidade "C" reads MovCliente; any other value reads MovFornece. Both queries run on
        /// the caller's connection and transaction.
        /// </summary>
        public static bool VerificaHash(SqlConnection conn, SqlTransaction trans, string Keyp, string hash, int hashcontrol,
           string Tipo, string Numero, string Data, string DataSys, decimal TotalDoc, string TipoEntidade, decimal TotalIRS, string VersaoApp)
        {
            bool mRes = false;
            // The year is the first four characters of Data, so Data must start with a four-digit
            // year: "2024-03-15" gives "2024". A Data shorter than four characters throws.
            string mvano = Data.Substring(0, 4);
            string mTotalDoc = "";
            string mHashLastMov = "";
            string mHashNext = "";
            string NumDocAT = "";

            // DataSys is parsed with the current culture and rewritten in ISO form, e.g. a value
            // read as 15 March 2024 10:20:30 becomes "2024-03-15T10:20:30"; the signed text must
            // use this exact form to match.
            DateTime tempDate2 = DateTime.Parse(DataSys);
            string tDataSys = tempDate2.ToString("yyyy-MM-ddTHH:mm:ss");

            // Chooses whether the IRS amount is part of the signed total: in the first branch
            // TotalDoc 100 and TotalIRS 23 are signed as 123, in the other only 100 is used.
            if (!(Convert.ToInt32(VersaoApp.CompareTo("")) < 0))
            {
                mTotalDoc = MainMod.FDNum1(TotalDoc + TotalIRS, 2);
            }
            else
            {
                mTotalDoc = MainMod.FDNum1(TotalDoc, 2);
            }


            mTotalDoc = MainMod.AlteraSepValorParaPonto(mTotalDoc);

            //Apanha a Ultima    HASH      
            StringBuilder CSQL = new StringBuilder();

            // The previous signature comes from the row of the same type and year with the highest
            // Numero below this one. When no such row exists, mHashNext stays empty, so the first
            // document of a series signs with an empty last field.
            if (TipoEntidade.Equals("C"))
            {
                //buscar a ultima mov do cliente

                CSQL.AppendLine("Select Top 1 MHash=IsNull([Hash],'') from MovCliente With (NoLock) " +
                "where Tipo=@Tipo and Numero<@Numero and Ano=@Ano Order by Numero DESC");
            }
            else
            {
                //buscar a ultima mov do fotnrecedor

                CSQL.AppendLine("Select Top 1 MHash=IsNull([Hash],'') from MovFornece With (NoLock) " +
                "where Tipo=@Tipo and Numero<@Numero and Ano=@Ano Order by Numero DESC");

            }

            SqlCommand cmm = new SqlCommand();
            cmm.Connection = conn;
            cmm.Transaction = trans;
            cmm.CommandText = CSQL.ToString();
            cmm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmm.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmm.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = mvano;
            SqlDataReader cDr = cmm.ExecuteReader();
            if (cDr.Read()) { mHashNext = cDr["MHash"].ToString(); }
            cDr.Close();

            // The second query reuses cmm with its three parameters still bound and reads NumDocAT
            // of this exact row; if no row is found, NumDocAT stays empty.
            CSQL = new StringBuilder();
            if (TipoEntidade.Equals("C"))
            {
                CSQL.AppendLine("Select Top 1 MNumDocAT=IsNull(NumDocAT,'') from MovCliente With (NoLock) where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");
            }
            else
            {
                CSQL.AppendLine("Select Top 1 MNumDocAT=IsNull(NumDocAT,'') from MovFornece With (NoLock) where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");
            }
            cmm.CommandText = CSQL.ToString();
            SqlDataReader cDr2 = cmm.ExecuteReader();
            if (cDr2.Read()) { NumDocAT = cDr2["MNumDocAT"].ToString(); }
            cDr2.Close();

            //Data;DataSys;NumDocAST;TOTAL;HASH Documento Anterior
            string mAssina2 = String.Format("{0};{1};{2};{3};{4}", Data, tDataSys, NumDocAT, mTotalDoc, mHashNext);


            // The signed text for Data "2024-03-15", timestamp "2024-03-15T10:20:30", NumDocAT
            // "X", total "123.00" and no previous signature is
            // "2024-03-15;2024-03-15T10:20:30;X;123.00;".
            EncDec.clsEncripta ed2 = new EncDec.clsEncriptaClass();

            // Each class value is decrypted with Keyp through the same Desencripta call form. The
            // same block recurs in every signing method of this class, so any change to it must be
            // repeated in each.
            string hSourceModulus = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, modulus, 475869);
            string hSourceExponent = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, exponent, 475869);

            string pk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, p, 475869);
            string qk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, q, 475869);
            string dpk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dp, 475869);
            string dqk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dq, 475869);
            string qinvk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, inverseQ, 475869);
            string dk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, d, 475869);

            string WebEncd2 = Assina_Nova(mAssina2, hSourceModulus, hSourceExponent, pk, qk, dpk, dqk, qinvk, dk);

            // Any difference in date, timestamp, number text, total or chain link produces a
            // different result and returns false.
            if (WebEncd2.Equals(hash))
            {
                mRes = true;
            }

            return mRes;

        }//VerificaHash
        /// <summary>
        /// Signs a MovProcessos document and returns the signature, control flag 1 and a
        /// certification note through the out parameters. It first throws when ControloNumeroData
        /// finds a later date or number for the type. Unlike GeraHash, it always adds curTotalIRS
        /// to the total and reads no TabTipoMov control flags.
        /// </summary>
        public static void GeralHash_MovProcessos(SqlConnection conn, SqlTransaction trans, string Keyp, out string strRET_Hash, out int intRET_HashControl, out string strRET_NotaCertificacao, string strTipoDoc, string strNumeroDOC, string strPDataDoc, string strDataSys, decimal curTotalDoc, bool blnControlo_Numero_Data = true, decimal curTotalIRS = 0)
        {
            //DataDoc=@PDataDoc formatado, DataSys=@DataSys formatada, TOTAL=@PTotalDebCred formatado, HASH Documento Anterior=SELECIONAR
            //(só movimentos do mesmo TIPO, NUMERO&lt;DOC BLOQUEADO, ANO Igual, ordenar por NUMERO DESCendente e 
            //seleccionar TOP1)
            //
            //  NumDocAT=@PNumDocAT
            //* Data;DataSys;NumDocAT;TOTAL;HASH Documento Anterior

            string strAno = "";
            string strValPara2 = "";
            string strHashAnterior = "";
            string strNumDocAT = "";
            string strEstado = "NE";

            // Out values start empty and zero, so a caller always receives defined values when the
            // method returns normally.
            strRET_Hash = "";
            intRET_HashControl = 0;
            strRET_NotaCertificacao = "";

            if (ControloNumeroData(conn, trans, strTipoDoc, strNumeroDOC, strPDataDoc) == false)
            {
                throw new Exception(String.Format("Existem movimentos com número ou data superior para o tipo de movimento {0}!", strTipoDoc));
            }

            //Data;DataSys;NumDocAST;TOTAL;HASH Documento Anterior

            //Formatar DataSys
            strDataSys = MainMod.drDateTime(strDataSys).ToString("yyyy-MM-ddTHH:mm:ss");

            //Apanha o Ano 
            strAno = strPDataDoc.Substring(0, 4);

            //Formatar Total
            strValPara2 = MainMod.FDNum(curTotalDoc + curTotalIRS, 2, ".", "");

            //Apanha a Anterior HASH
            //(só movimentos do mesmo TIPO, NUMERO&lt;DOC BLOQUEADO, ANO Igual, ordenar por NUMERO DESCendente e selecionar TOP1)
            SqlCommand cmm = new SqlCommand();
            cmm.Connection = conn;

            // The transaction is attached only when one is given, so the method also runs with
            // trans null on a plain connection.
            if (trans != null)
            {
                cmm.Transaction = trans;
            }

            cmm.Parameters.Add("@Tipo", SqlDbType.VarChar).Value = strTipoDoc;
            cmm.Parameters.Add("@Numero", SqlDbType.VarChar).Value = strNumeroDOC;
            cmm.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = strAno;

            StringBuilder CSQL = new StringBuilder();

            // The previous signature query filters by the same type, a lower Numero and the same
            // year, then keeps the highest Numero.
            CSQL.Append("Select Top 1 isnull([Hash],'') as LastHash from MovProcessos ");
            CSQL.Append(" Where Tipo = @Tipo ");
            CSQL.Append(" and Numero < @Numero ");
            CSQL.Append(" and Ano=@Ano ");
            CSQL.Append(" Order By Numero Desc ");

            cmm.CommandText = CSQL.ToString();

            // With no earlier document, strHashAnterior stays empty and the first document of a
            // type and year signs with an empty last field.
            SqlDataReader rsLast = cmm.ExecuteReader();
            if (rsLast.Read()) { strHashAnterior = rsLast["LastHash"].ToString(); }
            rsLast.Close();
            rsLast.Dispose();

            //NumDocAT=@PNumDocAT
            string strSQLGetNumDocAT = string.Format("Select Top 1 NumDocAT from MovProcessos where Tipo='{0}' and Numero='{1}' and Ano='{2}' Order by Numero DESC", strTipoDoc.Replace("'", "''"), strNumeroDOC.Replace("'", "''"), strAno.Replace("'", "''"));

            object objRETVal = MainMod.GetFieldValue(cmm, strSQLGetNumDocAT);
            strNumDocAT = objRETVal.ToString();

            //Assinatura
            //Data;DataSys;NumDocAST;TOTAL;HASH Documento Anterior
            string strAssina = string.Format("{0};{1};{2};{3};{4}", strPDataDoc, strDataSys, GetNumDocAT(strEstado, strTipoDoc, strNumeroDOC, strPDataDoc, ""), strValPara2, strHashAnterior);

            // In the signed text, the third field comes from GetNumDocAT with status "NE" and an
            // empty last argument. The total field is curTotalDoc plus curTotalIRS passed to FDNum
            // with 2, "." and "", e.g. 100 + 23 yields the value 123 before formatting.
            EncDec.clsEncripta ed2 = new EncDec.clsEncriptaClass();

            string hSourceModulus = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, modulus, 475869);
            string hSourceExponent = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, exponent, 475869);

            string pk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, p, 475869);
            string qk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, q, 475869);
            string dpk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dp, 475869);
            string dqk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dq, 475869);
            string qinvk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, inverseQ, 475869);
            string dk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, d, 475869);

            // The control flag is set before signing, while the note below is built only when the
            // signature is not blank.
            intRET_HashControl = 1;

            strRET_Hash = Assina_Nova(strAssina, hSourceModulus, hSourceExponent, pk, qk, dpk, dqk, qinvk, dk);

            // The note takes the characters at indexes 0, 10, 20 and 30 of the signature, followed
            // by fixed text. A signature "A123456789B123456789C123456789D..." gives
            // "ABCD-Processado...". The signature needs at least 31 characters or Substring
            // throws.
            if (strRET_Hash.Trim().Length != 0)///* determinar o caracter 1,11,21, e 31 do hash desencriptado
            {
                //Nota de Certificação = SUBSTRING(RET_Hash,1,1) + SUBSTRING(RET_Hash,11,1) + SUBSTRING(RET_Hash,21,1) + SUBSTRING(RET_Hash,31,1) + “-Processado por Programa Certificado nº 0365/AT”
                strRET_NotaCertificacao = string.Format("{0}{1}{2}{3}-Processado por Programa Certificado nº 0365/AT", strRET_Hash.Substring(0, 1), strRET_Hash.Substring(10, 1), strRET_Hash.Substring(20, 1), strRET_Hash.Substring(30, 1));
            }
        }//GeralHash_MovProcessos
        /// <summary>
        /// Decides from the type's TabTipoMov flags, the ParamGeral setting and the document date
        /// whether to sign. When it signs, it follows the same pattern as GeralHash_MovProcessos,
        /// but the previous signature comes from the client, supplier or product table chosen by
        /// TipoEntidade. Outputs are the signature, control flag and certification note; an unknown
        /// type throws.
        /// </summary>
        public static void GeraHash(SqlConnection conn, SqlTransaction trans, string Keyp, string Tipo,
            string Numero, string Data, string DataSys, decimal TotalDoc, string TipoEntidade, string NumeroRecuperado,
            string SerieRecuperada, out string refHash, out int refHashControl, out string refNotaCertificacao, string QRCode_AnoIniValidaSeries, decimal valorIRS)
        {

            refHash = "";
            refHashControl = 0;
            refNotaCertificacao = "";

            int mControlo = 0;
            int mHashCopiaDorcumentoOriginal = 0;
            int CopiaDocumentoOriginal_Manual = 0;
            string ClassifMovDocOriginal = "";
            string RecClassifMovDocOriginal = "";
            int mRecibo = 0;

            SqlCommand cmdsql = new SqlCommand();
            cmdsql.Connection = conn;

            if (trans != null)
            {
                cmdsql.Transaction = trans;
            }

            try
            {
                // One TabTipoMov row per type supplies the hash control flag, the copy-of-original
                // flags, the classification texts and the receipt flag that drive every branch
                // below.
                cmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmdsql.CommandText = "Select ControloHash,CopiaDocumentoOriginal,CopiaDocumentoOriginal_Manual,TipoMovClassifica,Recibo,RecClassificaAnt2018 "
                + "from TabTipoMov With (NoLock) Where Codigo=@Tipo";
                SqlDataReader dr = cmdsql.ExecuteReader();

                if (dr.Read())
                {
                    mControlo = MainMod.drint(dr["ControloHash"]);
                    mHashCopiaDorcumentoOriginal = MainMod.drint(dr["CopiaDocumentoOriginal"]);
                    CopiaDocumentoOriginal_Manual = MainMod.drint(dr["CopiaDocumentoOriginal_Manual"]);
                    ClassifMovDocOriginal = dr["TipoMovClassifica"].ToString();
                    RecClassifMovDocOriginal = dr["RecClassificaAnt2018"].ToString();
                    mRecibo = MainMod.drint(dr["Recibo"]);
                }
                else
                {
                    // The reader is closed before throwing, so the connection has no open reader
                    // when the caller handles the error.
                    dr.Close();
                    dr.Dispose();
                    cmdsql.Dispose();
                    Exception ExDrNull = new Exception("Tipo de Movimento Não Encontrado!");
                    throw ExDrNull;
                }

                dr.Close();
                dr.Dispose();
                cmdsql.Dispose();

                //Segundo  as Datas
                int ActivaHashAntes2011 = 0;
                // ParamGeral is read as a single settings row; if the row is missing,
                // ActivaHashAntes2011 stays 0.
                cmdsql.CommandText = "Select ActivaHashAntes2011 from ParamGeral with(nolock) ";
                dr = cmdsql.ExecuteReader();
                if (dr.Read())
                {
                    ActivaHashAntes2011 = MainMod.drint(dr["ActivaHashAntes2011"]);
                }
                dr.Close();

                // With the setting off, documents dated before 2011-01-01 have hash control forced
                // off. Dates compare as text, so Data must be in yyyy-MM-dd form: "2010-12-31"
                // sorts before "2011-01-01".
                if (ActivaHashAntes2011 == 0)
                {
                    if (Data.CompareTo("2011-01-01") < 0)
                    {
                        mControlo = 0;
                    }
                }

                // Without hash control, the method sets a note and clears the hash. It returns at
                // that point unless the type is a copy of an original document; in that case it
                // goes on to sign, without the number and date check below.
                if (mControlo == 0)
                {
                    if (Data.CompareTo("2011-01-01") >= 0)
                    {
                        if (mHashCopiaDorcumentoOriginal == 1)
                        {
                            // A classification of "@@@" is treated as empty, so it never appears
                            // in the note text.
                            if (string.Equals(ClassifMovDocOriginal, "@@@"))
                            {
                                ClassifMovDocOriginal = ""; //correção caracter ""@@@"" para ""
                            }

                            // Copy types need both a recovered series and a recovered number; a
                            // blank or whitespace value for either throws.
                            if (SerieRecuperada.Trim().Length == 0 || NumeroRecuperado.Trim().Length == 0)
                            {
                                refHash = "";
                                refHashControl = 0;
                                Exception ExDrNull = new Exception(String.Format("Este Tipo de Movimento não pode ser movimentado nesta opção!\r\n" +
                                    "Considerado Cópia de Documento Original (Recuperação)"));
                                throw ExDrNull;
                            }

                            // With ClassifMovDocOriginal "FT", SerieRecuperada "A" and
                            // NumeroRecuperado "15", the note is "Cópia do documento original-FTM
                            // A/15" for manual copies and "...-FTD A/15" otherwise.
                            if (CopiaDocumentoOriginal_Manual == 1)
                            {
                                refNotaCertificacao = String.Format("Cópia do documento original-{0}M {1}/{2}", ClassifMovDocOriginal, SerieRecuperada, NumeroRecuperado);
                            }
                            else
                            {
                                refNotaCertificacao = String.Format("Cópia do documento original-{0}D {1}/{2}", ClassifMovDocOriginal, SerieRecuperada, NumeroRecuperado);
                            }

                            refHashControl = 1;
                            //é de reembolso
                            if (mRecibo == 1)
                            {
                                // For receipt types dated before 2018-01-01 whose receipt
                                // classification is empty or "@@@", the copy note is replaced by
                                // the plain certified note.
                                if (Data.CompareTo("2018-01-01") < 0)
                                {
                                    if ((RecClassifMovDocOriginal.Equals("")) || (RecClassifMovDocOriginal.Equals("@@@")))
                                    {
                                        refNotaCertificacao = String.Format("Processado por Programa Certificado nº 0365/AT");
                                    }
                                }
                            }
                        }
                        else
                        {
                            refNotaCertificacao = String.Format("Processado por Programa Certificado nº 0365/AT");
                        }
                    }
                    else
                    {
                        // Documents dated before 2011-01-01 get the computer-processing legal note
                        // instead of the certified one.
                        refNotaCertificacao = String.Format("Processado por Computador - Art.º 7 Dec. Lei 147/2003");
                    }
                    // Hash and flag are cleared on this path. If execution continues to the
                    // signing step, the note set here is overwritten once Assina_Nova returns a
                    // non-blank value.
                    refHash = "";
                    refHashControl = 0;
                    if (mHashCopiaDorcumentoOriginal == 0)
                    {
                        //termina aqui
                        return;
                    }
                }

                if (mControlo == 1)
                {
                    // With hash control on, a later date or higher number for the same type and
                    // year stops signing with an exception, so documents must be signed in date
                    // and number order.
                    if (ControloNumeroData(conn, trans, Tipo, Numero, Data) == false)
                    {
                        Exception ExDrNull = new Exception(string.Format("Existem movimentos com número ou data superior "
                            + "para o tipo de movimento {0}!", Tipo));
                        throw ExDrNull;
                    }
                }

                // The timestamp is normalised and the year taken from Data exactly as in
                // VerificaHash, so both produce the same signed text for the same row.
                DateTime tempDate = DateTime.Parse(DataSys);
                string tDataSys = tempDate.ToString("yyyy-MM-ddTHH:mm:ss");
                string mvano = Data.Substring(0, 4);

                // Unlike VerificaHash, valorIRS is always added here: 100 + 23 signs a total of
                // 123.
                string mTotalDoc = MainMod.FDNum1(TotalDoc + valorIRS, 2);
                mTotalDoc = MainMod.AlteraSepValorParaPonto(mTotalDoc);

                string mHashNext = "";
                SqlCommand cmm = new SqlCommand();
                cmm.Connection = conn;

                if (trans != null)
                {
                    cmm.Transaction = trans;
                }

                cmm.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmm.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmm.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = mvano;
                StringBuilder CSQL = new StringBuilder();

                CSQL.Append("Select Top 1 isnull([Hash],'') as LastHash ");
                // "C" reads MovCliente, "F" reads MovFornece, and any other TipoEntidade value
                // reads MovProduto_Hash, always filtered by the same type, a lower number and the
                // same year.
                if (TipoEntidade == "C")
                {
                    CSQL.AppendFormat("from MovCliente ");
                }
                else if (TipoEntidade == "F")
                {
                    CSQL.AppendFormat("from MovFornece ");
                }
                else
                {
                    CSQL.AppendFormat("from MovProduto_Hash ");
                }

                CSQL.Append("Where Tipo = @Tipo ");
                CSQL.Append(" and Numero < @Numero ");
                CSQL.Append(" and Ano=@Ano ");
                CSQL.Append(" Order By Numero Desc ");

                cmm.CommandText = CSQL.ToString();

                SqlDataReader lsDr = cmm.ExecuteReader();

                // If no earlier row is found, mHashNext stays empty and the chain starts with an
                // empty last field.
                if (lsDr.Read())
                {
                    mHashNext = lsDr["LastHash"].ToString();
                }

                lsDr.Close();
                lsDr.Dispose();

                refHash = "";
                refHashControl = 0;

                //Data;DataSys;NumDocAST;TOTAL;HASH Documento Anterior
                string mAssina = string.Format("{0};{1};{2};{3};{4}", Data, tDataSys, GetNumDocAT(ClassifMovDocOriginal, Tipo, Numero, Data, QRCode_AnoIniValidaSeries), mTotalDoc, mHashNext);

                // The third field is built by GetNumDocAT from ClassifMovDocOriginal, which may
                // already have been blanked from "@@@" on the copy path, and from
                // QRCode_AnoIniValidaSeries.
                EncDec.clsEncripta ed2 = new EncDec.clsEncriptaClass();

                string hSourceModulus = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, modulus, 475869);
                string hSourceExponent = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, exponent, 475869);

                string pk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, p, 475869);
                string qk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, q, 475869);
                string dpk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dp, 475869);
                string dqk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dq, 475869);
                string qinvk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, inverseQ, 475869);
                string dk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, d, 475869);

                refHashControl = 1;

                refHash = Assina_Nova(mAssina, hSourceModulus, hSourceExponent, pk, qk, dpk, dqk, qinvk, dk);


                // The note again uses the characters at indexes 0, 10, 20 and 30 of the signature,
                // so a non-blank signature must have at least 31 characters.
                if (refHash.Trim().Length != 0)///* determinar o caracter 1,11,21, e 31 do hash desencriptado
                {

                    //Nota de Certificação = SUBSTRING(RET_Hash,1,1) + SUBSTRING(RET_Hash,11,1) + SUBSTRING(RET_Hash,21,1) + SUBSTRING(RET_Hash,31,1) + “-Processado por Programa Certificado nº 0365/AT”
                    refNotaCertificacao = String.Format("{0}{1}{2}{3}-Processado por Programa Certificado nº 0365/AT", refHash.Substring(0, 1), refHash.Substring(10, 1), refHash.Substring(20, 1), refHash.Substring(30, 1));

                    // For copy types, the signature-based note is replaced by the copy text with
                    // the "M" or "D" suffix, using the same format as the unsigned path.
                    if (mHashCopiaDorcumentoOriginal == 1)
                    {
                        if (string.Equals(ClassifMovDocOriginal, "@@@"))
                        {
                            ClassifMovDocOriginal = ""; //correção caracter ""@@@"" para ""
                        }

                        if (CopiaDocumentoOriginal_Manual == 1)
                        {
                            refNotaCertificacao = String.Format("Cópia do documento original-{0}M {1}/{2}", ClassifMovDocOriginal, SerieRecuperada, NumeroRecuperado);
                        }
                        else
                        {
                            refNotaCertificacao = String.Format("Cópia do documento original-{0}D {1}/{2}", ClassifMovDocOriginal, SerieRecuperada, NumeroRecuperado);
                        }

                        refHashControl = 1;
                    }
                }

            }
            catch (Exception ExSql)
            {
                throw ExSql;
            }
        }//GeraHash
        //*********************************************************************


        public static void GeraHash_REGISTO_CA(string Keyp, string Tipo, string Numero, string Ano, string VersaoAPP, string ContribuinteEmpresa, out string refHash)
        {
            // Signs a registration record rather than a document. The text is
            // Tipo;Numero;Ano;VersaoAPP;ContribuinteEmpresa, e.g. "FT;15;2024;1.0;999999990". No
            // previous signature is included and no database is touched, so no connection is
            // needed.
            refHash = "";

            try
            {
                //Tipo, NumDoc, Ano, VersAPP, TributEmpresa


                //Encriptacao (campo "Assinatura")

                //Tipo + ";" + NumDoc + ";" + Ano + ";" + VersAPP + ";" +	TributEmpresa)

                string mAssina = String.Format("{0};{1};{2};{3};{4}", Tipo, Numero, Ano, VersaoAPP, ContribuinteEmpresa);

                EncDec.clsEncripta ed2 = new EncDec.clsEncriptaClass();

                string hSourceModulus = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, modulus, 475869);
                string hSourceExponent = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, exponent, 475869);

                string pk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, p, 475869);
                string qk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, q, 475869);
                string dpk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dp, 475869);
                string dqk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, dq, 475869);
                string qinvk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, inverseQ, 475869);
                string dk = ed2.Desencripta(EncDec.TipoEnc.toAscii, Keyp, d, 475869);


                refHash = Assina_Nova(mAssina, hSourceModulus, hSourceExponent, pk, qk, dpk, dqk, qinvk, dk);
            }
            catch (Exception ExSQL)
            {
                throw ExSQL;
            }
        }//GeraHash_REGISTO_CA

        // _________________________________________________________________________________________________________________________________
        public static bool ControloNumeroData(SqlConnection conn, SqlTransaction trans, string Tipo, string Numero, string Data)
        {

            // Returns true unless a document of the same type and year exists with a later Data or
            // a higher Numero; callers treat false as a reason to refuse signing.
            bool mRes = true;

            try
            {
                SqlCommand cmdsql = new SqlCommand();
                cmdsql.Connection = conn;

                if (trans != null)
                {
                    cmdsql.Transaction = trans;
                }

                string mModulo = "";

                // The type's Modulo picks the table: CL or FC use MovCliente, FO or FF use
                // MovFornece, and ST uses MovProduto_HASH. A Tipo longer than three characters
                // after trimming uses MovProcessos regardless of module.
                cmdsql.CommandText = "Select Modulo from TabTipoMov with(nolock)  Where Codigo=@Tipo";
                cmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar).Value = Tipo;
                SqlDataReader drs = cmdsql.ExecuteReader();

                if (drs.Read())
                {
                    mModulo = drs["Modulo"].ToString();
                }
                else
                {
                    //ERRO
                }
                drs.Close();
                drs.Dispose();

                string TblName = "";
                if (mModulo == "CL" || mModulo == "FC")
                {
                    TblName = "MovCliente";
                }

                if (mModulo == "FO" || mModulo == "FF")
                {
                    TblName = "MovFornece";
                }

                if (mModulo == "ST")
                {
                    TblName = "MovProduto_HASH";
                }

                if (Tipo.Trim().Length > 3) TblName = "MovProcessos";

                // With no table chosen, for example an unknown type with a short code, both checks
                // are skipped and the method returns true.
                if (TblName.Trim() != "")
                {
                    // Parameters are cleared and rebound because the command used for the module
                    // lookup is reused for both checks.
                    cmdsql.Parameters.Clear();

                    if (trans != null)
                    {
                        cmdsql.Transaction = trans;
                    }

                    cmdsql.Parameters.Add("@Tipo", SqlDbType.VarChar).Value = Tipo;
                    // The year again comes from the first four characters of Data, e.g.
                    // "2024-03-15" gives "2024".
                    cmdsql.Parameters.Add("@Ano", SqlDbType.VarChar).Value = Data.Substring(0, 4);
                    cmdsql.Parameters.Add("@Numero", SqlDbType.VarChar).Value = Numero;
                    cmdsql.Parameters.Add("@Data", SqlDbType.VarChar).Value = Data;

                    StringBuilder CSQL = new StringBuilder();


                    // The query keeps only rows dated after Data. The text comparison then
                    // confirms that the returned date sorts after Data before the result turns
                    // false.
                    CSQL.Append("Select Top 1 Numero, Data ");
                    CSQL.AppendFormat("from {0} with (NoLock) ", TblName);
                    CSQL.Append("Where Tipo=@Tipo ");
                    CSQL.Append(" and Ano=@Ano ");
                    CSQL.Append(" and Data > @Data ");
                    CSQL.Append(" Order By Data Desc ");

                    cmdsql.CommandText = CSQL.ToString();

                    SqlDataReader drs2 = cmdsql.ExecuteReader();
                    if (drs2.Read())
                    {
                        if (Data.CompareTo(drs2["Data"].ToString()) < 0) { mRes = false; }
                    }
                    drs2.Close();
                    drs2.Dispose();

                    CSQL = new StringBuilder();

                    // The second check uses the same type and year and looks for a higher Numero,
                    // confirming with a text comparison against the returned Numero.
                    CSQL.Append("Select Top 1 Numero, Data ");
                    CSQL.AppendFormat("from {0} with (NoLock) ", TblName);
                    CSQL.Append("Where Tipo=@Tipo ");
                    CSQL.Append(" and Ano=@Ano ");
                    CSQL.Append(" and Numero > @Numero ");
                    CSQL.Append("Order By Numero Desc ");

                    cmdsql.CommandText = CSQL.ToString();

                    SqlDataReader drs3 = cmdsql.ExecuteReader();
                    if (drs3.Read())
                    {
                        if (Numero.CompareTo(drs3["Numero"].ToString()) < 0) { mRes = false; }
                    }
                    drs3.Close();
                    drs3.Dispose();

                }

                cmdsql.Dispose();
            }
            catch (Exception ExN)
            {
                throw ExN;
            }
            return mRes;

        }//ControloNumeroData        
        //_________________________________________________________________________________________________________________________________

        private static void AppendCampoToArray(List<udtHashField> aCampos, string SelectField, bool FormatValue, string FormatDate,
        bool CampoLinhas, string NomeCampo, string RecordField)
        {
            // Adds one descriptor to aCampos; the order of additions becomes the column order in
            // BuildSQL and BuildSQL_AntesWEFatLine.
            udtHashField Campo2 = new udtHashField();
            Campo2.SelectField = SelectField;
            Campo2.FormatValue = FormatValue;
            Campo2.FormatDate = FormatDate;

            // When RecordField is blank, the record name is derived from SelectField. Text after "
            // as" is used first, so "MovCliente.Total as TotalDoc" gives "TotalDoc". Otherwise the
            // text after the first dot is used, so "MovCliente.Data" gives "Data". Otherwise
            // SelectField is used whole.
            if (RecordField.Trim().Length == 0)
            {
                if (SelectField.ToLower().Contains(" as"))
                {
                    Campo2.RecordField = SelectField.Substring(SelectField.ToLower().IndexOf(" as") + 3);
                }
                else if (Campo2.SelectField.ToLower().Contains("."))
                {
                    Campo2.RecordField = SelectField.Substring(SelectField.ToLower().IndexOf(".") + 1);
                }
                else
                {
                    Campo2.RecordField = SelectField;
                }

            }
            else
            {
                Campo2.RecordField = RecordField;
            }

            // Trimming removes the space left after " as", so " TotalDoc" is stored as "TotalDoc".
            Campo2.RecordField = Campo2.RecordField.Trim();
            Campo2.CampoLinhas = CampoLinhas;
            Campo2.NomeCampo = NomeCampo;
            

            aCampos.Add(Campo2);
        }//AppendCampoToArray

        /// <summary>
        /// Builds the query that reads hash fields for one document: the base table's Estado, then
        /// every SelectField joined with ", ". For example, fields "MovCliente.Data" and
        /// "MovCliente.Total" on MovCliente give "Select MovCliente.Estado, MovCliente.Data,
        /// MovCliente.Total".
        /// </summary>
        private static string BuildSQL_AntesWEFatLine(List<udtHashField> aCampos, string TabelaBase, string Modulo, int TipoGuia, string Order)
        {
            StringBuilder CampodoSQL = new StringBuilder();
            for (int i = 0; i < aCampos.Count; i++)
            {
                if ((CampodoSQL.Length > 0))
                {
                    CampodoSQL.Append(", ");
                }
                CampodoSQL.Append(aCampos[i].SelectField);
            }

            StringBuilder Query = new StringBuilder();

            Query.AppendFormat("Select {0}.Estado, {1}\r\n", TabelaBase, CampodoSQL.ToString());
            Query.AppendFormat("From {0} With (NoLock)\r\n", TabelaBase);

            // Every module except EC gets a left join to DadosTransporte, so header rows are kept
            // even without transport data.
            if (Modulo.Equals("EC") == false)
            {
                Query.AppendFormat("Left Outer Join DadosTransporte With (NoLock) on DadosTransporte.Tipo = {0}.Tipo and DadosTransporte.Numero = {0}.Numero and DadosTransporte.Ano = {0}.Ano\r\n", TabelaBase);
            }

            // For FC or FF, TipoGuia 0 inner-joins MovProduto, which returns one row per product
            // line and drops documents without lines. Any other TipoGuia left-joins HistoricoGuias
            // instead.
            if (Modulo.Equals("FC") || Modulo.Equals("FF"))
            {
                if (TipoGuia == 0)
                {
                    Query.AppendFormat("Inner Join MovProduto With (NoLock) " + "on MovProduto.Tipo = {0}.Tipo and MovProduto.Numero = {0}.Numero and MovProduto.Ano={0}.Ano\r\n", TabelaBase);
                }
                else
                {
                    Query.AppendFormat("Left Outer Join  HistoricoGuias With (NoLock) " + "on HistoricoGuias.Tipo = {0}.Tipo and HistoricoGuias.Numero = {0}.Numero and HistoricoGuias.Ano={0}.Ano\r\n", TabelaBase);
                }
            }
            else if (Modulo.Equals("EC")) // EC MovProcessosLinhas on MovProcessosLinhas.Tipo = MovProcessos.Tipo and MovProcessosLinhas.Numero = MovProcessos.Numero and MovProcessosLinhas.Ano= MovProcessos.Ano
            {
                //EC
                Query.AppendFormat("Inner Join MovProcessosLinhas With (NoLock) " + "on MovProcessosLinhas.Tipo = {0}.Tipo and MovProcessosLinhas.Numero = {0}.Numero and MovProcessosLinhas.Ano={0}.Ano\r\n", TabelaBase);
            }

            // The caller must bind @Tipo, @Numero and @Ano on the command that runs this text.
            Query.AppendFormat("Where {0}.Tipo=@Tipo and {0}.Numero=@Numero and {0}.Ano=@Ano\r\n", TabelaBase);
            // Order is appended verbatim, so it must hold a full clause such as "Order By ..." or
            // be empty.
            Query.Append(Order);

            return Query.ToString();
        }//BuildSQL_AntesWEFatLine

        /// <summary>
        /// Builds the same query shape as BuildSQL_AntesWEFatLine. The one difference is that for
        /// FC or FF with TipoGuia 0, the inner-joined line table is TabelaPro instead of the fixed
        /// MovProduto.
        /// </summary>
        private static string BuildSQL(List<udtHashField> aCampos, string TabelaBase, string TabelaPro, string Modulo, int TipoGuia, string Order)
        {
            StringBuilder CampodoSQL = new StringBuilder();
            for (int i = 0; i < aCampos.Count; i++)
            {
                if ((CampodoSQL.Length > 0))
                {
                    CampodoSQL.Append(", ");
                }
                CampodoSQL.Append(aCampos[i].SelectField);
            }

            StringBuilder Query = new StringBuilder();

            Query.AppendFormat("Select {0}.Estado, {1}\r\n", TabelaBase, CampodoSQL.ToString());
            Query.AppendFormat("From {0} With (NoLock)\r\n", TabelaBase);

            if (Modulo.Equals("EC") == false)
            {
                Query.AppendFormat("Left Outer Join DadosTransporte With (NoLock) on DadosTransporte.Tipo = {0}.Tipo and DadosTransporte.Numero = {0}.Numero and DadosTransporte.Ano = {0}.Ano\r\n", TabelaBase);
            }

            if (Modulo.Equals("FC") || Modulo.Equals("FF"))
            {
                if (TipoGuia == 0)
                {
                    // TabelaPro is inserted as a table name and joined on Tipo, Numero and Ano of
                    // the base table, e.g. TabelaPro "MovProduto" reproduces the other builder's
                    // join exactly.
                    Query.AppendFormat("Inner Join {0} With (NoLock) " + "on {0}.Tipo = {1}.Tipo and {0}.Numero = {1}.Numero and {0}.Ano={1}.Ano\r\n", TabelaPro, TabelaBase);
                }
                else
                {
                    Query.AppendFormat("Left Outer Join  HistoricoGuias With (NoLock) " + "on HistoricoGuias.Tipo = {0}.Tipo and HistoricoGuias.Numero = {0}.Numero and HistoricoGuias.Ano={0}.Ano\r\n", TabelaBase);
                }
            }
            else if (Modulo.Equals("EC")) // EC MovProcessosLinhas on MovProcessosLinhas.Tipo = MovProcessos.Tipo and MovProcessosLinhas.Numero = MovProcessos.Numero and MovProcessosLinhas.Ano= MovProcessos.Ano
            {
                //EC
                Query.AppendFormat("Inner Join MovProcessosLinhas With (NoLock) " + "on MovProcessosLinhas.Tipo = {0}.Tipo and MovProcessosLinhas.Numero = {0}.Numero and MovProcessosLinhas.Ano={0}.Ano\r\n", TabelaBase);
            }

            // As in the other builder, @Tipo, @Numero and @Ano must be bound by the caller, and
            // Order is appended unchanged.
            Query.AppendFormat("Where {0}.Tipo=@Tipo and {0}.Numero=@Numero and {0}.Ano=@Ano\r\n", TabelaBase);
            Query.Append(Order);

            return Query.ToString();
        }//BuildSQL 
    }//FenraTroGest
}//namespace Termina
