/*
 * Describes JSON payloads as DataContract classes, so a DataContract serializer can map the wire
 * name in each DataMember attribute onto a property backed by a private field. The nesting follows
 * the payload: iLink_resultOK holds a success flag, an optional message, a response whose data
 * carries a document's id, number, date, type and state objects, and optional errors.
 * iLink_resultFAIL, ILink_Result and ILink_DocumentAccepted describe other reply shapes, and the
 * remaining classes describe currency, parties, taxes, attachments and amounts. Every scalar value
 * other than the success fields is a string, so amounts and dates arrive as text and must be
 * parsed by whoever reads them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AndroidImportService
{
/// <summary>
/// Code and text pair that iLink_resultOK.message points to. A member absent from the JSON leaves
/// its property null, because DataContract deserialization does not run constructors or field
/// initializers.
/// </summary>
[DataContract]
public class iLink_resultOK_Message
{
    private string codeField;

    private string msgField;

    [DataMember(Name = "code")]
    public string code
    {
        get => codeField;
        set => codeField = value;
    }

    [DataMember(Name = "msg")]
    public string msg
    {
        get => msgField;
        set => msgField = value;
    }
}

/// <summary>
/// Nested under data.type_document_fact; it carries an id and a type besides the alias and
/// description that iLink_resultOK_TypeDocument also has.
/// </summary>
[DataContract]
public class iLink_resultOK_TypeDocumentFact
{
    private string idField;

    private string aliasField;

    private string typeField;

    private string descriptionField;

    [DataMember(Name = "id")]
    public string id
    {
        get => idField;
        set => idField = value;
    }

    [DataMember(Name = "alias")]
    public string alias
    {
        get => aliasField;
        set => aliasField = value;
    }

    [DataMember(Name = "type")]
    public string type
    {
        get => typeField;
        set => typeField = value;
    }

    [DataMember(Name = "description")]
    public string description
    {
        get => descriptionField;
        set => descriptionField = value;
    }
}

/// <summary>
/// Alias and description only, read from data.type_document; unlike the type under
/// type_document_fact it has no id.
/// </summary>
[DataContract]
public class iLink_resultOK_TypeDocument
{
    private string aliasField;

    private string descriptionField;

    [DataMember(Name = "alias")]
    public string alias
    {
        get => aliasField;
        set => aliasField = value;
    }

    [DataMember(Name = "description")]
    public string description
    {
        get => descriptionField;
        set => descriptionField = value;
    }
}

/// <summary>
/// Read from data.state_document, identified by id and alias with a readable description.
/// </summary>
[DataContract]
public class iLink_resultOK_StateDocument
{
    private string idField;

    private string aliasField;

    private string descriptionField;

    [DataMember(Name = "id")]
    public string id
    {
        get => idField;
        set => idField = value;
    }

    [DataMember(Name = "alias")]
    public string alias
    {
        get => aliasField;
        set => aliasField = value;
    }

    [DataMember(Name = "description")]
    public string description
    {
        get => descriptionField;
        set => descriptionField = value;
    }
}

/// <summary>
/// Innermost payload of a successful reply, reached as result.response.data. emission_date stays a
/// string, so any date conversion happens where it is read, and each of the three nested objects is
/// null when its key is missing.
/// </summary>
[DataContract]
public class iLink_resultOK_Data
{
    private string idField;

    private string numberField;

    private string emission_dateField;

    private iLink_resultOK_TypeDocumentFact type_document_factField;

    private iLink_resultOK_TypeDocument type_documentField;

    private iLink_resultOK_StateDocument state_documentField;

    [DataMember(Name = "id")]
    public string id
    {
        get => idField;
        set => idField = value;
    }

    [DataMember(Name = "number")]
    public string number
    {
        get => numberField;
        set => numberField = value;
    }

    [DataMember(Name = "emission_date")]
    public string emission_date
    {
        get => emission_dateField;
        set => emission_dateField = value;
    }

    [DataMember(Name = "type_document_fact")]
    public iLink_resultOK_TypeDocumentFact type_document_fact
    {
        get => type_document_factField;
        set => type_document_factField = value;
    }

    [DataMember(Name = "type_document")]
    public iLink_resultOK_TypeDocument type_document
    {
        get => type_documentField;
        set => type_documentField = value;
    }

    [DataMember(Name = "state_document")]
    public iLink_resultOK_StateDocument state_document
    {
        get => state_documentField;
        set => state_documentField = value;
    }
}

/// <summary>
/// Wrapper that matches the JSON nesting, where data sits inside a response object.
/// </summary>
[DataContract]
public class iLink_resultOK_Response
{
    private iLink_resultOK_Data dataField;

    [DataMember(Name = "data")]
    public iLink_resultOK_Data data
    {
        get => dataField;
        set => dataField = value;
    }
}

/// <summary>
/// Top-level reply shape. message, response and errors may each be missing, which leaves them null,
/// and a missing success key reads as false.
/// </summary>
[DataContract]
public class iLink_resultOK
{
    private bool successField;

    private iLink_resultOK_Message messageField;

    private iLink_resultOK_Response responseField;

    private IList<iLink_resultFAIL_Number> errorsField;

    [DataMember(Name = "success")]
    public bool success
    {
        get => successField;
        set => successField = value;
    }

    [DataMember(Name = "message", IsRequired = false)]
    public iLink_resultOK_Message message
    {
        get => messageField;
        set => messageField = value;
    }

    [DataMember(Name = "response", IsRequired = false)]
    public iLink_resultOK_Response response
    {
        get => responseField;
        set => responseField = value;
    }

    /// <summary>
    /// Here errors is a list of code and msg pairs, whereas iLink_resultFAIL expects errors as a
    /// single object keyed by number and document. A reply therefore has to be read with the type
    /// whose errors shape it actually has.
    /// </summary>
    [DataMember(Name = "errors", IsRequired = false)]
    public IList<iLink_resultFAIL_Number> errors
    {
        get => errorsField;
        set => errorsField = value;
    }
}

/// <summary>
/// Code and message pair, used for each entry of iLink_resultOK.errors and for both fields of
/// iLink_resultFAIL_Errors.
/// </summary>
[DataContract]
public class iLink_resultFAIL_Number
{
    private string codeField;

    private string msgField;

    [DataMember(Name = "code")]
    public string code
    {
        get => codeField;
        set => codeField = value;
    }

    [DataMember(Name = "msg")]
    public string msg
    {
        get => msgField;
        set => msgField = value;
    }
}

/// <summary>
/// Holds one error entry under the key number and one under document; a key left out of the JSON
/// stays null.
/// </summary>
[DataContract]
public class iLink_resultFAIL_Errors
{
    private iLink_resultFAIL_Number numberField;

    private iLink_resultFAIL_Number documentField;

    [DataMember(Name = "number")]
    public iLink_resultFAIL_Number number
    {
        get => numberField;
        set => numberField = value;
    }

    [DataMember(Name = "document")]
    public iLink_resultFAIL_Number document
    {
        get => documentField;
        set => documentField = value;
    }
}

/// <summary>
/// Reply shape with success and an errors object rather than a list. It has no message or response
/// members, so such keys in the JSON are not read into it.
/// </summary>
[DataContract]
public class iLink_resultFAIL
{
    private bool successField;

    private iLink_resultFAIL_Errors errorsField;

    [DataMember(Name = "success")]
    public bool success
    {
        get => successField;
        set => successField = value;
    }

    [DataMember(Name = "errors")]
    public iLink_resultFAIL_Errors errors
    {
        get => errorsField;
        set => errorsField = value;
    }
}

/// <summary>
/// Same code and msg layout as iLink_resultOK_Message, declared as its own type for ILink_Result.
/// </summary>
[DataContract]
public class iLink_Message
{
    private string codeField;

    private string msgField;

    [DataMember(Name = "code")]
    public string code
    {
        get => codeField;
        set => codeField = value;
    }

    [DataMember(Name = "msg")]
    public string msg
    {
        get => msgField;
        set => msgField = value;
    }
}

/// <summary>
/// Minimal reply carrying only success and a message; a JSON message that is null or absent leaves
/// message null.
/// </summary>
[DataContract]
public class ILink_Result
{
    private bool successField;

    private iLink_Message messageField;

    [DataMember(Name = "success")]
    public bool success
    {
        get => successField;
        set => successField = value;
    }

    [DataMember(Name = "message")]
    public iLink_Message message
    {
        get => messageField;
        set => messageField = value;
    }
}

/// <summary>
/// success is an int here rather than the bool used by the other result types, and response is a
/// plain string instead of a nested object.
/// </summary>
[DataContract]
public class ILink_DocumentAccepted
{
    private int successField;

    private string responseField;

    [DataMember(Name = "success")]
    public int success
    {
        get => successField;
        set => successField = value;
    }

    [DataMember(Name = "response")]
    public string response
    {
        get => responseField;
        set => responseField = value;
    }
}

/// <summary>
/// Currency given by its code and display symbol, both as text.
/// </summary>
[DataContract]
public class iLink_Currency
{
    private string codeField;

    private string symbolField;

    [DataMember(Name = "code")]
    public string code
    {
        get => codeField;
        set => codeField = value;
    }

    [DataMember(Name = "symbol")]
    public string symbol
    {
        get => symbolField;
        set => symbolField = value;
    }
}

/// <summary>
/// Party with an id, a number and a name. It has the same fields as iLink_Customer but is a
/// distinct type, so one cannot be assigned where the other is expected.
/// </summary>
[DataContract]
public class iLink_Supplier
{
    private string idField;

    private string numberField;

    private string nameField;

    [DataMember(Name = "id")]
    public string id
    {
        get => idField;
        set => idField = value;
    }

    [DataMember(Name = "number")]
    public string number
    {
        get => numberField;
        set => numberField = value;
    }

    [DataMember(Name = "name")]
    public string name
    {
        get => nameField;
        set => nameField = value;
    }
}

/// <summary>
/// Laid out exactly like iLink_Supplier.
/// </summary>
[DataContract]
public class iLink_Customer
{
    private string idField;

    private string numberField;

    private string nameField;

    [DataMember(Name = "id")]
    public string id
    {
        get => idField;
        set => idField = value;
    }

    [DataMember(Name = "number")]
    public string number
    {
        get => numberField;
        set => numberField = value;
    }

    [DataMember(Name = "name")]
    public string name
    {
        get => nameField;
        set => nameField = value;
    }
}

/// <summary>
/// One tax line, with taxable_amount and tax_amount as amounts and percent, code and name
/// describing the rate. The two exemption members carry a reason code and its text. Every value
/// stays a string, so a caller that sums or compares them must parse each one first.
/// </summary>
[DataContract]
public class iLink_TaxesInfo
{
    private string taxable_amountField;

    private string tax_amountField;

    private string idField;

    private string percentField;

    private string codeField;

    private string nameField;

    private string tax_exemption_reason_codeField;

    private string tax_exemption_reasonField;

    [DataMember(Name = "taxable_amount")]
    public string taxable_amount
    {
        get => taxable_amountField;
        set => taxable_amountField = value;
    }

    [DataMember(Name = "tax_amount")]
    public string tax_amount
    {
        get => tax_amountField;
        set => tax_amountField = value;
    }

    [DataMember(Name = "id")]
    public string id
    {
        get => idField;
        set => idField = value;
    }

    [DataMember(Name = "percent")]
    public string percent
    {
        get => percentField;
        set => percentField = value;
    }

    [DataMember(Name = "code")]
    public string code
    {
        get => codeField;
        set => codeField = value;
    }

    [DataMember(Name = "name")]
    public string name
    {
        get => nameField;
        set => nameField = value;
    }

    [DataMember(Name = "tax_exemption_reason_code")]
    public string tax_exemption_reason_code
    {
        get => tax_exemption_reason_codeField;
        set => tax_exemption_reason_codeField = value;
    }

    [DataMember(Name = "tax_exemption_reason")]
    public string tax_exemption_reason
    {
        get => tax_exemption_reasonField;
        set => tax_exemption_reasonField = value;
    }
}

/// <summary>
/// Attachment given by a type and a file value, both strings; this class places no rule on how the
/// file value is encoded.
/// </summary>
[DataContract]
public class iLink_Attachment
{
    private string typeField;

    private string fileField;

    [DataMember(Name = "type")]
    public string type
    {
        get => typeField;
        set => typeField = value;
    }

    [DataMember(Name = "file")]
    public string file
    {
        get => fileField;
        set => fileField = value;
    }
}

/// <summary>
/// Document amounts held as nine string members. None of them are computed or checked against each
/// other here, so a relation such as payable versus total amount holds only if the sender keeps it.
/// </summary>
[DataContract]
public class iLink_Amounts
{
    
    private string tax_amountField;
    
    private string amountField;
    
    private string discount_amountField;
    
    private string charge_amountField;
    
    private string prepaid_amountField;
    
    private string payable_amountField;
    
    private string payable_rounding_amountField;
    
    private string withholding_tax_amountField;

    private string total_amountField;

    [DataMember(Name = "tax_amount")]
    public string tax_amount {
        get => tax_amountField;
        set => tax_amountField = value;
    }
    
    [DataMember(Name = "amount")]
    public string amount {
        get => amountField;
        set => amountField = value;
    }
    
    [DataMember(Name = "discount_amount")]
    public string discount_amount {
        get => discount_amountField;
        set => discount_amountField = value;
    }
    
    [DataMember(Name = "charge_amount")]
    public string charge_amount {
        get => charge_amountField;
        set => charge_amountField = value;
    }
    
    [DataMember(Name = "prepaid_amount")]
    public string prepaid_amount {
        get => prepaid_amountField;
        set => prepaid_amountField = value;
    }
    
    [DataMember(Name = "payable_amount")]
    public string payable_amount {
        get => payable_amountField;
        set => payable_amountField = value;
    }
    
    [DataMember(Name = "payable_rounding_amount")]
    public string payable_rounding_amount {
        get => payable_rounding_amountField;
        set => payable_rounding_amountField = value;
    }
    
    [DataMember(Name = "withholding_tax_amount")]
    public string withholding_tax_amount {
        get => withholding_tax_amountField;
        set => withholding_tax_amountField = value;
    }

    [DataMember(Name = "total_amount")]
    public string total_amount {
        get => total_amountField;
        set => total_amountField = value;
    }
}
}
