/*
 * Lets iText sign a PDF with a key held by a remote service. iText reads the algorithm names from
 * GetHashAlgorithm and GetEncryptionAlgorithm, then passes the bytes to be signed to Sign. Sign
 * hashes them with SHA-256 and posts the Base64 digest, with a bearer token and a TOTP code, to
 * the service's totp/sigCompleteTOTP endpoint. It retries on one error code and returns the
 * decoded signature from the first result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Data;
using System.Threading.Tasks;
using iText.Kernel;
using iText.Kernel.Pdf;
using iText.Signatures;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Net.Http;
using AndroidImportService;
using System.IO;

namespace AndroidImportService
{
    public class cDigitalSignServerSignaturePDF : IExternalSignature
    {
        private string _sourcePlainPdf;
        private string _authenticationToken;
        private string _qscdServerBaseAddress;
        private string _certificateAlias;
        private string _seed;
        private string _secret;
        private string _hashAlgorithmOID;
        private string _numdocat;

        /// <summary>
        /// Stores the service settings. sourcePlainPdf is used only for its file name, sent as
        /// docAlias, and NumDocAT becomes the request's sigReqDescr.
        /// </summary>
        public cDigitalSignServerSignaturePDF(string NumDocAT, string sourcePlainPdf, string authenticationToken, string qscdServerBaseAddress, string certificateAlias, string seed, string secret, string hashAlgorithmOID)
        {
            _sourcePlainPdf = sourcePlainPdf;
            _authenticationToken = authenticationToken;
            _qscdServerBaseAddress = qscdServerBaseAddress;
            _certificateAlias = certificateAlias;
            _seed = seed;
            _secret = secret;
            _hashAlgorithmOID = hashAlgorithmOID;
            _numdocat = NumDocAT;
        }

        /// <summary>
        /// Matches the SHA-256 digest computed in Sign; the hashAlgorithmOID passed to the
        /// constructor is sent separately as hashAlg and is not checked against this.
        /// </summary>
        public string GetHashAlgorithm()
        {
            return "SHA-256";
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        /// <summary>
        /// message is the data iText wants signed, not a digest. It is hashed here, so the service
        /// only sees 32 bytes, Base64-encoded as 44 characters.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            byte[] signature = null;

            try
            {
                string hashToSign64;
                byte[] hashToSign;
                using (var sha = new SHA256Managed())
                {
                    hashToSign = sha.ComputeHash(message);
                    hashToSign64 = Convert.ToBase64String(hashToSign);
                }

                // Sets TLS 1.2 for the whole process through ServicePointManager on every call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
                    UseCookies = false
                };

                HttpClient httpClient = new HttpClient(httpClientHandler);

                cDigitalSign.Digitalsign_sigCompleteTOTP_Body SignBody = new cDigitalSign.Digitalsign_sigCompleteTOTP_Body();

                SignBody.certAlias = _certificateAlias;
                SignBody.sigReqDescr = _numdocat;
                SignBody.totpID = _seed;

                cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign resdocToSign = new cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign();
                resdocToSign.docAlias = Path.GetFileName(_sourcePlainPdf);
                resdocToSign.hashAlg = _hashAlgorithmOID;
                resdocToSign.hashToSign_64 = hashToSign64;

                List<cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign> lresdocToSign = new List<cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign>();
                lresdocToSign.Add(resdocToSign);
                SignBody.docsToSign = lresdocToSign;
                // Retry counter: each 021003 reply while i is 0 to 5 sleeps one second and
                // increments. A seventh such reply, with i at 6, throws, which caps the loop at
                // seven requests.
                int i = 0;

                while (true)
                {
                    // Recomputed on every pass from the Base32 secret and the current UTC time
                    // (30-second step, SHA-1, 6 digits), so a retry sends the code current at that
                    // moment.
                    Totp TOTP = new Totp(Base32Encoding.ToBytes(_secret), 30, OtpHashMode.Sha1, 6);
                    SignBody.totpValue = TOTP.ComputeTotp(DateTime.UtcNow);

                    MemoryStream SignBody_ms = new MemoryStream();

                    JavaScriptSerializer js = new JavaScriptSerializer();

                    js.MaxJsonLength = int.MaxValue;

                    string sSignBody = js.Serialize(SignBody);

                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(string.Format("{0}/totp/sigCompleteTOTP", _qscdServerBaseAddress)),
                        Headers =
                        {
                         { "Authorization", string.Format("Bearer {0}", _authenticationToken) },
                        },
                        Content = new StringContent(sSignBody) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }
                    };

                    // Blocks on Result for both the send and the read, as the byte[]-returning
                    // Sign must finish synchronously.
                    using (var httpResponseMessage = httpClient.SendAsync(httpRequestMessage))
                    {
                        Task<string> responseContent = httpResponseMessage.Result.Content.ReadAsStringAsync();

                        // Any reply text containing errorCode is read as an error contract;
                        // everything else is read as a list of sign results.
                        if (responseContent.Result.Contains("errorCode"))
                        {
                            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(cDigitalSign.Digitalsign_sigCompleteTOTP_Response_Error));
                            MemoryStream mss = new MemoryStream(Encoding.UTF8.GetBytes(responseContent.Result));
                            var jresultError = (cDigitalSign.Digitalsign_sigCompleteTOTP_Response_Error)jsonSerializer.ReadObject(mss);
                            if (i > 5)
                                throw new Exception(string.Format("{0}-{1}", jresultError.errorCode, jresultError.error_description));
                            else
                            {
                                // Only 021003 is retried. Other codes throw at once with the code
                                // and description joined by a hyphen, so code X with description Y
                                // gives X-Y.
                                if (jresultError.errorCode.Equals("021003"))
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    i++;
                                }
                                else
                                    throw new Exception(string.Format("{0}-{1}", jresultError.errorCode, jresultError.error_description));
                            }
                        }
                        else
                        {
                            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(IList<cDigitalSign.Digitalsign_sigCompleteTOTP_Response>));
                            MemoryStream mss = new MemoryStream(Encoding.UTF8.GetBytes(responseContent.Result));
                            var jresult = (IList<cDigitalSign.Digitalsign_sigCompleteTOTP_Response>)jsonSerializer.ReadObject(mss);

                            // With an empty list the loop still breaks and Sign returns null.
                            if (jresult.Count > 0)
                            {
                                signature = Convert.FromBase64String(jresult[0].hashSig);
                            }

                            break;
                        }

                    }
                }
            }
            catch (IOException ex)
            {
                // Only IOException is wrapped in iText's PdfException; HTTP failures and the
                // service-error exceptions above propagate unchanged.
                throw new PdfException(ex);
            }

            return signature;
        }
    }
}
