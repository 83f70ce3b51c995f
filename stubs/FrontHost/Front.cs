/*
 * Stand-in for the restaurant front that loads the plug-in: it sets PluginContext, creates
 * GalvotoPlugin, keeps what the plug-in registers, and runs typed commands through it the way the
 * front does (payments, cheques, reports, buttons, session opening). Catalog and orders come from
 * front.xml in the data folder; the dialogs are console prompts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Galvoto;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Utils;

namespace FrontHost
{
	public sealed class Front : IOperationService, INotificationService, IPluginIntegrationService
	{
		private readonly string dataFolder;
		private readonly TextReader input;
		private readonly TextWriter output;
		private readonly ConsoleViewManager viewManager;
		private readonly Subject<ICafeSession> cafeSessionOpening = new Subject<ICafeSession>();
		private IFrontPlugin plugin;

		public readonly List<IChequeTaskProcessor> ChequeTaskProcessors = new List<IChequeTaskProcessor>();
		public readonly Dictionary<string, IPaymentProcessor> PaymentSystems = new Dictionary<string, IPaymentProcessor>();
		public readonly List<Action<Tuple<IViewManager, IOrder, ICashRegisterInfo>>> ClosedOrderButtons = new List<Action<Tuple<IViewManager, IOrder, ICashRegisterInfo>>>();
		public readonly List<Action<Tuple<IViewManager, Guid, ICashRegisterInfo>>> ProductsReturnButtons = new List<Action<Tuple<IViewManager, Guid, ICashRegisterInfo>>>();

		public Front(string dataFolder, TextReader input, TextWriter output)
		{
			this.dataFolder = dataFolder;
			this.input = input;
			this.output = output;
			viewManager = new ConsoleViewManager(input, output);
			Data = FrontData.Load(Path.Combine(dataFolder, "front.xml"));
			Directory.CreateDirectory(GetConfigsDirectoryPath());
			PluginContext.Log = new ConsoleLog(Console.Error);
			PluginContext.Operations = this;
			PluginContext.Notifications = this;
			PluginContext.Integration = this;
		}

		public FrontData Data { get; }

		public void Start()
		{
			plugin = new GalvotoPlugin();
			output.WriteLine("Plug-in loaded: {0} cheque processor(s), payment systems [{1}], {2} + {3} button(s)",
				ChequeTaskProcessors.Count, string.Join(", ", PaymentSystems.Keys), ClosedOrderButtons.Count, ProductsReturnButtons.Count);
		}

		/// <summary>Loads the plug-in, runs commands until quit or the end of the input, and unloads it.</summary>
		public void Run()
		{
			Start();
			RunCommands();
			Stop();
		}

		public void RunCommands()
		{
			string line;
			while ((line = input.ReadLine()) != null && line.Trim() != "quit")
			{
				if (line.Trim().Length == 0)
					continue;
				try
				{
					Execute(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
				}
				catch (Exception e)
				{
					output.WriteLine("Failed: {0}: {1}", e.GetType().Name, e.Message);
				}
			}
		}

		public void Stop()
		{
			plugin.Dispose();
			output.WriteLine("Plug-in unloaded: {0} cheque processor(s), {1} + {2} button(s) left", ChequeTaskProcessors.Count, ClosedOrderButtons.Count, ProductsReturnButtons.Count);
		}

		private void Execute(string[] words)
		{
			var cashRegister = Data.CashRegister;
			var success = new PostResult { Success = true };
			switch (words[0])
			{
				case "orders":
					foreach (var order in Data.Orders)
						output.WriteLine("order {0}: table {1}, {2}, sum {3}, paid {4}{5}", order.Number, order.Table, order.OrderType, order.Sum,
							order.Payments.Sum(payment => payment.Sum), order.CloseTime.HasValue ? ", closed" : "");
					return;
				case "pay":
					Pay(FindOrder(words[1]), string.Join(" ", words.Skip(2).Where(word => !IsNumber(word))), words.Skip(2).Where(IsNumber).Select(Number).FirstOrDefault());
					return;
				case "close":
					Cheque(FindOrder(words[1]), false);
					return;
				case "refund":
					Cheque(FindOrder(words[1], true), true);
					return;
				case "x":
					ChequeTaskProcessors.ForEach(processor => processor.BeforeXReport(cashRegister, Data, viewManager));
					ChequeTaskProcessors.ForEach(processor => processor.AfterXReport(cashRegister, success, viewManager));
					break;
				case "z":
					ChequeTaskProcessors.ForEach(processor => processor.BeforeZReport(cashRegister, 0m, Data, viewManager));
					ChequeTaskProcessors.ForEach(processor => processor.AfterZReport(cashRegister, success, Data, viewManager));
					break;
				case "payin":
					ChequeTaskProcessors.ForEach(processor => processor.BeforePayIn(cashRegister, Number(words[1]), false, Data, viewManager));
					ChequeTaskProcessors.ForEach(processor => processor.AfterPayIn(cashRegister, Number(words[1]), success, viewManager));
					break;
				case "payout":
					var sum = Number(words[1]);
					ChequeTaskProcessors.ForEach(processor => processor.BeforePayOut(cashRegister, 0m, ref sum, false, Data, viewManager));
					ChequeTaskProcessors.ForEach(processor => processor.AfterPayOut(cashRegister, sum, success, viewManager));
					break;
				case "copy":
					var closedOrder = FindOrder(words[1]);
					ClosedOrderButtons.ToList().ForEach(button => button(Tuple.Create<IViewManager, IOrder, ICashRegisterInfo>(viewManager, closedOrder, cashRegister)));
					return;
				case "copy-return":
					var returnedOrder = FindOrder(words[1], true);
					ProductsReturnButtons.ToList().ForEach(button => button(Tuple.Create<IViewManager, Guid, ICashRegisterInfo>(viewManager, returnedOrder.Id, cashRegister)));
					return;
				case "session":
					cafeSessionOpening.OnNext(Data.CafeSession);
					break;
				default:
					output.WriteLine("Commands: orders | pay <order> <payment type> [sum] | close <order> | refund <order> | x | z | payin <sum> | payout <sum> | copy <order> | copy-return <order> | session | quit");
					return;
			}
			output.WriteLine("{0}: done", words[0]);
		}

		private Order FindOrder(string number, bool withPastOrders = false)
		{
			var orders = withPastOrders ? Data.Orders.Concat(Data.PastOrders) : Data.Orders;
			return orders.FirstOrDefault(order => order.Number.ToString(CultureInfo.InvariantCulture) == number)
				?? throw new OperationCanceledException($"No order {number}");
		}

		private static bool IsNumber(string word)
		{
			return decimal.TryParse(word, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
		}

		private static decimal Number(string word)
		{
			return decimal.Parse(word, NumberStyles.Number, CultureInfo.InvariantCulture);
		}

		private void Pay(Order order, string typeName, decimal sum)
		{
			var type = Data.FindPaymentType(typeName) ?? throw new OperationCanceledException($"No payment type {typeName}");
			var payment = new Payment { TypeName = type.Name, Type = type, Sum = sum > 0 ? sum : order.Sum - order.Payments.Sum(p => p.Sum) };
			if (!string.IsNullOrEmpty(type.PaymentSystemKey))
			{
				IPaymentProcessor processor;
				if (!PaymentSystems.TryGetValue(type.PaymentSystemKey, out processor))
					throw new OperationCanceledException($"Payment system {type.PaymentSystemKey} is not registered");
				var context = new PaymentDataContext(payment);
				processor.CollectData(order.Id, type.Id, Data, null, viewManager, context);
				processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), null, Data, this, null, viewManager, context);
			}
			order.Payments.Add(payment);
			output.WriteLine("order {0}: paid {1} {2}{3}", order.Number, payment.Sum, type.Name, payment.CustomData != null ? ", data " + payment.CustomData : "");
		}

		private void Cheque(Order order, bool isRefund)
		{
			var isPastOrder = Data.PastOrders.Contains(order);
			var cashPayments = order.Payments.Where(payment => payment.Type.Kind == PaymentTypeKind.Cash).ToList();
			var chequeTask = new ChequeTask
			{
				OrderId = order.Id,
				OrderNumber = order.Number,
				TableNumber = order.Table,
				CashierName = Data.Cashier,
				IsRefund = isRefund,
				PrintVat = true,
				Sales = order.Items.Select(item => new ChequeSale
				{
					Name = item.Name, Code = item.Code, GuestName = "Guest 1", Section = item.Section,
					Price = item.Price, Amount = item.Amount, Sum = item.Sum, Vat = item.Vat, IsTaxable = item.IsTaxable,
					DiscountSum = item.DiscountSum, IncreaseSum = item.IncreaseSum, Discount = item.Discount, Increase = item.Increase
				}).ToList(),
				CashPayment = cashPayments.Sum(payment => payment.Sum),
				CardPayments = order.Payments.Except(cashPayments).Select(payment => new ChequeCardPayment { Sum = payment.Sum }).ToList(),
				ResultSum = order.Sum
			};
			var chequeExtensions = new CashRegisterChequeExtensions
			{
				PastOrderId = isPastOrder ? order.Id : (Guid?) null,
				PastOrderNumber = isPastOrder ? order.Number : (int?) null
			};
			foreach (var processor in ChequeTaskProcessors.ToList())
				processor.BeforeDoChequeAction(chequeTask, Data.CashRegister, chequeExtensions, viewManager);
			if (!isRefund)
				order.CloseTime = DateTime.Now;
			output.WriteLine("order {0}: {1} cheque done", order.Number, isRefund ? "refund" : "sale");
			foreach (var processor in ChequeTaskProcessors.ToList())
				processor.AfterDoChequeAction(chequeTask, new PostResult { Success = true }, Data.CashRegister, this, viewManager);
		}

		#region IOperationService

		public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
		{
			ChequeTaskProcessors.Add(processor);
			return new Registration(() => ChequeTaskProcessors.Remove(processor));
		}

		public void RegisterPaymentSystem(IPaymentProcessor processor, bool isReadonlySum)
		{
			PaymentSystems[processor.PaymentSystemKey] = processor;
		}

		public IDisposable AddButtonToClosedOrderScreen(string caption, Action<Tuple<IViewManager, IOrder, ICashRegisterInfo>> callback)
		{
			ClosedOrderButtons.Add(callback);
			return new Registration(() => ClosedOrderButtons.Remove(callback));
		}

		public IDisposable AddButtonToProductsReturnScreen(string caption, Action<Tuple<IViewManager, Guid, ICashRegisterInfo>> callback)
		{
			ProductsReturnButtons.Add(callback);
			return new Registration(() => ProductsReturnButtons.Remove(callback));
		}

		public IReadOnlyList<IOrderType> GetOrderTypes() => Data.OrderTypes;

		public IReadOnlyList<IPaymentType> GetPaymentTypes() => Data.PaymentTypes;

		public IReadOnlyList<ITaxCategory> GetTaxCategories() => Data.TaxCategories;

		public IRestaurant GetHostRestaurant() => Data;

		public string GetPaymentSystemKey(IPaymentType paymentType) => Data.PaymentTypes.FirstOrDefault(type => type.Id == paymentType.Id)?.PaymentSystemKey;

		public IOrder GetOrderById(Guid orderId)
		{
			return Data.Orders.FirstOrDefault(order => order.Id == orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found");
		}

		public PastOrder GetPastOrder(Guid orderId)
		{
			var order = Data.PastOrders.FirstOrDefault(pastOrder => pastOrder.Id == orderId) ?? throw new ExternalOperationFailedException($"Past order {orderId} not found");
			return new PastOrder
			{
				OrderType = order.Type,
				OpenTime = order.OpenTime,
				Payments = order.Payments.Select(payment => new PastOrderPayment { PaymentType = payment.Type, Sum = payment.Sum }).ToList(),
				CardTransactions = order.CardTransactions
			};
		}

		public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => Data.CafeSession;

		public Document GetReceiptMarkup(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions, ICashRegisterInfo cashRegister)
		{
			return (Document) new XElement("doc",
				chequeExtensions.BeforeCheque.Select(document => document.Markup),
				new XElement("f0", $"{(chequeTask.IsRefund ? "Refund" : "Order")} {chequeTask.OrderNumber}, table {chequeTask.TableNumber}, cashier {chequeTask.CashierName}"),
				chequeTask.Sales.Select(sale => new XElement("f0", $"{sale.Name} {sale.Amount} x {sale.Price} = {sale.Sum}")),
				new XElement("f0", $"Total {chequeTask.ResultSum}"),
				chequeExtensions.AfterCheque.Select(document => document.Markup),
				new XElement("pagecut"));
		}

		public IPrintingDeviceInfo TryGetPrintingDeviceInfoById(Guid printingDeviceId)
		{
			return printingDeviceId == Data.CashRegister.VirtualChequePrinter ? new ChequePrinter() : null;
		}

		public Document FormatDocumentOnPrintingDevice(IPrintingDeviceInfo printingDevice, Document document)
		{
			return (Document) new XElement("doc", document.Markup.Descendants()
				.Where(element => element.Name == "f0" || element.Name == "pagecut")
				.Select(element => new XElement(element.Name, element.Value)));
		}

		public void PrintReceiptCheque(Guid cashRegisterId, Document document)
		{
			output.WriteLine("Front printer of cash register {0}:", cashRegisterId);
			foreach (var line in document.Markup.Descendants("f0"))
				output.WriteLine("   " + line.Value);
		}

		public void SendGalvotoCardTransactionToServer(Guid orderId, string guestName, string guestId, string roomNumber)
		{
			Data.Orders.First(order => order.Id == orderId).CardTransactions.Add(
				new GalvotoCardTransaction { RoomNumber = roomNumber, GuestGalvotoIdentifier = guestId, GuestName = guestName });
			output.WriteLine("Server: room charge of order {0} to room {1}, guest {2} ({3})", orderId, roomNumber, guestName, guestId);
		}

		#endregion

		public IObservable<ICafeSession> CafeSessionOpening => cafeSessionOpening;

		public string GetConfigsDirectoryPath() => Path.Combine(dataFolder, "Configs", "Galvoto");

		public string GetDataStorageDirectoryPath() => Path.Combine(dataFolder, "Brarovo.Front.Api.Galvoto");

		private sealed class Registration : IDisposable
		{
			private Action remove;

			public Registration(Action remove)
			{
				this.remove = remove;
			}

			public void Dispose()
			{
				remove?.Invoke();
				remove = null;
			}
		}

		private sealed class PaymentDataContext : IPaymentDataContext
		{
			private readonly Payment payment;

			public PaymentDataContext(Payment payment)
			{
				this.payment = payment;
			}

			public void SetCustomData(string data)
			{
				payment.CustomData = data;
			}
		}
	}
}
