/*
 * Eight named values, 0 to 7 in order; Quotation is the default.
 */
namespace Dallanix.Elasticsearch
{
    public enum DocumentTypes
    {
        Quotation,
        BillingNote,
        Invoice,
        Receipt,
        PurchaseOrder,
        Purchase,
        CreditNote,
        DebitNote
    }
}
