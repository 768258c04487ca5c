/*
 * Plain data holder that pairs one labelled phone number with the contact's display name, folder
 * name, store and entry identifiers and OWA link; it has no behaviour of its own.
 */
using Microsoft.Exchange.WebServices.Data;
using System.Web;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Exceptions;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    public class ExchangeContactPhoneRecord
    {
        public string DisplayName { get; set; }
        public string FolderName { get; set; }
        public string StoreId { get; set; }
        public string EntryId { get; set; }
        public string OwaUrl { get; set; }
        public string PhoneLabel { get; set; }
        public string PhoneNumber { get; set; }
    }
}
