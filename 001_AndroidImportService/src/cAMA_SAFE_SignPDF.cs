/*
 * Gives iText's PDF signing an external signer that never uses a private key locally. Sign hashes
 * the bytes iText hands it, prefixes the digest and sends it as Base64 to cAMA_SAFE.GetSignedHash.
 * With the digest it forwards the session and credential data captured by the constructor, and it
 * returns whatever signature bytes that call gives back. The two Get methods tell iText which hash
 * and key algorithms to declare.
 */
using iText.Signatures;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web;

namespace AndroidImportService
{
    public class cAMA_SAFE_SignPDF : IExternalSignature
    {
        // dados de execução
        private string _SourcePDF;
        /// <summary>
        /// Connection and credential values are stored as given and passed on to GetSignedHash on
        /// every Sign call.
        /// </summary>
        private string _Token;
        private string _Endpoint;
        private string _NumDocAT;
        // dados do certificado
        private string _Username;
        private string _Password;
        private string _Clientname;
        private string _CredentialID;
        private AMA_SAFE_Credentials_Info_Response _Cert_Info;

        internal cAMA_SAFE_SignPDF(string NumDocAT, string sourcePDF, string Token, string EndPoint,
            string Username, string Password, string Clientname, string CredentialID, AMA_SAFE_Credentials_Info_Response Cert_Info)
        {

            _SourcePDF = sourcePDF;
            _Token = Token;
            _Endpoint = EndPoint;
            _NumDocAT = NumDocAT;
            _Username = Username;
            _Password = Password;
            _Clientname = Clientname;
            _CredentialID = CredentialID;
            _Cert_Info = Cert_Info;

        }
        public string GetHashAlgorithm()
        {
            // Must agree with the SHA-256 digest that Sign computes, since iText records this name
            // alongside the signature.
            return "SHA-256";
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            byte[] Signedhash = null;

            try
            {
                //Get Base64 HASH sent to signing API
                string HexSha256digestInfo;
                // The fixed prefix bytes are placed before the 32-byte SHA-256 digest, and the
                // combined array is Base64-encoded into the string the signing call receives.
                using (SHA256Managed hash = new SHA256Managed())
                {
                    byte[] hexDigestInfo = new byte[]
                   {
                 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,
                 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05,
                 0x00, 0x04, 0x20
                   };

                    var sha256digest = hash.ComputeHash(message);
                    var digestInfo = hexDigestInfo.Concat(sha256digest);
                    var digestInfoArr = digestInfo.ToArray();
                    HexSha256digestInfo = Convert.ToBase64String(digestInfoArr.ToArray());
                }

                // Call to signing service with Base64 encoded HASH 
                Signedhash = cAMA_SAFE.GetSignedHash(HexSha256digestInfo, _SourcePDF, _Token, _Endpoint,
                     _Username, _Password, _Clientname, _CredentialID, _Cert_Info);

                // The remote result is returned unchanged for iText to embed, so it must
                // correspond to the RSA and SHA-256 names declared above.
                return Signedhash;
            }
            catch (IOException ex)
            {
                // Only IOException is wrapped as a PdfException; other exceptions from hashing or
                // the remote call pass through as they are.
                throw new iText.Kernel.PdfException(ex);
            }
        }
    }
}
