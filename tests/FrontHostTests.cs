using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Brarovo.Front.Api.Galvoto.Device;
using Brarovo.Front.Api.Galvoto.Resources;
using Brarovo.Front.Api.Galvoto.Storage;
using Xunit;

namespace Galvoto.Tests
{
	/// <summary>The plug-in run through FrontHost as a cashier types each command.</summary>
	public class FrontHostTests
	{
		/// <summary>
		/// Id of the first order in the front's data; closing order 1 stores its fiscal request
		/// under this key.
		/// </summary>
		private static readonly Guid Order1 = new Guid("4d000000-0000-0000-0000-000000000001");

		[Fact]
		public void StartRegistersAndReadsThePrinterAndDisposeUnregisters()
		{
			using (var run = new HostRun())
			{
				var output = run.Run("x");

				Assert.Contains("Plug-in loaded: 1 cheque processor(s), payment systems [GalvotoPaymentSystemKey], 1 + 1 button(s)", output);
				Assert.Contains("Plug-in unloaded: 0 cheque processor(s), 0 + 0 button(s) left", output);
				// While the printer is read at start the device logs the Config command with args
				// 0, 1, 2 and 3, in that order.
				Assert.Equal(new[] { "0", "1", "2", "3" }, Regex.Matches(run.DeviceOutput, @"<< Config .* args \[(\d)\]").Cast<Match>().Select(m => m.Groups[1].Value).Take(4));
				// Waits for the device to log the closed connection instead of checking its output
				// only once.
				Assert.True(run.WaitForDevice("<< connection closed"));
			}
		}

		[Fact]
		public void SettingsAreCopiedFromTheSeedAndLinedUpWithTheCatalog()
		{
			using (var run = new HostRun())
			{
				run.Run();

				var config = XElement.Load(run.ConfigFile);
				// The host comes from the seed file; the catalog's payment types are numbered 1 to
				// 3, and taxes get indexes 0 and 1 plus the zero-rate entry at 0.
				Assert.Equal("127.0.0.1", config.Element("Host").Value);
				Assert.Equal(new[] { "Cash:1", "Card:2", "Room charge:3" },
					config.Element("PaymentTypes").Elements().Select(e => e.Element("BraratroName").Value + ":" + e.Element("Number").Value));
				Assert.Equal(new[] { "20:0", "10:1", "0:0" },
					config.Element("TaxCategories").Elements().Select(e => e.Element("TaxRate").Value + ":" + e.Element("Index").Value));
			}
		}

		[Fact]
		public void RoomChargeStoresTheChosenGuestInThePayment()
		{
			using (var run = new HostRun())
			{
				// Room 101 then guest 2 picks Maria Petrova; Orders[2] is order 3, one less than
				// the number typed.
				run.Run("pay 3 Room charge", "101", "2");

				var payment = run.Front.Data.Orders[2].Payments.Single();
				var data = GalvotoSerializer.Deserialize<string, string>(payment.CustomData);
				Assert.Equal(new[] { "101", "2", "Maria Petrova" }, new[] { "userEntry", "guestId", "guestName" }.Select(data.GetOrDefault));
			}
		}

		[Fact]
		public void RoomChargeFailsWithoutGuestOrWhenCancelledOrWithoutFidelio()
		{
			using (var run = new HostRun())
			{
				// Three attempts, none adding a payment: room 104 makes the device answer 0x10, an
				// empty room entry cancels, and an empty guest entry cancels.
				var output = run.Run("pay 3 Room charge", "104", "pay 3 Room charge", "", "pay 3 Room charge", "101", "");

				Assert.Contains("Failed: PaymentActionFailedException: " + string.Format(GalvotoLocalResources.DeviceOperationError, 0x10), output);
				Assert.Equal(2, Regex.Matches(output, "Failed: PaymentActionCancelledException").Count);
				Assert.Empty(run.Front.Data.Orders[2].Payments);
			}
			// The callback edits the settings XML the run uses; with IsFidelioIntegration false a
			// room charge stops with ErrorNoFidelioIntegration.
			using (var run = new HostRun(config => config.Element("IsFidelioIntegration").Value = "false"))
			{
				Assert.Contains(GalvotoLocalResources.ErrorNoFidelioIntegration, run.Run("pay 3 Room charge"));
			}
		}

		[Fact]
		public void ClosingAnOrderPrintsTheFiscalReceiptAndStoresTheRequest()
		{
			using (var run = new HostRun())
			{
				run.Run("close 1");

				Assert.Contains("== FISCAL RECEIPT 1, check 0001, table 1", run.DeviceOutput);
				Assert.Contains("   Soup of the day 2 x 4.50 = 8.10", run.DeviceOutput);
				Assert.Contains("   paid Cash 10.10", run.DeviceOutput);
				Assert.Contains("journal: cash drawer opened", run.DeviceOutput);
				Assert.Equal(10.10m, run.Device.SalesSum);
				Assert.NotNull(run.Front.Data.Orders[0].CloseTime);
				// The request stored under Order1 begins with the order number and the fiscal
				// cheque command, its fields split by the 0x1C character.
				using (var storage = new DataStorage())
					Assert.StartsWith("1\u001CFISC\u001CCheck\u001C", storage.TryGet(Order1).Request);
			}
		}

		[Fact]
		public void RoomChargeOnlyPrintsNonFiscallyAndGoesToThePmsAfterTheCheque()
		{
			using (var run = new HostRun())
			{
				var output = run.Run("pay 3 Room charge", "101", "2", "close 3");

				// Room charge is no fiscal sale: the device prints a non-fiscal document and the
				// check image for the PMS, SalesSum stays 0, and the card transaction carries
				// room, guest id and name.
				Assert.Contains("== NON-FISCAL DOCUMENT\n   Room 101, guest Maria Petrova\n   Order 3, table 0", run.DeviceOutput.Replace("\r", ""));
				Assert.Contains("== CHECK IMAGE FOR PMS: check 3", run.DeviceOutput);
				Assert.Equal(0m, run.Device.SalesSum);
				var transaction = run.Front.Data.Orders[2].CardTransactions.Single();
				Assert.Equal("101|2|Maria Petrova", $"{transaction.RoomNumber}|{transaction.GuestGalvotoIdentifier}|{transaction.GuestName}");
				Assert.Contains("Front printer of cash register", output);
			}
		}

		[Fact]
		public void RefundsPrintStornoForOpenAndPastOrders()
		{
			using (var run = new HostRun())
			{
				// refund 2 gives a storno of closed order 2 worth 24.30; refund 9 asks for room
				// 102 and guest 1, and the device log shows the Test and Select Guest commands it
				// sent.
				run.Run("close 2", "refund 2", "refund 9", "102", "1");

				Assert.Contains("== STORNO RECEIPT 2, check 0002", run.DeviceOutput);
				Assert.Equal(24.30m, run.Device.RefundsSum);
				Assert.Contains("<< Test (operator Olga, POS 1) args [3, -30.00, 16, 0000, 0.00, 101, 1, Ivan Petrov]", run.DeviceOutput);
				Assert.Contains("<< Select Guest (operator Olga, POS 1) args [3] user entry 102", run.DeviceOutput);
			}
		}

		[Theory]
		[InlineData("x", "== X-REPORT, session 1")]
		[InlineData("z", "journal: session 1 closed; session 2 opened")]
		[InlineData("payin 50", "journal: cash 50.00")]
		[InlineData("payin 50\npayout 20", "journal: cash 30.00")]
		public void ReportsAndCashOperationsReachTheDevice(string commands, string printed)
		{
			using (var run = new HostRun())
			{
				run.Run(commands);

				Assert.Contains(printed, run.DeviceOutput);
			}
		}

		[Fact]
		public void ReportsAndCashOperationsAreSkippedWhenTheirSettingIsOff()
		{
			using (var run = new HostRun(config =>
			{
				foreach (var name in new[] { "PrintXReport", "PrintZReport", "PrintPayIn", "PrintPayOut" })
					config.Element(name).Value = "false";
			}))
			{
				var output = run.Run("x", "z", "payin 50", "payout 20");

				// All four commands still report done, yet none of the matching commands reaches
				// the device.
				Assert.Equal(4, Regex.Matches(output, ": done").Count);
				Assert.DoesNotContain("<< X-Report", run.DeviceOutput);
				Assert.DoesNotContain("<< Z-Report", run.DeviceOutput);
				Assert.DoesNotContain("<< Cash", run.DeviceOutput);
			}
		}

		[Fact]
		public void PayOutBeyondTheCashHeldFails()
		{
			using (var run = new HostRun())
			{
				var output = run.Run("payin 50", "payout 500");

				// Paying out 500 with 50 held makes the device answer 0x12, raised as a
				// DeviceException, and the cash sum stays at 50.
				Assert.Contains("Failed: DeviceException: " + string.Format(GalvotoLocalResources.DeviceOperationError, 0x12), output);
				Assert.Equal(50m, run.Device.CashSum);
			}
		}

		[Fact]
		public void ButtonsPrintACopyOfAStoredChequeOrShowAnError()
		{
			using (var run = new HostRun())
			{
				// copy and copy-return both reprint stored check 0002 without adding to sales,
				// which stay at order 2's 24.30; copy-return 9 finds no stored cheque and shows
				// the error.
				var output = run.Run("close 2", "copy 2", "copy-return 2", "copy-return 9");

				Assert.Equal(2, Regex.Matches(run.DeviceOutput, "== COPY OF RECEIPT 1, check 0002").Count);
				Assert.Equal(2, Regex.Matches(output, GalvotoLocalResources.PrintChequeCopySuccess).Count);
				Assert.Contains("[Error] " + GalvotoLocalResources.PrintChequeCopyError, output);
				Assert.Equal(24.30m, run.Device.SalesSum);
			}
		}

		[Fact]
		public void OpeningASessionClearsOldRequests()
		{
			using (var run = new HostRun())
			{
				// A request dated three days back is removed when a session opens, while order 1's
				// new request stays; then the store file is overwritten with text, after which
				// DataStorage's constructor throws NotSupportedException.
				run.CreateFront();
				var old = Guid.NewGuid();
				using (var storage = new DataStorage())
					storage.Insert(new FiscalRequest { OrderId = old, DateTime = DateTime.Now.AddDays(-3), Request = "old" });

				run.Run("close 1", "session");

				using (var storage = new DataStorage())
				{
					Assert.Null(storage.TryGet(old));
					Assert.NotNull(storage.TryGet(Order1));
				}
				File.WriteAllText(Path.Combine(run.Folder, "Brarovo.Front.Api.Galvoto", "Store.sdf"), "not a database, only text");
				Assert.Throws<NotSupportedException>(() => new DataStorage());
			}
		}
	}
}
