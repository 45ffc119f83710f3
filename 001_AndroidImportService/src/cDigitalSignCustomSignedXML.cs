/*
 * Produces an XML signature by running the SignedXml steps locally and getting the signature value
 * from a remote signing service over HTTP. ComputeSignature(prefix) builds the reference digests
 * through the base class, picks a signature method from SigningKey, gives every node of SignedInfo
 * the prefix, canonicalizes it and digests it. It then posts that Base64 digest, with a bearer
 * token and a TOTP code, to the service's totp/sigCompleteTOTP endpoint and stores the decoded
 * reply as the signature value. GetXml(prefix) must follow with the same prefix so the emitted
 * SignedInfo matches what was digested.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Http;
using IO = System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Web.Script.Serialization;
using AndroidImportService;

namespace AndroidImportService
{
    class cDigitalSignCustomSignedXML : SignedXml
    {
        private string _sourcePlainPdf;
        private string _authenticationToken;
        private string _qscdServerBaseAddress;
        private string _certificateAlias;
        private string _seed;
        private string _secret;
        private string _hashAlgorithmOID;
        private string _numdocat;
        private string _filename;

        /// <summary>
        /// Only this constructor sets the service fields that ComputeSignature sends; the other two
        /// constructors leave them null.
        /// </summary>
        public cDigitalSignCustomSignedXML(string filename, string NumDocAT, XmlDocument document, string authenticationToken, string qscdServerBaseAddress, string certificateAlias, string seed, string secret, string hashAlgorithmOID)
            : base(document)
        {
            _authenticationToken = authenticationToken;
            _qscdServerBaseAddress = qscdServerBaseAddress;
            _certificateAlias = certificateAlias;
            _seed = seed;
            _secret = secret;
            _hashAlgorithmOID = hashAlgorithmOID;
            _numdocat = NumDocAT;
            _filename = filename;
        }

        public cDigitalSignCustomSignedXML(XmlElement element)
            : base(element)
        {
        }

        public cDigitalSignCustomSignedXML()
            : base()
        {
        }

        /// <summary>
        /// I couldn't use base SignedXml method ComputeSignature() because I need an asynchronous HTTP call somewhere in the middle; so I had to copy the entire procedure and fake private and protected calls
        /// </summary>
        public void ComputeSignature(string prefix)
        {
            // Sets the DigestValue of each Reference before SignedInfo is digested; running it
            // later would sign a SignedInfo that lacks those values.
            this.BuildDigestedReferences();

            var signingKey = this.SigningKey;

            if (signingKey == null)
            {
                throw new CryptographicException("Cryptography_Xml_LoadKeyFailed");
            }

            // An explicitly set SignatureMethod is kept. Otherwise a DSA SigningKey gets the DSA
            // URL, an RSA key gets RSA-SHA1, and any other key type throws, so SigningKey is
            // required even though nothing is signed locally.
            if (this.SignedInfo.SignatureMethod == null)
            {
                DSA dsa = signingKey as DSA;

                if (dsa != null)
                {
                    this.SignedInfo.SignatureMethod = XmlDsigDSAUrl;
                }
                else
                {
                    RSA rsa = signingKey as RSA;

                    if (rsa == null)
                    {
                        throw new CryptographicException("Cryptography_Xml_CreatedKeyFailed");
                    }

                    if (this.SignedInfo.SignatureMethod == null)
                    {
                        this.SignedInfo.SignatureMethod = XmlDsigRSASHA1Url;
                    }
                }
            }
            // CryptoConfig maps the method URL to a SignatureDescription whose CreateDigest gives
            // the hash applied to SignedInfo, for example SHA-1 for the RSA-SHA1 URL.
            SignatureDescription description = CryptoConfig.CreateFromName(this.SignedInfo.SignatureMethod) as SignatureDescription;

            if (description == null)
            {
                throw new CryptographicException("Cryptography_Xml_SignatureDescriptionNotCreated");
            }

            HashAlgorithm hashAlgorithm = description.CreateDigest();

            if (hashAlgorithm == null)
            {
                throw new CryptographicException("Cryptography_Xml_CreateHashAlgorithmFailed");
            }

            // The return value is not kept; GetDigestedOutput leaves the digest in
            // hashAlgorithm.Hash, and that is what gets sent.
            GetC14NDigest(hashAlgorithm, prefix);

            byte[] signature = null;

            // The service receives only this Base64 digest of the canonical SignedInfo, never the
            // document itself.
            string hashToSign64;
            using (var sha = new SHA256Managed())
                hashToSign64 = Convert.ToBase64String(hashAlgorithm.Hash);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpClientHandler httpClientHandler = new HttpClientHandler()
            {
                UseCookies = false
            };

            HttpClient httpClient = new HttpClient(httpClientHandler);

            // The body carries certAlias, NumDocAT as sigReqDescr, the seed as totpID and one
            // docsToSign entry whose docAlias is just the file name; only totpValue changes
            // between attempts.
            cDigitalSign.Digitalsign_sigCompleteTOTP_Body SignBody = new cDigitalSign.Digitalsign_sigCompleteTOTP_Body();

            SignBody.certAlias = _certificateAlias;
            SignBody.sigReqDescr = _numdocat;
            SignBody.totpID = _seed;

            cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign resdocToSign = new cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign();
            resdocToSign.docAlias = IO.Path.GetFileName(_filename);
            resdocToSign.hashAlg = _hashAlgorithmOID;
            resdocToSign.hashToSign_64 = hashToSign64;

            List<cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign> lresdocToSign = new List<cDigitalSign.Digitalsign_sigCompleteTOTP_Body_DocsToSign>();
            lresdocToSign.Add(resdocToSign);
            SignBody.docsToSign = lresdocToSign;

            // Counts retries after error code 021003. Errors at i = 0 to 5 each sleep and
            // increment; a seventh such error finds i = 6 and throws, so at most seven requests
            // are made.
            int i = 0;

            while (true)
            {
                // The TOTP is rebuilt from the Base32 secret and the current UTC time on every
                // pass (30-second step, SHA-1, 6 digits), so each request carries the code current
                // when it is sent.
                Totp TOTP = new Totp(Base32Encoding.ToBytes(_secret), 30, OtpHashMode.Sha1, 6);
                SignBody.totpValue = TOTP.ComputeTotp(DateTime.UtcNow);

                MemoryStream SignBody_ms = new MemoryStream();

                JavaScriptSerializer js = new JavaScriptSerializer();

                js.MaxJsonLength = int.MaxValue;

                string sSignBody = js.Serialize(SignBody);

                var httpRequestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(string.Format("{0}/totp/sigCompleteTOTP", _qscdServerBaseAddress)),
                    Headers =
                        {
                         { "Authorization", string.Format("Bearer {0}", _authenticationToken) },
                        },
                    Content = new StringContent(sSignBody) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }
                };
                    try
                    {
                        using (var httpResponseMessage = httpClient.SendAsync(httpRequestMessage))
                        {
                            Task<string> responseContent = httpResponseMessage.Result.Content.ReadAsStringAsync();

                            // A reply counts as an error whenever its text contains errorCode
                            // anywhere. It is then parsed as the error contract; otherwise it is
                            // parsed as a list of results. Both calls block on Result, so the
                            // method stays synchronous.
                            if (responseContent.Result.Contains("errorCode"))
                            {
                                DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(cDigitalSign.Digitalsign_sigCompleteTOTP_Response_Error));
                                MemoryStream mss = new MemoryStream(Encoding.UTF8.GetBytes(responseContent.Result));
                                var jresultError = (cDigitalSign.Digitalsign_sigCompleteTOTP_Response_Error)jsonSerializer.ReadObject(mss);

                                if (i > 5)
                                    throw new Exception(string.Format("{0}-{1}", jresultError.errorCode, jresultError.error_description));
                                else
                                {
                                    // Only error code 021003 is retried, after a one-second pause.
                                    // Any other code, or 021003 once i exceeds 5, throws with the
                                    // code and description joined by a hyphen.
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

                                // An empty result list leaves signature null, yet the loop still
                                // ends and that null becomes SignatureValue.
                                if (jresult.Count > 0)
                                {
                                    signature = Convert.FromBase64String(jresult[0].hashSig);
                                }

                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
            }

            m_signature.SignatureValue = signature;
        }

        /// <summary>
        /// Returns the base XML with the prefix set on the root and all descendants. Pass the
        /// prefix given to ComputeSignature, or the emitted SignedInfo no longer matches its
        /// digest.
        /// </summary>
        public XmlElement GetXml(string prefix)
        {
            XmlElement e = base.GetXml();
            SetPrefix(prefix, e);
            return e;
        }

        /// <summary>
        /// Invokes SignedXml's non-public instance method of the same name by reflection, so it
        /// depends on that member existing in the runtime's System.Security.Cryptography.Xml.
        /// </summary>
        private void BuildDigestedReferences()
        {
            Type t = typeof(SignedXml);
            System.Reflection.MethodInfo m = t.GetMethod("BuildDigestedReferences", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            m.Invoke(this, new object[] { });
        }

        /// <summary>
        /// Copies SignedInfo into a separate whitespace-preserving document, prefixes it, runs the
        /// canonicalization transform that SignedInfo names, and digests the output with the given
        /// hash.
        /// </summary>
        private byte[] GetC14NDigest(HashAlgorithm hash, string prefix)
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            XmlElement e = SignedInfo.GetXml();
            document.AppendChild(document.ImportNode(e, true));
            Transform t = SignedInfo.CanonicalizationMethodObject;
            // The prefix is applied before LoadInput so the digest covers the prefixed names that
            // GetXml(prefix) later writes out.
            SetPrefix(prefix, document.DocumentElement);
            t.LoadInput(document);
            return t.GetDigestedOutput(hash);
        }

        /// <summary>
        /// Depth-first: children are visited before the node itself, so every node in the subtree
        /// ends up with the same prefix.
        /// </summary>
        private void SetPrefix(string prefix, XmlNode node)
        {
            foreach (XmlNode n in node.ChildNodes)
                SetPrefix(prefix, n);

            node.Prefix = prefix;
        }
    }
}
