/*
 * Holds one contact record in the JSON shape it is written to and read from a search index, with
 * field names set by Newtonsoft attributes. It extends ESModel, so the record's key in the index
 * is the inherited string Id, while CompanyId names the owning company. The constructor presets
 * only the contact group. Every other field starts at its type default until the caller or the
 * deserializer fills it. The static GetIndexPath turns a company id into index path text and uses
 * no instance state.
 */
using Dallanix.Elasticsearch.Interfaces.Models;
using Dallanix.Elasticsearch.Models;
using System;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch
{
    public class ContactESModel : ESModel, IESModel
    {
        /// <summary>
        /// Newtonsoft builds an instance through this parameterless constructor and then sets only
        /// the properties present in the JSON. So a stored contact with no contactGroup field comes
        /// back with ContactGroups.All rather than the enum's default value.
        /// </summary>
        public ContactESModel() : base()
        {
            ContactGroup = ContactGroups.All;
        }

        /// <summary>
        /// Include writes a null value as an explicit JSON null instead of dropping the field. On
        /// value types such as this long it has no effect, because they can never be null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("companyId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public long CompanyId { get; set; }

        [Newtonsoft.Json.JsonProperty("contactGroup", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ContactGroups ContactGroup { get; set; }

        [Newtonsoft.Json.JsonProperty("contactType", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ContactTypes ContactType { get; set; }

        /// <summary>
        /// The string fields from here on carry the same Include setting, so an unset code, name,
        /// address or phone is stored as null rather than left out of the JSON.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("contactCode", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string ContactCode { get; set; }

        [Newtonsoft.Json.JsonProperty("nameLocal", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string NameLocal { get; set; }

        [Newtonsoft.Json.JsonProperty("nameLocalStandard", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string NameLocalStandard { get; set; }

        [Newtonsoft.Json.JsonProperty("nameLocalICU", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string NameLocalICU { get; set; }

        [Newtonsoft.Json.JsonProperty("nameForeign", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string NameForeign { get; set; }

        [Newtonsoft.Json.JsonProperty("addressLocal", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string AddressLocal { get; set; }

        [Newtonsoft.Json.JsonProperty("addressLocalLine2", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string AddressLocalLine2 { get; set; }

        [Newtonsoft.Json.JsonProperty("addressLocalLine3", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string AddressLocalLine3 { get; set; }

        [Newtonsoft.Json.JsonProperty("addressForeign", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string AddressForeign { get; set; }

        [Newtonsoft.Json.JsonProperty("addressForeignLine2", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string AddressForeignLine2 { get; set; }

        [Newtonsoft.Json.JsonProperty("addressForeignLine3", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string AddressForeignLine3 { get; set; }

        [Newtonsoft.Json.JsonProperty("zipCode", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string ZipCode { get; set; }

        [Newtonsoft.Json.JsonProperty("companyTaxId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string CompanyTaxId { get; set; }

        [Newtonsoft.Json.JsonProperty("branch", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Branch { get; set; }

        [Newtonsoft.Json.JsonProperty("branchCode", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string BranchCode { get; set; }

        /// <summary>
        /// A plain int, so a contact with no credit terms serializes as 0, not null, and a stored 0
        /// cannot be told apart from a missing value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("defaultCreditDays", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public int DefaultCreditDays { get; set; }

        [Newtonsoft.Json.JsonProperty("contactPerson", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string ContactPerson { get; set; }

        [Newtonsoft.Json.JsonProperty("email", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Email { get; set; }

        [Newtonsoft.Json.JsonProperty("phone2", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Phone2 { get; set; }

        [Newtonsoft.Json.JsonProperty("phone1", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Phone1 { get; set; }

        [Newtonsoft.Json.JsonProperty("fax", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Fax { get; set; }

        [Newtonsoft.Json.JsonProperty("website", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Website { get; set; }

        [Newtonsoft.Json.JsonProperty("shippingAddress", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string ShippingAddress { get; set; }

        [Newtonsoft.Json.JsonProperty("remarks", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Remarks { get; set; }

        [Newtonsoft.Json.JsonProperty("internalNotes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string InternalNotes { get; set; }

        /// <summary>
        /// BankId is a non-nullable int and reads 0 when no bank is set. BankAccountType below is
        /// nullable and is written as null in that case.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("bankId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public int BankId { get; set; }

        [Newtonsoft.Json.JsonProperty("bankBranch", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string BankBranch { get; set; }

        [Newtonsoft.Json.JsonProperty("bankAccountNumber", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string BankAccountNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("bankAccountType", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public BankAccountType? BankAccountType { get; set; }

        /// <summary>
        /// The last three properties have no NullValueHandling setting, so whether their nulls are
        /// written depends on the serializer's own settings. The constructor does not create the
        /// lists, so Suggest and Media are null, not empty, until assigned.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("suggest")]
        public List<string> Suggest { get; set; }

        [Newtonsoft.Json.JsonProperty("galleryId")]
        public long? GalleryId { get; set; }

        [Newtonsoft.Json.JsonProperty("media")]
        public List<MediaESModel> Media { get; set; }

        /// <summary>
        /// Get ES Index file path
        /// </summary>
        /// <param name="companyId">Client Owner of file index</param>
        /// <returns>Path in index catalog</returns>
        public static string GetIndexPath(long companyId)
        {
            // Returns the id's decimal text with nothing added; for example, companyId 42 gives
            // "42". ProductESModel.GetIndexPath builds the same text for the same company.
            return companyId.ToString();
        }
    }
}
