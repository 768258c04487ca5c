/*
 * Connects to Exchange Web Services and reads contacts from the mailbox's Contacts folder tree in
 * fixed-size portions. A subclass calls InitializeEWS first, which sets the endpoint from the
 * configured Url or by autodiscover and computes the mailbox store id. It then calls
 * GetContactFolders, and for each folder InitializeFolder followed by repeated
 * ReadNextContactsFromFolder calls until FinishedFolder is true, and finally FinalizeEWS. The
 * paging fields are shared and reset per folder, so only one folder can be read at a time. The
 * Get* helpers turn a contact's binary properties into hex strings and build its OWA read URL.
 */
using BravaLor.Datasources.ExchangeWebServices.RUS2015;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    public abstract class ExchangeWebservicesContactsDatasourceBase : DatasourceBase, IDatasource
    {
        #region private variables
        private ExchangeWebservicesSettings _settings;
        private ExchangeService _service;
        private Folder _folder;
        /// <summary>
        /// Hex store id built by getStoreID during InitializeEWS; it stays empty when the
        /// autodiscover user settings call fails or returns fewer than two settings.
        /// </summary>
        private string _storeId;
        /// <summary>
        /// Server-side item offset for the next FindItems page in the current folder.
        /// </summary>
        private int _offset = 0;
        /// <summary>
        /// True once the server reports no more pages; buffered contacts may still be waiting in
        /// _contacts.
        /// </summary>
        private bool _finishedDownloading = false;
        /// <summary>
        /// True only when downloading is finished and the final portion has been handed out, i.e.
        /// the buffer has been drained.
        /// </summary>
        private bool _finishedReadingFolder = false;
        /// <summary>
        /// Buffer of contacts fetched from the server but not yet returned; it is null until
        /// InitializeFolder runs.
        /// </summary>
        private List<Contact> _contacts;
        #endregion

        public string StoreId
        {
            get { return _storeId; }
        }
        protected bool FinishedFolder
        {
            get { return _finishedReadingFolder; }
        }
        protected void InitializeEWS(ExchangeWebservicesSettings Settings)
        {
            // The same settings object is kept and later updated with the resolved Url, so a later
            // call with it skips autodiscover.
            _settings = Settings;
            //---------------------------------------------
            //Initialize Exchange Web Service endpoint
            //---------------------------------------------
            this._service = new ExchangeService(ExchangeVersion.Exchange2013);
            // Credentials must be set before AutodiscoverUrl and before getStoreID, which copies
            // them.
            this._service.Credentials = new WebCredentials(_settings.UserName, _settings.Password);
            try
            {
                fireLog(DatasourceLogLevel.Info, "Trying to initialize Exchange service endpoint");
                if (!string.IsNullOrEmpty(_settings.Url))
                    this._service.Url = new Uri(_settings.Url);
                else
                {
                    // Only https redirections are followed during autodiscover, as decided by
                    // redirectionUrlValidationCallback.
                    _service.AutodiscoverUrl(_settings.UserName, redirectionUrlValidationCallback);
                }
                //save value discovered from autodiscover
                _settings.Url = _service.Url.ToString();
                fireLog(DatasourceLogLevel.Info, $"Exchange service endpoint initialized at Url={_settings.Url}");
                // getStoreID swallows its own errors, so a failed store id lookup does not reach
                // the catch below and just leaves StoreId empty.
                _storeId = getStoreID(_settings.UserName);
            }
            catch(Exception ex)
            {
                // The original exception text is only logged; callers see a generic
                // AuthenticationFailedException for any endpoint, credential or autodiscover
                // failure.
                fireLog(DatasourceLogLevel.Error, ex.Message);
                throw new AuthenticationFailedException("Unable to connect to Exchange Webservices");
            }
        }
        protected void FinalizeEWS()
        {
            if (this._folder != null)
                this._folder = null;
            if (this._service != null)
                this._service = null;
        }
        protected List<Folder> GetContactFolders()
        {
            if (this._service != null)
            {
                List<Folder> foldersToSearch = new List<Folder>();
                // Open all contact folders, recursively
                foldersToSearch.AddRange(getFolders(WellKnownFolderName.Contacts));

                // The list holds the Contacts root first (only if it has items), then every
                // subfolder in depth-first order.
                return foldersToSearch;
            }
            else
                throw new InvalidOperationException("Initialize Exchange Webservices first");
        }
        /// <summary>
        /// Must be called before ReadNextContactsFromFolder for each folder, since it creates the
        /// buffer and resets the offset and both flags.
        /// </summary>
        protected void InitializeFolder(Folder Folder)
        {
            fireLog(DatasourceLogLevel.Debug, $"Initialize folder \"{Folder.DisplayName}\"");
            _folder = Folder;
            _offset = 0;
            _contacts = new List<Contact>();
            _finishedReadingFolder = false;
            _finishedDownloading = false;
        }
        /// <summary>
        /// Fills the buffer page by page until it holds at least Portion contacts or the server has
        /// no more, then returns and removes the first Portion. Example: Portion 50 and a 100-item
        /// view of contacts returns 50 and keeps 50. The next call fetches nothing, returns those
        /// 50 and sets FinishedFolder if downloading had ended.
        /// </summary>
        protected IEnumerable<Contact> ReadNextContactsFromFolder(int Portion, ItemView ItemView)
        {
            while (_contacts.Count < Portion && !_finishedDownloading)
            {
                // The caller's ItemView is mutated here, so its page size is reused while its
                // offset is overwritten on each pass.
                ItemView.Offset = this._offset;
                var results = _folder.FindItems(ItemView);

                // TotalCount is the folder's total item count, not the size of this page.
                fireLog(DatasourceLogLevel.Debug, $"Found Items: {results.TotalCount}");
                // Non-contact items such as distribution lists are dropped, so a page can add
                // fewer than its size.
                _contacts.AddRange(results.Where(i => i is Contact).Select(c => c as Contact));

                if (results.MoreAvailable)
                    _offset = results.NextPageOffset.Value;
                else
                    _finishedDownloading = true;
            }

            int count = this._contacts.Count;
            int records = Portion;
            // When more than Portion contacts are buffered the folder is not marked finished even
            // after downloading ends; a later call drains the rest.
            if (count <= Portion)
            {
                records = count;
                if (_finishedDownloading)
                    _finishedReadingFolder = true;
            }

            var portion = _contacts.GetRange(0, records);
            _contacts.RemoveRange(0, records);
            return portion;
        }
        /// <summary>
        /// Returns the contact's entry id as uppercase hex without separators, e.g. bytes 0A FF
        /// become "0AFF". It returns an empty string when the property is not present on the
        /// contact, so the caller must have loaded mapiEntryId.
        /// </summary>
        protected string GetContactEntryId(Contact contact, ExtendedPropertyDefinition mapiEntryId)
        {
            fireLog(DatasourceLogLevel.Usertrace, "Retrieve contact mapiEntryId");
            byte[] mapiPropertyEntryId = null;
            string HexEntryId = "";
            if (contact.TryGetProperty<byte[]>(mapiEntryId, out mapiPropertyEntryId))
            {
                HexEntryId = BitConverter.ToString(mapiPropertyEntryId).Replace("-", "");
                fireLog(DatasourceLogLevel.Usertrace, $"mapiPropertyEntryId converted to HexEntryId={HexEntryId}");
            }
            return HexEntryId;
        }
        /// <summary>
        /// Requires InitializeEWS to have run, since _service is used without a null check.
        /// </summary>
        protected string GetOwaUrl(Contact contact)
        {
            // Start Building OWA URL required for CTI dynamic URL    
            ExchangeServerInfo exchangeServerInfo = _service.ServerInfo;
            string urlQueryStringParams = string.Empty;
            string ItemID = contact.Id.UniqueId;
            string owaReadAccessUrl = String.Empty;
            Contact boundContact = Contact.Bind(_service, contact.Id);
            boundContact.Load(new PropertySet(BasePropertySet.IdOnly, ItemSchema.WebClientReadFormQueryString));

            // Exchange 2013 SP1 with any CU version (no SU yet)
            if (exchangeServerInfo.MajorVersion == 15 && exchangeServerInfo.MajorBuildNumber < 775 && exchangeServerInfo.MinorBuildNumber < 9)
            {
                // The item id is URL-encoded because EWS unique ids can contain characters such as
                // '+', '/' and '='.
                urlQueryStringParams = string.Format("#viewmodel=_y.$Ep&ItemID={0}", HttpUtility.UrlEncode(ItemID, System.Text.Encoding.UTF8));
                Uri owa = _service.Url;
                // The path keeps only the scheme and host of the EWS Url, so any port or path in
                // that Url is dropped.
                owaReadAccessUrl = string.Format("{0}://{1}/owa/{2}", owa.Scheme, owa.Host, urlQueryStringParams);
            }
            else
            {
                // For newer Exchange versions the server provides the read form query string.
                owaReadAccessUrl = boundContact.WebClientReadFormQueryString;
            }
            fireLog(DatasourceLogLevel.Usertrace, $"owaReadAccessUrl={owaReadAccessUrl}");
            return owaReadAccessUrl;
        }
        /// <summary>
        /// Same hex conversion as GetContactEntryId, applied to the item's StoreEntryId; it returns
        /// an empty string when the property is not available.
        /// </summary>
        protected string GetStoreId(Contact contact)
        {
            fireLog(DatasourceLogLevel.Usertrace, "Retrieve contact StoreEntryId");
            byte[] storeEntryId = null;

            string HexStoreId = "";
            if (contact.TryGetProperty<byte[]>(ItemSchema.StoreEntryId, out storeEntryId))
            {
                HexStoreId = BitConverter.ToString(storeEntryId).Replace("-", "");
                fireLog(DatasourceLogLevel.Usertrace, $"StoreEntryId converted to StoreId={HexStoreId}");
            }
            return HexStoreId;
        }
        private List<Folder> getFolders(WellKnownFolderName WellKnownFolderName)
        {
            //
            // Get folders contained within the given parent folder
            //
            List<Folder> foldersToSearch = new List<Folder>();
            // Page size for each FindFolders request; deeper levels reuse it.
            int pageSize = 10;
            Folder rootFolder = Folder.Bind(this._service, WellKnownFolderName);
            // An empty root is left out of the result, but its subfolders are still searched and
            // each one is included whether or not it has items.
            if (rootFolder.TotalCount > 0)
                foldersToSearch.Add(rootFolder);
            foldersToSearch.AddRange(getSubFolders(rootFolder, pageSize));
            return foldersToSearch;
        }
        /// <summary>
        /// Depth-first walk: each subfolder is added and immediately followed by its own
        /// descendants, with one FindFolders call per page per folder.
        /// </summary>
        private List<Folder> getSubFolders(Folder Folder, int pageSize)
        {
            //
            // Get the list of subfolders contained within a specified parent folder
            //
            bool taskCompleted = false;
            List<Folder> subFolders = new List<Folder>();
            FolderView view = new FolderView(pageSize);
            FindFoldersResults findFolderResults = _service.FindFolders(Folder.Id, view);
            while (!taskCompleted)
            {
                foreach (Folder subFolder in findFolderResults.Folders)
                {
                    subFolders.Add(subFolder);
                    if (subFolder.ChildFolderCount > 0)
                    {
                        subFolders.AddRange(getSubFolders(subFolder, pageSize));
                    }
                }
                // Pages continue from NextPageOffset until the server gives none.
                if (findFolderResults.NextPageOffset.HasValue)
                {
                    view.Offset = findFolderResults.NextPageOffset.Value;
                    findFolderResults = _service.FindFolders(Folder.Id, view);
                }
                else
                {
                    taskCompleted = true;
                }
            }
            return subFolders;
        }
        /// <summary>
        /// Asks autodiscover for the user's DN and internal RPC client server and builds a hex
        /// store id from fixed fields followed by both values. Any failure is logged at Info level
        /// and yields an empty string.
        /// </summary>
        private string getStoreID(string UserName)
        {
            string v2hexsid = "";
            try
            {
                // The autodiscover domain is taken from the already resolved EWS Url, so this must
                // run after the service Url is set.
                AutodiscoverService autoDiscover = new AutodiscoverService(_service.Url.Authority);

                autoDiscover.Credentials = _service.Credentials;
                autoDiscover.EnableScpLookup = false;
                autoDiscover.RedirectionUrlValidationCallback = redirectionUrlValidationCallback;
                autoDiscover.PreAuthenticate = true;
                autoDiscover.KeepAlive = false;

                GetUserSettingsResponse response = autoDiscover.GetUserSettings(
                UserName,
                new UserSettingName[] { UserSettingName.UserDN, UserSettingName.InternalRpcClientServer }
                );

                // Both requested settings are needed; if either is missing the result stays empty.
                if (response.Settings.Count >= 2)
                {
                    string userDN = (string)response.Settings[UserSettingName.UserDN];
                    string rpcClientServer = (string)response.Settings[UserSettingName.InternalRpcClientServer];

                    // WCTS has this hardcoded as 0x00000000. This is the MAPIFlags. WCTS hardcodes it so we follow suit.
                    string v2MAPIFlags = "00000000";

                    // WCTS has this hardcoded to 38A1BB1005E5101AA1BB08002B2A56C2. WCTS hardcodes it so we follow suit.
                    string v2EMSMDBProviderUID = "38A1BB1005E5101AA1BB08002B2A56C2";

                    // WCTS has this hardcoded to 0000. This is wrapper version for EMSMDB.DLL Wrapper Version. WCTS hardcodes it so we follow suit.
                    string v2WrapperVersion = "0000";

                    // WCTS has this hardcoded to 454D534D44422E444C4C00000000. This is 454D534D44422E444C4C + 00 + 00000000 == EMSMDB.DLL + <NUL> + DN Prefix Length. WCTS hardcodes it so we follow suit.
                    string v2WrappedFlags = "454D534D44422E444C4C00000000";

                    // WCTS has this hardcocded to 00000000. This is Wrapped StoreObject Type. WCTS hardcodes this so we follow suit.
                    string v2WrappedType = "00000000";

                    // JET is 1B55FA20AA6611CD9BC800AA002FC45A. JET is the only type of storeObject type because technically this exists only in Jet Exchange Version... Not SQL...
                    string v2WrappedStoreObjectType = "1B55FA20AA6611CD9BC800AA002FC45A";

                    // It appears as if birdgehead is 0C000000. Not sure why but it is 0C000000, evident also with WCTS.
                    string v2IElsCNLength = "0C000000";

                    // The result is the fixed header, then the hex of the server name, a "00"
                    // byte, then the hex of the user DN and a final "00" byte; the variable parts
                    // are lower-case hex while the constants are upper-case.
                    v2hexsid = v2MAPIFlags + v2EMSMDBProviderUID + v2WrapperVersion + v2WrappedFlags + v2WrappedType + v2WrappedStoreObjectType + v2IElsCNLength + stringToHex(rpcClientServer) + "00" + stringToHex(userDN) + "00";
                }
            }
            catch (AutodiscoverLocalException ex)
            {
                fireLog(DatasourceLogLevel.Info, "AutodiscoverLocalException in getStoreId() Message=" + ex.Message);
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Info, "Exception in getStoreId() Message=" + ex.Message);
            }
            return v2hexsid;
        }
        /// <summary>
        /// Converts an id from the EntryId format to the requested Format for the given mailbox;
        /// the source format is always EntryId regardless of arguments.
        /// </summary>
        private string getConvertedEWSID(ExchangeService service, string sID, string strSMTPAdd, IdFormat Format)
        {
            AlternateId altid = new AlternateId();

            altid.Format = IdFormat.EntryId;
            altid.Mailbox = strSMTPAdd;
            altid.UniqueId = sID;

            AlternateIdBase cvtid = service.ConvertId(altid, Format);

            // The cast throws InvalidCastException if ConvertId returns anything other than an
            // AlternateId.
            AlternateId cvtalid = (AlternateId)cvtid;

            return cvtalid.UniqueId;
        }
        private bool redirectionUrlValidationCallback(String redirectionUrl)
        {
            Uri redirectionUri;
            if (!String.IsNullOrEmpty(redirectionUrl)
                && Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri)
                && redirectionUri.Scheme == Uri.UriSchemeHttps)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Writes each character's code as lower-case hex with at least two digits, e.g. "AB"
        /// becomes "4142"; characters above 255 produce more than two digits.
        /// </summary>
        private static string stringToHex(String asciiString)
        {
            string hex = "";

            foreach (char c in asciiString)
            {
                hex += String.Format("{0:x2}", (int)c);
            }
            return hex;
        }
    }
}
