/*
 * Holds per-company pairs of counts, each with a ready flag, for products, contacts and documents.
 * It also keeps older per-document-type items that are marked obsolete in favour of the single
 * Document item.
 */
using Dallanix.Elasticsearch.Interfaces.Models;
using System;

namespace Dallanix.Elasticsearch
{
    public class IntegrityCheckESModel : ESModel, IESModel
    {
        /// <summary>
        /// Every item, obsolete ones included, is created here, so none is null after construction.
        /// Newtonsoft then overwrites only the items present in the JSON.
        /// </summary>
        public IntegrityCheckESModel()
        {
            product = new IntegrityCheckItem();
            contact = new IntegrityCheckItem();

            Document = new IntegrityCheckItem();

            quotation = new IntegrityCheckItem();
            billingNote = new IntegrityCheckItem();
            invoice = new IntegrityCheckItem();
            receipt = new IntegrityCheckItem();
            purchaseOrder = new IntegrityCheckItem();
            purchase = new IntegrityCheckItem();
            creditNote = new IntegrityCheckItem();
            debitNote = new IntegrityCheckItem();
        }

        public long CompanyId { get; set; }

        public IntegrityCheckItem product { get; set; }

        public IntegrityCheckItem contact { get; set; }

        /// <summary>
        /// Only Document has an explicit JSON name. The other items use their property names as
        /// written, which are already lowercase.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("document")]
        public IntegrityCheckItem Document { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem quotation { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem billingNote { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem invoice { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem receipt { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem purchaseOrder { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem purchase { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem creditNote { get; set; }

        [Obsolete("use Document instead.")]
        public IntegrityCheckItem debitNote { get; set; }
    }

    /// <summary>
    /// The two counts and the flag are plain stored values. ready is not worked out from eSCount
    /// and sqlCount here.
    /// </summary>
    public class IntegrityCheckItem
    {
        public int eSCount { get; set; }

        public int sqlCount { get; set; }

        public bool ready { get; set; }
    }
}
