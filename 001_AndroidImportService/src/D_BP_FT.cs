/*
 * Defines the data contracts that a serializer maps documents onto when reading them from a source
 * whose keys are the snake_case names given in each DataMember attribute. Two envelopes share one
 * document shape: ILink_ListaDocs holds a success flag and a paged iLink_Response_ListaDocs whose
 * data list holds many ILink_Doc, while ILink_Documento holds a success flag and an
 * iLink_Response_Documento wrapping one ILink_Doc. Each ILink_Doc in turn nests its invoice lines
 * as iLink_DocLine and one iLink_Delivery. The classes only carry values: nothing here parses
 * dates or amounts or checks that values agree, so that work falls to whoever reads these objects.
 */
namespace AndroidImportService
{
    using System.Runtime.Serialization;
    
    
    /// <summary>
    /// Delivery address and date attached to a document through ILink_Doc.delivery; all seven
    /// members are plain text, so a partial address simply leaves the missing members null after
    /// deserialization.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class iLink_Delivery
    {
        
        /// <summary>
        /// The backing fields carry no DataMember attribute, so the data contract serializer only
        /// reads and writes the public properties and each value appears once in the serialized
        /// form.
        /// </summary>
        private string delivery_dateField;
        
        private string name_placeField;
        
        private string cityField;
        
        private string streetField;
        
        private string postal_zoneField;
        
        private string country_nameField;
        
        private string country_codeField;
        
        /// <summary>
        /// The explicit Name pins the wire key, so renaming the C# property later does not change
        /// which key is read or written; changing the Name string instead would make every existing
        /// payload miss this member and leave it null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="delivery_date")]
        public string delivery_date
        {
            // The date is kept as the raw text received; no format is enforced here, so comparing
            // or sorting deliveries needs a parse done by the caller.
            get
            {
                return this.delivery_dateField;
            }
            set
            {
                this.delivery_dateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="name_place")]
        public string name_place
        {
            get
            {
                return this.name_placeField;
            }
            set
            {
                this.name_placeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="city")]
        public string city
        {
            get
            {
                return this.cityField;
            }
            set
            {
                this.cityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="street")]
        public string street
        {
            get
            {
                return this.streetField;
            }
            set
            {
                this.streetField = value;
            }
        }
        
        /// <summary>
        /// Postal code is text rather than a number, which keeps leading zeros and letters intact.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="postal_zone")]
        public string postal_zone
        {
            get
            {
                return this.postal_zoneField;
            }
            set
            {
                this.postal_zoneField = value;
            }
        }
        
        /// <summary>
        /// Country name and country code are stored side by side with no check that they describe
        /// the same country, so a payload can carry a mismatched pair unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="country_name")]
        public string country_name
        {
            get
            {
                return this.country_nameField;
            }
            set
            {
                this.country_nameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="country_code")]
        public string country_code
        {
            get
            {
                return this.country_codeField;
            }
            set
            {
                this.country_codeField = value;
            }
        }
    }
    
    /// <summary>
    /// Classe que contém os dados de descrição de cada linha de fatura 
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class iLink_DocLine
    {
        
        /// <summary>
        /// Per-line fields mirror the document keys; as with the other contracts, only the
        /// properties below are serialized.
        /// </summary>
        private string idField;
        
        private string seller_numberField;
        
        private string buyer_numberField;
        
        private string nameField;
        
        private string descriptionField;
        
        /// <summary>
        /// Quantity, base quantity, unit price and amount are all kept as strings, and the class
        /// never derives one from another, so a line whose amount does not equal quantity times
        /// price is accepted exactly as sent.
        /// </summary>
        private string quantityField;
        
        private string base_quantityField;
        
        private string price_amountField;
        
        private string unitField;
        
        private string currencyField;
        
        private string amountField;
        
        /// <summary>
        /// Line-level tax total, separate from the breakdown in taxes_info; the two are not
        /// reconciled here.
        /// </summary>
        private string tax_amountField;
        
        /// <summary>
        /// Several lists are declared with element type object, so the contract fixes no shape for
        /// their items and code reading them must inspect each element's runtime type before use.
        /// </summary>
        private System.Collections.Generic.IList<object> allowance_chargeField;
        
        /// <summary>
        /// Unlike the object lists, tax entries bind to iLink_TaxesInfo, so each element is mapped
        /// member by member when deserialized.
        /// </summary>
        private System.Collections.Generic.IList<iLink_TaxesInfo> taxes_infoField;
        
        private System.Collections.Generic.IList<object> price_discountField;
        
        private System.Collections.Generic.IList<object> referencesField;
        
        private System.Collections.Generic.IList<object> informationsField;
        
        private System.Collections.Generic.IList<object> commitmentField;
        
        /// <summary>
        /// At line level invoice_period is a list, while ILink_Doc.invoice_period is a single
        /// string; the same key therefore has two different shapes depending on nesting depth.
        /// </summary>
        private System.Collections.Generic.IList<object> invoice_periodField;
        
        /// <summary>
        /// Line identifier as text; nothing here requires it to be unique within a document's
        /// lines.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="id")]
        public string id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }
        
        /// <summary>
        /// Seller and buyer numbers are kept separately so the same line can be matched against
        /// either party's item codes.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="seller_number")]
        public string seller_number
        {
            get
            {
                return this.seller_numberField;
            }
            set
            {
                this.seller_numberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="buyer_number")]
        public string buyer_number
        {
            get
            {
                return this.buyer_numberField;
            }
            set
            {
                this.buyer_numberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="name")]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="description")]
        public string description
        {
            get
            {
                return this.descriptionField;
            }
            set
            {
                this.descriptionField = value;
            }
        }
        
        /// <summary>
        /// Read as text, so a decimal separator or thousands grouping in the source passes through
        /// untouched and must be handled by any culture-aware parse downstream.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="quantity")]
        public string quantity
        {
            get
            {
                return this.quantityField;
            }
            set
            {
                this.quantityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="base_quantity")]
        public string base_quantity
        {
            get
            {
                return this.base_quantityField;
            }
            set
            {
                this.base_quantityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="price_amount")]
        public string price_amount
        {
            get
            {
                return this.price_amountField;
            }
            set
            {
                this.price_amountField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="unit")]
        public string unit
        {
            get
            {
                return this.unitField;
            }
            set
            {
                this.unitField = value;
            }
        }
        
        /// <summary>
        /// Line currency is a plain string here, whereas the document-level currency is an
        /// iLink_Currency object.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="currency")]
        public string currency
        {
            get
            {
                return this.currencyField;
            }
            set
            {
                this.currencyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="amount")]
        public string amount
        {
            get
            {
                return this.amountField;
            }
            set
            {
                this.amountField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="tax_amount")]
        public string tax_amount
        {
            get
            {
                return this.tax_amountField;
            }
            set
            {
                this.tax_amountField = value;
            }
        }
        
        /// <summary>
        /// Null when the key is absent rather than an empty list, because data contract
        /// deserialization does not run constructors or field initializers; callers iterating this
        /// list must guard against null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="allowance_charge")]
        public System.Collections.Generic.IList<object> allowance_charge
        {
            get
            {
                return this.allowance_chargeField;
            }
            set
            {
                this.allowance_chargeField = value;
            }
        }
        
        /// <summary>
        /// Same null rule as the other lists: a document with no tax information yields null, not
        /// an empty collection.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="taxes_info")]
        public System.Collections.Generic.IList<iLink_TaxesInfo> taxes_info
        {
            get
            {
                return this.taxes_infoField;
            }
            set
            {
                this.taxes_infoField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="price_discount")]
        public System.Collections.Generic.IList<object> price_discount
        {
            get
            {
                return this.price_discountField;
            }
            set
            {
                this.price_discountField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="references")]
        public System.Collections.Generic.IList<object> references
        {
            get
            {
                return this.referencesField;
            }
            set
            {
                this.referencesField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="informations")]
        public System.Collections.Generic.IList<object> informations
        {
            get
            {
                return this.informationsField;
            }
            set
            {
                this.informationsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="commitment")]
        public System.Collections.Generic.IList<object> commitment
        {
            get
            {
                return this.commitmentField;
            }
            set
            {
                this.commitmentField = value;
            }
        }
        
        /// <summary>
        /// Kept as a list of objects even though the document carries a string under the same key,
        /// so values cannot be copied between the two levels without conversion.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="invoice_period")]
        public System.Collections.Generic.IList<object> invoice_period
        {
            get
            {
                return this.invoice_periodField;
            }
            set
            {
                this.invoice_periodField = value;
            }
        }
    }
    
    /// <summary>
    /// Classe com dados de descrição de conteúdo do documento
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ILink_Doc
    {
        
        /// <summary>
        /// Document-level fields; most are text, with decimal_place the only value type, so it is
        /// the only member that is not null when its key is missing.
        /// </summary>
        private string idField;
        
        private string numberField;
        
        /// <summary>
        /// Emission, due and creation dates are all raw strings; ordering or overdue checks need
        /// them parsed first.
        /// </summary>
        private string emission_dateField;
        
        private string due_dateField;
        
        private string invoice_periodField;
        
        private string created_atField;
        
        /// <summary>
        /// Two separate type fields are kept, and the class does not relate or validate them
        /// against each other.
        /// </summary>
        private string type_document_factField;
        
        private string type_documentField;
        
        private string state_documentField;
        
        /// <summary>
        /// Currency is a nested iLink_Currency contract rather than text, so its content is mapped
        /// member by member.
        /// </summary>
        private iLink_Currency currencyField;
        
        /// <summary>
        /// An int defaults to 0 when the key is missing, which cannot be told apart from an
        /// explicit zero; none of the string amounts in this file are rounded or formatted with it.
        /// </summary>
        private int decimal_placeField;
        
        private iLink_Supplier supplierField;
        
        private iLink_Customer customerField;
        
        /// <summary>
        /// Platform label as text; no set of allowed values is enforced here.
        /// </summary>
        private string platformField;
        
        /// <summary>
        /// Attachments list is null when absent, for the same no-constructor reason noted on the
        /// line lists.
        /// </summary>
        private System.Collections.Generic.IList<iLink_Attachment> attachmentsField;
        
        /// <summary>
        /// Totals live in the nested iLink_Amounts contract rather than being summed from the
        /// lines, so totals and line amounts are carried independently.
        /// </summary>
        private iLink_Amounts amountsField;
        
        private string validity_periodField;
        
        private string buyer_numberField;
        
        /// <summary>
        /// Exchange currency and rate are both text; converting an amount requires parsing the rate
        /// first, and a null rate means the key was absent.
        /// </summary>
        private string exchange_currencyField;
        
        private string exchange_calculation_rateField;
        
        /// <summary>
        /// Invoice lines in the order the serializer reads them; the contract adds no sorting.
        /// </summary>
        private System.Collections.Generic.IList<iLink_DocLine> linesField;
        
        /// <summary>
        /// Single delivery object, null when the document has no delivery key.
        /// </summary>
        private iLink_Delivery deliveryField;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="id")]
        public string id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="number")]
        public string number
        {
            get
            {
                return this.numberField;
            }
            set
            {
                this.numberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="emission_date")]
        public string emission_date
        {
            get
            {
                return this.emission_dateField;
            }
            set
            {
                this.emission_dateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="due_date")]
        public string due_date
        {
            get
            {
                return this.due_dateField;
            }
            set
            {
                this.due_dateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="invoice_period")]
        public string invoice_period
        {
            get
            {
                return this.invoice_periodField;
            }
            set
            {
                this.invoice_periodField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="created_at")]
        public string created_at
        {
            get
            {
                return this.created_atField;
            }
            set
            {
                this.created_atField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="type_document_fact")]
        public string type_document_fact
        {
            get
            {
                return this.type_document_factField;
            }
            set
            {
                this.type_document_factField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="type_document")]
        public string type_document
        {
            get
            {
                return this.type_documentField;
            }
            set
            {
                this.type_documentField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="state_document")]
        public string state_document
        {
            get
            {
                return this.state_documentField;
            }
            set
            {
                this.state_documentField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="currency")]
        public iLink_Currency currency
        {
            get
            {
                return this.currencyField;
            }
            set
            {
                this.currencyField = value;
            }
        }
        
        /// <summary>
        /// Declared as int, so the incoming value must be a whole number to bind; the other
        /// numeric-looking members use string and accept any text.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="decimal_place")]
        public int decimal_place
        {
            get
            {
                return this.decimal_placeField;
            }
            set
            {
                this.decimal_placeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="supplier")]
        public iLink_Supplier supplier
        {
            get
            {
                return this.supplierField;
            }
            set
            {
                this.supplierField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="customer")]
        public iLink_Customer customer
        {
            get
            {
                return this.customerField;
            }
            set
            {
                this.customerField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="platform")]
        public string platform
        {
            get
            {
                return this.platformField;
            }
            set
            {
                this.platformField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="attachments")]
        public System.Collections.Generic.IList<iLink_Attachment> attachments
        {
            get
            {
                return this.attachmentsField;
            }
            set
            {
                this.attachmentsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="amounts")]
        public iLink_Amounts amounts
        {
            get
            {
                return this.amountsField;
            }
            set
            {
                this.amountsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="validity_period")]
        public string validity_period
        {
            get
            {
                return this.validity_periodField;
            }
            set
            {
                this.validity_periodField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="buyer_number")]
        public string buyer_number
        {
            get
            {
                return this.buyer_numberField;
            }
            set
            {
                this.buyer_numberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="exchange_currency")]
        public string exchange_currency
        {
            get
            {
                return this.exchange_currencyField;
            }
            set
            {
                this.exchange_currencyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="exchange_calculation_rate")]
        public string exchange_calculation_rate
        {
            get
            {
                return this.exchange_calculation_rateField;
            }
            set
            {
                this.exchange_calculation_rateField = value;
            }
        }
        
        /// <summary>
        /// Adding a default list here in a constructor or initializer would have no effect on
        /// deserialized instances, since the data contract serializer creates objects without
        /// running them.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="lines")]
        public System.Collections.Generic.IList<iLink_DocLine> lines
        {
            get
            {
                return this.linesField;
            }
            set
            {
                this.linesField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="delivery")]
        public iLink_Delivery delivery
        {
            get
            {
                return this.deliveryField;
            }
            set
            {
                this.deliveryField = value;
            }
        }
    }
    
    /// <summary>
    /// Page of documents returned inside ILink_ListaDocs.response; the paging members describe
    /// position and size and data holds the documents for that page.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class iLink_Response_ListaDocs
    {
        
        /// <summary>
        /// Paging values are typed as object, so the contract accepts whatever scalar the source
        /// sends and fixes no numeric type; before arithmetic such as comparing current_page with
        /// last_page the caller must check and convert the runtime type.
        /// </summary>
        private object current_pageField;
        
        private object fromField;
        
        private object toField;
        
        private object totalField;
        
        private object last_pageField;
        
        private object per_pageField;
        
        /// <summary>
        /// Next and previous page links are also object, so a missing or null link and a present
        /// one can only be told apart by a null check on the runtime value.
        /// </summary>
        private object next_page_urlField;
        
        private object prev_page_urlField;
        
        /// <summary>
        /// Documents on this page; null when the key is absent, so loops over pages must check it
        /// before counting or iterating.
        /// </summary>
        private System.Collections.Generic.IList<ILink_Doc> dataField;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="current_page")]
        public object current_page
        {
            get
            {
                return this.current_pageField;
            }
            set
            {
                this.current_pageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="from")]
        public object from
        {
            get
            {
                return this.fromField;
            }
            set
            {
                this.fromField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="to")]
        public object to
        {
            get
            {
                return this.toField;
            }
            set
            {
                this.toField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="total")]
        public object total
        {
            get
            {
                return this.totalField;
            }
            set
            {
                this.totalField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="last_page")]
        public object last_page
        {
            get
            {
                return this.last_pageField;
            }
            set
            {
                this.last_pageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="per_page")]
        public object per_page
        {
            get
            {
                return this.per_pageField;
            }
            set
            {
                this.per_pageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="next_page_url")]
        public object next_page_url
        {
            get
            {
                return this.next_page_urlField;
            }
            set
            {
                this.next_page_urlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="prev_page_url")]
        public object prev_page_url
        {
            get
            {
                return this.prev_page_urlField;
            }
            set
            {
                this.prev_page_urlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="data")]
        public System.Collections.Generic.IList<ILink_Doc> data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }
    }
    
    /// <summary>
    /// Envelope for a list request: success reports the outcome and response carries the paged
    /// result.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ILink_ListaDocs
    {
        
        /// <summary>
        /// A bool defaults to false when the key is missing, so an absent success key reads the
        /// same as an explicit failure.
        /// </summary>
        private bool successField;
        
        /// <summary>
        /// May be null when the payload has no response key, so code should test success and this
        /// reference before reaching into data.
        /// </summary>
        private iLink_Response_ListaDocs responseField;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="success")]
        public bool success
        {
            get
            {
                return this.successField;
            }
            set
            {
                this.successField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="response")]
        public iLink_Response_ListaDocs response
        {
            get
            {
                return this.responseField;
            }
            set
            {
                this.responseField = value;
            }
        }
    }
    
    /// <summary>
    /// Inner wrapper holding exactly one document, used by ILink_Documento.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class iLink_Response_Documento
    {
        
        /// <summary>
        /// Same ILink_Doc shape as each element of the list response, so a change to ILink_Doc
        /// affects both envelopes at once.
        /// </summary>
        private ILink_Doc dataField;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="data")]
        public ILink_Doc data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }
    }
    
    /// <summary>
    /// Envelope for a single-document request, parallel to ILink_ListaDocs but with a non-paged
    /// response.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ILink_Documento
    {
        
        /// <summary>
        /// Same default applies: an absent success key leaves false.
        /// </summary>
        private bool successField;
        
        private iLink_Response_Documento responseField;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="success")]
        public bool success
        {
            get
            {
                return this.successField;
            }
            set
            {
                this.successField = value;
            }
        }
        
        /// <summary>
        /// Reaching the document takes response.data; both levels can be null if their keys are
        /// missing, so each needs a check.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="response")]
        public iLink_Response_Documento response
        {
            get
            {
                return this.responseField;
            }
            set
            {
                this.responseField = value;
            }
        }
    }
}
