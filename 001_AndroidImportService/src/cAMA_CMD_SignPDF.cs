/*
 * Computes a signature for iText by hashing the bytes passed to Sign with SHA-256, putting a fixed
 * byte prefix in front, Base64-encoding the result and handing it, with the stored settings, to
 * cAMA_CMD.GetSignedHash. The bytes that call returns are what Sign gives back to iText. The
 * constructor captures all settings once, and every Sign call reuses them. GetHashAlgorithm and
 * GetEncryptionAlgorithm report the algorithm names iText pairs with those returned bytes.
 */
using iText.IO.Source;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Filters;
using iText.Kernel.Pdf.Xobject;
using iText.Kernel.XMP;
using iText.Signatures;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AndroidImportService
{
    public class cAMA_CMD_SignPDF : IExternalSignature
    {
        private string _SourcePDF;
        private string _Token;
        private string _Endpoint;
        private string _userID;
        private string _Username;
        private string _applicationID;
        private string _Password;
        private byte[] _cryptcert;
        private string _ssl_pwd;

        /// <summary>
        /// Stores every argument as given, without checks, so a bad value only shows up when Sign
        /// forwards it.
        /// </summary>
        internal cAMA_CMD_SignPDF(string sourcePDF, string EndPoint, string Username,string Password, string userID, string applicationID, byte[] cryptcert,string ssl_pwd)
        {
            _SourcePDF = sourcePDF;
            _Endpoint = EndPoint;
            _Username = Username;
            _Password = Password;
            _applicationID = applicationID;
            _userID = userID;
            _cryptcert = cryptcert;
            _ssl_pwd = ssl_pwd;
        }
        public string GetHashAlgorithm()
        {
            return  "SHA-256";
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        /// <summary>
        /// The message is hashed locally; only the encoded digest is sent on, never the raw bytes.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            byte[] encryptedBytes = null;

            //Calculate digest
            try
            {
                string digestdOID;
                using (SHA256Managed cryptoService = new SHA256Managed())
                {
                    byte[] sha256AlgorithmIdentifierDER = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
                    byte[] sha256Digest = cryptoService.ComputeHash(message);
                    // The 19 prefix bytes come first and the 32-byte digest after them, giving 51
                    // bytes, which Base64-encode to 68 characters.
                    IEnumerable<byte> rsaSignedAttrBytesHolder = sha256AlgorithmIdentifierDER.Concat(sha256Digest);
                    byte[] rsaSignedAttrBytes = rsaSignedAttrBytesHolder.ToArray();
                    digestdOID = Convert.ToBase64String(rsaSignedAttrBytes.ToArray());
                }

                encryptedBytes = cAMA_CMD.GetSignedHash(digestdOID,_SourcePDF, _Endpoint, _Username, _Password, _userID, _applicationID,_cryptcert,_ssl_pwd);

                return encryptedBytes;
            }
            catch (IOException e)
            {
                throw new iText.Kernel.PdfException(e);
            }

        }

        
    }


}
