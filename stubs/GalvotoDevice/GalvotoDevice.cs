/*
 * Stand-in for the Galvoto fiscal printer with its hotel PMS interface: a TCP server on the loopback
 * address that answers the plug-in's driver in the GALVOTO text format. It keeps its own counters
 * (session, sales, refunds, cash, receipts) and a guest list read from a text file ("room;guest name"
 * per line), prints what it is asked to print, and writes a journal line for each change of its state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GalvotoDevice
{
	public sealed class Device
	{
		private const char Fs = '\u001C';
		private const char Eot = '\u0004';
		private const int CashPaymentId = 1;
		private static readonly string[] PaymentNames = { "", "Cash", "Card", "Room charge" };
		private static readonly Tuple<string, decimal>[] Taxes = { Tuple.Create("VAT A", 20m), Tuple.Create("VAT B", 10m), Tuple.Create("VAT C", 0m) };

		private readonly object gate = new object();
		private readonly TextWriter output;
		private readonly List<KeyValuePair<string, string>> guests;
		private readonly Dictionary<string, int> printedChecks = new Dictionary<string, int>();
		private TcpListener listener;

		public Device(string guestsFile, TextWriter output)
		{
			this.output = TextWriter.Synchronized(output);
			guests = File.ReadAllLines(guestsFile)
				.Select(line => line.Split(';'))
				.Where(parts => parts.Length == 2)
				.Select(parts => new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()))
				.ToList();
		}

		public int Port => ((IPEndPoint) listener.LocalEndpoint).Port;
		public int SessionNumber { get; private set; } = 1;
		public DateTime SessionOpened { get; private set; } = DateTime.Now;
		public int Receipts { get; private set; }
		public decimal SalesSum { get; private set; }
		public decimal RefundsSum { get; private set; }
		public decimal CashSum { get; private set; }
		public bool DrawerOpen { get; private set; }

		public void Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			output.WriteLine("Galvoto device stand-in listening on port {0}", Port);
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						var client = listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException)
				{
					// stopped
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				var stream = client.GetStream();
				var pending = new List<byte>();
				string announcedFile = null;
				var announcedSize = 0;
				try
				{
					while (true)
					{
						var packet = ReadPacket(stream, pending);
						if (packet == null)
						{
							output.WriteLine("<< connection closed");
							return;
						}
						string answer;
						if (packet.StartsWith("File" + Fs, StringComparison.Ordinal))
						{
							var fields = packet.TrimEnd(Eot).Split(Fs);
							announcedFile = fields[1];
							announcedSize = int.Parse(fields[2], CultureInfo.InvariantCulture);
							output.WriteLine("<< File {0}, {1} characters announced", announcedFile, announcedSize);
							answer = Ok();
						}
						else if (announcedFile != null && packet.Length != announcedSize)
						{
							answer = Error(0x21, $"File {announcedFile}: {packet.Length} characters received, {announcedSize} announced");
							announcedFile = null;
						}
						else
						{
							answer = Execute(packet, announcedFile != null);
							announcedFile = null;
						}
						var bytes = Encoding.UTF8.GetBytes(answer);
						stream.Write(bytes, 0, bytes.Length);
					}
				}
				catch (IOException)
				{
					// the driver closed the connection
				}
			}
		}

		private static string ReadPacket(NetworkStream stream, List<byte> pending)
		{
			var buffer = new byte[4096];
			while (!pending.Contains((byte) Eot))
			{
				var count = stream.Read(buffer, 0, buffer.Length);
				if (count == 0)
					return null;
				pending.AddRange(buffer.Take(count));
			}
			var end = pending.IndexOf((byte) Eot) + 1;
			var packet = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
			pending.RemoveRange(0, end);
			return packet;
		}

		// A request: HDR_TERMNO, HDR_FISC, HDR_CMD, ..., HDR_USERENTRY (15), HDR_ARGS (16), HDR_DATA (17, the rest)
		private string Execute(string packet, bool isFile)
		{
			var fields = packet.TrimEnd(Eot).Split(Fs);
			if (fields.Length < 17 || fields[1] != "FISC")
				return Error(0x20, "Malformed request");
			var command = fields[2];
			var userEntry = fields[15];
			var args = fields[16].Split('|');
			var data = string.Join(Fs.ToString(), fields.Skip(17));
			output.WriteLine("<< {0} (operator {1}, POS {2}) args [{3}]{4}", command, (fields[4] + " " + fields[5]).Trim(), fields[14], fields[16].Replace("|", ", "),
				userEntry.Length > 0 ? " user entry " + userEntry : "");

			lock (gate)
			{
				switch (command)
				{
					case "Check" when isFile:
						return Check(args, data);
					case "Print" when isFile:
						PrintPages(data, "NON-FISCAL DOCUMENT");
						return Ok();
					case "Config":
						return Config(int.Parse(args[0], CultureInfo.InvariantCulture));
					case "Select Guest":
						var names = GuestsOf(userEntry);
						return names.Count == 0
							? Error(0x10, $"No guest in room {userEntry}")
							: Ok(new[] { names.Count.ToString(CultureInfo.InvariantCulture) }.Concat(names).ToArray());
					case "Test":
						return TestPayment(args);
					case "Check Image":
						PrintPages(data, $"CHECK IMAGE FOR PMS: check {args[3]}, POS {args[2]}, {args[0]} {args[1]}");
						return Ok();
					case "X-Report":
						PrintTotals("X-REPORT");
						return Ok();
					case "Z-Report":
						PrintTotals("Z-REPORT");
						Journal($"session {SessionNumber} closed; session {SessionNumber + 1} opened");
						SessionNumber++;
						SessionOpened = DateTime.Now;
						SalesSum = RefundsSum = 0;
						Receipts = 0;
						printedChecks.Clear();
						return Ok();
					case "Cash Loan":
						return MoveCash(Number(args[0]), "CASH LOAN");
					case "Cash Pickup":
						var pickup = Number(args[0]);
						return pickup > CashSum
							? Error(0x12, $"Cash pickup {Money(pickup)} exceeds the cash held {Money(CashSum)}")
							: MoveCash(-pickup, "CASH PICKUP");
					case "No Sale":
						DrawerOpen = true;
						Journal("cash drawer opened");
						return Ok();
					case "Display":
						output.WriteLine("   display: {0}", args.Length > 1 ? args[1] : "");
						return Ok();
					default:
						return Error(0x01, $"Unknown command {command}");
				}
			}
		}

		private string Config(int register)
		{
			switch (register)
			{
				case 0:
					return Ok(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), "1", "Galvoto FP stand-in", "1", "Receipt printer", "0", "");
				case 1:
					return Ok("1", "galvoto-stand-in", "GALVOTO text protocol over TCP", "tcp", "0", "0", "0", "");
				case 2:
					return Ok("1", "0", "SN0000001", "Galvoto FP stand-in", "1.0", "1.0", "2026-01-01", "Test", "1");
				case 3:
					var taxes = Taxes.SelectMany(tax => new[] { tax.Item1, "I", Money(tax.Item2) });
					return Ok(new[] { ((1 << Taxes.Length) - 1).ToString("X2") }.Concat(taxes).ToArray());
				case 4:
					return Ok(new[] { ((1 << PaymentNames.Length) - 2).ToString("X2") }.Concat(PaymentNames).ToArray());
				case 5:
					return Ok("1", "01", SessionOpened.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
						SessionNumber.ToString(CultureInfo.InvariantCulture), SessionNumber.ToString(CultureInfo.InvariantCulture));
				case 6:
					return Ok("1", "1", "1", "1", "1", "0", "0", "1", "1", DrawerOpen ? "0" : "1");
				case 7:
					return Ok(Money(CashSum), Money(SalesSum), Money(RefundsSum));
				default:
					return Error(0x02, $"No configuration register {register}");
			}
		}

		// PosPaymentId|Sum|PaymentId|PaymentsMask|StornoSum, and for the PMS: |UserEntry|GuestNumber|GuestResponse
		private string TestPayment(string[] args)
		{
			output.WriteLine("   payment test: payment {0}, sum {1}", args[0], args[1]);
			if (args.Length < 8 || args[5].Length == 0)
				return Ok();
			var names = GuestsOf(args[5]);
			int guestNumber;
			if (!int.TryParse(args[6], out guestNumber) || guestNumber < 1 || guestNumber > names.Count || names[guestNumber - 1] != args[7])
				return Error(0x11, $"Guest {args[7]} is not registered in room {args[5]}");
			return Ok(args[7]);
		}

		private string Check(string[] args, string data)
		{
			var total = Number(args[2]);
			var pages = Pages(data);
			var items = pages.Where(page => page.Item1 != NonFiscalPageType).SelectMany(page => page.Item2).Select(line => line.Split('|')).ToList();
			var itemsSum = items.Where(item => item[0] == "M" || item[0] == "D" || item[0] == "S").Sum(item => Number(item[6]));
			var payments = items.Where(item => item[0] == "$").ToList();
			var paid = payments.Sum(payment => Number(payment[4]));
			if (itemsSum != total || paid != total)
				return Error(0x13, $"Receipt total {Money(total)}: items {Money(itemsSum)}, payments {Money(paid)}");

			// the same check again is a copy: printed, not counted
			var key = string.Join("|", args);
			int receipt;
			var isCopy = printedChecks.TryGetValue(key, out receipt);
			if (!isCopy)
				printedChecks.Add(key, receipt = ++Receipts);
			output.WriteLine("== {0} RECEIPT {1}, check {2}, table {3}", isCopy ? "COPY OF" : total < 0 ? "STORNO" : "FISCAL", receipt, args[4], args[3]);
			foreach (var page in pages)
			{
				if (page.Item1 == NonFiscalPageType)
					PrintPage(page.Item2);
				else
					foreach (var item in page.Item2.Select(line => line.Split('|')))
						output.WriteLine("   " + FiscalLine(item));
			}
			output.WriteLine("== END OF RECEIPT {0}", receipt);
			if (isCopy)
				return Ok();

			var cash = payments.Where(payment => payment[1] == CashPaymentId.ToString(CultureInfo.InvariantCulture)).Sum(payment => Number(payment[4]));
			if (total < 0)
				RefundsSum -= total;
			else
				SalesSum += total;
			CashSum += cash;
			DrawerOpen = false;
			Journal($"receipt {Receipts}: sales {Money(SalesSum)}, refunds {Money(RefundsSum)}, cash {Money(CashSum)}");
			return Ok();
		}

		private static string FiscalLine(string[] item)
		{
			switch (item[0])
			{
				case "M":
					return $"{string.Concat(item[2], item[3], item[4])}  {item[5]} = {item[6]}  (article {item[1]}, tax {item[7]})";
				case "D":
				case "S":
					return $"{(item[0] == "D" ? "discount" : "increase")} {item[2]} = {item[6]}  (tax {item[7]})";
				case "=":
					return "subtotal";
				case "%":
					return $"tax {item[1]} {item[2]} {item[4]}%: {item[5]} of {item[6]}";
				case "$":
					return $"paid {(int.Parse(item[1]) < PaymentNames.Length ? PaymentNames[int.Parse(item[1])] : item[1])} {item[4]}{(item[3].Length > 0 ? " (" + item[3] + ")" : "")}";
				case "I":
					return item[2];
				default:
					return string.Join("|", item);
			}
		}

		private const int NonFiscalPageType = 3;

		// PagesData: pages ended by form feed, lines ended by line feed, the first line "type|number|width"
		private static List<Tuple<int, List<string>>> Pages(string data)
		{
			return data.Split(new[] { '\f' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(page => page.TrimEnd('\n').Split('\n'))
				.Select(lines => Tuple.Create(int.Parse(lines[0].Split('|')[0], CultureInfo.InvariantCulture), lines.Skip(1).ToList()))
				.ToList();
		}

		private void PrintPages(string data, string title)
		{
			output.WriteLine("== " + title);
			foreach (var page in Pages(data))
				PrintPage(page.Item2);
		}

		private void PrintPage(IEnumerable<string> lines)
		{
			foreach (var line in lines)
				output.WriteLine("   " + line);
			output.WriteLine("   ---- cut ----");
		}

		private void PrintTotals(string title)
		{
			output.WriteLine("== {0}, session {1} opened {2:yyyy-MM-dd HH:mm}", title, SessionNumber, SessionOpened);
			output.WriteLine("   receipts {0}, sales {1}, refunds {2}, cash {3}", Receipts, Money(SalesSum), Money(RefundsSum), Money(CashSum));
		}

		private string MoveCash(decimal sum, string title)
		{
			CashSum += sum;
			output.WriteLine("== {0} {1}", title, Money(Math.Abs(sum)));
			Journal($"cash {Money(CashSum)}");
			return Ok();
		}

		private List<string> GuestsOf(string room)
		{
			return guests.Where(guest => guest.Key == room).Select(guest => guest.Value).ToList();
		}

		private void Journal(string text)
		{
			output.WriteLine("journal: " + text);
		}

		private static decimal Number(string text)
		{
			return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
		}

		private static string Money(decimal sum)
		{
			return sum.ToString("0.00", CultureInfo.InvariantCulture);
		}

		private static string Ok(params string[] fields)
		{
			return string.Join(Fs.ToString(), new[] { "00", "" }.Concat(fields)) + Eot;
		}

		private string Error(int code, string text)
		{
			output.WriteLine(">> error {0:X2}: {1}", code, text);
			return code.ToString("X2") + Fs + text + Eot;
		}
	}
}
