/*
 * Stand-in for the front's API: what a plug-in implements for the front (payment system, cheque
 * processor) and the dialogs that the front shows for it. The members are those GalvotoProcessor
 * implements and calls.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Data.Payments
{
	/// <summary>A payment system: the front calls it when its payment type is used.</summary>
	public interface IPaymentProcessor
	{
		string PaymentSystemKey { get; }
		string PaymentSystemName { get; }
		void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService opService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService opService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService service, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
		void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService opService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
	}
}

namespace Brarovo.Front.Api.Devices
{
	/// <summary>A cheque processor: the front calls it around each cash-register operation.</summary>
	public interface IChequeTaskProcessor
	{
		bool IsPrimary { get; }
		BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
		void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService opService, IViewManager viewManager);
		void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
		void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
		void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
		void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
		void BeforePayIn(ICashRegisterInfo device, decimal sum, bool isCloseSession, IUser authUser, IViewManager viewManager);
		void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
		void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
		void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
		void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
		void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
		BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager);
		void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService opService, IViewManager viewManager);
	}
}

namespace Brarovo.Front.Api.UI
{
	public enum NumericInputMode
	{
		SingleTab
	}

	public sealed class ExtendedInputDialogSettings
	{
		public bool EnableCardSlider { get; set; }
		public NumericInputMode NumericInputMode { get; set; }
		public string TabTitleNumericString { get; set; }
	}

	/// <summary>The front's dialogs.</summary>
	public interface IViewManager
	{
		/// <returns>A <see cref="StringInputDialogResult"/>, a <see cref="CardInputDialogResult"/>, or null when cancelled.</returns>
		InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
		/// <returns>The chosen item, or null when cancelled.</returns>
		T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter);
		bool ShowYesNoPopup(string title, string message);
		void ShowOkPopup(string title, string message);
		void ShowErrorPopup(string message);
	}
}

namespace Brarovo.Front.Api.Exceptions
{
	/// <summary>A cash-register device failed; the front shows the message.</summary>
	public class DeviceException : Exception
	{
		public DeviceException(string message) : base(message)
		{
		}

		public DeviceException(int internalErrorCode, string message) : base(message)
		{
			InternalErrorCode = internalErrorCode;
		}

		public DeviceException(string format, params object[] args) : base(string.Format(format, args))
		{
		}

		public int InternalErrorCode { get; }
	}

	public class PaymentActionFailedException : Exception
	{
		public PaymentActionFailedException(string message, bool canCancel) : base(message)
		{
			CanCancel = canCancel;
		}

		public bool CanCancel { get; }
	}

	public class PaymentActionCancelledException : Exception
	{
	}

	public class EntityNotFoundException : Exception
	{
		public EntityNotFoundException(string message) : base(message)
		{
		}
	}

	public class ExternalOperationFailedException : Exception
	{
		public ExternalOperationFailedException(string message) : base(message)
		{
		}
	}

	public class PaymentSystemRegistrationException : Exception
	{
		public PaymentSystemRegistrationException(string message) : base(message)
		{
		}
	}
}
