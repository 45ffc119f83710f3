/*
 * Signs a PDF in place through a remote signing service reached over SOAP. SignFile checks the
 * service settings and, for .pdf files only, passes the file and a sibling "_sig" path to SignPDF.
 * SignPDF first fetches the signer's PEM certificate chain through getCertificatesChain. It then
 * has iText write an appended, detached CMS signature to the "_sig" file, optionally with
 * timestamp, OCSP and CRL data, and copies that file over the original. getCertificatesChain
 * RSA-encrypts the user identifier with the supplied certificate and calls the service client with
 * a MessageInspector attached, which adds HTTP Basic credentials to each request and rebuilds each
 * reply so it can be deserialized.
 */
using AndroidImportService.sCMD;
using Gif.Components;
using HtmlAgilityPack;
using iText.Forms;
using iText.Forms.Fields;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Signatures;
using Microsoft.Win32;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml;

namespace AndroidImportService
{
    /// <summary>
    /// Has no fields, so every call receives the endpoint, credentials and certificate bytes as
    /// arguments.
    /// </summary>
    class cAMA_CMD
    {
        /// <summary>
        /// On success the signed content replaces filename_ori and filename_dest no longer exists.
        /// On failure the partial output is removed, the original file is left as it was, and the
        /// exception is rethrown.
        /// </summary>
        public void SignPDF(string EndPoint, string Username, string Password, string userID, string ApplicationID, byte[] cryptcert, string ssl_pwd, string filename_ori, string filename_dest, string reason, string local, ref string error, Boolean stampVisible, int carimbo_x, int carimbo_y, bool carimbo_imprime, Boolean enable_ltv)
        {
            X509CertificateParser certParser = new X509CertificateParser();
            List<Org.BouncyCastle.X509.X509Certificate> certificatelist = new List<Org.BouncyCastle.X509.X509Certificate>();
            // The chain is fetched before any file is opened, so a failing service call leaves
            // both paths untouched.
            List<string> certchain = getCertificatesChain(EndPoint, Username, Password, ApplicationID, userID, cryptcert, ssl_pwd);
            foreach (var certx in certchain)
            {
                // Each entry is one complete PEM block, so its UTF-8 bytes are parsed directly as
                // a certificate.
                certificatelist.Add(certParser.ReadCertificate(System.Text.Encoding.UTF8.GetBytes(certx)));
            }

            PdfReader pdfReader = null;
            FileStream outputStream = null;
            try
            {
                //Stamp Appearance Properties
                pdfReader = new PdfReader(filename_ori);
                StampingProperties properties = new StampingProperties();
                // Append mode writes the signature as a new revision after the original bytes, so
                // earlier content and any existing signatures stay intact.
                properties.UseAppendMode();

                // Sign the document using the detached mode, CMS or CAdES equivalent. 
                outputStream = new FileStream(filename_dest, FileMode.OpenOrCreate);
                // The signer reads from pdfReader and writes to outputStream, so both must stay
                // open until SignDetached returns.
                PdfSigner signer = new PdfSigner(pdfReader, outputStream, properties);

                // The signature is always placed in a field with this fixed name.
                signer.SetFieldName("Signature_Field_1");
                //Essencial para ser colocado aqui 
                if (stampVisible)
                {
                    cSign.Carimbo(signer, reason, local, carimbo_x, carimbo_y, carimbo_imprime);
                }
                iText.Signatures.PdfSignatureAppearance appearance = signer.GetSignatureAppearance();
                appearance.SetReason(reason);
                appearance.SetLocation(local);
                // The policy identifier and its SHA-256 hash algorithm are embedded in the CMS
                // signature of both branches below.
                SignaturePolicyInfo signaturePolicy = new SignaturePolicyInfo("2.16.620.2.1.2.2", "", "SHA-256", "https://www.autenticacao.gov.pt/cmd-assinatura");

                // The credentials and certificate are passed again here because this object
                // produces the signature bytes that SignDetached requests.
                IExternalSignature signature = new cAMA_CMD_SignPDF(filename_ori, EndPoint, Username, Password, userID, ApplicationID, cryptcert, ssl_pwd);
                if (enable_ltv)
                {
                    // The timestamp, OCSP and CRL clients below let the signature carry validation
                    // data alongside the signing time.
                    ITSAClient tsaClient = new TSAClientBouncyCastle("http://ts.cartaodecidadao.pt/tsa/server");

                    // Create the OCSP and the CRL list.
                    IOcspClient ocspClient = new OcspClientBouncyCastle(null);
                    // The CRL client is built from the same parsed chain that is embedded in the
                    // signature.
                    List<ICrlClient> crlClients = new List<ICrlClient>
                {
                    new CrlClientOnline(certificatelist.ToArray())
                };

                    // Sign the PDF.
                    signer.SignDetached(signature, certificatelist.ToArray(), crlClients, ocspClient, tsaClient, 0, PdfSigner.CryptoStandard.CMS, signaturePolicy);
                }
                else
                {
                    // Without LTV no revocation or timestamp clients are given. A size estimate of
                    // 0 leaves iText to compute how much space to reserve for the signature.
                    signer.SignDetached(signature, certificatelist.ToArray(), null, null, null, 0, PdfSigner.CryptoStandard.CMS, signaturePolicy);
                }
                // The reader holds the original file open, so it is closed before that file is
                // overwritten by the "_sig" copy. The net effect is that the signed
                // content keeps the original name.
                pdfReader.Close();
                File.Copy(filename_dest, filename_ori, true);
                File.Delete(filename_dest);
            }
            catch (Exception ex)
            {
                // The output stream is closed before deleting so the file handle is released.
                // outputStream.Name is the destination path.
                if (outputStream != null)
                {
                    outputStream.Close();
                    outputStream.Dispose();
                    // A failed delete is ignored so that the original exception is the one
                    // rethrown.
                    try
                    {
                        File.Delete(outputStream.Name);
                    }
                    catch (Exception ex1)
                    {
                    }
                }
                if (pdfReader != null) pdfReader.Close();
                throw ex;
            }
        }

        /// <summary>
        /// Validation runs before anything else, and each empty setting raises an exception with
        /// its own message. userID must have at least 14 characters after trimming.
        /// </summary>
        public void SignFile(string EndPoint, string Username, string Password, string userID, string ApplicationID, byte[] cryptcert, string ssl_pwd, FileInfo file2Sign, string reason, string local, Boolean stampvisible, int carimbo_x, int carimbo_y, bool carimbo_imprime, ref string erro, Boolean enable_ltv)
        {
            if (EndPoint.Trim().Length == 0)
                throw new Exception("O Endereço do serviço AMA-CMD não está definido!");
            if (Username.Trim().Length == 0)
                throw new Exception("O Username do serviço AMA-CMD não está definido!");
            if (Password.Trim().Length == 0)
                throw new Exception("A Password do serviço AMA-CMD não está definido!");
            if (userID.Trim().Length < 14)
                throw new Exception("O telemóvel associado à chave móvel digital do serviço AMA-CMD não está definido!");
            if (ApplicationID.Trim().Length == 0)
                throw new Exception("O ID de Aplicação do serviço AMA-CMD não está definido!");
            if (cryptcert.Length == 0)
                throw new Exception("O certificado de segurança do serviço AMA-CMD não está definido!");
            try
            {
                // Only files whose extension ends with ".pdf" in any case are signed. Any other
                // file returns without error and without change.
                if (file2Sign.Extension.ToLower().EndsWith(".pdf"))
                {
                    // For C:\docs\report.pdf the temporary output is C:\docs\report_sig.pdf.
                    string filename_dest = Path.Combine(file2Sign.DirectoryName, Path.GetFileNameWithoutExtension(file2Sign.FullName) + "_sig" + file2Sign.Extension);
                    SignPDF(EndPoint, Username, Password, userID, ApplicationID, cryptcert, ssl_pwd, file2Sign.FullName, filename_dest, reason, local, ref erro, stampvisible, carimbo_x, carimbo_y, carimbo_imprime, enable_ltv);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the chain as a list of PEM strings, in the order they appear in the service
        /// reply.
        /// </summary>
        private List<string> getCertificatesChain(string EndPoint, string Username, string Password, string ApplicationID, string userID, byte[] cryptcert, string ssl_pwd)
        {
            CSSL cSSL = new CSSL();
            byte[] appId = Encoding.UTF8.GetBytes(ApplicationID);
            // The certificate built from cryptcert supplies only the public key used to encrypt
            // userID.
            X509Certificate2 cert = new X509Certificate2(cryptcert);
            string telemovel = EncryptRsa(cert, userID);
            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport mode makes WCF require an https endpoint address.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;

            EndpointAddress endpoint = new EndpointAddress(EndPoint);
            AndroidImportService.sCMD.SCMDServiceClient serviceClient = new AndroidImportService.sCMD.SCMDServiceClient(binding, endpoint);
            // incluir inspector de headers para informar as credenciais de acesso
            MessageInspector inspector = new MessageInspector(Username, Password);
            // Adding the inspector as an endpoint behavior makes WCF call its ApplyClientBehavior,
            // which registers it for every message on this client.
            serviceClient.Endpoint.Behaviors.Add(inspector);

            // obter a cadeia de certificados associada à chave móvel digital
            string certificates = serviceClient.GetCertificate(appId, telemovel);
            if (certificates == null)
            {
                throw new Exception("Não foi possível obter a lista de certificados da chave móvel digital");
            }

            List<string> certlist = new List<string>();
            // The reply must contain at least one complete BEGIN/END pair for the loop below to
            // work.
            int pos = certificates.IndexOf("-----BEGIN CERTIFICATE-----", 0);
            int pose = certificates.IndexOf("-----END CERTIFICATE-----", 0);
            while (true)
            {
                // The added 25 is the length of the END marker, so each substring keeps its
                // closing line. With BEGIN at 0 and END at 1000, 1025 characters are taken.
                certlist.Add(certificates.Substring(pos, pose - pos + 25));
                // Each search starts at the last END position, so blocks are collected in order
                // until no further BEGIN is found.
                pos = certificates.IndexOf("-----BEGIN CERTIFICATE-----", pose);
                if (pos < 0)
                    break;
                pose = certificates.IndexOf("-----END CERTIFICATE-----", pos);
            }
            return certlist;
        }

        public static byte[] GetSignedHash(string DigestToSign, string SourceFILE, string endpoint, string Username, string Password, string userID, string ApplicationID, byte[] cryptcert, string ssl_pwd)
        {
            byte[] returnValue = null;
            CSSL cssl = new CSSL();
            try
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return returnValue;
        }

        /* RSA encryption */
        private static string EncryptRsa(X509Certificate2 cert, string input)
        {
            string returnValue = string.Empty;

            using (RSACryptoServiceProvider csp = (RSACryptoServiceProvider)cert.PublicKey.Key)
            {
                byte[] plainData = Encoding.UTF8.GetBytes(input);
                byte[] encryptedData = csp.Encrypt(plainData, false);
                returnValue = Convert.ToBase64String(encryptedData);
            }
            return returnValue;
        }
    }

    // classe para customizar as mensagens SOAP - cabeçalhos onde é necessário inserir a autenticação básica
    internal class MessageInspector : IEndpointBehavior, IClientMessageInspector
    {

        /// <summary>
        /// Holds the text of the most recent reply body and is overwritten by each reply.
        /// </summary>
        private string mLastReceivedMessage = "";
        /// <summary>
        /// The credentials are kept only to build the Authorization header in BeforeSendRequest.
        /// </summary>
        private string mUserName = "";
        private string mPassword = "";

        public string LastReceivedMessage
        {
            get { return mLastReceivedMessage; }
        }

        public MessageInspector(string UserName, string Password)
        {
            mUserName = UserName;
            mPassword = Password;
        }

        /// <summary>
        /// These interface members are required by IEndpointBehavior and have nothing to do on a
        /// client.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// A Message body can be read only once, so after WriteBodyContents consumes it, the reply
        /// must be replaced with a rebuilt message. Exceptions here are caught and ignored, leaving
        /// reply as it stood when the failure happened.
        /// </summary>
        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            try
            {
                // obter a resposta do webservice para um objeto do tipo stream
                MemoryStream ms = new MemoryStream();
                Encoding enc = Encoding.UTF8;
                XmlWriterSettings writerSettings = new XmlWriterSettings { Encoding = enc };
                XmlDictionaryWriter writer = XmlDictionaryWriter.CreateDictionaryWriter(XmlWriter.Create(ms));
                reply.WriteBodyContents(writer);
                writer.Flush();
                string respostaXml = enc.GetString(ms.ToArray());

                // armazenar a resposta recebida na propriedade da própria classe
                mLastReceivedMessage = respostaXml;

                // verificar se é uma resposta do tipo SOAP fault
                try
                {
                    string original = mLastReceivedMessage;
                    // Removes a leading byte-order mark and XML declaration before test-parsing.
                    // If parsing succeeds, the stored text is this stripped version.
                    string novo = respostaXml.Replace("\uFEFF<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(novo);
                    mLastReceivedMessage = novo;
                } catch (Exception e)
                {
                    // quando o serviço responde com SOAP fault existe um prefixo no código de erro que tem de ser removido caso contrário, a mensagem de resposta não pode ser desserializada
                    respostaXml = respostaXml.Replace("S:", "");
                }

                // criar uma cópia do objeto 'reply' que contém a resposta SOAP sem o prefixo que causa erros na desserialização do XML
                ms = new MemoryStream(enc.GetBytes(respostaXml));
                XmlReader reader = XmlReader.Create(ms);
                System.ServiceModel.Channels.Message oldMessage = reply;
                // The rebuilt message keeps the original SOAP version and headers. Because reply
                // is passed by ref, WCF continues with this replacement.
                reply = System.ServiceModel.Channels.Message.CreateMessage(oldMessage.Version, null, reader);
                reply.Headers.CopyHeadersFrom(oldMessage);

            } catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns null because no correlation state is needed in AfterReceiveReply.
        /// </summary>
        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel)
        {
            // adicionar credenciais de acesso
            object httpRequestMessageObject;
            if (request.Properties.TryGetValue(System.ServiceModel.Channels.HttpRequestMessageProperty.Name, out httpRequestMessageObject))
            {
                var httpReqProp = httpRequestMessageObject as System.ServiceModel.Channels.HttpRequestMessageProperty;
                // An Authorization header that is already present is left as it is.
                if (string.IsNullOrEmpty(httpReqProp.Headers["Authorization"]))
                {
                    // The value is the Base64 of "user:password"; for user "a" and password "b"
                    // that is "YTpi".
                    httpReqProp.Headers["Authorization"] = " Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", mUserName, mPassword)));
                }
            }
            else
            {
                // If the request has no HTTP property yet, one is created so the header is still
                // sent.
                var httpReqProp = new System.ServiceModel.Channels.HttpRequestMessageProperty();
                httpReqProp.Headers.Add("Authorization", " Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", mUserName, mPassword))));
                request.Properties.Add(System.ServiceModel.Channels.HttpRequestMessageProperty.Name, httpReqProp);
            }
            return null;
        }
    }
}
