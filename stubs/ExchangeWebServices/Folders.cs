// Stand-in for the EWS Managed API (not served by NuGet): folders and paged views over the mailbox file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName
    {
        Contacts
    }

    public class PagedView
    {
        public PagedView(int PageSize)
        {
            if (PageSize <= 0) throw new ArgumentException("The page size must be greater than zero.", nameof(PageSize));
            this.PageSize = PageSize;
        }
        public int PageSize { get; set; }
        public int Offset { get; set; }
    }

    public class ItemView : PagedView
    {
        public ItemView(int PageSize) : base(PageSize)
        {
        }
        public PropertySet PropertySet { get; set; }
    }

    public class FolderView : PagedView
    {
        public FolderView(int PageSize) : base(PageSize)
        {
        }
    }

    public class FindItemsResults<TItem> : List<TItem>
    {
        internal FindItemsResults(List<TItem> All, int Offset, int PageSize) : base(All.Skip(Offset).Take(PageSize))
        {
            TotalCount = All.Count;
            if (Offset + Count < All.Count) NextPageOffset = Offset + Count;
        }
        public int TotalCount { get; }
        public int? NextPageOffset { get; }
        public bool MoreAvailable
        {
            get { return NextPageOffset.HasValue; }
        }
    }

    public class FindFoldersResults : FindItemsResults<Folder>
    {
        internal FindFoldersResults(List<Folder> All, int Offset, int PageSize) : base(All, Offset, PageSize)
        {
        }
        public List<Folder> Folders
        {
            get { return this; }
        }
    }

    public class Folder
    {
        [JsonProperty] internal List<Contact> Contacts = new List<Contact>();
        [JsonProperty] internal List<Folder> Folders = new List<Folder>();
        internal ExchangeService Service { get; set; }

        public string Id { get; internal set; }
        public string DisplayName { get; set; }
        public int TotalCount
        {
            get { return Contacts.Count; }
        }
        public int ChildFolderCount
        {
            get { return Folders.Count; }
        }

        public static Folder Bind(ExchangeService Service, WellKnownFolderName Name)
        {
            // Name is ignored here and the first folder of the mailbox file is returned; in the
            // EWS Managed API, Bind fetches the well-known folder that Name names.
            return Service.ReadFolders()[0];
        }

        public FindItemsResults<Item> FindItems(ItemView View)
        {
            return new FindItemsResults<Item>(Service.ReadFolders().Find(f => f.Id == Id).Contacts.ToList<Item>(), View.Offset, View.PageSize);
        }
    }

    public class ContactsFolder : Folder
    {
        /// <summary>
        /// PropertySet is ignored in this stub, whereas the EWS Managed API loads the properties it
        /// lists.
        /// </summary>
        public static ContactsFolder Bind(ExchangeService Service, WellKnownFolderName Name, PropertySet PropertySet)
        {
            return (ContactsFolder)Folder.Bind(Service, Name);
        }
    }
}
