/*
 * Writes a settings file for a freshly created front and reads it back through
 * GalvotoConfig.Instance. It checks how payment types and tax categories in the file are matched
 * with the front's catalog, and which bad values get corrected in place and which make the whole
 * file be reset.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Galvoto;
using Xunit;

namespace Galvoto.Tests
{
	/// <summary>How GalvotoConfig lines an existing settings file up with the catalog, or resets it.</summary>
	public class ConfigTests
	{
		private const string Cash = "2b000000-0000-0000-0000-000000000001";
		private const string Vat10 = "3c000000-0000-0000-0000-000000000002";

		/// <summary>
		/// The file is written after the front exists and before Instance is read, so the settings
		/// returned reflect this body under a fixed host.
		/// </summary>
		private static GalvotoConfig Load(HostRun run, string body)
		{
			run.CreateFront();
			File.WriteAllText(run.ConfigFile, "<Config><Host>fiscal-printer</Host>" + body + "</Config>");
			return GalvotoConfig.Instance;
		}

		private static string Payment(string id, int number, int copies = 1)
		{
			return $"<Item><BraratroPaymentTypeId>{id}</BraratroPaymentTypeId><Number>{number}</Number><NumberOfCopies>{copies}</NumberOfCopies></Item>";
		}

		private static string Tax(string id, int index)
		{
			return $"<Item><BraratroTaxCategoryId>{id}</BraratroTaxCategoryId><Index>{index}</Index><TaxRate>1</TaxRate><TaxType>T</TaxType></Item>";
		}

		[Fact]
		public void NewEntriesContinueNumberingAndUnknownOrDuplicateEntriesAreDropped()
		{
			using (var run = new HostRun())
			{
				// Each list holds Cash or VAT 10% twice plus an unknown id: the first entry wins
				// (number 3, index 2), the unknown one is dropped, copies 0 reads back as 1, and
				// catalog entries missing from the file take the next numbers, 4 and 5, and tax
				// index 3.
				var config = Load(run,
					"<PaymentTypes>" + Payment(Cash, 3, 0) + Payment(Guid.NewGuid().ToString(), 9) + Payment(Cash, 5) + "</PaymentTypes>" +
					"<TaxCategories>" + Tax(Vat10, 2) + Tax(Guid.NewGuid().ToString(), 6) + Tax(Vat10, 4) + "</TaxCategories>");

				Assert.Equal("fiscal-printer", config.Host);
				Assert.Equal(new[] { "Cash:3:1", "Card:4:1", "Room charge:5:1" }, config.PaymentTypeInfos.Select(p => $"{p.BraratroName}:{p.Number}:{p.NumberOfCopies}"));
				Assert.All(config.PaymentTypeInfos, p => Assert.Equal(3, p.OrderTypes.Count));
				// Changing Card's first order type leaves Room charge's as it was, so each payment
				// type holds its own order-type list.
				config.PaymentTypeInfos[1].OrderTypes[0].SendToFiscal = false;
				Assert.True(config.PaymentTypeInfos[2].OrderTypes[0].SendToFiscal);
				Assert.Equal(new[] { "10:2:T:True", "20:3:I:True", "0:0:I:False" }, config.TaxCategories.Select(t => $"{t.TaxRate}:{t.Index}:{t.TaxType}:{t.IsTaxable}"));
				Assert.Equal(Guid.Empty, config.TaxCategories.Last().BraratroTaxCategoryId);
			}
		}

		[Fact]
		public void ATaxIndexOutOfRangeResetsTheSettingsButABadPageTypeIsOnlyCorrected()
		{
			using (var run = new HostRun())
			{
				// Page type 7 is replaced by TwoPages while host and tax index 7 stay; in the
				// second run index 8 resets the file, emptying Host and giving indexes 0, 1, 0.
				var config = Load(run, "<FiscalPageType>7</FiscalPageType><TaxCategories>" + Tax(Vat10, 7) + "</TaxCategories>");
				Assert.Equal("fiscal-printer", config.Host);
				Assert.Equal((int) FiscalPageTypes.TwoPages, config.FiscalPageType);
				Assert.Equal(7, config.TaxCategories.First().Index);
			}
			using (var run = new HostRun())
			{
				var config = Load(run, "<TaxCategories>" + Tax(Vat10, 8) + "</TaxCategories>");
				Assert.Equal("", config.Host);
				Assert.Equal(new[] { 0, 1, 0 }, config.TaxCategories.Select(t => t.Index));
				Assert.Contains("<Host />", File.ReadAllText(run.ConfigFile));
			}
		}
	}
}
