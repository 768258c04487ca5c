/*
 * Reads phone numbers from the default Contacts folder of the configured account through Exchange
 * Web Services and turns each number into one flat record. DatasourceInitialize must run first: it
 * validates the JSON settings, connects by a fixed URL or by autodiscover, and computes the store
 * id once. DatasourcePrepareForRead then resets the paging state and binds the folder. Repeated
 * DatasourceReadNextData calls fetch pages of at most 1000 items, expand them into
 * ExchangeContactPhoneRecord objects held in a buffer, and hand out slices of the requested size
 * until both the server and the buffer are empty.
 */
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using Support = BravaLor.Datasources.RUS2015.Support;
using Interface = BravaLor.Datasources.RUS2015.Interface;
using System.Collections;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    /// <summary>
    /// Exchange datasource for a single folder; the fields below carry the connection and the
    /// paging state from one call to the next.
    /// </summary>
    public class ExchangeWebservicesDatasource : DatasourceBase, Interface.IDatasource
    {
        private ExchangeWebservicesSettings _settings;
        /// <summary>
        /// Set only by DatasourceInitialize and cleared by DatasourceFinalize; every read path
        /// needs it.
        /// </summary>
        private ExchangeService _service;
        /// <summary>
        /// Bound lazily, the first time the total count is requested or a read is prepared.
        /// </summary>
        private ContactsFolder _contactsFolder;
        /// <summary>
        /// Computed once per initialization and copied into every record; it is an empty string
        /// when autodiscover could not supply it.
        /// </summary>
        private String _storeId;
        /// <summary>
        /// Server-side item offset of the next page to request.
        /// </summary>
        private int _offset;
        private bool _moreAvailable;
        /// <summary>
        /// Records that have been read but not yet returned, because one contact can yield more
        /// records than the caller asked for.
        /// </summary>
        private List<ExchangeContactPhoneRecord> _readContactPhoneRecords;
 
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
				// A null or empty JSON string deserializes to null and fails the next check.
				_settings = JsonConvert.DeserializeObject<ExchangeWebservicesSettings>(JsonDatasourceSettings);
				
				if (_settings == null)
				{
					throw new ArgumentException("Invalid Exchange Web services settings.");
				}
				if (string.IsNullOrEmpty(_settings.UserName))
				{
					throw new ArgumentNullException("UserName");
				}
				if (string.IsNullOrEmpty(_settings.Password))
				{
					throw new ArgumentNullException("Password");
				}

				_service = new ExchangeService(ExchangeVersion.Exchange2010_SP2) { Credentials = new WebCredentials(_settings.UserName, _settings.Password) };
				try
				{
					// An explicit Url wins. Otherwise autodiscover runs, and it follows
					// redirections only when redirectionUrlValidationCallback accepts them.
					if (!string.IsNullOrEmpty(_settings.Url)) _service.Url = new Uri(_settings.Url); else _service.AutodiscoverUrl(_settings.UserName, redirectionUrlValidationCallback);
					// The resolved endpoint is written back into the settings, so the JSON
					// returned below carries it even when autodiscover found it.
					_settings.Url = _service.Url.ToString();
					fireLog(DatasourceLogLevel.Information, $"Exchange service endpoint initialized at Url={_settings.Url}");
					// Must come after the URL is set, because GetStoreObjectEntryID takes its host
					// from _service.Url. It catches its own errors and returns "" instead of
					// throwing.
					_storeId = GetStoreObjectEntryID(_settings.UserName);
				}
				catch (Exception ex)
				{
					fireLog(DatasourceLogLevel.Error, ex.Message);
					// Any failure, including a malformed Url, ends up as this exception; the
					// original message is only logged.
					throw new AuthenticationFailedException("Unable to connect to Exchange Webservices");
				}
				return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<Support.DatasourceField> DatasourceAutoCreateFields()
        {
            var result = new List<Support.DatasourceField>();
            result.Add(new Support.DatasourceField { FieldLabel = "DisplayName", FieldType = Support.DatasourceFieldType.Name, Identifier = "DisplayName" });
            result.Add(new Support.DatasourceField { FieldLabel = "StoreId", FieldType = Support.DatasourceFieldType.String, Identifier = "StoreId" });
            result.Add(new Support.DatasourceField { FieldLabel = "EntryId", FieldType = Support.DatasourceFieldType.String, Identifier = "EntryId" });
            result.Add(new Support.DatasourceField { FieldLabel = "OwaUrl", FieldType = Support.DatasourceFieldType.String, Identifier = "OwaUrl" });
            result.Add(new Support.DatasourceField { FieldLabel = "PhoneLabel", FieldType = Support.DatasourceFieldType.String, Identifier = "PhoneLabel" });
            result.Add(new Support.DatasourceField { FieldLabel = "PhoneNumber", FieldType = Support.DatasourceFieldType.Phone, Identifier = "PhoneNumber" });

            return result;
        }

        /// <summary>
        /// Binds the folder on first use and reports the item count stored on the folder, which
        /// counts items rather than phone records.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            if (_contactsFolder == null) bindToContactsFolder();
            return _contactsFolder.TotalCount;
        }

        protected override void DatasourcePrepareForRead()
        {
            // Reset so the same instance can be read again from the start.
            this.FinishedReading = false;
            _offset = 0;
            _moreAvailable = true;
            _readContactPhoneRecords = new List<ExchangeContactPhoneRecord>();
            if (_contactsFolder == null) bindToContactsFolder();            
        }
        /// <summary>
        /// Keeps fetching server pages until the buffer holds at least Portion records or the
        /// server reports no more items, then returns at most Portion of them.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (_moreAvailable && _readContactPhoneRecords.Count < Portion)
            {
                int pageSize;
                // The page size is capped at 1000 items, then shrunk to the folder's count when
                // that is smaller and non-zero. For example, Portion 2500 with 40 items gives 40,
                // and Portion 200 with an empty folder stays 200.
                if(Portion >= 1000) { pageSize = 1000; } else { pageSize = Portion; }
                pageSize = (0 < _contactsFolder.TotalCount && _contactsFolder.TotalCount < pageSize) ? _contactsFolder.TotalCount : pageSize;
                var view = new ItemView(pageSize);
                view.Offset = _offset;

                var propertySet = new PropertySet(BasePropertySet.FirstClassProperties);
                // The same extended property is requested in the view and passed to getHexEntryId,
                // which reads it back from each contact.
                var mapiExtPropDef = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
                propertySet.Add(ItemSchema.StoreEntryId);
                propertySet.Add(mapiExtPropDef);
                view.PropertySet = propertySet;

                FindItemsResults<Item> listItem = _service.FindItems(WellKnownFolderName.Contacts, view);
                fireLog(DatasourceLogLevel.Information, $"Found Items: {listItem.TotalCount}");
                // The progress counter starts at the page offset, so the reported position is
                // absolute within the folder.
                int i = _offset;
                foreach (var item in listItem)
                {
                    if (item is Contact contact)
                    {
                        var hexEntryId = getHexEntryId(contact, mapiExtPropDef);
                        fireLog(DatasourceLogLevel.Debug, "Retreive contact hexEntryId");
                        // This binds the contact again, so each contact costs one more server
                        // round trip.
                        var owaUrl = getOWAURLFromContact(contact);

                        // One record is created per phone key that holds a non-empty number; a
                        // contact with three numbers gives three records, and one with none gives
                        // nothing.
                        foreach (PhoneNumberKey phoneLabel in Enum.GetValues(typeof(PhoneNumberKey)))
                        {
                            if (contact.PhoneNumbers.Contains(phoneLabel))
                            {
                                var phoneNumber = contact.PhoneNumbers[phoneLabel];
                                if (!string.IsNullOrEmpty(phoneNumber))
                                {
                                    // The display name falls back to the company name when
                                    // CompleteName or its FullName is null.
                                    ExchangeContactPhoneRecord phoneRecord = new ExchangeContactPhoneRecord{ DisplayName = contact.CompleteName?.FullName ?? contact.CompanyName, FolderName = _contactsFolder.DisplayName, EntryId = hexEntryId, StoreId = _storeId, PhoneLabel = phoneLabel.ToString(), PhoneNumber = phoneNumber, OwaUrl = owaUrl };

                                    _readContactPhoneRecords.Add(phoneRecord);
                                }
                            }
                        }
                    }
                    else
                    {
                        fireLog(DatasourceLogLevel.Warning, $"Item is a Contact, but a {item.GetType()}");
                    }
                    
                    // Every item advances the progress, including items that are not contacts.
                    fireProgressInfo("Read contact item", ++i, listItem.TotalCount);
                }
                _moreAvailable = listItem.MoreAvailable;
                // NextPageOffset is read only when more items exist.
                if (_moreAvailable) _offset = listItem.NextPageOffset.Value;
                fireProgressInfo("Read from contacts folder", _offset, _contactsFolder.TotalCount);
            } 
            int readContactPhoneRecordsCount = _readContactPhoneRecords.Count;
                        int requestedRecordsCount = Portion;
                        // Hands out min(buffer, Portion) records. For example, a buffer of 37 and
                        // Portion 25 returns 25 and keeps 12; a later call after the last page
                        // returns those 12.
                        if (readContactPhoneRecordsCount < Portion) { requestedRecordsCount = readContactPhoneRecordsCount; }
                        var batch = _readContactPhoneRecords.GetRange(0, requestedRecordsCount);
                        _readContactPhoneRecords.RemoveRange(0, requestedRecordsCount);

                        // Reading ends only when the server has no more items and the buffer has
                        // been drained.
                        if (!_moreAvailable && _readContactPhoneRecords.Count == 0) this.FinishedReading = true;
                        return batch;
        }
        protected override void DatasourceFinalize()
        {
            // After this, a new DatasourcePrepareForRead throws InvalidOperationException from
            // bindToContactsFolder until DatasourceInitialize runs again.
            if (_contactsFolder != null) _contactsFolder = null;
            if (_service != null ) _service = null;
        }

        private void bindToContactsFolder()
        {
            if (_service != null)
            {
                fireProgressInfo("Bind to Contacts folder");
                // Only the id, display name and total count are loaded; the name fills FolderName
                // in the records and the count drives paging and progress.
                _contactsFolder = ContactsFolder.Bind(_service, WellKnownFolderName.Contacts, new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[] { FolderSchema.DisplayName, FolderSchema.TotalCount }));
            }
            else
            {
                throw new InvalidOperationException("Exchange service is not initialized.");
            }
        }

        private FindItemsResults<Item> readContactItems(int Offset)
        {
            int pageSize = (0 < _contactsFolder.TotalCount && _contactsFolder.TotalCount < 1000) ? _contactsFolder.TotalCount : 1000;
            var view = new ItemView(pageSize);
            view.Offset = Offset;

            var propertySet = new PropertySet(BasePropertySet.FirstClassProperties);
            var mapiExtPropDef = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
            propertySet.Add(ItemSchema.StoreEntryId);
            propertySet.Add(mapiExtPropDef);

            view.PropertySet = propertySet;
            return _service.FindItems(WellKnownFolderName.Contacts, view);
        }

        /// <summary>
        /// Returns the binary property as upper-case hex without separators. For example, bytes 0A
        /// 1B give "0A1B"; the result is "" when the contact lacks the property.
        /// </summary>
        private string getHexEntryId(Contact contact, ExtendedPropertyDefinition mapiPropertyEntryId)
        {
            fireLog(DatasourceLogLevel.Debug, "Retrieve contact mapiPropertyEntryId");
            byte[] mapiPropertyEntryIdValue = null;
            var hexEntryId = "";
            if (contact.TryGetProperty(mapiPropertyEntryId, out mapiPropertyEntryIdValue))
            {
                hexEntryId = BitConverter.ToString(mapiPropertyEntryIdValue).Replace("-", "");
                fireLog(DatasourceLogLevel.Debug, $"mapiPropertyEntryId converted to HexEntryId={hexEntryId}");
            }
            return hexEntryId;
        }

        /// <summary>
        /// Builds an Outlook on the web link for the contact from the scheme and host of the EWS
        /// endpoint plus a read-form query string.
        /// </summary>
        private string getOWAURLFromContact(Contact contact)
        {
            ExchangeServerInfo serverInfo = _service.ServerInfo;
            string webClientReadFormQueryString = string.Empty;
            string uniqueId = contact.Id.UniqueId;
            string owaReadAccessUrl = string.Empty;
            Contact contactOWA = Contact.Bind(_service, contact.Id);
            contactOWA.Load(new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[] { ItemSchema.WebClientReadFormQueryString }));
            // Only for major version 15 with both build numbers below these limits is the query
            // string assembled by hand from the URL-encoded unique id. Every other server uses the
            // value it returns itself.
            if (serverInfo.MajorVersion == 15 && serverInfo.MajorBuildNumber < 775 && serverInfo.MinorBuildNumber < 9)
            { 
                webClientReadFormQueryString = String.Format("#viewmodel=_y.$Ep&ItemID={0}", HttpUtility.UrlEncode(uniqueId, System.Text.Encoding.UTF8));
            }
            else
            { 
                webClientReadFormQueryString = contactOWA.WebClientReadFormQueryString;
            }
            Uri endpoint = _service.Url;
            owaReadAccessUrl = String.Format("{0}://{1}/owa/{2}", endpoint.Scheme, endpoint.Host, webClientReadFormQueryString);
            fireLog(DatasourceLogLevel.Debug, $"owaReadAccessUrl={owaReadAccessUrl}");
            return owaReadAccessUrl;
        }
        /// <summary>
        /// Accepts a redirection only when it is an absolute URL with the https scheme. A null,
        /// relative or http URL returns false.
        /// </summary>
        private bool redirectionUrlValidationCallback(string redirectionUrl)
        {
            Uri redirectionUri;
            if (!string.IsNullOrEmpty(redirectionUrl) && Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri))
            {
                return string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
        #region GetStoreIdInHex
        /// <summary>
        /// Asks autodiscover for the user's DN and internal RPC server and combines them with fixed
        /// hex header constants into a store entry id string.
        /// </summary>
        private string GetStoreObjectEntryID(string UserName) 
        {
            string storeObjectEntryId = "";
            try
            {
                AutodiscoverService autodiscoverService = new AutodiscoverService(_service.Url.Authority, ExchangeVersion.Exchange2013);
                autodiscoverService.Credentials = _service.Credentials;
                autodiscoverService.EnableScpLookup = false;
                autodiscoverService.RedirectionUrlValidationCallback = redirectionUrlValidationCallback;
                // Reuses the EWS credentials and sends them up front; SCP lookup is off, so only
                // the endpoint's host is queried.
                autodiscoverService.PreAuthenticate = true;
                autodiscoverService.KeepAlive = false;
                GetUserSettingsResponse response = autodiscoverService.GetUserSettings(UserName, UserSettingName.UserDN, UserSettingName.InternalRpcClientServer);
                // Both requested settings must come back; otherwise the id stays "".
                if (response.Settings.Count >= 2)
                {
                    string userDn = (string)response.Settings[UserSettingName.UserDN];
                    string rpcClientServer = (string)response.Settings[UserSettingName.InternalRpcClientServer];

                    const string flagsHex = "00000000";
                    const string providerUidHex = "38A1BB1005E5101AA1BB08002B2A56C2";
                    const string versionHex = "0000";
                    const string dllFileNameHex = "454D534D44422E444C4C00000000";
                    const string wrappedFlagsHex = "00000000";
                    const string wrappedProviderUidHex = "1B55FA20AA6611CD9BC800AA002FC45A";
                    const string wrappedTypeHex = "0C000000";

                    // Each string is hex-encoded and followed by "00", which gives it a
                    // terminating zero byte.
                    storeObjectEntryId = flagsHex + providerUidHex + versionHex + dllFileNameHex + wrappedFlagsHex + wrappedProviderUidHex + wrappedTypeHex + StringToHex(rpcClientServer) + "00" + StringToHex(userDn) + "00";
                }
            }  catch (AutodiscoverLocalException ex) {
                storeObjectEntryId = "";
                fireLog(DatasourceLogLevel.Warning, "AutodiscoverLocalException in GetStoreId() Message=" + ex.Message);

            }
            catch (Exception ex)
            {
                storeObjectEntryId = "";
                fireLog(DatasourceLogLevel.Warning, "Exception in GetStoreId() Message=" + ex.Message);
            }
            return storeObjectEntryId;
        }
        /// <summary>
        /// Writes each character's code as lower-case hex padded to at least two digits. For
        /// example, "ab" gives "6162".
        /// </summary>
        private static string StringToHex(string asciiString)
        {
            string strHex = "";
            foreach (char t in asciiString)
            {
                strHex += string.Format("{0:x2}", (int)t);
            }
            return strHex;
        }
        #endregion

    }
}
