// Stand-in for the EWS Managed API (not served by NuGet): the service, whose server is the mailbox file named by EWS_MAILBOX.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2010_SP2,
        Exchange2013
    }

    public enum IdFormat
    {
        EwsId,
        EntryId
    }

    public class WebCredentials
    {
        public WebCredentials(string UserName, string Password)
        {
            this.UserName = UserName;
            this.Password = Password;
        }
        public string UserName { get; }
        public string Password { get; }
    }

    public class ExchangeServerInfo
    {
        public int MajorVersion { get; set; }
        public int MajorBuildNumber { get; set; }
        public int MinorBuildNumber { get; set; }
    }

    public class AlternateIdBase
    {
    }

    public class AlternateId : AlternateIdBase
    {
        public IdFormat Format { get; set; }
        public string Mailbox { get; set; }
        public string UniqueId { get; set; }
    }

    public class AutodiscoverLocalException : Exception
    {
        public AutodiscoverLocalException(string Message) : base(Message)
        {
        }
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is dropped in this stub, whereas the real service keeps it as
        /// RequestedServerVersion and sends it with its requests.
        /// </summary>
        public ExchangeService(ExchangeVersion RequestedServerVersion)
        {
        }

        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        public ExchangeServerInfo ServerInfo
        {
            // Here every read needs Url set and rereads the mailbox file. The real property makes
            // no request of its own and stays null until a response has filled it.
            get { return Read().ServerVersion; }
        }

        /// <summary>
        /// This stub always calls the callback with the EWS URL, and a false answer fails the call.
        /// The real method consults the callback only for redirection URLs.
        /// </summary>
        public void AutodiscoverUrl(string EmailAddress, Func<string, bool> RedirectionUrlValidationCallback)
        {
            var mailbox = Mailbox.Read(Credentials);
            if (EmailAddress != mailbox.UserName || !RedirectionUrlValidationCallback(mailbox.EwsUrl))
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            Url = new Uri(mailbox.EwsUrl);
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName ParentFolderName, ItemView View)
        {
            return Folder.Bind(this, ParentFolderName).FindItems(View);
        }

        public FindFoldersResults FindFolders(string ParentFolderId, FolderView View)
        {
            return new FindFoldersResults(ReadFolders().Find(f => f.Id == ParentFolderId).Folders, View.Offset, View.PageSize);
        }

        // The stub's EntryId is the EwsId's bytes, in base64 as EWS gives it.
        public AlternateIdBase ConvertId(AlternateId Id, IdFormat DestinationFormat)
        {
            Read();
            var bytes = Id.Format == IdFormat.EntryId ? Convert.FromBase64String(Id.UniqueId) : Encoding.UTF8.GetBytes(Id.UniqueId);
            var uniqueId = DestinationFormat == IdFormat.EntryId ? Convert.ToBase64String(bytes) : Encoding.UTF8.GetString(bytes);
            return new AlternateId { Format = DestinationFormat, Mailbox = Id.Mailbox, UniqueId = uniqueId };
        }

        internal Mailbox Read()
        {
            var mailbox = Mailbox.Read(Credentials);
            if (Url == null || Url != new Uri(mailbox.EwsUrl))
                throw new WebException("Unable to connect to the remote server");
            return mailbox;
        }

        // All folders, the Contacts folder first, each with its id, and its contacts with theirs.
        internal List<Folder> ReadFolders()
        {
            var mailbox = Read();
            var folders = new List<Folder>();
            addFolder(folders, mailbox.Contacts, "Contacts", Encoding.UTF8.GetBytes(mailbox.UserDN));
            return folders;
        }

        private void addFolder(List<Folder> Folders, Folder Folder, string Id, byte[] StoreEntryId)
        {
            Folder.Id = Id;
            Folder.Service = this;
            Folders.Add(Folder);
            for (int i = 0; i < Folder.Contacts.Count; i++)
            {
                Folder.Contacts[i].Id = new ItemId { UniqueId = Id + "/" + i };
                Folder.Contacts[i].Service = this;
                Folder.Contacts[i].StoreEntryId = StoreEntryId;
            }
            for (int i = 0; i < Folder.Folders.Count; i++)
                addFolder(Folders, Folder.Folders[i], Id + "." + i, StoreEntryId);
        }
    }
}
