using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Galvoto.Device;
using Xunit;

namespace Galvoto.Tests
{
	/// <summary>The GALVOTO text format as GalvotoSerializer writes and reads it.</summary>
	public class SerializerTests
	{
		/// <summary>
		/// Compares the code carried by the exception with the enum's integer value, so the test
		/// fails if another DeviceException cause is thrown.
		/// </summary>
		private static void AssertFails(GalvotoDriverError error, Action action)
		{
			Assert.Equal((int) error, Assert.Throws<DeviceException>(action).InternalErrorCode);
		}

		[Fact]
		public void AFiscalRequestIsWrittenFieldByFieldWithItsNestedPackets()
		{
			var pages = new PagesData();
			pages.AddNonFiscalPage(PageType.NonFiscalPage, 42).Lines.Add("Order 1");
			pages.AddFiscalPage(PageType.TwoPages, 42, new List<IGalvotoPacket>
			{
				new SaleItemData { ArticleNumber = 101, Name = "Soup", Amount = 2m, Sum = 9m, TaxMask = 0x80 },
				new SubtotalData(),
				new PaymentData { PaymentId = 1, Sum = 9m }
			});
			// Properties left unset, such as the operator's first name, are still written, as
			// empty or zero fields.
			var request = new FiscalGalvotoPacket
			{
				TerminalNumber = 1, OperatorNumber = 2, OperatorSurname = "Olga", OperatorAccess = 15, TerminalType = 3, IsOnlineMode = true, PosNumber = 1,
				Args = new CheckArgs { TotalSum = 9m, TableNumber = 4, CheckNumber = 12, OpenDateTime = new DateTime(2026, 12, 18, 12, 5, 0), GuestsNumber = 1 },
				Data = pages
			};

			Assert.Equal(
				"1\u001CFISC\u001CCheck\u001C2\u001C\u001COlga\u001C0F\u001C0\u001C03\u001C00\u001C0\u001C0\u001C1\u001C0\u001C1\u001C\u001C" +
				"00|00|9.00|4|0012|12/18/26 12:05:00|0|0||1\u001C" +
				"3|0|42\nOrder 1\n\f1|1|42\nM|101|Soup|||2.000|9.00|80|0||0|\n=\n$|1|||9.00\n\f\u0004",
				GalvotoSerializer.Serialize(request));
		}

		[Fact]
		public void AResponseWithAListTakesTheRemainingFieldsInGroups()
		{
			// After the mask 07, the remaining nine fields are read as three groups of name, type
			// and rate; the rate "-" comes back as 0.
			var response = GalvotoSerializer.Deserialize<TaxesInfoResponse>("00\u001C\u001C07\u001CVAT A\u001CI\u001C20.00\u001CVAT B\u001CI\u001C10.00\u001CNone\u001CI\u001C-\u0004");

			Assert.Equal(7, response.TaxesMask);
			Assert.Equal(new[] { "VAT A", "VAT B", "None" }, response.Taxes.ConvertAll(tax => tax.TaxName));
			Assert.Equal(new[] { 20m, 10m, 0m }, response.Taxes.ConvertAll(tax => tax.TaxRate));
		}

		[Fact]
		public void FixedValuesRangesAndExcessFieldsAreChecked()
		{
			AssertFails(GalvotoDriverError.IncorrectResponse, () => GalvotoSerializer.Deserialize<FileGalvotoPacket>("Fail\u001Ca.ck2\u001C1\u0004"));
			AssertFails(GalvotoDriverError.IncorrectResponse, () => GalvotoSerializer.Deserialize<DefaultGalvotoResponse>("0x\u001C\u0004"));
			AssertFails(GalvotoDriverError.ValueOutOfRange, () => GalvotoSerializer.Serialize(new FiscalGalvotoPacket { TerminalNumber = 1234567890 }));
			// Sums are written with two decimals, as 9.00 above, so a third decimal is rejected
			// rather than rounded.
			AssertFails(GalvotoDriverError.PrecisionNotSupported, () => GalvotoSerializer.Serialize(new PaymentData { Sum = 1.234m }));
			// The first name is cut to its first 16 characters, dropping "XYZ".
			Assert.StartsWith("0\u001CFISC\u001C\u001C0\u001C0123456789abcdef\u001C", GalvotoSerializer.Serialize(new FiscalGalvotoPacket { OperatorFirstName = "0123456789abcdefXYZ" }));

			var excess = "00\u001C\u001Cmore\u0004";
			try
			{
				// The switch is static, so the finally block puts it back to true even when an
				// assertion fails.
				GalvotoSerializer.IgnoreFieldsExcess = false;
				AssertFails(GalvotoDriverError.IncorrectResponse, () => GalvotoSerializer.Deserialize<DefaultGalvotoResponse>(excess));
				GalvotoSerializer.IgnoreFieldsExcess = true;
				Assert.Equal(0, GalvotoSerializer.Deserialize<DefaultGalvotoResponse>(excess).ResultCode);
			}
			finally
			{
				GalvotoSerializer.IgnoreFieldsExcess = true;
			}
		}

		[Fact]
		public void AKeyValueListTravelsAsXml()
		{
			var list = new KeyValueList<string, string>();
			// The ampersand and angle brackets check that the XML escaping survives the round
			// trip.
			list.Add("guestName", "Anna & <Berg>");
			list.Add("guestId", "2");

			var xml = GalvotoSerializer.Serialize(list);

			Assert.StartsWith("<pairs><pair><Key>guestName</Key>", xml);
			Assert.Equal(new Dictionary<string, string> { ["guestName"] = "Anna & <Berg>", ["guestId"] = "2" },
				GalvotoSerializer.ToDictionary(GalvotoSerializer.Deserialize<string, string>(xml)));
		}
	}
}
