/*
 * Keeps the plugin settings as one lazily created shared object that is read from, and written
 * back to, an XML file in the configs directory. The first read of Instance runs Load. Load seeds
 * a missing file from a copy two folders up, deserializes it and checks it with Validate, falling
 * back to defaults if reading or checking fails. It then runs ValidatePaymentsAndTaxes to line the
 * payment-type and tax lists up with the catalog, and saves the result. Every load therefore
 * rewrites the file, and later reads of Instance return the same object without touching the disk.
 */
namespace Brarovo.Front.Api.Galvoto
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Xml.Serialization;
	using Brarovo.Front.Api.Galvoto.Resources;

	/// <summary>
	/// GALVOTO plugin config
	/// </summary>
	[XmlRoot("Config")]
	public sealed class GalvotoConfig
	{
		/// <summary>
		/// Serializer
		/// </summary>
		private static readonly XmlSerializer ConfigSerializer = new XmlSerializer(typeof(GalvotoConfig));

		/// <summary>
		/// Plugin log
		/// </summary>
		private static readonly ILog Log = PluginContext.Log;

		/// <summary>
		/// Config file name
		/// </summary>
		private const string FileName = "Galvoto.front.config.xml";

		/// <summary>
		/// Host
		/// </summary>
		[XmlElement]
		public string Host;

		/// <summary>
		/// Port
		/// </summary>
		[XmlElement]
		public int Port;

		/// <summary>
		/// braratro's Sales OutletId
		/// </summary>
		[XmlElement]
		public int SalesOutletId;

		/// <summary>
		/// Receipt line width
		/// </summary>
		[XmlElement]
		public int LineWidth;

		/// <summary>
		/// Type of Fiscal Page
		/// </summary>
		[XmlElement]
		public int FiscalPageType;

		/// <summary>
		/// Indicates whether non fiscal check print is required
		/// </summary>
		[XmlElement]
		public bool AlwaysPrintNfCheck;

		/// <summary>
		/// Indicates whether Fidelio integration enabled
		/// </summary>
		[XmlElement]
		public bool IsFidelioIntegration;

		/// <summary>
		/// Indicates whether printing Z report is enabled
		/// </summary>
		[XmlElement]
		public bool PrintZReport;

		/// <summary>
		/// Indicates whether printing X report is enabled
		/// </summary>
		[XmlElement]
		public bool PrintXReport;

		/// <summary>
		/// Indicates whether printing PayIn is enabled
		/// </summary>
		[XmlElement]
		public bool PrintPayIn;

		/// <summary>
		/// Indicates whether printing PayOut is enabled
		/// </summary>
		[XmlElement]
		public bool PrintPayOut;

		/// <summary>
		/// Fiscal registrar device operation timeout in milliseconds
		/// </summary>
		[XmlElement]
		public int OperationTimeoutInMs;

		/// <summary>
		/// Whether to send check image
		/// </summary>
		[XmlElement]
		public bool SendCheckImage;

		/// <summary>
		/// Whether to ignore check image errors
		/// </summary>
		[XmlElement]
		public bool IgnoreCheckImageError;

		/// <summary>
		/// Max length of a check image
		/// </summary>
		[XmlElement]
		public int MaxCheckImageLength;

		/// <summary>
		/// Encoding to use for commands
		/// </summary>
		[XmlElement]
		public string Encoding;

		/// <summary>
		/// Whether to show confirmation dialog before printing extra copies or not
		/// </summary>
		public bool ConfirmExtraCopies;

		/// <summary>
		/// Tax categories
		/// </summary>
		[XmlArray("TaxCategories")]
		[XmlArrayItem("Item")]
		public List<TaxInfo> TaxCategories;

		/// <summary>
		/// Payment type infos
		/// </summary>
		[XmlArray("PaymentTypes")]
		[XmlArrayItem("Item")]
		public List<PaymentTypeInfo> PaymentTypeInfos;

		/// <summary>
		/// Additional text in header for fiscal check
		/// </summary>
		[XmlElement]
		public string AdditionalTextInHeader;

		/// <summary>
		/// Additional text in footer for fiscal check
		/// </summary>
		[XmlElement]
		public string AdditionalTextInFooter;

		/// <summary>
		/// If true, mismatch between tags/fields count will be ignored.
		/// </summary>
		[XmlElement]
		public bool IgnoreFieldsExcess;

		/// <summary>
		/// Instance
		/// </summary>
		private static GalvotoConfig instance;

		/// <summary>
		/// .ctor
		/// Required for xml deserializing
		/// </summary>
		private GalvotoConfig() : this(true)
		{
		}

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="defaultSettings">Initialize with default settings or not</param>
		private GalvotoConfig(bool defaultSettings)
		{
			// With false, every field stays at its type default. The parameterless constructor
			// passes true, so deserialization starts from these values and any element missing
			// from the file keeps them.
			if (!defaultSettings)
			{
				return;
			}

			// Host starts empty, so a fresh config fails IsConfigured until a host is set.
			Host = string.Empty;
			Port = 12345;
			SalesOutletId = 1;
			LineWidth = 42;
			AdditionalTextInHeader = string.Empty;
			AdditionalTextInFooter = GalvotoLocalResources.DefaultAdditionalText;
			OperationTimeoutInMs = Device.GalvotoDriver.DefaultOperationTimeoutInMs;
			FiscalPageType = (int) FiscalPageTypes.TwoPages;
			PrintXReport = false;
			PrintZReport = false;
			PrintPayIn = false;
			PrintPayOut = false;
			// Stores the display name of the system default encoding. ValidatePaymentsAndTaxes
			// fills an empty value with the code page number instead, written as an
			// invariant-culture string.
			Encoding = System.Text.Encoding.Default.EncodingName;
			SendCheckImage = true;
			IgnoreCheckImageError = true;
			MaxCheckImageLength = 5000;
			IgnoreFieldsExcess = true;
		}

		/// <summary>
		/// Checks that minimal configuration is done
		/// </summary>
		/// <returns>True if this enough configuration, false otherwise</returns>
		public bool IsConfigured()
		{
			// Needs both a positive port and a non-empty host, so the default port alone never
			// makes a config count as configured.
			return Port > 0 && !string.IsNullOrEmpty(Host);
		}

		/// <summary>
		/// Path to config file
		/// </summary>
		private static string FilePath => Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), FileName);

		/// <summary>
		/// Loads configfile
		/// </summary>
		/// <returns>Configfile</returns>
		private static GalvotoConfig Load()
		{
			var needRecreate = false;
			var errorDescription = string.Empty;

			// Looks for a seed file with the same name two directory levels above the configs
			// directory.
			var defaultConfigPath = Path.Combine(new DirectoryInfo(PluginContext.Integration.GetConfigsDirectoryPath()).Parent.Parent.FullName, FileName);
			// The seed is copied only when no config file exists yet, so an existing file, even an
			// unreadable one, is never overwritten here.
			if (!File.Exists(FilePath) && File.Exists(defaultConfigPath))
				File.Copy(defaultConfigPath, FilePath);

			GalvotoConfig config;
			// TryLoadConfig returns false both for a missing file and for one that can't be
			// deserialized, and in both cases config is null.
			if (!TryLoadConfig(out config))
			{
				// The corruption warning is logged only when a file exists, so a first run with no
				// file logs nothing here.
				if (File.Exists(FilePath))
				{
					Log.WarnFormat(GalvotoLocalResources.SettingsCorruptedWarning, FilePath);
				}
				needRecreate = true;
			}

			// Validate may also correct FiscalPageType in place. A false result means a tax index
			// is out of range.
			if (config != null && !config.Validate(ref errorDescription))
			{
				Log.WarnFormat(GalvotoLocalResources.ConfigFileContainsErrors, FileName, errorDescription);
				needRecreate = true;
			}

			// Recreating discards every value read from the file, not only the bad tax entries,
			// and starts again from the defaults.
			if (config == null || needRecreate)
			{
				config = new GalvotoConfig(true);
			}

			// Runs on every path, so even a fresh default config gets entries for all catalog
			// payment types and tax categories before it is first written.
			config.ValidatePaymentsAndTaxes();
			// Writes back the normalized lists and any defaults, so after loading the file on disk
			// matches Instance.
			config.Save();
			return config;
		}

		/// <summary>
		/// Validates and normalizes payment and tax entries in config
		/// </summary>
		private void ValidatePaymentsAndTaxes()
		{
			// Covers an Encoding element that is present but empty. When the element is absent,
			// the constructor default is kept.
			if(string.IsNullOrEmpty(Encoding))
				Encoding = System.Text.Encoding.Default.CodePage.ToString(CultureInfo.InvariantCulture);
			// Both catalogs are read once here and reused by all the loops below.
			var orderTypeEntities = PluginContext.Operations.GetOrderTypes();
			var paymentTypeEntities = PluginContext.Operations.GetPaymentTypes();
			// Drops entries whose payment type is no longer in the catalog, and for duplicates
			// keeps the first occurrence; a missing list becomes empty. Example: ids A, A, X with
			// only A in the catalog leave a single A.
			var paymentTypeInfos = PaymentTypeInfos?
				.Where(paymentTypeInfo => paymentTypeEntities.Any(paymentTypeEntity => paymentTypeEntity.Id == paymentTypeInfo.BraratroPaymentTypeId))
				.GroupBy(paymentTypeInfo => paymentTypeInfo.BraratroPaymentTypeId)
				.Select(paymentTypeInfoGrouping => paymentTypeInfoGrouping.First())
				.ToList() ?? new List<PaymentTypeInfo>();
			// Template for payment types added below: a Default entry with an empty Guid, followed
			// by every catalog order type, all set to send to fiscal.
			var defaultOrderTypes = new List<OrderType>{ new OrderType(Guid.Empty, "Default", true) };
			foreach (var orderType in orderTypeEntities)
			{
				defaultOrderTypes.Add(new OrderType(orderType.Id, orderType.Name, true));
			}
			// Walks the catalog, so every catalog payment type ends up with exactly one entry.
			paymentTypeEntities.ForEach(paymentTypeEntity =>
			{
				var paymentTypeInfo = paymentTypeInfos.FirstOrDefault(pti => pti.BraratroPaymentTypeId == paymentTypeEntity.Id);
				if (paymentTypeInfo != null)
				{
					//Update info about payment type, because only "number" can be configured
					paymentTypeInfo.BraratroName = paymentTypeEntity.Name;
					// A file without an OrderTypes element deserializes with a null list.
					if (paymentTypeInfo.OrderTypes == null)
						paymentTypeInfo.OrderTypes = new List<OrderType>();
					foreach (var orderTypeEntity in orderTypeEntities)
					{
						// Makes sure the Default entry with an empty Guid exists. The check
						// repeats on each pass but adds the entry at most once.
						if (!paymentTypeInfo.OrderTypes.Exists(x => x.OrderTypeId == Guid.Empty))
						{
							paymentTypeInfo.OrderTypes.Add(new OrderType(Guid.Empty, "Default", true));
						}
						// Known order types keep their SendToFiscal choice and only take the
						// catalog name. Unknown ones are added with sending enabled.
						var existingOrderType = paymentTypeInfo.OrderTypes.FirstOrDefault(x => x.OrderTypeId == orderTypeEntity.Id);
						if (existingOrderType != null)
						{
							existingOrderType.Name = orderTypeEntity.Name;
						}
						else
						{
							paymentTypeInfo.OrderTypes.Add(new OrderType(orderTypeEntity.Id, orderTypeEntity.Name, true));
						}
					}

					// Removes order types that have left the catalog, but always keeps the Default
					// entry.
					paymentTypeInfo.OrderTypes.RemoveAll(orderType => orderTypeEntities.All(x => x.Id != orderType.OrderTypeId) && orderType.OrderTypeId != Guid.Empty);
				}
				else
				{
					//Add info about new payment type
					var newNumber = paymentTypeInfos.Any() ? paymentTypeInfos.Max(item => item.Number) + 1 : 1;
					// New numbers continue after the highest number present, counting entries
					// added earlier in this loop. Example: existing numbers 1 and 3 give 4, and a
					// second new type then gets 5; an empty list starts at 1. A new entry sends to
					// PMS, prints one copy and sends the non-fiscal page.
					var newPaymentTypeInfo = new PaymentTypeInfo(paymentTypeEntity.Id, paymentTypeEntity.Name, newNumber, true, 1, true)
						{ OrderTypes = defaultOrderTypes.Select(x => new OrderType(x.OrderTypeId, x.Name, x.SendToFiscal)).ToList() };
					paymentTypeInfos.Add(newPaymentTypeInfo);
				}
			});

			// Raises a NumberOfCopies of zero or below to 1, for both loaded and newly added
			// entries.
			paymentTypeInfos.ForEach(pti =>
			{
				if (pti.NumberOfCopies < 1)
					pti.NumberOfCopies = 1;
			});

			// Materialized so the lookups below work on one fixed list.
			var taxCategoryEntities = PluginContext.Operations.GetTaxCategories().ToList();

			// Filtered the same way as payment types: entries not in the catalog are removed and
			// duplicates keep the first occurrence. The empty-Guid no-tax entry is removed here as
			// well, unless a catalog category has that id.
			var taxCategories = TaxCategories?
				.Where(taxCategory => taxCategoryEntities.Any(taxCategoryEntity => taxCategoryEntity.Id == taxCategory.BraratroTaxCategoryId))
				.GroupBy(taxCategory => taxCategory.BraratroTaxCategoryId)
				.Select(taxCategoryGrouping => taxCategoryGrouping.First())
				.ToList() ?? new List<TaxInfo>();
			taxCategoryEntities.ForEach(taxCategoryEntity =>
			{
				// An existing entry keeps its Index and TaxType. Its name and rate come from the
				// catalog, and IsTaxable is forced to true.
				var taxCategory = taxCategories.FirstOrDefault(tc => tc.BraratroTaxCategoryId == taxCategoryEntity.Id);
				if (taxCategory != null)
				{
					//Update info about tax category, because only "index" can be configured
					taxCategory.BraratroName = taxCategoryEntity.Name;
					taxCategory.TaxRate = taxCategoryEntity.VatPercent;
					taxCategory.IsTaxable = true;
				}
				else
				{
					//Add info about new tax category
					var newIndex = taxCategories.Any() ? taxCategories.Max(item => item.Index) + 1 : 0;
					// New indexes continue after the highest index present, or start at 0 for an
					// empty list. Example: indexes 0 and 2 give 3. New entries get tax type "I".
					var newTaxInfo = new TaxInfo(taxCategoryEntity.Id, taxCategoryEntity.Name, newIndex, taxCategoryEntity.VatPercent, true, "I");
					taxCategories.Add(newTaxInfo);
				}
			});

			// Every entry left at this point is marked taxable, so none passes IsNoTaxable. A 0%
			// non-taxable entry with an empty Guid and Index 0 is therefore added on each run.
			if (!taxCategories.Any(IsNoTaxable))
			{
				var noVat = new TaxInfo(Guid.Empty, GalvotoLocalResources.NoTaxableVatRate, 0, 0M, false, "I");
				taxCategories.Add(noVat);
			}

			// The fields are replaced only at the end. Entries kept from the file are the same
			// objects that were updated above.
			PaymentTypeInfos = paymentTypeInfos;
			TaxCategories = taxCategories;
		}

		/// <summary>
		/// Checks that tax rate is 0% and not taxable
		/// </summary>
		/// <param name="taxInfo">Tax rate</param>
		/// <returns>True is 0% and not taxable, otherwise - false</returns>
		private bool IsNoTaxable(TaxInfo taxInfo)
		{
			// Decimal equality ignores scale, so a rate stored as 0.00 also matches.
			return !taxInfo.IsTaxable && taxInfo.TaxRate == 0M;
		}

		/// <summary>
		/// Validates the taxes indexes
		/// max index = 7
		/// </summary>
		private bool Validate(ref string description)
		{
			// An out-of-range page type is reset to TwoPages instead of failing validation, so on
			// its own it never forces recreation.
			if (FiscalPageType < (int) FiscalPageTypes.None || FiscalPageType > (int) FiscalPageTypes.InternalForm)
			{
				FiscalPageType = (int) FiscalPageTypes.TwoPages;
			}

			// A missing tax list counts as valid.
			foreach (var taxInfo in TaxCategories ?? new List<TaxInfo>())
			{
				int index = taxInfo.Index;
				// An index must be at least the None value, and index plus one may not exceed the
				// Vat8 value. The first bad index stops the check, and its number goes into the
				// description.
				if (index < (int) KktVatIndexes.None || (index + 1) > (int) KktVatIndexes.Vat8)
				{
					description = string.Format(GalvotoLocalResources.InvalidVatIndexError, index);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Saves config file
		/// </summary>
		public void Save()
		{
			SaveConfig(this);
		}

		/// <summary>
		/// Tries to load configuration
		/// </summary>
		/// <param name="config">Configuration</param>
		/// <returns>True if successes, otherwise - false</returns>
		private static bool TryLoadConfig(out GalvotoConfig config)
		{
			config = null;
			// A missing file is reported as a failure without logging, which leaves the logging to
			// Load.
			if (!File.Exists(FilePath))
			{
				return false;
			}

			try
			{
				// Opened read-only with shared read access, and the stream is closed before the
				// method returns.
				using (var fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					config = (GalvotoConfig) ConfigSerializer.Deserialize(fileStream);
				}
				return true;
			}
			catch (Exception e)
			{
				// Any read or deserialization error is logged and turned into false, so Load falls
				// back to defaults instead of throwing.
				Log.WarnFormat("Failed to load config '{0}': {1}", FilePath, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Saves config
		/// </summary>
		/// <param name="config">Configuration</param>
		private static void SaveConfig(GalvotoConfig config)
		{
			if (config == null)
				throw new ArgumentNullException(nameof(config));

			var targetFilePath = FilePath;
			var targetDirectoryPath = Path.GetDirectoryName(targetFilePath);
			// Creates the configs directory when it is missing, so the first save can succeed.
			if (!string.IsNullOrEmpty(targetDirectoryPath) && !Directory.Exists(targetDirectoryPath))
			{
				Directory.CreateDirectory(targetDirectoryPath);
			}

			// FileMode.Create truncates an existing file, so the whole config is rewritten on
			// every save.
			using (var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				ConfigSerializer.Serialize(fileStream, config);
			}
		}

		/// <summary>
		/// Instance
		/// </summary>
		public static GalvotoConfig Instance => instance ?? (instance = Load());
	}
}
