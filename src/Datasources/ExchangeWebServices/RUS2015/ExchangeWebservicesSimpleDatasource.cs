/*
 * Reads contact phone numbers from every contact folder returned by the inherited
 * GetContactFolders and flattens them into one record per phone key, including the folder name.
 * Initialization validates the settings, connects through the base class and sums the folder item
 * counts once. Reading walks the folders with an enumerator: each call pulls pages from the
 * current folder into a buffer, moves to the next folder when the base reports FinishedFolder, and
 * returns slices of Portion records until the folders and the buffer are exhausted.
 */
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Support = BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
	public class ExchangeWebservicesSimpleDatasource : ExchangeWebservicesContactsDatasourceBase
	{
		private ExchangeWebservicesSettings _settings;

		/// <summary>
		/// Stays -1 until DatasourceInitialize sums the folder counts.
		/// </summary>
		private int _totalCount = -1;

		/// <summary>
		/// Requested through the item view and read back by GetContactEntryId, so both must use
		/// this same instance.
		/// </summary>
		ExtendedPropertyDefinition _mapiExtPropDef = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);

		List<Folder> _contactFolders;

		List<ExchangeContactPhoneRecord> _data;

		int _progress;

		ItemView _itemView;

		IEnumerator<Folder> _contactFoldersEnumerator;

		bool _contactFoldersDone;

		protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
		{
			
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

			InitializeEWS(_settings);
			_contactFolders = GetContactFolders();
			_totalCount = _contactFolders.Sum(f => f.TotalCount);
			return JsonConvert.SerializeObject(_settings);
		}

		protected override IEnumerable<Support.DatasourceField> DatasourceAutoCreateFields()
		{
			var result = new List<Support.DatasourceField>();
			result.Add(new Support.DatasourceField { FieldLabel = "DisplayName", FieldType = Support.DatasourceFieldType.Name, Identifier = "DisplayName" });
			result.Add(new Support.DatasourceField { FieldLabel = "FolderName", FieldType = Support.DatasourceFieldType.String, Identifier = "FolderName" });
			result.Add(new Support.DatasourceField { FieldLabel = "StoreId", FieldType = Support.DatasourceFieldType.String, Identifier = "StoreId" });
			result.Add(new Support.DatasourceField { FieldLabel = "EntryId", FieldType = Support.DatasourceFieldType.String, Identifier = "EntryId" });
			result.Add(new Support.DatasourceField { FieldLabel = "OwaUrl", FieldType = Support.DatasourceFieldType.Url, Identifier = "OwaUrl" });
			result.Add(new Support.DatasourceField { FieldLabel = "PhoneLabel", FieldType = Support.DatasourceFieldType.String, Identifier = "PhoneLabel" });
			result.Add(new Support.DatasourceField { FieldLabel = "PhoneNumber", FieldType = Support.DatasourceFieldType.Phone, Identifier = "PhoneNumber" });

			return result;
		}

		protected override int DatasourceGetTotalRecords()
        {
            return _totalCount;
		}

		protected override void DatasourcePrepareForRead()
		{
			_data = new List<ExchangeContactPhoneRecord>();
			_itemView = createContactItemView();
			_progress = 0;
			_contactFoldersEnumerator = _contactFolders.GetEnumerator();
			// With no folders the reader is done at once, and the first read returns an empty
			// batch with FinishedReading set.
			_contactFoldersDone = !_contactFoldersEnumerator.MoveNext();
			if (!_contactFoldersDone) initializeFolder(_contactFoldersEnumerator.Current);
		}

		protected override IEnumerable<object> DatasourceReadNextData(int Portion)
		{
			// Each call requests server pages of the caller's portion size, replacing the 1000 set
			// in createContactItemView.
			_itemView.PageSize = Portion;
			while (_data.Count < Portion & !_contactFoldersDone)
			{
					var contacts = ReadNextContactsFromFolder(Portion, _itemView);
					var phoneKeys = Enum.GetValues(typeof(PhoneNumberKey)).Cast<PhoneNumberKey>();
					foreach (var contact in contacts)
					{
						// Where is lazy, so the Contains checks run again for Count() and for
						// Select.
						var contactEnabledPhoneKeys = phoneKeys.Where(p => contact.PhoneNumbers.Contains(p));
						var displayName = string.Empty;
						if (contact.CompleteName != null) displayName = contact.CompleteName.FullName;
						else if (contact.CompanyName != null) displayName = contact.CompanyName;
						// Contacts without a name or any phone key produce no records but still
						// advance the progress below.
						if (!string.IsNullOrEmpty(displayName) && contactEnabledPhoneKeys.Count() > 0)
						{
							var hexEntryId = GetContactEntryId(contact, _mapiExtPropDef);
							try
							{
								// Select is lazy; AddRange enumerates it inside this try, so
								// conversion errors are raised here and wrapped. OwaUrl receives
								// the raw read-form query string, not a full URL.
								var result = contactEnabledPhoneKeys.Select(k => new ExchangeContactPhoneRecord { DisplayName = displayName, FolderName = _contactFoldersEnumerator.Current.DisplayName, EntryId = hexEntryId, StoreId = StoreId, PhoneLabel = k.ToString(), PhoneNumber = contact.PhoneNumbers[k], OwaUrl = contact.WebClientReadFormQueryString });
								_data.AddRange(result);
							}
							catch (Exception ex)
							{
								var message = $"Error occurred while convert to {nameof(ExchangeContactPhoneRecord)}, message=\"{ex.Message}\"";
								throw new InvalidOperationException(message, ex);
							}
						}
						fireProgressInfo("Read item", ++_progress, _totalCount);
					}
					if (FinishedFolder)
					{
						if (_contactFoldersEnumerator.MoveNext())
						{
							InitializeFolder(_contactFoldersEnumerator.Current);
						}
						else
						{
							_contactFoldersDone = true;
						}
					}	
			}
					var dataCount = _data.Count;
					int actualRecordsCount = Portion; 
					// A buffer holding exactly Portion records or fewer counts as the tail:
					// everything is returned, and reading finishes once the folders are done. For
					// example, 30 buffered with Portion 30 returns all 30.
					if (!(dataCount > Portion))
					{
						actualRecordsCount = dataCount;
						if (_contactFoldersDone) FinishedReading = true;
					}
					var batch = _data.GetRange(0, actualRecordsCount);
					_data.RemoveRange(0, actualRecordsCount);
					return batch;
		}

		protected override void DatasourceFinalize()
		{
			// Only the buffer is dropped; the folder list and the connection are kept.
			_data = null;
		}

		private ItemView createContactItemView()
		{
			var view = new ItemView(1000);

			var propertySet = new PropertySet(BasePropertySet.FirstClassProperties);
			propertySet.Add(ItemSchema.StoreEntryId);
			propertySet.Add(ItemSchema.WebClientReadFormQueryString);
			propertySet.Add(_mapiExtPropDef);
			view.PropertySet = propertySet;
			return view;
		}

		/// <summary>
		/// Logs the folder name, then lets the base class prepare the folder.
		/// </summary>
		private void initializeFolder(Folder Folder)
		{
			fireLog(DatasourceLogLevel.Information, $"Read data from Folder \"{Folder.DisplayName}\"");
			InitializeFolder(Folder);
		}
	}
}
