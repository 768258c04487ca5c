// Stand-in for the EWS Managed API (not served by NuGet): contacts of the mailbox file.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum PhoneNumberKey
    {
        AssistantPhone,
        BusinessFax,
        BusinessPhone,
        BusinessPhone2,
        Callback,
        CarPhone,
        CompanyMainPhone,
        HomeFax,
        HomePhone,
        HomePhone2,
        Isdn,
        MobilePhone,
        OtherFax,
        OtherTelephone,
        Pager,
        PrimaryPhone,
        RadioPhone,
        Telex,
        TtyTddPhone
    }

    public class PhoneNumberDictionary : Dictionary<PhoneNumberKey, string>
    {
        public bool Contains(PhoneNumberKey Key)
        {
            return ContainsKey(Key);
        }
    }

    public class ItemId
    {
        public string UniqueId { get; internal set; }
    }

    public class CompleteName
    {
        public string FullName { get; internal set; }
    }

    public class Item
    {
        internal ExchangeService Service { get; set; }
        internal byte[] StoreEntryId { get; set; }

        public ItemId Id { get; internal set; }
        public string WebClientReadFormQueryString
        {
            get { return "?ItemID=" + HttpUtility.UrlEncode(Id.UniqueId) + "&exvsurl=1&viewmodel=ReadMessageItem"; }
        }

        // Gives the store's entry id, and the item's MAPI entry id (tag 0x0FFF): the bytes of its id.
        public bool TryGetProperty<T>(PropertyDefinitionBase PropertyDefinition, out T Value)
        {
            object value = null;
            if (PropertyDefinition == ItemSchema.StoreEntryId) value = StoreEntryId;
            else if ((PropertyDefinition as ExtendedPropertyDefinition)?.Tag == 0x0FFF) value = Encoding.UTF8.GetBytes(Id.UniqueId);
            Value = value is T ? (T)value : default(T);
            return value is T;
        }

        /// <summary>
        /// The property set is ignored and nothing is fetched; this stub only checks the
        /// connection. The real method loads the listed properties from the server.
        /// </summary>
        public void Load(PropertySet PropertySet)
        {
            Service.Read();
        }
    }

    public class Contact : Item
    {
        [JsonProperty] internal string FullName { get; set; }

        public string CompanyName { get; set; }
        public PhoneNumberDictionary PhoneNumbers { get; } = new PhoneNumberDictionary();
        public CompleteName CompleteName
        {
            get { return FullName == null ? null : new CompleteName { FullName = FullName }; }
        }

        /// <summary>
        /// Here an unknown id throws InvalidOperationException from First, while the real Bind
        /// fails with a service response error.
        /// </summary>
        public static Contact Bind(ExchangeService Service, ItemId Id)
        {
            return Service.ReadFolders().SelectMany(f => f.Contacts).First(c => c.Id.UniqueId == Id.UniqueId);
        }
    }
}
