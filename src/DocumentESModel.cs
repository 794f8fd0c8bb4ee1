/*
 * Describes one accounting document as it is stored in a search index, tying each property to an
 * explicit JSON field name through Newtonsoft's PropertyName setting. Besides the inherited string
 * Id, it carries its own numeric DocumentId and a MongoDocumentId string. It also holds contact
 * and sales person fields, money amounts, payment details and foreign currency figures. Links to
 * other documents live in the two DocumentReferenceESModel lists, which the constructor creates
 * empty so callers can add to them at once. No property is computed from another here, so amounts
 * and flags are stored exactly as the caller sets them.
 */
namespace Dallanix.Elasticsearch
{
    using Dallanix.Elasticsearch.Interfaces.Models;
    using Dallanix.Elasticsearch.Models;
    using System;
    using System.Collections.Generic;

    public class DocumentESModel : ESModel, IESDocumentModel
    {
        /// <summary>
        /// Only the two reference lists are created here; Suggestions stays null until assigned.
        /// Under default serializer settings, stored JSON that holds null for referencedToMe or
        /// referencedByMe replaces the empty list with null on read.
        /// </summary>
        public DocumentESModel() : base()
        {
            ReferencedByMe = new List<DocumentReferenceESModel>();
            ReferencedToMe = new List<DocumentReferenceESModel>();
        }

        /// <summary>
        /// DocumentId is a separate number from the inherited string Id, and nothing here keeps the
        /// two in step.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "documentId")]
        public long DocumentId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "mongoDocumentId")]
        public string MongoDocumentId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "companyId")]
        public long CompanyId { get; set; }

        /// <summary>
        /// Enum values such as DocumentType are written as numbers unless the serializer is set up
        /// with a string enum converter.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "documentType")]
        public DocumentTypes DocumentType { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "documentSerial")]
        public string DocumentSerial { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "remarks")]
        public string Remarks { get; set; }

        /// <summary>
        /// Status is a bare int rather than an enum, so any integer is accepted and stored as
        /// given.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "published")]
        public bool Published { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "approved")]
        public bool Approved { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "approvedBy")]
        public string ApprovedBy { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "approvedByClientId")]
        public long ApprovedByClientId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "approvedImageUrl")]
        public string ApprovedImageUrl { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "createdBy")]
        public long CreatedBy { get; set; }

        /// <summary>
        /// The non-nullable dates here default to DateTime.MinValue when never set, so an unset
        /// date is stored as that minimum value rather than as null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "createdOn")]
        public DateTime CreatedOn { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "modifiedOn")]
        public DateTime ModifiedOn { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "publishedOn")]
        public DateTime PublishedOn { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "documentDate")]
        public DateTime DocumentDate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "documentSerialPOS")]
        public string DocumentSerialPOS { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "contactId")]
        public long ContactId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "contactCode")]
        public string ContactCode { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "contactName")]
        public string ContactName { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "contactTaxId")]
        public string ContactTaxId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "contactBranch")]
        public string ContactBranch { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "contactEmail")]
        public string ContactEmail { get; set; }

        /// <summary>
        /// Value, Collected and Outstanding are independent decimals, and nothing here keeps
        /// Outstanding equal to Value minus Collected. For example, Value 100 and Collected 40
        /// leave Outstanding at whatever the caller set, not 60.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "value")]
        public decimal Value { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "collected")]
        public decimal Collected { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "outstanding")]
        public decimal Outstanding { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "projectName")]
        public string ProjectName { get; set; }

        /// <summary>
        /// The JSON name keeps a capital H, "withHeld". Any code that refers to the stored field by
        /// name must use that exact casing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "withHeld")]
        public decimal WithHeld { get; set; }

        /// <summary>
        /// Under default settings, the nullable dates and amounts from here on are written as null
        /// when unset, which keeps "no date" apart from a real date.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "dueDate")]
        public DateTime? DueDate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "expectedDate")]
        public DateTime? ExpectedDate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "billingDate")]
        public DateTime? BillingDate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "withholding")]
        public int? Withholding { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "charge")]
        public decimal? Charge { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "bank")]
        public string Bank { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "bankAccountNumber")]
        public string BankAccountNumber { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "checkNumber")]
        public string CheckNumber { get; set; }

        /// <summary>
        /// Both bank ids are strings, unlike the numeric ids elsewhere in this model, so they are
        /// stored as JSON text.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "transferBankId")]
        public String TransferBankId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "checkBankId")]
        public String CheckBankId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "tax")]
        public decimal? Tax { get; set; }

        /// <summary>
        /// MethodPayment and VatRate are bare ints, so any integer is accepted. Because VatRate is
        /// an int, it cannot hold a fractional rate such as 7.5.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "methodPayment")]
        public int MethodPayment { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "vatRate")]
        public int VatRate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "vatValue")]
        public decimal VatValue { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "nonVatValue")]
        public decimal NonVatValue { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "paymentDate")]
        public DateTime? PaymentDate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "paymentRemarks")]
        public string PaymentRemarks { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "checkDatePaid")]
        public DateTime? CheckDatePaid { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "isDelete")]
        public bool IsDelete { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "internalNotes")]
        public string InternalNotes { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "isVatInclusive")]
        public bool IsVatInclusive { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "roundingAdjustment")]
        public decimal RoundingAdjustment { get; set; }

        /// <summary>
        /// SalesId is nullable, so a document with no sales person stores null here, while the
        /// sales name and email strings are set independently of it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "salesId")]
        public long? SalesId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "salesFirstname")]
        public string SalesFirstname { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "salesLastname")]
        public string SalesLastname { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "salesEmail")]
        public string SalesEmail { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "salesName")]
        public string SalesName { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "isInlineVat")]
        public bool IsInlineVat { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "isInlineDiscount")]
        public bool IsInlineDiscount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "resetTransactionId")]
        public long ResetTransactionId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "documentSerialNoPrefix")]
        public long? DocumentSerialNoPrefix { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "archived")]
        public bool Archived { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "runningNumberType")]
        public int RunningNumberType { get; set; }

        /// <summary>
        /// These JSON names spell "inLine" with a capital L, while the flags above use "isInline".
        /// Code that reads stored fields by name must use each spelling exactly as written.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "inLineVatValue")]
        public decimal InLineVatValue { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "inLineDiscountValue")]
        public decimal InLineDiscountValue { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "ruleCompileStatus")]
        public bool RuleCompileStatus { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "remainingCollected")]
        public decimal RemainingCollected { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "remainingCollectedType")]
        public int RemainingCollectedType { get; set; }

        /// <summary>
        /// IsForeignCurrency is stored separately from ForeignCurrency, the exchange rates and the
        /// foreign amounts. Nothing here checks that they agree, so the flag can be false while
        /// those fields still hold values.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isForeignCurrency")]
        public bool IsForeignCurrency { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "foreignCurrency")]
        public Currency? ForeignCurrency { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "exchangeRate")]
        public decimal? ExchangeRate { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "foreignValue")]
        public decimal? ForeignValue { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "exchangeRateCollected")]
        public decimal? ExchangeRateCollected { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "foreignCollected")]
        public decimal? ForeignCollected { get; set; }

        /// <summary>
        /// Serialized as "eTaxEmailStatus", starting with a lowercase e, so stored-field lookups
        /// must use that casing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "eTaxEmailStatus")]
        public int ETaxEmailStatus { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "exemptAmount")]
        public decimal ExemptAmount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "vatableAmount")]
        public decimal VatableAmount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "totalAfterDiscount")]
        public decimal TotalAfterDiscount { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "suggestions")]
        public List<string> Suggestions { get; set; }

        /// <summary>
        /// Reference is a free string, separate from the structured links kept in the
        /// ReferencedToMe and ReferencedByMe lists.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "reference")]
        public string Reference { get; set; }

        /// <summary>
        /// List of Document that this Document is Reference To.
        /// (Use for Child Document to Parent Document)
        /// eg. Invoice has many Billing Note as Parent (Aggregate Root), 
        /// Invoice is Referenced To Billing Note (Parent), 
        /// Billing Note is Referenced By Invoice (Children.)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "referencedToMe")]
        public List<DocumentReferenceESModel> ReferencedToMe { get; set; }

        /// <summary>
        /// Me contained into those documents.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "referencedByMe")]
        public List<DocumentReferenceESModel> ReferencedByMe { get; set; }
    }
}
