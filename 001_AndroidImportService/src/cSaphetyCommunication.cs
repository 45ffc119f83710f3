/*
 * Wraps four calls to a remote JSON messaging service over HTTP with Basic authentication:
 * uploading an XML file, listing queued message ids, fetching one message's XML and marking a
 * message as processed. Each public call resets the shared error list and seeds it with a blank
 * placeholder entry; the listing call does the same for the id list. Each call then runs its
 * request and returns 1 on success, -2 when the service answers but reports failure, and -3 on any
 * exception; uploads also return -1 when the file can't be read. Results stay in the fields
 * afterwards, so callers read them through the count and array accessors after the call that
 * filled them. The counts leave out the placeholder, while the arrays keep it at index 0.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.ServiceModel.Syndication;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Xml;
using System.Web.Script;

namespace AndroidImportService
{
	public class cSaphetyCommunication
	{
	    //VARIAVEIS
	    private bool FIDDLER_PROXY = false;
	    //ListQueuedMessageIds
	    private IList<Saphety_ResultError> m_errors = null;
	    /// <summary>
	    /// Ids from the last ListQueuedMessageIds call, with the same placeholder at index 0; the
	    /// other calls leave this list as it was.
	    /// </summary>
	    private IList<ListQueuedMessageIds_MessageId> m_messagesIds = null;

	    //INTERNAL

	    void InitVB6Arrays()
	    {
		//Done for VB6 applications
                if (m_errors != null)
                {
                    // Only an empty list gets the placeholder, so each public call assigns a fresh
                    // list before calling this, and any appended results then start at index 1.
                    if (m_errors.Count == 0)
                    {
                        m_errors.Add(new Saphety_ResultError("", ""));
                    }
                }
                if (m_messagesIds != null)
                {
                    if (m_messagesIds.Count == 0)
                    {
                        ListQueuedMessageIds_MessageId i = new ListQueuedMessageIds_MessageId();
                        i.MessageId = "";
                        i.Receiver = "";
                        i.Sender = "";
                        m_messagesIds.Add(i);
                    }
                }
	    }

	    //Lista os estados possíveis para os documentos e uma breve descrição para cada um deles
	    public string ListaDocumentStatus()
	    {
		// Builds one string of code:label pairs, each ending in a semicolon and always in this
		// order, e.g. it begins "ACCEPTED:Aceite;ERROR:Rejeitado;1:Iniciado;".
		StringBuilder sb = new StringBuilder();
		sb.AppendFormat("{0}:{1};", "ACCEPTED", "Aceite");
		sb.AppendFormat("{0}:{1};", "ERROR", "Rejeitado");
		sb.AppendFormat("{0}:{1};", "1", "Iniciado");
		sb.AppendFormat("{0}:{1};", "14", "Regularização");
		sb.AppendFormat("{0}:{1};", "22", "Devolução");
		sb.AppendFormat("{0}:{1};", "33", "Emissão de Pagamento");
		sb.AppendFormat("{0}:{1};", "11", "Processado");
		sb.AppendFormat("{0}:{1};", "30", "Aceitação da NC");
		return sb.ToString();
        }


        public int MessagesIdsCount()
        {
            // Subtracts the placeholder row: a listing that returned 3 ids leaves 4 entries, so
            // this reports 3. Returns 0 before any listing call has run.
            return (m_messagesIds == null ? 0 : m_messagesIds.Count - 1);
        }

        public int ErrorCount()
        {
            // Same placeholder rule as MessagesIdsCount, so 0 means the last call added no errors;
            // the value is also the last usable index into ErrorA1.
            return (m_errors == null ? 0 : m_errors.Count - 1);
        }

        //----------------------- ARRAYS Error -------------------
        public string[] ErrorA1()
        {
            if (m_errors == null) { return null; }

            // One slot per entry, placeholder included, so index 0 holds an empty description and
            // real errors run from 1 to ErrorCount().
            string[] res = new string[ m_errors.Count ];
            try
            {
                int i = 0;
                foreach (Saphety_ResultError msgId in m_errors)
                {
                    res[i] = msgId.Description;
                    i++;
                }
            }
            catch (Exception) { }
            return res;
        }

        //----------------------- ARRAYS MessagesId -------------------
        public string[,] MessagesIdsDescriptionA2()
        {
            int i = 0;
            if (m_messagesIds == null) { return null; }

            // Rows match entries one to one, with the placeholder as row 0. Column 1 gets the
            // message id and column 2 the sender, the same pair GetMessageData and
            // ChangeQueuedToProcessed take as MessageID and Sender.
            string[,] res = new string[m_messagesIds.Count, 3];
            try
            {
                foreach (ListQueuedMessageIds_MessageId msgId in m_messagesIds)
                {
                    res[i, 1] = msgId.MessageId;
                    res[i, 2] = msgId.Sender;
                    i++;
                }

            }
            catch (Exception) { }
            return res;
        }



	    //IMPLEMENTED METHODS
	    public int ReceiveMessage(string address, string ID, string Password, string Receiver, string FilenameXML)
	    {
                    MainMod.setServicePointManager();
                    // The error list is reset first so the placeholder lands at index 0. The id
                    // list is not touched here, so a previous listing stays readable.
                    m_errors = new List<Saphety_ResultError>();

                    if (address.EndsWith("/"))
                    { address = address.Substring(0, address.Length - 1); }

		    InitVB6Arrays();
		    int ret = 0;
		    string serviceAction = String.Format("{0}/ReceiveMessage", address);
		    // Basic credentials are the Base64 of the UTF-8 text "ID:Password", e.g. ID "abc" with
		    // password "x" gives "YWJjOng=".
		    string authenticationToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", ID, Password)));
		    byte[] bytesXML = null;
		    try
		    {

			// FileShare.ReadWrite lets the file open even while another process has it open for
			// writing. The whole file is loaded into memory.
			using (FileStream fout = File.Open(FilenameXML, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
			bytesXML = new byte[fout.Length];
			fout.Read(bytesXML, 0, (int)fout.Length);
			}
		    }
		    catch (Exception ex_read)
		    {
			m_errors.Add(new Saphety_ResultError("", ex_read.Message));
                        // -1 comes only from here, when the file cannot be opened or read, before
                        // any request is made.
                        return -1;
		    }

		    try
		    {
			// Create a new instance of the MessageData class
			Saphety_MessageData messageData = new Saphety_MessageData();
			// The login ID doubles as the sender. Each upload gets a new GUID as its message id,
			// and only the file name is sent, not its folder.
			messageData.Sender = ID;
			messageData.Receiver = Receiver;
                        messageData.MessageId = Guid.NewGuid().ToString();
                        messageData.Filename = Path.GetFileName(FilenameXML);
			messageData.ContentType = "application/xml";
			messageData.Base64Data = Convert.ToBase64String(bytesXML);

                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serviceAction);
                        httpWebRequest.Method = "POST";
                        httpWebRequest.Expect = "application/json";
                        if (FIDDLER_PROXY)
                        {
                            httpWebRequest.Proxy = new WebProxy("127.0.0.1", 8888);
                        }
                        httpWebRequest.ContentType = "application/json";
                        httpWebRequest.UserAgent = "DocLink";
                        httpWebRequest.Headers.Add(string.Format("Authorization: Basic {0}", authenticationToken));

			using (Stream streamWriter = httpWebRequest.GetRequestStream())
			{
				JavaScriptSerializer ser = new JavaScriptSerializer();
				// Raised to the maximum because the Base64 file content can exceed the
				// serializer's default length limit, which would make Serialize throw.
				ser.MaxJsonLength = Int32.MaxValue;
				string jsonData = ser.Serialize(messageData);

				byte[] b = System.Text.Encoding.UTF8.GetBytes(jsonData);
				streamWriter.Write(b, 0, b.Length);
			}

			HttpWebResponse httpResponse = null;
			// GetResponse throws a WebException for HTTP error statuses, which the catch below
			// turns into -3. So -2 only covers a successful HTTP reply whose body reports failure.
			try
			{
			    //get response
			    httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			    Stream receiveStream = httpResponse.GetResponseStream();
			    StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8);


			    string resultString = readStream.ReadToEnd();
			    DataContractJsonSerializer ser_ = new DataContractJsonSerializer(typeof(Saphety_OperationResult));
			    MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(resultString));
			    // IsValid is a required member, so a body without it makes ReadObject throw, and
			    // the call returns -3.
			    Saphety_OperationResult opResult = (Saphety_OperationResult)ser_.ReadObject(memStream);

			    readStream.Dispose();
			    receiveStream.Close();

			    // Success needs both the IsValid flag and a ResultCode of 200 inside the body.
			    if (opResult.IsValid && opResult.ResultCode == 200)
			    {
				ret = 1;
			    }
			    else
			    {
                                ret = -2;
				// A reply with a null Errors list makes AppendErrors throw, which the catch below
				// records as -3 with that exception's message.
				AppendErrors(opResult.Errors);
			    }
			}
			catch (Exception ex_resp)
			{
			    m_errors.Add(new Saphety_ResultError("", ex_resp.Message));
			    ret = -3;
			}
		    }
		    catch (Exception ex)
		    {
			// Catches failures while building or sending the request, such as connection errors
			// raised by GetRequestStream.
			m_errors.Add(new Saphety_ResultError("", ex.Message));
			ret = -3;
		    }

		    return ret;
	    }

	    public int ListQueuedMessageIds(string address, string ID, string Password)
	    {
                    MainMod.setServicePointManager();
		    int ret = 0;
                    if (address.EndsWith("/"))
                    { address = address.Substring(0, address.Length - 1); }
		    m_errors = new List<Saphety_ResultError>();
                    // This is the only call that resets the id list, so here InitVB6Arrays puts a
                    // placeholder in both lists.
                    m_messagesIds = new List<ListQueuedMessageIds_MessageId>();
		    InitVB6Arrays();

		    // The login ID is also sent as the Receiver query value.
		    String getMsgIdsAction = String.Format("{0}/ListQueuedMessageIds?Receiver={1}", address, ID);
		    string authenticationToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", ID, Password)));


		    try
		    {
			HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(getMsgIdsAction);
			wReq.Method = "GET";
			wReq.Expect = "application/json";
			if (FIDDLER_PROXY)
			{
			    wReq.Proxy = new WebProxy("127.0.0.1", 8888);
			}
			wReq.ContentType = "application/json";
			wReq.UserAgent = "DocLink";
			wReq.Headers.Add(string.Format("Authorization: Basic {0}", authenticationToken));



			HttpWebResponse wResp = null;
			try
			{

			    //get response
			    wResp = (HttpWebResponse)wReq.GetResponse();
			    Stream receiveStream = wResp.GetResponseStream();
			    StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8);


			    string resultString = readStream.ReadToEnd();
			    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ListQueuedMessageIds));
			    MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(resultString));
			    ListQueuedMessageIds message = (ListQueuedMessageIds)ser.ReadObject(memStream);
			    readStream.Dispose();
			    receiveStream.Close();

			    if (message.IsValid && message.ResultCode == 200)
			    {
				// A valid reply with no ids, or an empty list, still returns 1 and leaves only the
				// placeholder, so MessagesIdsCount reports 0.
				if (message.ResultData.MessageIds != null)
				{
                                    if (message.ResultData.MessageIds.Count > 0)
				    {
					AppendMsgIds(message.ResultData.MessageIds);
				    }
				}

				ret = 1;
			    }
			    else
			    {
                                ret = -2;
				AppendErrors(message.Errors);
			    }


			}
			catch (Exception ex)
			{
			    m_errors.Add(new Saphety_ResultError("", ex.Message));
			    ret = -3;
			}
		    }
		    catch (Exception ex1)
		    {
			m_errors.Add(new Saphety_ResultError("", ex1.Message));
			ret = -3;
		    }


		    return ret;
	    }

            public int GetMessageData(string address, string ID, string Password, string MessageID, string Sender,
                                        ref string docID, ref string docData, ref string msgCode, ref string msgDescription)
	    {
                    MainMod.setServicePointManager();
		    int ret = 0;
		    m_errors = new List<Saphety_ResultError>();
		    InitVB6Arrays();
                    if (address.EndsWith("/"))
                    { address = address.Substring(0, address.Length - 1); }

		    // Receiver is the login ID, while MessageID and Sender pick the single message to
		    // fetch.
		    String getMessageDataAction = String.Format("{0}/GetMessageData?Receiver={1}&MessageId={2}&Sender={3}",
		                                                 address, ID, MessageID, Sender);

		    string authenticationToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", ID, Password)));

		    try
		    {
			HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(getMessageDataAction);
			wReq.Method = "GET";
			wReq.Expect = "application/json";
			if (FIDDLER_PROXY)
			{
			    wReq.Proxy = new WebProxy("127.0.0.1", 8888);
			}
			wReq.ContentType = "application/json";
			wReq.UserAgent = "DocLink";
			wReq.Headers.Add(string.Format("Authorization: Basic {0}", authenticationToken));



			HttpWebResponse wResp = null;
			try
			{

			    //get response
			    wResp = (HttpWebResponse)wReq.GetResponse();
			    Stream receiveStream = wResp.GetResponseStream();
			    StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8);


			    string resultString = readStream.ReadToEnd();
			    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Saphety_OperationResult));
			    MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(resultString));
			    Saphety_OperationResult opResult = (Saphety_OperationResult)ser.ReadObject(memStream);

			    readStream.Dispose();
			    receiveStream.Close();

			    if (opResult.IsValid && opResult.ResultCode == 200)
			    {
				// The body's ResultData carries the message file as Base64. It is decoded as ASCII
				// text before parsing.
				byte[] xmlData = Convert.FromBase64String(opResult.ResultData.Base64Data);
				string content = Encoding.ASCII.GetString(xmlData);

				XmlDocument myXml = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while loading.
				myXml.XmlResolver = null;
				myXml.LoadXml(content);

                                // Rereads the loaded markup as a forward-only stream to pick out
                                // elements by local name, with namespaces ignored.
                                XmlReader reader = XmlReader.Create(new StringReader(myXml.InnerXml));
				// The ref outputs are cleared only here, so on any -2 or -3 outcome reached before
				// this point they keep the caller's values.
				msgCode = System.String.Empty;
				msgDescription = System.String.Empty;
                                docID = "";
                                docData = "";
				while (reader.Read())
				{
				    if (reader.NodeType == XmlNodeType.Element)
				    {
                                        if (reader.LocalName.Equals("ResponseCode"))
                                        {
                                            // Each output keeps the first non-blank value. A later
                                            // element with the same local name is read only while
                                            // the output is still blank.
                                            if (msgCode.Trim().Length == 0)
                                                msgCode = reader.ReadElementContentAsString();
                                        }
                                        if (reader.LocalName.Equals("Description"))
                                        {
                                            if (msgDescription.Trim().Length == 0)
                                                msgDescription = reader.ReadElementContentAsString();
                                        }
                                        // ID and IssueDate fill docID and docData by the same
                                        // first-non-blank rule.
                                        if(reader.LocalName.Equals("ID")) {
					    if(docID.Trim().Length == 0)
					        docID = reader.ReadElementContentAsString();
					}
                                        if(reader.LocalName.Equals("IssueDate")) {
					    if(docData.Trim().Length == 0)
					        docData = reader.ReadElementContentAsString();
                                        }
				    }
				}

				ret = 1;
			    }
			    else
			    {
                                ret = -2;
				AppendErrors(opResult.Errors);
			    }


			}
			catch (Exception ex)
			{
			    m_errors.Add(new Saphety_ResultError("", ex.Message));
			    ret = -3;
			}
		    }
		    catch (Exception ex1)
		    {
			m_errors.Add(new Saphety_ResultError("", ex1.Message));
			ret = -3;
		    }


		    return ret;
	    }

            public int ChangeQueuedToProcessed(string address, string ID, string Password, string MessageID, string Sender)
	    {
                    MainMod.setServicePointManager();
		    m_errors = new List<Saphety_ResultError>();
                    if (address.EndsWith("/"))
                    { address = address.Substring(0, address.Length - 1); }
		    InitVB6Arrays();


		    int ret = 0;

		    string changeQueuedAction = String.Format("{0}/ChangeQueuedToProcessed", address);
		    string authenticationToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", ID, Password)));
		    // The body reuses the queued-id shape: MessageId, Receiver (the login ID) and Sender.
		    ListQueuedMessageIds_MessageId msg = new ListQueuedMessageIds_MessageId();
		    msg.Sender = Sender;
		    msg.Receiver = ID;
		    msg.MessageId = MessageID;

		    try
		    {
			HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(changeQueuedAction);
			wReq.Method = "POST";
			wReq.Expect = "application/json";
			if (FIDDLER_PROXY)
			{
			    wReq.Proxy = new WebProxy("127.0.0.1", 8888);
			}
			wReq.ContentType = "application/json";
			wReq.UserAgent = "DocLink";
			wReq.Headers.Add(string.Format("Authorization: Basic {0}", authenticationToken));



			using (Stream streamWriter = wReq.GetRequestStream())
			{
			    // JavaScriptSerializer writes public properties by their C# names and ignores the
			    // data-contract attributes.
			    JavaScriptSerializer ser = new JavaScriptSerializer();
			    string jsonData = ser.Serialize(msg);

			    byte[] b = System.Text.Encoding.UTF8.GetBytes(jsonData);
			    streamWriter.Write(b, 0, b.Length);
			}



			HttpWebResponse wResp = null;
			try
			{

			    //get response
			    wResp = (HttpWebResponse)wReq.GetResponse();
			    Stream receiveStream = wResp.GetResponseStream();
			    StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8);




			    string resultString = readStream.ReadToEnd();
			    DataContractJsonSerializer ser1 = new DataContractJsonSerializer(typeof(Saphety_OperationResult));
			    MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(resultString));
			    Saphety_OperationResult opResult = (Saphety_OperationResult)ser1.ReadObject(memStream);

			    readStream.Dispose();
			    receiveStream.Close();

			    // As in the other calls, 1 needs IsValid and ResultCode 200, HTTP errors surface
			    // as -3, and body-level failures give -2.
			    if (opResult.IsValid && opResult.ResultCode == 200)
			    {
				ret = 1;
			    }
			    else
			    {
                                ret = -2;
				AppendErrors(opResult.Errors);
			    }


			}
			catch (Exception ex)
			{
			    m_errors.Add(new Saphety_ResultError("", ex.Message));
			    ret = -3;
			}
		    }
		    catch (Exception ex1)
		    {
			m_errors.Add(new Saphety_ResultError("", ex1.Message));
			ret = -3;
		    }

		    return ret;
	    }

	    //INTERNAL METHODS

	    void AppendErrors(IList<Saphety_ResultError> responseErrors)
	    {
		// Appends after the placeholder. A null list throws NullReferenceException, which every
		// caller catches as -3.
		foreach (Saphety_ResultError responseError in responseErrors)
		{
		    m_errors.Add(responseError);
		}
	    }


	    void AppendMsgIds(IList<ListQueuedMessageIds_MessageId> responseMsgIds)
	    {
		// Keeps the order in which the reply listed the ids, starting at index 1 after the
		// placeholder.
		foreach (ListQueuedMessageIds_MessageId msgId in responseMsgIds)
		{
		    m_messagesIds.Add(msgId);
		}
	    }




	}
    }
