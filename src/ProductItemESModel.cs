/*
 * Carries one product line as a flat record: identity and codes, names in two forms with
 * suggestion terms, unit price, quantity, discount and VAT figures, stock flags, buy and sell
 * account ids, then expense account details and the fields of a source document. It holds only
 * auto-properties, so no value is checked or derived here, and totals are stored as given rather
 * than worked out from price and quantity.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dallanix.Elasticsearch
{
    public class ProductItemESModel
    {
        /// <summary>
        /// Nullable, so an unset id stays null rather than reading as zero.
        /// </summary>
        public long? Id { get; set; }
        public int No { get; set; }
        public String ProductCode { get; set; }
        public String BarCode { get; set; }
        public String Name { get; set; }
        public String Nameth { get; set; }
        /// <summary>
        /// Null unless assigned, because the property has no initializer.
        /// </summary>
        public List<String> Suggest { get; set; }
        public String Description { get; set; }
        public decimal PricePerUnit { get; set; }
        public decimal Quantity { get; set; }
        public decimal DiscountPerItem { get; set; }
        public decimal DiscountPerItemValue { get; set; }
        public decimal InlineVatValue { get; set; }
        public Boolean IsVat { get; set; }
        public Int32 VatRate { get; set; }
        public ProductTypes Type { get; set; }
        public ProductDiscountTypes ProductDiscountTypes { get; set; }
        public Int32 UnitId { get; set; }
        public string UnitName { get; set; }
        public Int32 UnitAmount { get; set; }
        public decimal Total { get; set; }
        public Boolean HasStock { get; set; }
        public Boolean AllowOverSold { get; set; }
        public Boolean IsBroughtForward { get; set; }
        public Boolean OutOfScopeVat { get; set; }
        public decimal OriginalPrice { get; set; }
        public decimal OriginalPriceWithVat { get; set; }
        public ProductTypes OriginalType { get; set; }
        public long BuyChartOfAccountId { get; set; }
        public long SellChartOfAccountId { get; set; }

        //ChartOfAccount Credit
        public string ExpenseDescription { get; set; }
        /// <summary>
        /// The expense ids and system code are nullable, but the debit and credit category ints are
        /// not, so a record with no expense accounts still reads category 0.
        /// </summary>
        public long? ExpenseCategoryId { get; set; }
        public string ExpenseCategoryNameLocal { get; set; }
        public string ExpenseCategoryNameForeign { get; set; }
        public int? ExpenseSystemCode { get; set; }
        public long? ExpenseDebitId { get; set; }
        public int ExpenseDebitCategory { get; set; }
        public string ExpenseDebitCode { get; set; }
        public string ExpenseDebitNameLocal { get; set; }
        public string ExpenseDebitNameForeign { get; set; }
        public long? ExpenseCreditId { get; set; }
        public int ExpenseCreditCategory { get; set; }
        public string ExpenseCreditCode { get; set; }
        public string ExpenseCreditNameLocal { get; set; }
        public string ExpenseCreditNameForeign { get; set; }
        public string ExpenseChartOfAccountNameCredit { get; set; }

        //Document
        public long? DocumentId { get; set; }
        public int? DocumentType { get; set; }
        public string DocumentSerial { get; set; }
        public DateTime? DocumentPublishedOn { get; set; }
        public DateTime? DocumentDuedate { get; set; }
        /// <summary>
        /// Holds the total as text beside the decimal DocumentGrandTotal, and nothing here keeps
        /// the two in step.
        /// </summary>
        public string TotalString { get; set; }//string decimal
        public decimal? DocumentGrandTotal { get; set; }
        public string Remarks { get; set; }

        //PurchaseReceipt
        public bool returnStock { get; set; }

    }
    
}
