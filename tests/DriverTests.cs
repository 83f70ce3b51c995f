using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Brarovo.Front.Api.Galvoto.Device;
using Xunit;

namespace Galvoto.Tests
{
	/// <summary>The driver's DirectIo commands, its device queries and its errors, against the device stand-in.</summary>
	public class DriverTests
	{
		private static readonly string Loopback = IPAddress.Loopback.ToString();

		private static GalvotoDriver Connect(HostRun run)
		{
			run.CreateFront();
			var driver = new GalvotoDriver();
			driver.Connect(Loopback, run.Device.Port);
			Assert.True(driver.Connected);
			return driver;
		}

		/// <summary>
		/// Pairs arguments as key then value, so the count must be even: ("a", "1", "b", "2") gives
		/// two entries, while an odd count throws IndexOutOfRangeException on the last key.
		/// </summary>
		private static string Args(params string[] keysAndValues)
		{
			var list = new KeyValueList<string, string>();
			for (var index = 0; index < keysAndValues.Length; index += 2)
				list.Add(keysAndValues[index], keysAndValues[index + 1]);
			return GalvotoSerializer.Serialize(list);
		}

		[Fact]
		public void DirectIoQueriesGuestsAndSetsAndClearsPaymentParameters()
		{
			using (var run = new HostRun())
			using (var driver = Connect(run))
			{
				// Guests come back as a serialized list keyed by guest number, here the two guests
				// of room 101; the room payment id sent along is kept on the driver.
				var guests = GalvotoSerializer.Deserialize<string, string>(driver.DirectIo(new FiscalGalvotoPacket(), GalvotoDriver.CmdQueryGuests,
					Args(GalvotoDriver.ArgUserEntry, "101", GalvotoDriver.ArgRoomPaymentId, "3"), null));
				Assert.Equal(new[] { "Ivan Petrov", "Maria Petrova" }, new[] { guests.GetOrDefault("1"), guests.GetOrDefault("2") });
				Assert.Equal(3, driver.RoomPaymentId);

				// Room 104 makes the device answer with code 0x10: DirectIo returns null and the
				// code is kept in OperationResultCode.
				Assert.Null(driver.DirectIo(new FiscalGalvotoPacket(), GalvotoDriver.CmdQueryGuests,
					Args(GalvotoDriver.ArgUserEntry, "104", GalvotoDriver.ArgRoomPaymentId, "3"), null));
				Assert.Equal(0x10, driver.OperationResultCode);

				driver.DirectIo(new FiscalGalvotoPacket(), GalvotoDriver.CmdSetPaymentParams,
					Args(GalvotoDriver.ArgUserEntry, "102", GalvotoDriver.ArgGuestId, "1", GalvotoDriver.ArgGuestName, "John Smith"), null);
				Assert.Equal("102|1|John Smith", $"{driver.UserEntry}|{driver.GuestNumber}|{driver.GuestName}");
				// Without guest id and name, setting payment parameters throws rather than setting
				// an error code.
				Assert.Throws<System.ArgumentException>(() => driver.DirectIo(new FiscalGalvotoPacket(), GalvotoDriver.CmdSetPaymentParams, Args(GalvotoDriver.ArgUserEntry, "102"), null));

				driver.DirectIo(new FiscalGalvotoPacket(), GalvotoDriver.CmdClearPaymentParams, "", null);
				Assert.Equal("", driver.UserEntry);
				// After clearing, UserEntry reads as empty, and the Z-report info query gives an
				// empty serialized list.
				Assert.Empty(GalvotoSerializer.Deserialize<string, string>(driver.DirectIo(new FiscalGalvotoPacket(), GalvotoDriver.CmdGetZReportInfo, "", null)).Items);
			}
		}

		[Fact]
		public void DeviceQueriesAnswerFromTheDeviceState()
		{
			using (var run = new HostRun())
			using (var driver = Connect(run))
			{
				// ResultCode 0 means success; the 12.5 paid in is what GetSumInfo reports below,
				// and the drawer opened here is why IsCashDrawerClosed is false.
				Assert.Equal(0, driver.CashIn(new FiscalGalvotoPacket(), 12.5m).ResultCode);
				Assert.Equal(0, driver.OpenCashDrawer(new FiscalGalvotoPacket()).ResultCode);
				Assert.Equal(0, driver.DisplayText(new FiscalGalvotoPacket(), 1, "Hello").ResultCode);
				Assert.Contains("display: Hello", run.DeviceOutput);

				var session = driver.GetSessionInfo(new FiscalGalvotoPacket());
				Assert.Equal(SessionStatusType.Opened, session.SessionStatus);
				Assert.Equal(1, session.SessionNumber);
				Assert.False(driver.GetStatusInfo(new FiscalGalvotoPacket()).IsCashDrawerClosed);
				Assert.Equal(12.5m, driver.GetSumInfo(new FiscalGalvotoPacket()).CashSum);
				var payments = driver.GetPaymentsInfo(new FiscalGalvotoPacket());
				// Mask 0x0E has bits 1, 2 and 3 set and bit 0 clear, matching the three payment
				// types numbered 1 to 3, with Room charge at index 3.
				Assert.Equal(0x0E, payments.PaymentsMask);
				Assert.Equal("Room charge", payments.Payments[3].PaymentName);
			}
		}

		[Fact]
		public void DriverReportsNoConnectionRefusalAndBadResponses()
		{
			using (var run = new HostRun())
			using (var driver = new GalvotoDriver())
			{
				run.CreateFront();
				// Without Connect, calls return null with NeedToOpenPortError; 1.234 has three
				// decimals, which the driver rejects with PrecisionNotSupported even while
				// unconnected.
				Assert.Null(driver.XReport(new FiscalGalvotoPacket()));
				Assert.Equal((int) GalvotoDriverError.NeedToOpenPortError, driver.DriverResultCode);

				Assert.Null(driver.CashIn(new FiscalGalvotoPacket(), 1.234m));
				Assert.Equal((int) GalvotoDriverError.PrecisionNotSupported, driver.DriverResultCode);

				// Binding port 0 and stopping at once yields a local port with nothing listening,
				// so Connect is refused and Connected stays false.
				var closed = new TcpListener(IPAddress.Loopback, 0);
				closed.Start();
				var closedPort = ((IPEndPoint) closed.LocalEndpoint).Port;
				closed.Stop();
				driver.Connect(Loopback, closedPort);
				Assert.False(driver.Connected);
				Assert.Equal((int) GalvotoDriverError.ConnectionError, driver.DriverResultCode);
			}

			// A listener that reads one request and answers with a short reply the driver can't
			// parse, so GetModelInfo returns null with IncorrectResponse.
			var garbage = new TcpListener(IPAddress.Loopback, 0);
			garbage.Start();
			Task.Run(() =>
			{
				using (var client = garbage.AcceptTcpClient())
				{
					var stream = client.GetStream();
					stream.Read(new byte[4096], 0, 4096);
					var answer = Encoding.UTF8.GetBytes("zz\u001C\u0004");
					stream.Write(answer, 0, answer.Length);
				}
			});
			using (var driver = new GalvotoDriver())
			{
				driver.Connect(Loopback, ((IPEndPoint) garbage.LocalEndpoint).Port);
				Assert.Null(driver.GetModelInfo(new FiscalGalvotoPacket()));
				Assert.Equal((int) GalvotoDriverError.IncorrectResponse, driver.DriverResultCode);
			}
			garbage.Stop();
		}
	}
}
