/*
 * Flat contact record with identity, phone, mail, address, tax, branch and paging fields, and no
 * attributes or logic.
 */
using Nest;
using System;

namespace Dallanix.Elasticsearch.Models
{
    public class ContactBookESModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string LogoImage { get; set; }
        public string CompanyType { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string ContactPerson { get; set; }
        
        public string Fax { get; set; }
        public string AddressLocal { get; set; }
        public string AddressLocalLine2 { get; set; }
        public string AddressLocalLine3 { get; set; }
        public string TaxId { get; set; }
        /// <summary>
        /// Credit days are held as text, not a number, so a reader has to parse them.
        /// </summary>
        public string DefaultCreditDays { get; set; }
        public string ContactType { get; set; }
        public string Branch { get; set; }
        /// <summary>
        /// Not nullable, so a record built without setting it carries DateTime.MinValue.
        /// </summary>
        public DateTime Createdon { get; set; }
        public string Website { get; set; }
        public string Note { get; set; }
        public int Page { get; set; }

        public bool PushedRecord { get; set; }

    }
}
