/*
 * Declares a flat contract for a searchable document record built on IESModel. It combines
 * identifiers, approval and publication state, contact details, amounts, payment details,
 * foreign-currency values and reference links. Every member is a read-write property, so any code
 * that holds the contract can change any value. Optional values use nullable types, so a missing
 * value stays distinct from zero or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch.Interfaces.Models
{
    public interface IESDocumentModel : IESModel
    {
        #region Properties

        long DocumentId { get; set; }

        /// <summary>
        /// This string identifier is a separate member from the numeric DocumentId, and nothing in
        /// the contract links the two.
        /// </summary>
        string MongoDocumentId { get; set; }

        DocumentTypes DocumentType { get; set; }

        string DocumentSerial { get; set; }

        string Remarks { get; set; }

        int Status { get; set; }

        bool Published { get; set; }

        bool Approved { get; set; }

        string ApprovedBy { get; set; }

        long ApprovedByClientId { get; set; }

        string ApprovedImageUrl { get; set; }

        long CreatedBy { get; set; }

        /// <summary>
        /// These dates are non-nullable, so an unset value reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        DateTime CreatedOn { get; set; }

        DateTime ModifiedOn { get; set; }

        DateTime PublishedOn { get; set; }

        DateTime DocumentDate { get; set; }

        long ContactId { get; set; }

        string ContactCode { get; set; }

        string ContactName { get; set; }

        string ContactTaxId { get; set; }

        string ContactBranch { get; set; }

        string ContactEmail { get; set; }

        decimal Value { get; set; }

        decimal Collected { get; set; }

        decimal Outstanding { get; set; }

        string ProjectName { get; set; }

        decimal WithHeld { get; set; }

        /// <summary>
        /// These dates are nullable, unlike the dates above, so callers must handle null before
        /// using them.
        /// </summary>
        DateTime? DueDate { get; set; }

        DateTime? ExpectedDate { get; set; }

        DateTime? BillingDate { get; set; }

        /// <summary>
        /// This is a nullable int and a separate member from the decimal WithHeld amount.
        /// </summary>
        int? Withholding { get; set; }

        decimal? Charge { get; set; }

        string Bank { get; set; }

        string BankAccountNumber { get; set; }

        string CheckNumber { get; set; }

        decimal? Tax { get; set; }

        string TransferBankId { get; set; }

        string CheckBankId { get; set; }

        int MethodPayment { get; set; }

        int VatRate { get; set; }

        decimal VatValue { get; set; }

        decimal NonVatValue { get; set; }

        DateTime? PaymentDate { get; set; }

        string PaymentRemarks { get; set; }

        DateTime? CheckDatePaid { get; set; }

        bool IsDelete { get; set; }

        string InternalNotes { get; set; }

        bool IsVatInclusive { get; set; }

        decimal RoundingAdjustment { get; set; }

        long? SalesId { get; set; }

        string SalesName { get; set; }

        string SalesFirstname { get; set; }

        string SalesLastname { get; set; }

        string SalesEmail { get; set; }

        bool IsInlineVat { get; set; }

        bool IsInlineDiscount { get; set; }

        long ResetTransactionId { get; set; }

        /// <summary>
        /// This prefix is a nullable long, while DocumentSerial itself is a string.
        /// </summary>
        long? DocumentSerialNoPrefix { get; set; }

        bool Archived { get; set; }

        int RunningNumberType { get; set; }

        decimal InLineVatValue { get; set; }

        decimal InLineDiscountValue { get; set; }

        bool RuleCompileStatus { get; set; }

        decimal RemainingCollected { get; set; }

        int RemainingCollectedType { get; set; }

        /// <summary>
        /// The flag is independent of the nullable currency, rate and foreign-amount members below,
        /// so the contract does not enforce that they agree.
        /// </summary>
        bool IsForeignCurrency { get; set; }

        Currency? ForeignCurrency { get; set; }

        decimal? ExchangeRate { get; set; }

        decimal? ForeignValue { get; set; }

        decimal? ExchangeRateCollected { get; set; }

        decimal? ForeignCollected { get; set; }

        int ETaxEmailStatus { get; set; }

        decimal ExemptAmount { get; set; }

        decimal VatableAmount { get; set; }

        decimal TotalAfterDiscount { get; set; }

        /// <summary>
        /// A list property may be null unless the implementer initializes it, so callers should
        /// check before they enumerate it.
        /// </summary>
        List<string> Suggestions { get; set; }

        string Reference { get; set; }

        /// <summary>
        /// These two lists hold the same reference model type, one for each direction of a link.
        /// </summary>
        List<DocumentReferenceESModel> ReferencedToMe { get; set; }

        List<DocumentReferenceESModel> ReferencedByMe { get; set; }

        #endregion
    }
}
