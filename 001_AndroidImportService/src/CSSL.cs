/*
 * Performs RSA operations with keys supplied as text. Encrypt and Decrypt rebuild the key from the
 * static fields, passing each field with pwd through EncDec's Desencripta and then Base64-decoding
 * it. Encrypt imports only the modulus and exponent, while Decrypt imports the full private set.
 * Assina_Nova instead takes Base64 key parts directly and returns a Base64 SHA1 signature,
 * reporting failures through a ref string rather than throwing.
 */
using System;
using System.Text;
using System.Security.Cryptography;


namespace AndroidImportService
{
   public class CSSL
    {


        /// <summary>
        /// Key components held as text; each is passed through Desencripta with the caller's pwd
        /// before Base64 decoding, so the key bytes these methods use depend on that pwd.
        /// </summary>
        static public string p_modulus = "AB61ABCB3BC82136193AFE6B7265AF165D4F88A49000648B53B3439F209643C5D46DD56E504C510821AD3D80A295F5B8158B4A164BA043DE3AAE2710343C7956EB1F764030ED9B50BF7B7093889C42D27452AD6E4479E561CA1664E5A20B739D2F6EC9BDC8678507137C3D8E04B6ECCB8E8DAE4A91A8DCB2B5DDE278AE5A299995C60775EFC61557B1597708417B6CC78B237116C2FAB90965F24BB2C64E042C0AC309DF936334E73B5D318FA40E2952197683CB8D05D7AE";
        static public string p_exponent = "C7F9786DE4EB2E91DAF973CC13E24F8C";
        /// <summary>
        /// Private-key parts, read only by Decrypt; Encrypt needs just the modulus and exponent
        /// above.
        /// </summary>
        static public string p_p = "<ENCRYPTED_RSA_P>";
        static public string p_q = "<ENCRYPTED_RSA_Q>";
        static public string p_dp = "<ENCRYPTED_RSA_DP>";
        static public string p_dq = "<ENCRYPTED_RSA_DQ>";
        static public string p_inverseQ = "<ENCRYPTED_RSA_INVERSEQ>";
        static public string p_d = "<ENCRYPTED_RSA_D>";
        public string Encrypt(string sCrypt, string pwd)
        {
            // Null is treated as an empty string, so a null input still produces a ciphertext
            // rather than an error, unlike Decrypt, which returns empty for blank input.
            if (sCrypt == null)
            {
                sCrypt = "";
            }

            
            string result = "";
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                RSAParameters RSAKeyInfo = new RSAParameters();
                EncDec.clsEncripta enc = new EncDec.clsEncripta();
                //Set RSAKeyInfo to the public key values.
                RSAKeyInfo.Modulus = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_modulus,475869));
                RSAKeyInfo.Exponent = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda,  pwd, p_exponent,475869));
                // Only the public half is imported. The false flag passed to rsa.Encrypt selects
                // PKCS#1 v1.5 padding, which caps the UTF-8 input at the modulus length minus 11
                // bytes; longer text throws.
                rsa.ImportParameters(RSAKeyInfo);

                // Convert string to byte array for encryption
                byte[] inputBytes = Encoding.UTF8.GetBytes(sCrypt);
                // Encrypt the parameter using the public key.
                byte[] outputBytes = rsa.Encrypt(inputBytes, false);
                result = Convert.ToBase64String(outputBytes);
            }
            catch (Exception E)
            {
                // Any failure, such as bad Base64 coming back from Desencripta or oversized input,
                // reaches the caller.
                throw E;
            }

            return result;
        }

        public string Decrypt(string sDecrypt, string pwd)
        {
            if (sDecrypt == null)
            {
                sDecrypt = "";
            }
            // A blank stored password has nothing to decrypt.
            if (sDecrypt.Trim().Length == 0)
            {
                return "";
            }
            
            string result = "";
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                RSAParameters RSAKeyInfo = new RSAParameters();
                EncDec.clsEncriptaClass enc = new EncDec.clsEncriptaClass();

                RSAKeyInfo.Modulus = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_modulus,475869));
                RSAKeyInfo.Exponent = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_exponent,475869));
                RSAKeyInfo.P = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_p,475869));
                RSAKeyInfo.Q = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_q,475869));
                RSAKeyInfo.DP = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_dp,475869));
                RSAKeyInfo.DQ = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_dq,475869));
                RSAKeyInfo.InverseQ = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_inverseQ,475869));
                RSAKeyInfo.D = Convert.FromBase64String(enc.Desencripta(EncDec.TipoEnc.Panda, pwd, p_d,475869));
                // A full private key is needed for Decrypt. The false flag on rsa.Decrypt must
                // match the PKCS#1 v1.5 padding that Encrypt uses, or decryption fails.
                rsa.ImportParameters(RSAKeyInfo);

                // Convert Base64 string to byte array for decryption
                byte[] inputBytes = Convert.FromBase64String(sDecrypt);
                // Decrypt the parameter using the private key.
                byte[] outputBytes = rsa.Decrypt(inputBytes, false);
                // The bytes are read back as UTF-8, matching how Encrypt encoded them.
                result = Encoding.UTF8.GetString(outputBytes);
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
        /// <summary>
        /// Overload for callers that don't need the error text; the message is discarded, so a
        /// failure shows only as an empty result.
        /// </summary>
        public string Assina_Nova(string sToHash, string Modulus, string Exponent, string P, string Q, string DP, string DQ, string InverseQ, string D)
        {
            string ignoredError = "";
            return Assina_Nova(sToHash, Modulus, Exponent, P, Q, DP, DQ, InverseQ, D, ref ignoredError);
        }
        /// <summary>
        /// All key parts must be Base64. Any decode, import or signing error is caught, and an
        /// empty string is returned. Callers must check exp or the empty result, and exp is left
        /// untouched on success.
        /// </summary>
        public string Assina_Nova(string sToHash, string Modulus, string Exponent, string P, string Q, string DP, string DQ, string InverseQ, string D, ref string exp)
        {

         
            string result = "";
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                RSAParameters RSAKeyInfo = new RSAParameters();

                RSAKeyInfo.Modulus =Convert.FromBase64String( Modulus);
                RSAKeyInfo.Exponent =Convert.FromBase64String( Exponent);
                RSAKeyInfo.P =Convert.FromBase64String( P);
                RSAKeyInfo.Q = Convert.FromBase64String(Q);
                RSAKeyInfo.DP= Convert.FromBase64String(DP);
                RSAKeyInfo.DQ =Convert.FromBase64String( DQ);
                RSAKeyInfo.InverseQ =Convert.FromBase64String( InverseQ);
                RSAKeyInfo.D = Convert.FromBase64String(D);
                rsa.ImportParameters(RSAKeyInfo);

                // The text is encoded as Windows-1252, not UTF-8, so a verifier must hash the same
                // bytes; characters outside that code page do not survive as-is.
                byte[] data = System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(sToHash);
                // SignData hashes the bytes with SHA1 and signs the hash with the imported private
                // key; the Base64 form of the signature is the method's result.
                byte[] encryptedData = rsa.SignData(data, "SHA1");

                result = Convert.ToBase64String(encryptedData);

            }
            catch (Exception E)
            {
                // On failure exp receives the exception message and result stays empty.
                exp = string.Format("{0}", E.Message, E.StackTrace);
            }
            return result;
        }







    }
}
