/*
 * Stand-in for the front's API: the plug-in context, the log, and the services that the front hands
 * to a plug-in. Only the members that the plug-in calls are here; the front (FrontHost) fills them.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Utils;

namespace Brarovo.Front.Api
{
	/// <summary>What the front gives a plug-in; the front sets it before it creates the plug-in.</summary>
	public static class PluginContext
	{
		public static ILog Log { get; set; }
		public static IOperationService Operations { get; set; }
		public static INotificationService Notifications { get; set; }
		public static IPluginIntegrationService Integration { get; set; }
	}

	public interface ILog
	{
		void Info(string message);
		void InfoFormat(string format, params object[] args);
		void Warn(string message);
		void WarnFormat(string format, params object[] args);
		void Error(string message);
		void ErrorFormat(string format, params object[] args);
	}

	/// <summary>A plug-in that the front creates; disposing it unloads it.</summary>
	public interface IFrontPlugin : IDisposable
	{
	}

	public interface INotificationService
	{
		IObservable<ICafeSession> CafeSessionOpening { get; }
	}

	public interface IOperationService
	{
		IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
		void RegisterPaymentSystem(IPaymentProcessor processor, bool isReadonlySum);
		IDisposable AddButtonToClosedOrderScreen(string caption, Action<Tuple<IViewManager, IOrder, ICashRegisterInfo>> callback);
		IDisposable AddButtonToProductsReturnScreen(string caption, Action<Tuple<IViewManager, Guid, ICashRegisterInfo>> callback);

		IReadOnlyList<IOrderType> GetOrderTypes();
		IReadOnlyList<IPaymentType> GetPaymentTypes();
		IReadOnlyList<ITaxCategory> GetTaxCategories();
		IRestaurant GetHostRestaurant();
		string GetPaymentSystemKey(IPaymentType paymentType);

		/// <exception cref="Exceptions.EntityNotFoundException">No open or closed order has this id.</exception>
		IOrder GetOrderById(Guid orderId);
		/// <exception cref="Exceptions.ExternalOperationFailedException">No past order has this id.</exception>
		PastOrder GetPastOrder(Guid orderId);
		ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);

		Document GetReceiptMarkup(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions, ICashRegisterInfo cashRegister);
		IPrintingDeviceInfo TryGetPrintingDeviceInfoById(Guid printingDeviceId);
		Document FormatDocumentOnPrintingDevice(IPrintingDeviceInfo printingDevice, Document document);
		void PrintReceiptCheque(Guid cashRegisterId, Document document);
		void SendGalvotoCardTransactionToServer(Guid orderId, string guestName, string guestId, string roomNumber);
	}
}

namespace Brarovo.Front.Api.Utils
{
	/// <summary>The front's folders for a plug-in.</summary>
	public interface IPluginIntegrationService
	{
		string GetConfigsDirectoryPath();
		string GetDataStorageDirectoryPath();
	}
}

namespace Brarovo.Front.Api.Attributes
{
	/// <summary>Names the licence module of a plug-in; the front reads it, the plug-in does not.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PluginLicenseModuleIdAttribute : Attribute
	{
		public PluginLicenseModuleIdAttribute(int moduleId)
		{
			ModuleId = moduleId;
		}

		public int ModuleId { get; }
	}
}
