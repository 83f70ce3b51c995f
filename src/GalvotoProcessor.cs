/*
 * Links the front's payment and cheque pipeline to an external fiscal and guest-lookup device
 * driven through GalvotoDriver. As a payment processor, it asks for a room number or card track,
 * queries guests from the device and stores the chosen guest in the payment's custom data. As a
 * cheque task processor, it rebuilds fiscal and non-fiscal pages from each cheque, sends
 * per-payment test records, prints the check and its copies, and forwards X/Z reports and cash
 * in/out. Entry points that use the driver or shared fields take one lock. currentPmsData and
 * currentChequeExtensions carry state between calls, and the connection is opened lazily, first on
 * a background task started by the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Galvoto.Device;
using Brarovo.Front.Api.Galvoto.Resources;
using Brarovo.Front.Api.Galvoto.Storage;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Galvoto
{
    /// <summary>
    /// Serves both host interfaces from one instance, so guest data picked during payment and
    /// cheque extensions stored during printing stay visible to later calls on the same object.
    /// </summary>
    public sealed class GalvotoProcessor : IPaymentProcessor, IChequeTaskProcessor, IDisposable
    {
        /// <summary>
        /// Splits one markup line into an optional opening tag named "tag" (attributes or
        /// self-closing allowed), the text "line", and an optional closing tag that must repeat the
        /// opening name through the backreference. For example, "&lt;f0&gt;Total&lt;/f0&gt;" gives
        /// tag "f0" and line "Total", while "Total" gives no tag and line "Total".
        /// </summary>
        private static readonly Regex LineWithFontRegex
            = new Regex(@"^(?:<(?<tag>\w+)\s*.*?\/?>)?(?<line>.*?)(?:<\/\k<tag>>)?$", RegexOptions.Compiled);

        private static readonly ILog Log = PluginContext.Log;

        /// <summary>
        /// Single monitor for driver access and the mutable fields below. The constructor's
        /// background connect also takes it, so the first caller may wait until that connect
        /// attempt ends.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Set by Dispose; only CollectData checks it, and it then returns without doing anything.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Goes into OperatorSurname of every request packet. It is null until CollectData or
        /// BeforeDoChequeAction sets it, and the last one to run wins.
        /// </summary>
        private string cashierName;

        private readonly IOperationService operationService;
        private readonly GalvotoDriver driver;
        /// <summary>
        /// Guest picked in CollectData or in the refund prompt. Pay serializes whatever is here, so
        /// it depends on CollectData having run first in the same payment flow.
        /// </summary>
        private PmsData currentPmsData;
        /// <summary>
        /// Element name of plain text lines in receipt markup. Lines under any other tag are logged
        /// and dropped.
        /// </summary>
        private const string TextFontTag = "f0";
        /// <summary>
        /// Element name that splits non-fiscal markup into separate pages.
        /// </summary>
        private const string TagPagecut = "pagecut";
        /// <summary>
        /// Extensions from the last BeforeDoChequeAction, including the header and footer documents
        /// added there. AfterDoChequeAction and GetNonFiscalPages reuse them for receipt markup.
        /// </summary>
        private CashRegisterChequeExtensions currentChequeExtensions;
        /// <summary>
        /// Copied from the driver after a successful connect and put into every request packet. It
        /// stays false until then.
        /// </summary>
        private bool isLocalConnection;
        /// <summary>
        /// Filled once by LoadFiscalPrinterInfo. A FiscalRegisterModel of zero means no fiscal
        /// printer was found, and the loader then skips the firmware query.
        /// </summary>
        private ModelInfoResponse modelInfo;
        /// <summary>
        /// Stays null when no fiscal printer was found or loading failed. GetFiscalPages reads its
        /// Country to choose the fallback article number.
        /// </summary>
        private FirmwareInfoResponse firmwareInfo;
        /// <summary>
        /// Set only when LoadFiscalPrinterInfo succeeds. Until then each connect check retries the
        /// load.
        /// </summary>
        private bool fiscalPrinterInfoLoaded;

        /// <summary>
        /// Local store of serialized first-copy check requests, keyed by order, from which
        /// PrintChequeCopy resends.
        /// </summary>
        private readonly DataStorage storage;

        /// <summary>
        /// Subscription to cafe session opening; each opening prunes old stored requests.
        /// </summary>
        private readonly IDisposable subscription;

        /// <summary>
        /// Length of the per-tax accumulation arrays in TestPayments, so a configured tax index
        /// must fall in 0..7.
        /// </summary>
        private const int TaxesCount = 8;

        /// <summary>
        /// Validates services, configures the driver from config, picks an encoding and starts a
        /// connect attempt without waiting for it. The config singleton must already exist, which
        /// Trace.Assert checks in debug builds.
        /// </summary>
        public GalvotoProcessor(IOperationService operationService, INotificationService notifications)
        {
            if (operationService == null)
                throw new ArgumentNullException("operationService");

            if (notifications == null)
                throw new ArgumentNullException("notifications");

            Log.InfoFormat("Galvoto payment system started");

            Trace.Assert(GalvotoConfig.Instance != null);

            this.operationService = operationService;

            driver = new GalvotoDriver
                {
                    OperationTimeoutInMs = GalvotoConfig.Instance.OperationTimeoutInMs,
                    IgnoreFieldsExcess = GalvotoConfig.Instance.IgnoreFieldsExcess,
                };

            // The driver reports a failed encoding through DriverResultCode. On any nonzero code,
            // it falls back to the system default code page, passed as its number in
            // invariant-culture text.
            driver.SetEncoding(GalvotoConfig.Instance.Encoding);
            if (driver.DriverResultCode == 0)
                Log.InfoFormat("Encoding {0} set", GalvotoConfig.Instance.Encoding);
            else
            {
                driver.SetEncoding(Encoding.Default.CodePage.ToString(CultureInfo.InvariantCulture));
                Log.InfoFormat("Default Encoding {0} set", Encoding.Default.CodePage.ToString(CultureInfo.InvariantCulture));
            }

            GalvotoConfig.Instance.Save();

            // The connect runs under the lock on a pool thread, so the constructor does not block
            // on the network. Its result is ignored; a failure is only logged, and later entry
            // points retry through ConnectIfNeeded.
            Task.Factory.StartNew(() =>
            {
                lock (gate)
                {
                    TryConnectIfNeeded();
                }
            });

            storage = new DataStorage();
            // Clearing runs on every session-opening notification for as long as the subscription
            // lives, that is, until Dispose.
            subscription = notifications.CafeSessionOpening
                .Subscribe(_ => storage.ClearOldRequests());
        }

        /// <summary>
        /// Key of payment system must be unique.
        /// </summary>
        public string PaymentSystemKey
        {
            // Compared with the key the host stores per payment type in IsGalvotoPaymentType.
            // Changing it would stop existing payment types from being recognized as this
            // system's.
            get { return "GalvotoPaymentSystemKey"; }
        }

        /// <summary>
        /// Name of payment system.
        /// </summary>
        public string PaymentSystemName
        {
            get { return GalvotoLocalResources.GalvotoPaymentName; }
        }

        #region PaymentSystemImpl

        /// <summary>
        /// Collect data while payment type is chosen.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Runs entirely under the lock: it checks prerequisites, connects, asks for a room or
            // card, queries guests, lets the cashier choose one and keeps the choice in
            // currentPmsData for Pay.
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                // Without the integration flag in config, the payment is refused outright;
                // canCancel false means the cashier cannot just dismiss the error.
                if (!GalvotoConfig.Instance.IsFidelioIntegration)
                {
                    throw new PaymentActionFailedException(GalvotoLocalResources.ErrorNoFidelioIntegration,
                        canCancel: false);
                }
                // The payment type must have a config entry; its Number identifies the payment to
                // the device in the guest query. An unknown type fails through the thrown lambda.
                var paymentNumber = GetPaymentTypeInfo(paymentTypeId,
                    () => { throw new PaymentActionFailedException(GalvotoLocalResources.PaymentNotFoundError, canCancel: false); }).Number;

                Log.InfoFormat("Collecting data...");
                // Connects before any dialog opens, so an unreachable device fails the payment
                // before the cashier types anything.
                ConnectIfNeeded(msg => { throw new PaymentActionFailedException(msg, canCancel: false); });

                // Set before the guest query so that its request packet carries this cashier.
                cashierName = cashier.Name;

                var dialogSettings = new ExtendedInputDialogSettings
                {
                    EnableCardSlider = true,
                    NumericInputMode = NumericInputMode.SingleTab,
                    TabTitleNumericString = GalvotoLocalResources.RoomNumber
                };

                var inputResult =
                    viewManager.ShowExtendedInputDialog(
                        GalvotoLocalResources.InputDialogTitle,
                        GalvotoLocalResources.InputDialogHint,
                        dialogSettings);

                if (inputResult == null)
                {
                    Log.Info("Operation cancelled (no user entry)");
                    throw new PaymentActionCancelledException();
                }

                // Typed text is used as is, and a swiped card contributes its track 2. Any other
                // result type yields an empty string, which is still sent to the device.
                var userEntry = inputResult is StringInputDialogResult textInput
                                    ? textInput.Result
                                    : inputResult is CardInputDialogResult cardInput
                                        ? cardInput.Track2
                                        : string.Empty;

                Log.InfoFormat("userEntry={0}", userEntry);

                // Throws PaymentActionFailedException if the driver or device reports an error.
                var guests = PmsQueryGuests(paymentNumber, userEntry);

                if (guests?.Items == null || guests.Items.Count == 0)
                {
                    Log.Info("No guests in repsonse");
                    throw new PaymentActionFailedException(GalvotoLocalResources.GuestNoFound, canCancel: false);
                }


                // The anonymous items keep the device's guest key and display text together, so
                // the chooser shows captions but returns both. A null choice means the popup was
                // dismissed.
                var items = guests.Items.Select(item => new { Id = item.Key, Caption = item.Value })
                    .ToList();
                var selectedItem = viewManager.ShowChooserPopup(
                    GalvotoLocalResources.SelectGuestName,
                    items,
                    i => i.Caption);

                if (selectedItem == null)
                {
                    Log.Info("Operation cancelled (no guest selected)");
                    throw new PaymentActionCancelledException();
                }

                var guestId = selectedItem.Id;
                var guestName = selectedItem.Caption;

                // Replaces any earlier selection; this triple is what Pay writes into the payment.
                currentPmsData = new PmsData(userEntry, guestId, guestName);

                Log.InfoFormat("Guest selected id={0}, name={1}", guestId, guestName);
            }
        }

        /// <summary>
        /// Makes payment with selected money sum and for specified order.
        /// <param name="sum">Payment sum.</param>
        /// <param name="order">Order upon which pay is made.</param>
        /// <param name="paymentItem">Payment in order.</param>
        /// <param name="transactionId">Payment transaction number.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="opService">Service containing different methods needed while payment.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService opService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Talks to no device. It stores the guest chosen in CollectData as serialized custom
            // data on the payment, and GetPmsData later reads it back from the item's external
            // additional data.
            Log.InfoFormat("Pay: orderId={0}", order.Id);

            lock (gate)
            {
                var customData = PmsSerializeArgs(currentPmsData);
                context.SetCustomData(customData);

                Log.InfoFormat("Payment saved: orderId={0}, args={1}", order.Id, customData);
            }
        }

        /// <summary>
        /// Cancels sum of money to account of customer if draft is canceled.
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">Order Id upon which payment is cancelled.</param>
        /// <param name="paymentTypeId">Payment type Id.</param>
        /// <param name="transactionId">Payment transaction number.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Prepares data for check formatting when order is paid. Base order is unknown, so it would get all the
        /// required data from selected account.
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">Order Id upon which pay is made.</param>
        /// <param name="paymentTypeId">Payment type Id.</param>
        /// <param name="transactionId">Payment transaction number.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Occurs when payment is added. Performs given operations after new <see cref="IPaymentItem"/>
        /// is added to the order. Could be useful when it is necessary to execute different manipulations with order while
        /// payment. Also it could be easy to count the change of sum in order before pay.
        /// <param name="order">Order which was chosen to pay.</param>
        /// <param name="paymentItem">Payment in order.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="opService">Service containing different methods needed while payment.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService opService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Occurs before preliminary payment (notification about the coming payment in the future).
        /// Also this method observes the editing and deleting of the preliminary payment or the cancelling of the
        /// notification. To return <code>isCancel = true</code> if operation is cancelled. Otherwise return 
        /// <code>isCancel = false</code> as the result.
        /// </summary>
        /// <param name="order">Order which was chosen to pay.</param>
        /// <param name="paymentItem">Payment in order.</param>
        /// <param name="cashier">Authorized user may perform the operation.</param>
        /// <param name="service">Service containing different methods needed while payment.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService service, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Prepares data for check formatting when order is already closed and paid. Both <paramref name="orderId" />
        /// and <paramref name="paymentTypeId" />
        /// are not present on the brarovo'front server - it is already closed.
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">Order Id upon which pay is made.</param>
        /// <param name="paymentTypeId">Payment type Id.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Performs return sum of money to account of customer if draft is canceled
        /// and the cheque was printed otherwise conducts the standard procedure of fails.
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">Order Id upon which pay is made.</param>
        /// <param name="paymentTypeId">Payment type Id.</param>
        /// <param name="transactionId">Payment transaction number.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Occurs when payment is being deleted. Performs given operations before <see cref="IPaymentItem"/> is deleted
        /// from the order which opened in the Pay Window. Could be useful when it is necessary to execute different
        /// manipulations with order while payment.
        /// <param name="order">Order which was chosen to pay.</param>
        /// <param name="paymentItem">Payment in order.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="opService">Service containing different methods needed while payment.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="viewManager">View manager service.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService opService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Makes payment with selected money sum and for specified order. If function conducts transactions must perform
        /// them silently.
        /// <param name="sum">Payment sum.</param>
        /// <param name="order">Order upon which pay is made.</param>
        /// <param name="paymentItem">Payment in order.</param>
        /// <param name="transactionId">Payment transaction number.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Cancels sum of money to account of customer if draft is canceled.
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">Order Id upon which payment is cancelled.</param>
        /// <param name="paymentTypeId">Payment type Id.</param>
        /// <param name="transactionId">Payment transaction number.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Authorized user.</param>
        /// <param name="printer">Data to print.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Checks whether it is possible to perform automatic card payment.
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">Order Id upon which payment is cancelled.</param>
        /// <param name="paymentTypeId">Payment type Id.</param>
        /// <param name="context">Service gives payment cooking options.</param>
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        #endregion

        #region ChequeTaskProcessorImpl

        /// <summary>
        /// True if this IChequeTaskProcessor intended to process cheques not printed
        /// by front
        /// </summary>
        public bool IsPrimary
        {
            get { return false; }
        }

        /// <summary>
        /// Extends parameters for printing the bill, gives the possibility of print specific check: non-fiscal or fiscal.
        /// <param name="chequeTask">Data for formatting the bill.</param>
        /// <param name="device">Cash register device.</param>
        /// <param name="chequeExtensions">Additional header and footer for check.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Under the lock, it checks the emulated day shift, resolves the live or past order,
            // validates config, optionally re-asks the guest on refunds, and adds PMS header and
            // footer text. It then connects, sends test payments, prints fiscal and non-fiscal
            // pages for the required copies, optionally sends a check image, and finally records
            // the cashier.
            lock (gate)
            {
                Log.InfoFormat("BeforeDoCheckAction orderId={0}", chequeTask.OrderId);
                if (device != null && device.IsVirtual && device.EmulateDayShift)
                {
                    var session = operationService.TryGetCafeSessionByCashRegister(device);

                    var now = DateTime.Now;

                    // On virtual registers that emulate a day shift, printing is refused once the
                    // session has been open for 23 h 59 min. For example, a session opened at
                    // 10:00 gives a limit of 09:59 the next day; at or after that time a
                    // DeviceException is thrown.
                    if (session != null && session.OpenTime <= now && session.OpenTime.AddHours(24).Subtract(TimeSpan.FromMinutes(1)) <= now)
                        throw new DeviceException(GalvotoLocalResources.Error24HExpired);
                }
                PastOrder pastOrder = null;
                IOrder order = null;
                // A live order is tried first. When it is not found, a past order is used, but
                // only if the extensions carry both a past id and a number; otherwise null is
                // returned and nothing is added to the cheque.
                try
                {
                    order = operationService.GetOrderById(chequeTask.OrderId);
                }
                catch (EntityNotFoundException)
                {
                    if (!chequeExtensions.PastOrderId.HasValue || !chequeExtensions.PastOrderNumber.HasValue)
                    {
                        return null;
                    }
                    pastOrder = GetPastOrder(chequeExtensions.PastOrderId.Value);
                    if (pastOrder == null)
                    {
                        return null;
                    }
                }

                // Fails before any device work if any payment's type has no config entry for the
                // order's type, with Guid.Empty standing for orders without a type.
                ValidateConfigOrderTypes(order, pastOrder);

                // For refunds, the cashier is asked again for room and guest, which replaces
                // currentPmsData. Nothing is asked when the order has no payment of this system.
                if (chequeTask.IsRefund)
                {
                    if (order != null)
                    {
                        UpdateCurrentPmsData(order, viewManager);
                    }
                    else
                    {
                        UpdateCurrentPmsData(pastOrder, viewManager);
                    }
                }

                // Guest data comes from the payment's stored custom data for live orders, or from
                // the single card transaction for past orders. It is null when no such payment or
                // transaction exists, and then no header or footer is added.
                var paymentData = order != null ? GetPmsData(order) : GetPmsData(pastOrder);

                if (paymentData != null)
                {
                    // Each config template line becomes an f0 element, with {0} as the room entry
                    // and {1} as the guest name. For example, "Room {0}" with entry 512 gives
                    // "Room 512".
                    var xHeaderElement = FormatLineToXElement(GalvotoConfig.Instance.AdditionalTextInHeader, paymentData);
                    var xFooterElement = FormatLineToXElement(GalvotoConfig.Instance.AdditionalTextInFooter, paymentData);

                    chequeExtensions.BeforeCheque.Add((Document)xHeaderElement);
                    chequeExtensions.AfterCheque.Add((Document)xFooterElement);
                }

                // Kept so that AfterDoChequeAction and GetNonFiscalPages build markup with the
                // same extensions, including the documents just added.
                currentChequeExtensions = chequeExtensions;

                // Connects only after the header and footer are prepared, since everything below
                // talks to the device.
                ConnectIfNeeded(msg => { throw new DeviceException(msg); });

                // One snapshot per payment with cash sorted last. TestPayments relies on that
                // order when it spreads the change.
                var paymentsInfo = GetProcessedPaymentsInfo(order, pastOrder);

                var hasGalvotoPayments = paymentsInfo.Any(pi => pi.IsGalvotoPaymentType);
                var openCahRegisterPayments = paymentsInfo.Any(pi => pi.OpenCashDrawerOnPay);

                var paymentsData = paymentsInfo
                    .Select(pi => GetPaymentTypeInfo(pi.TypeId, () =>
                        { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); }))
                    .ToList();

                // These are OR-ed over all payment types, so a single type requesting a non-fiscal
                // page or PMS posting enables it for the whole cheque.
                var sendCheckNonFiscalPage = paymentsData.Any(item => item.SendCheckNonFiscalPage);
                var sendToPms = paymentsData.Any(item => item.SendToPms);

                decimal fiscalPaymentSum;
                int numberOfCopies;
                
                // Also yields the fiscal sum net of change and the largest copy count among the
                // payment types. The page list is empty when no payment is fiscal for this order
                // type.
                var fiscalPages = GetFiscalPages(chequeTask, order, pastOrder, out fiscalPaymentSum, out numberOfCopies).ToList();
                // Test payments go to the device when this system's payment is present, when a
                // fiscal page exists, or when any type posts to PMS. A device error throws here,
                // so nothing is printed.
                if ((hasGalvotoPayments || fiscalPages.Any()) || sendToPms)
                {
                    TestPayments(chequeTask, paymentsInfo, order != null ? order.OpenTime : pastOrder.OpenTime);
                }

                var nonFiscalPages = sendCheckNonFiscalPage
                    ? GetNonFiscalPages(chequeTask, device)
                    : new List<PageWithCaption>();

                // Non-fiscal pages come first and fiscal pages after them, in one data set that is
                // sent together.
                var allPages = new PagesData(nonFiscalPages.Concat(fiscalPages).ToList());

                // The drawer opens only when a fiscal page will print and at least one payment
                // type asks for the drawer.
                if (openCahRegisterPayments && fiscalPages.Any())
                    driver.OpenCashDrawer(CreateFiscalRequestPacket());

                if (allPages.Pages.Any())
                {
                    // Extra copies are printed only if confirmation is off or the cashier answers
                    // yes; a no falls back to a single copy.
                    if (numberOfCopies > 1 && GalvotoConfig.Instance.ConfirmExtraCopies &&
                            !viewManager.ShowYesNoPopup(string.Empty, GalvotoLocalResources.ConfirmExtraCopies))
                    {
                        numberOfCopies = 1;
                    }

                    // With fiscal pages, Check sends the whole set, non-fiscal pages included, and
                    // only the first copy is eligible for saving. Without fiscal pages, the
                    // non-fiscal pages go through Print when requested.
                    for (var iCopy = 1; iCopy <= numberOfCopies; iCopy++)
                    {
                        if (fiscalPages.Any())
                        {
                            Check(
                                allPages, chequeTask, fiscalPaymentSum, order, pastOrder,
                                iCopy == 1
                            );
                        }
                        else if (sendCheckNonFiscalPage && nonFiscalPages.Any())
                        {
                            Print(allPages);
                        }
                    }
                }

                // The check image is only sent for live orders. Its pages are rebuilt with a
                // character cap, and a DeviceException is swallowed when config says to ignore
                // image errors; other exceptions still propagate.
                if (GalvotoConfig.Instance.IsFidelioIntegration && GalvotoConfig.Instance.SendCheckImage && order != null)
                {
                    try
                    {
                        var pages = GetNonFiscalPages(chequeTask, device, maxLength: GalvotoConfig.Instance.MaxCheckImageLength);

                        CheckImage(new PagesData(pages.ToList()), chequeTask.OrderNumber, order);
                    }
                    catch (DeviceException)
                    {
                        if (!GalvotoConfig.Instance.IgnoreCheckImageError)
                        {
                            throw;
                        }
                    }
                }

                // Set last, so later packets such as reports carry the cheque's cashier.
                cashierName = chequeTask.CashierName;
            }

            // Built outside the lock from the stored extensions, which now hold the header and
            // footer added above when guest data existed.
            return new BeforeDoChequeActionResult
            {
                BeforeCheque = currentChequeExtensions.BeforeCheque,
                AfterCheque = currentChequeExtensions.AfterCheque,
            };
        }

        // throws exception if found unknown order type in order items
        private static void ValidateConfigOrderTypes(IOrder order, PastOrder pastOrder)
        {
            // Applies one rule to either order shape: every payment's type needs exactly one
            // config entry for the order type. SingleOrDefault also throws
            // InvalidOperationException when the config lists that order type twice.
            if (order == null && pastOrder == null)
            {
                throw new ArgumentException("Base order and past order are empty.");
            }

            if (order != null)
            {
                var items = order.GetPaymentItems();
                foreach (var item in items)
                {
                    var paymentTypeInfo = GetPaymentTypeInfo(item.Type.Id, () =>
                        { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); });

                    var orderTypeId = Guid.Empty;
                    if (order.OrderType != null)
                    {
                        orderTypeId = order.OrderType.Id;
                    }

                    var optionInConfig = paymentTypeInfo.OrderTypes.SingleOrDefault(x => x.OrderTypeId == orderTypeId);

                    if (optionInConfig == null)
                    {
                        Log.ErrorFormat("Selected order type (id: {0}) not found in config, but found on server.", orderTypeId);

                        throw new DeviceException(GalvotoLocalResources.OrderTypeNotFoundError);
                    }
                }
            }
            else
            {
                foreach (var paymentItem in pastOrder.Payments)
                {
                    var paymentTypeInfo = GetPaymentTypeInfo(paymentItem.PaymentType.Id, () =>
                        { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); });

                    var orderTypeId = Guid.Empty;
                    if (pastOrder.OrderType != null)
                    {
                        orderTypeId = pastOrder.OrderType.Id;
                    }

                    var optionInConfig = paymentTypeInfo.OrderTypes.SingleOrDefault(x => x.OrderTypeId == orderTypeId);

                    // throws exception if found unknown order type in order items
                    if (optionInConfig == null)
                    {
                        Log.ErrorFormat("Selected order type (id: {0}) not found in config, but found on server.", orderTypeId);

                        throw new DeviceException(GalvotoLocalResources.OrderTypeNotFoundError);
                    }
                }
            }
        }

        /// <summary>
        /// An ExternalOperationFailedException becomes null, so BeforeDoChequeAction returns null
        /// instead of failing when the past order cannot be loaded.
        /// </summary>
        private static PastOrder GetPastOrder(Guid orderId)
        {
            try
            {
                return PluginContext.Operations.GetPastOrder(orderId);
            }
            catch (ExternalOperationFailedException e)
            {
                Log.InfoFormat("Could not find past order by id: {0}, exception: {1}", orderId, e);
                return null;
            }
        }

        /// <summary>
        /// Extends parameters for printing the Z report.
        /// <param name="device">Cash register device.</param>
        /// <param name="cashRest">The sum of money in the cash register before daily audits.</param>
        /// <param name="authUser">The user who is authorized to perform this operation.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            // The config flag is checked before the lock, so a disabled report never waits for the
            // device. A driver or device error after the command becomes a DeviceException.
            if (!GalvotoConfig.Instance.PrintZReport)
            {
                return;
            }

            lock (gate)
            {
                ConnectIfNeeded(msg => { throw new DeviceException(msg); });

                driver.ZReport(CreateFiscalRequestPacket());

                CheckLastError(msg => { throw new DeviceException(msg); });
            }
        }

        /// <summary>
        /// Extends parameters for printing the X report.
        /// <param name="device">Cash register device.</param>
        /// <param name="authUser">The user who is authorized to perform this operation.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            // Same pattern as the Z report: check the flag, connect, send one command, then turn
            // any driver or device error into a DeviceException.
            if (!GalvotoConfig.Instance.PrintXReport)
            {
                return;
            }

            lock (gate)
            {
                ConnectIfNeeded(msg => { throw new DeviceException(msg); });

                driver.XReport(CreateFiscalRequestPacket());

                CheckLastError(msg => { throw new DeviceException(msg); });
            }
        }

        /// <summary>
        /// Extends parameters for printing the Pay-In document.
        /// <param name="device">Cash register device.</param>
        /// <param name="isCloseSession">Indicates whether session needs to be closed.</param>
        /// <param name="sum">Option sum.</param>
        /// <param name="authUser">The user who is authorized to perform this operation.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sum, bool isCloseSession, IUser authUser, IViewManager viewManager)
        {
            // Sends the pay-in sum unchanged; the session-closing flag and device argument are not
            // used.
            if (!GalvotoConfig.Instance.PrintPayIn)
            {
                return;
            }

            lock (gate)
            {
                ConnectIfNeeded(msg => { throw new DeviceException(msg); });

                driver.CashIn(CreateFiscalRequestPacket(), sum);

                CheckLastError(msg => { throw new DeviceException(msg); });
            }
        }

        /// <summary>
        /// Extends parameters for printing the money withdrawal document.
        /// <param name="device">Cash register device.</param>
        /// <param name="isCloseSession">Indicates whether session needs to be closed.</param>
        /// <param name="availableSum">The sum of money in the kass.</param>
        /// <param name="sumToPayOut">The sum of money to be withdrawn from the cash register.</param>
        /// <param name="cashier">The user who is authorized to perform this operation.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            // Sends sumToPayOut as received and never writes back to it, so the caller's amount
            // stays the same.
            if (!GalvotoConfig.Instance.PrintPayOut)
            {
                return;
            }

            lock (gate)
            {
                ConnectIfNeeded(msg => { throw new DeviceException(msg); });

                driver.CashOut(CreateFiscalRequestPacket(), sumToPayOut);

                CheckLastError(msg => { throw new DeviceException(msg); });
            }
        }

        /// <summary>
        /// Occurs when the bill was printed. Returns the sum of money added to the payment of the bill, after the
        /// change return.
        /// <param name="chequeTask">Data for formatting the bill.</param>
        /// <param name="result">The result of the operation printing the check.</param>
        /// <param name="device">Cash register device.</param>
        /// <param name="opService">Service allows to perform operations after the printing of the check.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService opService, IViewManager viewManager)
        {
            Trace.Assert(GalvotoConfig.Instance != null);
            Log.InfoFormat("BeforeDoCheckAction orderId={0}", chequeTask.OrderId);

            lock (gate)
            {
                // Acts only on successful prints of orders that still exist live and are closed.
                // It then posts the guest transaction to the server and, if configured, prints a
                // non-fiscal receipt built with the extensions stored by BeforeDoChequeAction.
                if (!result.Success)
                {
                    return;
                }

                IOrder order;

                try
                {
                    order = operationService.GetOrderById(chequeTask.OrderId);
                }
                catch (EntityNotFoundException)
                {
                    return;
                }

                if (!order.CloseTime.HasValue)
                {
                    return;
                }

                // Does nothing when the order has no payment of this system. Throws
                // DeviceException when that payment's stored guest data is missing or incomplete.
                SendTransactionToServerIfRequired(order);

                if (!GalvotoConfig.Instance.AlwaysPrintNfCheck)
                {
                    return;
                }

                var doc = operationService.GetReceiptMarkup(chequeTask, currentChequeExtensions, device);
                operationService.PrintReceiptCheque(device.Id, doc);
            }
        }

        /// <summary>
        /// Occurs when the Z report was printed. Returns the sum of money left in the cash register after processing the
        /// Z report.
        /// <param name="device">Cash register device.</param>
        /// <param name="result">The result of the operation printing the check.</param>
        /// <param name="authUser">Option sum.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Occurs when the X report was printed.
        /// <param name="device">Cash register device.</param>
        /// <param name="result">The result of the operation printing the check.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Occurs when the Pay-In document was printed.
        /// <param name="device">Cash register device.</param>
        /// <param name="sum">Option sum.</param>
        /// <param name="result">The result of the operation printing the check.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Occurs when the money withdrawal document was printed.
        /// <param name="device">Cash register device.</param>
        /// <param name="sum">The sum of money in the cash register.</param>
        /// <param name="result">The result of the operation printing the check.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Occurs before the new cash session was opened.
        /// <param name="device">Cash register device.</param>
        /// <param name="authUser">The user who is authorized to perform this operation.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Occurs after the new cash session was opened.
        /// <param name="device">Cash register device.</param>
        /// <param name="result">The result of the operation printing the check.</param>
        /// <param name="viewManager">View manager service.</param>
        /// </summary>
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(
            Ffd11CorrectionTask correctionTask, 
            ICashRegisterInfo device, 
            IViewManager viewManager)
        {
            return null;
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(
            Ffd11CorrectionTask correctionTask, 
            PostResult result,
            ICashRegisterInfo device, 
            IOperationService opService, 
            IViewManager viewManager)
        {
        }

        #endregion

        public void Dispose()
        {
            // Marks disposal first, so a CollectData call that arrives later returns at once, then
            // releases the subscription, the driver and the storage.
            disposed = true;
            subscription.Dispose();
            driver.Dispose();
            storage.Dispose();
        }

        /// <summary>
        /// Only the first payment of this system in the order is considered; with none,
        /// currentPmsData stays as it was.
        /// </summary>
        private void UpdateCurrentPmsData(IOrder order, IViewManager viewManager)
        {
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            var galvotoPaymentItem = order.GetPaymentItems().FirstOrDefault(IsGalvotoPaymentType);
            if (galvotoPaymentItem == null)
            {
                return;
            }
            
            UpdateCurrentPmsData(galvotoPaymentItem.Type.Id, viewManager);
        }

        /// <summary>
        /// Same as the live-order version, using the past order's payment records.
        /// </summary>
        private void UpdateCurrentPmsData(PastOrder pastOrder, IViewManager viewManager)
        {
            if (pastOrder == null)
            {
                throw new ArgumentNullException("pastOrder");
            }

            var galvotoPaymentItem = pastOrder.Payments.FirstOrDefault(IsGalvotoPaymentType);
            if (galvotoPaymentItem == null)
            {
                return;
            }
            
            UpdateCurrentPmsData(galvotoPaymentItem.PaymentType.Id, viewManager);
        }

        /// <summary>
        /// Mirrors the CollectData dialog but accepts only typed text, so a card swipe ends as an
        /// empty entry and cancels. Failures are DeviceException or OperationCanceledException,
        /// which fit the cheque-printing path instead of the payment path.
        /// </summary>
        private void UpdateCurrentPmsData(Guid galvotoPaymentTypeId, IViewManager viewManager)
        {
            var paymentNumber = GetPaymentTypeInfo(galvotoPaymentTypeId,
                () => { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); }).Number;

            var dialogSettings = new ExtendedInputDialogSettings
            {
                EnableCardSlider = true,
                NumericInputMode = NumericInputMode.SingleTab,
                TabTitleNumericString = GalvotoLocalResources.RoomNumber
            };

            var inputResult =
                viewManager.ShowExtendedInputDialog(
                    GalvotoLocalResources.InputDialogTitle,
                    GalvotoLocalResources.InputDialogHint,
                    dialogSettings) as StringInputDialogResult;
            var userEntry = inputResult != null ? inputResult.Result : string.Empty;

            Log.InfoFormat("userEntry={0}", userEntry);

            // A blank or whitespace-only entry, including a dismissed dialog, cancels the refund
            // before the device is queried.
            if (string.IsNullOrWhiteSpace(userEntry))
            {
                Log.Info("Operation cancelled (no room selected)");
                throw new OperationCanceledException(GalvotoLocalResources.OperationCancelled);
            }

            var guests = PmsQueryGuests(paymentNumber, userEntry);
            if (guests.Items == null || guests.Items.Count == 0)
            {
                Log.Info("No guests in repsonse");
                throw new DeviceException(GalvotoLocalResources.GuestNoFound);
            }
            var items = guests.Items.Select(item => new {Id = item.Key, Caption = item.Value})
                .ToList();
            var selectedItem = viewManager.ShowChooserPopup(
                GalvotoLocalResources.SelectGuestName,
                items,
                i => i.Caption);

            if (selectedItem == null)
            {
                Log.Info("Operation cancelled (no guest selected)");
                throw new OperationCanceledException(GalvotoLocalResources.OperationCancelled);
            }

            var guestId = selectedItem.Id;
            var guestName = selectedItem.Caption;
            currentPmsData = new PmsData(userEntry, guestId, guestName);
            Log.InfoFormat("Guest selected id={0}, name={1}", guestId, guestName);
        }

        /// <summary>
        /// Posts the room entry, guest id and name from the first payment of this system to the
        /// server for this order.
        /// </summary>
        private void SendTransactionToServerIfRequired(IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            var galvotoPaymentItem = order.GetPaymentItems().FirstOrDefault(IsGalvotoPaymentType);
            if (galvotoPaymentItem == null)
            {
                return;
            }

            var pmsData = GetPmsData(galvotoPaymentItem);
            if (pmsData == null)
            {
                return;
            }
            operationService.SendGalvotoCardTransactionToServer(order.Id, pmsData.GuestName, pmsData.GuestId, pmsData.UserEntry);
        }

        /// <summary>
        /// One packet per query with the payment number and the raw entry. Errors become
        /// PaymentActionFailedException, even when the call comes from the refund path during
        /// cheque printing.
        /// </summary>
        private KeyValueList<string, string> PmsQueryGuests(int paymentNumber, string userEntry)
        {
            var request = CreateFiscalRequestPacket();
            
            var result = driver.QueryGuests(request, paymentNumber, userEntry);
            
            CheckLastError(msg => { throw new PaymentActionFailedException(msg, false); });

            return result;
        }

        /// <summary>
        /// Three named pairs go through GalvotoSerializer; PmsDeserializeArgs must read the same
        /// key names.
        /// </summary>
        private static string PmsSerializeArgs(PmsData pmsData)
        {
            var dictionary = new KeyValueList<string, string>();

            dictionary.Add("userEntry", pmsData.UserEntry);
            dictionary.Add("guestId", pmsData.GuestId);
            dictionary.Add("guestName", pmsData.GuestName);

            return GalvotoSerializer.Serialize(dictionary);
        }

        /// <summary>
        /// Reads the keys written by PmsSerializeArgs. GetPmsData(IPaymentItem) then rejects any
        /// result with an empty field.
        /// </summary>
        private static PmsData PmsDeserializeArgs(string data)
        {
            var dictionary = GalvotoSerializer.Deserialize<string, string>(data);

            return new PmsData(
                dictionary.GetOrDefault("userEntry"),
                dictionary.GetOrDefault("guestId"),
                dictionary.GetOrDefault("guestName"));
        }

        private PmsData GetPmsData(PastOrder pastOrder)
        {
            if (pastOrder == null)
            {
                throw new ArgumentNullException("pastOrder");
            }
            // SingleOrDefault gives null for no transactions and throws InvalidOperationException
            // for more than one. The room number maps to UserEntry, so header templates use it as
            // {0}.
            var transaction = pastOrder.CardTransactions.SingleOrDefault();

            if (transaction == null)
            {
                return null;
            }

            return new PmsData(transaction.RoomNumber, transaction.GuestGalvotoIdentifier, transaction.GuestName);
        }

        private PmsData GetPmsData(IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            var paymentInfo = order.GetPaymentItems().FirstOrDefault(IsGalvotoPaymentType);

            if (paymentInfo != null)
            {
                return GetPmsData(paymentInfo);
            }

            return null;
        }

        /// <summary>
        /// Returns null for payments of other systems or non-external kinds. For this system's
        /// payments, blank custom data or any empty field throws DeviceException, so printing stops
        /// instead of going on without guest data.
        /// </summary>
        private PmsData GetPmsData(IPaymentItem paymentItem)
        {
            if (!IsGalvotoPaymentType(paymentItem))
            {
                return null;
            }

            if (paymentItem.Type.Kind != PaymentTypeKind.External)
            {
                return null;
            }

            var externalData = paymentItem.AdditionalData as ExternalPaymentItemAdditionalData;
            var customData = externalData?.CustomData;

            if (string.IsNullOrWhiteSpace(customData))
            {
                throw new DeviceException(GalvotoLocalResources.PaymentInfoMissingError);
            }

            var result = PmsDeserializeArgs(customData);
            if (string.IsNullOrEmpty(result.UserEntry)
                || string.IsNullOrEmpty(result.GuestId)
                || string.IsNullOrEmpty(result.GuestName))
            {
                throw new DeviceException(GalvotoLocalResources.PaymentInfoMissingError);
            }

            return result;
        }

        /// <summary>
        /// Either a driver-level or a device-level nonzero code counts as failure, and the handler
        /// receives the driver's message. Every handler in this class throws, so callers continue
        /// only on success.
        /// </summary>
        private void CheckLastError(Action<string> onError)
        {
            if (driver.DriverResultCode != 0 || driver.OperationResultCode != 0)
            {
                onError(driver.ResultMessage);
            }
        }

        /// <summary>
        /// Connects only when disconnected and loads printer info only once, after a connect. It
        /// returns true only when both hold; for example, a good connect with a failed model query
        /// returns false, and the next call retries just the load.
        /// </summary>
        private bool TryConnectIfNeeded()
        {
            Trace.Assert(GalvotoConfig.Instance != null);

            if (!driver.Connected)
            {
                driver.Connect(GalvotoConfig.Instance.Host, GalvotoConfig.Instance.Port);
                if (driver.Connected)
                {
                    Log.InfoFormat("Connected to {0}:{1}", GalvotoConfig.Instance.Host, GalvotoConfig.Instance.Port);
                }
                else
                {
                    Log.ErrorFormat("Failed to connect to {0}:{1} with message: {2}", GalvotoConfig.Instance.Host,
                        GalvotoConfig.Instance.Port, driver.ResultMessage);
                }

                if (driver.Connected)
                {
                    isLocalConnection = driver.IsLocalConnection;
                }
            }

            if (driver.Connected && !fiscalPrinterInfoLoaded)
            {
                fiscalPrinterInfoLoaded = LoadFiscalPrinterInfo();
            }

            return driver.Connected && fiscalPrinterInfoLoaded;
        }

        /// <summary>
        /// Passes the driver's last message to the handler, which throws in every call site here.
        /// </summary>
        private void ConnectIfNeeded(Action<string> errHandler)
        {
            if (!TryConnectIfNeeded())
            {
                errHandler(driver.ResultMessage);
            }
        }

        /// <summary>
        /// Builds a fresh packet for each request with fixed terminal and operator values. Only the
        /// cashier surname, the local-connection flag and the outlet id vary, and callers fill Args
        /// and Data afterwards.
        /// </summary>
        private FiscalGalvotoPacket CreateFiscalRequestPacket()
        {
            Trace.Assert(GalvotoConfig.Instance != null);

            return new FiscalGalvotoPacket
            {
                TerminalNumber = 1,
                OperatorNumber = 1,
                OperatorFirstName = "",
                OperatorSurname = cashierName,
                OperatorAccess = 15,
                TrainingMode = false,
                TerminalType = 3,
                TerminalSubType = 1,
                IsLocalConnection = isLocalConnection,
                InterfaceNumber = 0,
                IsOnlineMode = true,
                CashierNumber = 1,
                PosNumber = GalvotoConfig.Instance.SalesOutletId,
                UserEntry = null,
                Data = null
            };
        }

        /// <summary>
        /// Sends one test record per payment that describes the whole cheque scaled to that
        /// payment's share. It first totals per-department gross, discount and surcharge amounts
        /// and per-tax sums, then works out how much each payment really keeps after change,
        /// spreads the totals by those shares and flips signs for refunds.
        /// </summary>
        private void TestPayments(ChequeTask chequeTask,
                                    List<ProcessedPaymentInfo> paymentsInfo, DateTime openDateTime)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException("chequeTask");
            }

            Trace.Assert(GalvotoConfig.Instance != null);

            const int departmentsMaxCount = 8;
            var departmentsSums = new decimal[departmentsMaxCount * 2];
            var departmentsDiscountSums = new decimal[departmentsMaxCount * 2];
            var departmentsSurchangeSums = new decimal[departmentsMaxCount];
            var taxesSums = new decimal[TaxesCount];
            var taxableSums = new decimal[TaxesCount];

            var printVat = chequeTask.PrintVat;

            // Change is the amount paid beyond the cheque total, and the cash kept is the cash
            // minus change. For example, cash 100 and card 50 against a total of 130 give change
            // 20 and cash kept 80.
            var allPaymentSum = chequeTask.CashPayment + chequeTask.CardPayments.Sum(cardPayment => cardPayment.Sum);
            var changeSum = allPaymentSum - chequeTask.ResultSum;
            var cashPaymentWithoutChange = chequeTask.CashPayment - changeSum;

            foreach (var sale in chequeTask.Sales)
            {
                var departmentId = sale.Section;
                // Stays -1 when VAT is not printed; it is then never used as an index.
                var taxInfoIndex = -1;
                if (printVat)
                {
                    var taxInfo = GetTaxInfo(sale);
                    taxInfoIndex = taxInfo.Index;
                }

                // Sections must be 1..8 and map to array slots 0..7. Anything else throws with the
                // section and item name.
                if (departmentId < 1 || departmentId > departmentsMaxCount)
                {
                    throw new DeviceException(GalvotoLocalResources.SectionOutOfRangeError, departmentId, sale.Name);
                }

                // Gross is price × amount; any gap to the sale sum counts as a surcharge or
                // discount. For example, price 10 × 3 = 30 with sale sum 27 adds 3 to that
                // department's discount.
                var saleSum = sale.Price.GetValueOrDefault() * sale.Amount.GetValueOrDefault();

                if (printVat)
                {
                    taxesSums[taxInfoIndex] += GalvotoMathUtils.Round2(
                        GalvotoMathUtils.GetSumNds(sale.Sum.GetValueOrDefault(), sale.Vat.GetValueOrDefault()));
                    taxableSums[taxInfoIndex] += sale.Sum.GetValueOrDefault();
                }

                var sumDifference = sale.Sum.GetValueOrDefault() - saleSum;

                departmentsSums[departmentId - 1] += saleSum;
                if (sumDifference > 0.0M)
                {
                    departmentsSurchangeSums[departmentId - 1] += sumDifference;
                }
                else if (sumDifference < 0.0M)
                {
                    departmentsDiscountSums[departmentId - 1] += Math.Abs(sumDifference);
                }
            }

            var discountSum = departmentsDiscountSums.Sum();
            var surchargeSum = departmentsSurchangeSums.Sum();
            var personsCount = chequeTask.Sales.Select(saleItem => saleItem.GuestName).Distinct().Count();

            // Running fold over payments with cash last. Non-cash payments keep their full sum,
            // and each cash payment is capped by the cash kept that is not yet used. For example,
            // card 50, cash 60 and cash 40 with 80 cash kept give 50, 60 and 20, totalling 130.
            var changeDistributed = paymentsInfo
                .Scan(new Tuple<decimal, decimal>(
                    item1: 0M, item2: 0M),
                    (currentSums, paymentItem) =>
                    {
                        var changeSumAccum = currentSums.Item1;
                        if (!paymentItem.IsCashPaymentType)
                        {
                            return new Tuple<decimal, decimal>(
                                item1: changeSumAccum, item2: paymentItem.PaymentSum);
                        }
                        var changeSumPayment = Math.Min(paymentItem.PaymentSum, cashPaymentWithoutChange - changeSumAccum);
                        return new Tuple<decimal, decimal>(
                            item1: changeSumAccum + changeSumPayment, item2: changeSumPayment);
                    })
                .Select(pair => pair.Item2)
                .ToArray();

            // Each whole-cheque total is split across payments using the retained amounts as
            // weights; every resulting array is indexed like paymentsInfo.
            var taxSumAll = taxesSums.Sum();
            var taxesSumsDistributed = GalvotoMathUtils.DistributeUniformlyRound2(changeDistributed, taxSumAll);
            var taxableSumsDistributed = GalvotoMathUtils.DistributeUniformlyRound2(changeDistributed, chequeTask.ResultSum);
            var discountSumsDistributed = GalvotoMathUtils.DistributeUniformlyRound2(changeDistributed, discountSum);
            var surchargeSumsDistributed = GalvotoMathUtils.DistributeUniformlyRound2(changeDistributed, surchargeSum);
            var departmentsSumsDistributed = GalvotoMathUtils.DistributeUniformlyRound2(changeDistributed, departmentsSums.Sum());

            var priorPaymentSum = 0.0M;
            for (var iPayment = 0; iPayment < paymentsInfo.Count; iPayment++)
            {
                var paymentInfo = paymentsInfo[iPayment];
                var paymentType = GetPaymentTypeInfo(paymentInfo.TypeId, () =>
                        { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); });

                var paymentTaxesSum = taxesSumsDistributed[iPayment];
                var paymentTaxableSum = taxableSumsDistributed[iPayment];
                var paymentDiscountSum = discountSumsDistributed[iPayment];
                var paymentSurchargeSum = surchargeSumsDistributed[iPayment];
                var paymentSum = changeDistributed[iPayment];
                var paymentDepartmentsSumRounded2 = departmentsSumsDistributed[iPayment];

                var pmsData = paymentInfo.PmsData;

                // The PMS variant is used only when the integration flag is on and this payment
                // type posts to PMS. Only that variant carries guest fields, which are empty
                // strings when no guest data exists.
                TestPaymentArgs args = GalvotoConfig.Instance.IsFidelioIntegration && paymentType.SendToPms
                    ? new TestPaymentPmsArgs()
                    : new TestPaymentArgs();

                args.PosPaymentId = paymentType.Number;
                args.Sum = chequeTask.IsRefund ? -paymentSum : paymentSum;
                // Fiscal cash sends 0, other fiscal payments send 1, and non-fiscal ones send 16,
                // whatever the payment kind.
                args.PaymentId = paymentInfo.IsFiscal
                    ? paymentInfo.IsCashPaymentType ? 0 : 1
                    : 16;
                args.PaymentsMask = 0;
                args.StornoSum = 0;

                if (args is TestPaymentPmsArgs pmsArgs)
                {
                    pmsArgs.UserEntry = pmsData?.UserEntry ?? string.Empty;
                    pmsArgs.GuestNumber = pmsData?.GuestId ?? string.Empty;
                    pmsArgs.GuestResponse = pmsData?.GuestName ?? string.Empty;
                }

                // The whole change is reported on each cash payment, not a share of it; non-cash
                // payments report none.
                var changeSumTaken = paymentInfo.IsCashPaymentType ? changeSum : 0.0M;

                var testPaymentData = new TestPaymentData
                {
                    CheckNumber = chequeTask.OrderNumber,
                    CheckName = string.Empty,
                    GuestName = string.Empty,
                    OpenDateTime = openDateTime,
                    CashierNumber = 1,
                    WaiterNumber = 1,
                    PosNumber = GalvotoConfig.Instance.SalesOutletId,
                    TableNumber = chequeTask.TableNumber,
                    SeatNumber = 1,
                    TableName = string.Empty,
                    GuestsNumber = personsCount,
                    ServeTime = 3,
                    ToCloseCheck = true,
                    ToEditCheck = false,
                    IsStornoCheck = chequeTask.IsRefund,
                    CheckDetailsNumber = chequeTask.Sales.Count,
                    TransactionDetailsNumber = 0
                };

                // PaymentSum is the payment's own amount, not its retained share, and
                // PriorPaymentSum is the signed total of the records already sent. For example, 50
                // then 60 gives prior sums 0, 50 and 110.
                testPaymentData.PaymentSum = chequeTask.IsRefund ? -paymentInfo.PaymentSum : paymentInfo.PaymentSum;
                testPaymentData.PriorPaymentSum = priorPaymentSum;
                // The payment's department share is split again across departments in proportion
                // to the department totals, then negated for refunds.
                testPaymentData.DepartmentsSum =
                    GalvotoMathUtils.DistributeUniformlyRound2(departmentsSums, paymentDepartmentsSumRounded2)
                                .Select(sum => chequeTask.IsRefund ? -sum : sum).ToList();
                // The discount sign is the reverse of the others: negative on sales and positive
                // on refunds.
                testPaymentData.DiscountSum = chequeTask.IsRefund ? paymentDiscountSum : -paymentDiscountSum;
                testPaymentData.SurchargeSum = chequeTask.IsRefund ? -paymentSurchargeSum : paymentSurchargeSum;
                testPaymentData.SurchargeAutoSum = 0M;
                testPaymentData.TipsSum = 0M;
                testPaymentData.ChangeSum = chequeTask.IsRefund ? -changeSumTaken : changeSumTaken;
                testPaymentData.DiscountDepartmentsSum =
                    GalvotoMathUtils.DistributeUniformlyRound2(
                        departmentsDiscountSums, paymentDiscountSum)
                                .Select(sum => chequeTask.IsRefund ? -sum : sum).ToList();
                testPaymentData.SurchargeDepartmentsSum =
                    GalvotoMathUtils.DistributeUniformlyRound2(
                        departmentsSurchangeSums, paymentSurchargeSum)
                                .Select(sum => chequeTask.IsRefund ? -sum : sum).ToList();
                testPaymentData.TaxesSum =
                    GalvotoMathUtils.DistributeUniformlyRound2(
                        taxesSums, paymentTaxesSum)
                                .Select(sum => chequeTask.IsRefund ? -sum : sum).ToList();
                testPaymentData.TaxableSum =
                    GalvotoMathUtils.DistributeUniformlyRound2(
                        taxableSums, paymentTaxableSum)
                                .Select(sum => chequeTask.IsRefund ? -sum : sum).ToList();

                var testPaymentPacket = CreateFiscalRequestPacket();
                testPaymentPacket.Args = args;
                testPaymentPacket.Data = testPaymentData;

                // Each record is sent before the error check, and the first failing one throws, so
                // the later payments are never sent.
                driver.TestPayment(testPaymentPacket);

                priorPaymentSum += testPaymentData.PaymentSum;

                CheckLastError(msg => { throw new DeviceException(msg); });
            }
        }

        /// <summary>
        /// Sends numbered pages with the order's open time, the outlet id and the order number.
        /// Errors become DeviceException, which the caller may swallow depending on config.
        /// </summary>
        private void CheckImage(PagesData pagesData, int orderNumber, IOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            GalvotoMathUtils.EnumeratePageNumbers(pagesData);

            var args = new CheckImageArgs
                {
                    CheckDateTime = order.OpenTime,
                    PosNumber = GalvotoConfig.Instance.SalesOutletId,
                    CheckNumber = orderNumber,
                };

            var request = CreateFiscalRequestPacket();
            request.Args = args;
            request.Data = pagesData;

            driver.CheckImage(request);
            CheckLastError(msg => { throw new DeviceException(msg); });
        }

        /// <summary>
        /// Splits on CRLF or LF; untagged lines count as f0. Lines under any other tag are logged
        /// and skipped, so only plain text reaches the page.
        /// </summary>
        private static void AddRecMessage(List<IGalvotoPacket> fiscalItems, string text)
        {
            var recMessages = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                                    .Select(ParseWithFont)
                                    .ToList();
            foreach (var line in recMessages)
            {
                var message = line.Item1;
                var font = line.Item2;

                if (string.Equals(TextFontTag, font))
                {
                    var recMessage = new RecMessageData(message);
                    fiscalItems.Add(recMessage);
                }
                else
                {
                    Log.InfoFormat("Unsupported font: {0}", font);
                }
            }
        }

        /// <summary>
        /// Every non-empty text node anywhere in the markup becomes its own message, and tags are
        /// ignored. A null document or markup adds nothing.
        /// </summary>
        private static void AddRecMessage(List<IGalvotoPacket> fiscalItems, Document document)
        {
            if (document?.Markup == null)
            {
                return;
            }

            foreach (var textElement in document.Markup.DescendantNodes().OfType<XText>())
            {
                var text = textElement.Value;
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                var recMessage = new RecMessageData(text);
                fiscalItems.Add(recMessage);
            }
        }

        /// <summary>
        /// Builds one fiscal page whose items follow device order: optional header text, then a
        /// summary line or the itemized sales with discounts, then subtotal, cheque discount,
        /// taxes, optional footer text and finally payments. When any payment is non-fiscal, only a
        /// single summary line for the fiscal amount is itemized; sales still feed the tax totals.
        /// </summary>
        private IEnumerable<PageWithCaption> GetFiscalPages(ChequeTask chequeTask, IOrder order, PastOrder pastOrder, out decimal fiscalPaymentSum, out int numberOfCopies)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException("chequeTask");
            }

            if (order == null && pastOrder == null)
            {
                throw new ArgumentException("Base order and past order are empty.");
            }

            const int maxArticleNumber = 999999999;

            var fiscalPages = new List<PageWithCaption>();
            var fiscalItems = new List<IGalvotoPacket>();
            var paymentItems = new List<IGalvotoPacket>();

            var fiscalPageGeneric = new FiscalPage((PageType)GalvotoConfig.Instance.FiscalPageType, 0, GalvotoConfig.Instance.LineWidth, fiscalItems);

            fiscalPages.Add(fiscalPageGeneric);

            fiscalPaymentSum = 0.0M;

            var printVat = chequeTask.PrintVat;
            var taxChequeSum = new ConcurrentDictionary<TaxInfo, decimal>();
            byte taxesMask = 0;

            var allPaymentSum = chequeTask.CashPayment + chequeTask.CardPayments.Sum(cardPayment => cardPayment.Sum);
            var changeSum = allPaymentSum - chequeTask.ResultSum;

            var hasFiscalPayments = false;
            var hasNoFiscalPayments = false;

            numberOfCopies = 1;

            // For each payment it raises the copy count to that type's maximum, takes the room
            // entry as the card number and stores the rounded signed amount. Only payments that
            // are fiscal for this order type add to the fiscal sum and the payment records.
            foreach (var paymentItem in GetProcessedPaymentsInfo(order, pastOrder))
            {
                var paymentData = new PaymentData();

                var paymentType = GetPaymentTypeInfo(paymentItem.TypeId, () =>
                    { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); });

                paymentData.PaymentId = paymentType.Number;

                if (paymentType.NumberOfCopies > numberOfCopies)
                    numberOfCopies = paymentType.NumberOfCopies;
                
                var pmsData = paymentItem.PmsData;
                paymentData.CardNumber = pmsData != null ? pmsData.UserEntry : string.Empty;
                paymentData.Sum = chequeTask.IsRefund
                    ? -GalvotoMathUtils.Round2(paymentItem.PaymentSum)
                    : GalvotoMathUtils.Round2(paymentItem.PaymentSum);

                var orderTypeId = Guid.Empty;
                if (order?.OrderType != null)
                {
                    orderTypeId = order.OrderType.Id;
                }
                if (pastOrder?.OrderType != null)
                {
                    orderTypeId = pastOrder.OrderType.Id;
                }

                // Single throws when the config does not hold exactly one entry for the order
                // type; ValidateConfigOrderTypes has already checked this earlier in the cheque
                // flow.
                var sendToFiscal = paymentType.OrderTypes.Single(x => x.OrderTypeId == orderTypeId).SendToFiscal;
                hasFiscalPayments |= sendToFiscal;
                hasNoFiscalPayments |= !sendToFiscal;
                if (sendToFiscal)
                {
                    fiscalPaymentSum += paymentItem.PaymentSum;
                    paymentItems.Add(paymentData);
                }
            }

            // Change lowers the fiscal total, for example 150 − 20 = 130, and is spread over the
            // fiscal payment records with their sums as weights.
            if (changeSum > decimal.Zero)
            {
                fiscalPaymentSum -= changeSum;

                var payments = paymentItems.Cast<PaymentData>().ToArray();
                var changeDistributed = GalvotoMathUtils.DistributeUniformlyRound2(
                    payments.Select(x => x.Sum).ToArray(), changeSum);
                for (var index = 0; index < payments.Length; index++)
                    payments[index].Sum -= changeDistributed[index];
            }

            // With no fiscal payment the page list is empty, so the caller prints no fiscal check
            // and saves nothing.
            if (!hasFiscalPayments)
            {
                return Array.Empty<PageWithCaption>();
            }

            if (!hasNoFiscalPayments)
            {
                if (chequeTask.TextBeforeCheque?.Markup != null)
                {
                    AddRecMessage(fiscalItems, chequeTask.TextBeforeCheque);
                }
            }

            if (hasNoFiscalPayments)
            {
                // In mixed mode the only sale line is a summary with article 1, amount ±1, the
                // signed fiscal total and no tax bits.
                var comment = string.Format(GalvotoLocalResources.ShortCheckItemName, chequeTask.OrderNumber);

                var commentData = new SaleItemData
                {
                    Amount = chequeTask.IsRefund ? -1.0M : 1.0M,
                    ArticleNumber = 1,
                    Description = comment,
                    Sum = chequeTask.IsRefund ? -fiscalPaymentSum : fiscalPaymentSum,
                    TaxMask = 0
                };

                fiscalItems.Add(commentData);
            }

            foreach (var sale in chequeTask.Sales)
            {
                var saleData = new SaleItemData();

                int articleNumber;
                // A parse failure leaves 0, and a signed code stays negative and takes the
                // fallback below. For example, "A12" gives 0 and "-5" gives the fallback; codes
                // above 999999999 throw.
                int.TryParse(sale.Code, NumberStyles.Number, CultureInfo.InvariantCulture, out articleNumber);
                if (articleNumber > maxArticleNumber)
                {
                    Log.ErrorFormat("Item code must be number in 0..{0}, but was: {1}", maxArticleNumber, sale.Code);
                    throw new DeviceException(GalvotoLocalResources.InvalidArticleNumber, articleNumber, maxArticleNumber);
                }

                var saleSum = GalvotoMathUtils.Round2(sale.Price.GetValueOrDefault()*sale.Amount.GetValueOrDefault());

                // The first config category is the default; with VAT printed the sale's category
                // replaces it. Its bit is 0x80 shifted right by the index, so index 0 gives 0x80
                // and index 2 gives 0x20, and the cheque mask ORs all of them.
                var taxInfo = GalvotoConfig.Instance.TaxCategories.FirstOrDefault();
                byte taxMask = 0;
                if (printVat)
                {
                    taxInfo = GetTaxInfo(sale);
                    var taxInfoIndex = taxInfo.Index;
                    taxMask = (byte) (0x80 >> taxInfoIndex);
                    taxesMask |= taxMask;
                }

                if (articleNumber >= 0)
                {
                    saleData.ArticleNumber = articleNumber;
                }
                else if (firmwareInfo != null && !string.IsNullOrEmpty(firmwareInfo.Country)
                        && firmwareInfo.Country.IndexOf("Україна", StringComparison.InvariantCulture) >= 0)
                {
                    saleData.ArticleNumber = 10000 + taxMask;
                }
                else
                {
                    saleData.ArticleNumber = 0;
                }

                // The name fills two chunks of the configured line width, and the rest becomes the
                // description. For example, width 20 and a 45-character name give 20, 20 and 5
                // characters.
                var name = sale.Name;
                saleData.Name = GetNextSubstring(ref name, GalvotoConfig.Instance.LineWidth);
                saleData.Name2 = GetNextSubstring(ref name, GalvotoConfig.Instance.LineWidth);
                saleData.Description = name;
                saleData.Amount = chequeTask.IsRefund
                    ? -GalvotoMathUtils.Round2(sale.Amount)
                    : GalvotoMathUtils.Round2(sale.Amount);
                saleData.Sum = chequeTask.IsRefund
                    ? -saleSum
                    : saleSum;
                saleData.TaxMask = taxMask;

                // Itemized sales and per-sale adjustments go on the page only when every payment
                // is fiscal. Increase minus discount gives one signed adjustment, and a zero net
                // adds none.
                if (!hasNoFiscalPayments)
                {
                    fiscalItems.Add(saleData);
                    var saleDisSurSum = GalvotoMathUtils.Round2(sale.IncreaseSum) - GalvotoMathUtils.Round2(sale.DiscountSum);
                    var saleDisSurPercent = GalvotoMathUtils.Round2(sale.Increase) - GalvotoMathUtils.Round2(sale.Discount);

                    if (saleDisSurSum != 0M)
                    {
                        var discountSurcharge = CreateDiscountItem(
                            isRefund: chequeTask.IsRefund,
                            increasePercent: GalvotoMathUtils.Round2(saleDisSurPercent),
                            increaseSum: GalvotoMathUtils.Round2(saleDisSurSum),
                            taxMask: taxMask);
                        fiscalItems.Add(discountSurcharge);
                    }
                }

                // Taxable totals collect per tax category from rounded sale sums, but only when
                // VAT is printed and the sale has a tax bit.
                if (!printVat || taxMask <= 0)
                {
                    continue;
                }

                var saleSum2Decimals = GalvotoMathUtils.Round2(sale.Sum);
                taxChequeSum.AddOrUpdate(
                    taxInfo, 
                    saleSum2Decimals, 
                    (_, current) => current + saleSum2Decimals);
            }

            var subTotal = new SubtotalData();
            fiscalItems.Add(subTotal);

            // The cheque-level adjustment carries the combined tax bits of all sales and is
            // followed by a second subtotal, as the per-sale adjustments are.
            if (!hasNoFiscalPayments)
            {
                var discountSum = GalvotoMathUtils.Round2(chequeTask.IncreaseSum) - GalvotoMathUtils.Round2(chequeTask.DiscountSum);
                var discountPercent = GalvotoMathUtils.Round2(chequeTask.IncreasePercent) - GalvotoMathUtils.Round2(chequeTask.DiscountPercent);
                if (discountSum != 0M)
                {
                    var chequeDiscountSurcharge = CreateDiscountItem(
                        isRefund: chequeTask.IsRefund,
                        increasePercent: discountPercent,
                        increaseSum: discountSum,
                        taxMask: taxesMask);
                    fiscalItems.Add(chequeDiscountSurcharge);
                    var subTotal2 = new SubtotalData();
                    fiscalItems.Add(subTotal2);
                }
            }

            if (printVat)
            {
                // In mixed mode the per-tax totals are rescaled to the fiscal payment total, so
                // the taxes match the single summary line. Otherwise the raw totals are used.
                IEnumerable<KeyValuePair<TaxInfo, decimal>> taxChequeSumOrDistributed
                    = hasNoFiscalPayments
                        ? GalvotoMathUtils.DistributeUniformly(taxChequeSum, fiscalPaymentSum)
                        : taxChequeSum;
                foreach (var pair in taxChequeSumOrDistributed)
                {
                    var taxInfo = pair.Key;
                    // Tax is computed from the rounded taxable sum at the category rate and
                    // rounded again; the device tax id is the category index plus one.
                    var taxSum = GalvotoMathUtils.Round2(
                        GalvotoMathUtils.GetSumNds(GalvotoMathUtils.Round2(pair.Value), pair.Key.TaxRate));

                    var taxData = new TaxData
                    {
                        TaxableSum = chequeTask.IsRefund
                            ? -GalvotoMathUtils.Round2(pair.Value)
                            : GalvotoMathUtils.Round2(pair.Value),
                        TaxId = taxInfo.Index + 1,
                        TaxName = taxInfo.BraratroName,
                        TaxRate = GalvotoMathUtils.Round2(taxInfo.TaxRate),
                        TaxSum = chequeTask.IsRefund ? -taxSum : taxSum,
                        TaxType = taxInfo.TaxType
                    };

                    fiscalItems.Add(taxData);
                }
            }

            if (!hasNoFiscalPayments)
            {
                if (chequeTask.TextAfterCheque?.Markup != null)
                {
                    AddRecMessage(fiscalItems, chequeTask.TextAfterCheque);
                }
            }

            // Payments go last, after every sale, tax and text item.
            fiscalItems.AddRange(paymentItems);

            return fiscalPages;
        }

        /// <summary>
        /// Formats the receipt through the register's virtual cheque printer and keeps f0 lines,
        /// starting a new page at each page cut that is not the last element. A positive maxLength
        /// caps the output, counting each line's length plus one and each page cut as one; 0 means
        /// no cap.
        /// </summary>
        private IReadOnlyList<PageWithCaption> GetNonFiscalPages(ChequeTask chequeTask, ICashRegisterInfo device, int maxLength = 0)
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException("chequeTask");
            }

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            var pages = new List<PageWithCaption>();

            // at this time, chequeTask.PrepaymentIds contains prepayments that were printed
            if (chequeTask.PrepaymentIds.Count != 0)
            {
                return pages;
            }

            var docXElements = new List<XElement>();

            var virtualChequePrinterId = device.VirtualChequePrinterId ?? Guid.Empty;
            var nonFiscalMarkup = operationService.GetReceiptMarkup(chequeTask, currentChequeExtensions, device);
            if (nonFiscalMarkup?.Markup != null)
            {
                var virtualCashPrintingDevice =
                    operationService.TryGetPrintingDeviceInfoById(virtualChequePrinterId);

                if (virtualCashPrintingDevice != null)
                {
                    var formattedDoc = operationService.FormatDocumentOnPrintingDevice(
                        virtualCashPrintingDevice, 
                        nonFiscalMarkup);

                    var formattedCheckXmlElement = formattedDoc.Markup;
                    // Only the direct children of a root "doc" element are read. Without markup,
                    // without a virtual printer or with another root, the result is a single empty
                    // page.
                    if (formattedCheckXmlElement.Name.LocalName == "doc")
                        docXElements = formattedCheckXmlElement.Elements().ToList();
                }
            }

            var page = new NonFiscalPage(PageType.NonFiscalPage, 0, GalvotoConfig.Instance.LineWidth);

            pages.Add(page);

            var symbolCount = 0;
            for (var index = 0; index < docXElements.Count; index++)
            {
                var tag = docXElements[index].Name.LocalName;
                var value = docXElements[index].Value;
                var last = index + 1 == docXElements.Count;

                // A trailing cut is ignored, so no empty last page is added. A cut that exceeds
                // the cap stops the loop before its page is added.
                if (string.Equals(TagPagecut, tag) && !last)
                {
                    page = new NonFiscalPage(PageType.NonFiscalPage, 0, GalvotoConfig.Instance.LineWidth);
                    symbolCount++;

                    if (maxLength > 0 && symbolCount > maxLength)
                    {
                        break;
                    }

                    pages.Add(page);
                }
                else if (string.Equals(TextFontTag, tag))
                {
                    // For example, with a cap of 50, lines of 20 and 25 characters count to 21 and
                    // 47, and a further 10-character line reaches 58 and stops the loop without
                    // being added.
                    symbolCount += value.Length + 1;
                    if (maxLength > 0 && symbolCount > maxLength)
                    {
                        break;
                    }

                    page.Lines.Add(value);
                }
                else
                {
                    Log.InfoFormat("Unsupported font: {0}", tag);
                }
            }

            return pages;
        }

        /// <summary>
        /// Needs a config category with exactly the sale's rate and the same taxability; otherwise
        /// it throws, with a separate message for taxable and non-taxable sales.
        /// </summary>
        private static TaxInfo GetTaxInfo(ChequeSale sale)
        {
            var result = GalvotoConfig.Instance.TaxCategories
                                     .FirstOrDefault(tc => tc.TaxRate == sale.Vat && tc.IsTaxable == sale.IsTaxable);

            if (result == null)
            {
                throw new DeviceException(sale.IsTaxable
                    ? string.Format(GalvotoLocalResources.UnknownVatRateError, sale.Vat, sale.Name)
                    : string.Format(GalvotoLocalResources.NoTaxableVatRateNotConfiguredFormat, sale.Name));
            }

            return result;
        }

        /// <summary>
        /// Cuts up to len characters off the front and shortens the caller's string by the same
        /// amount. For example, "abcdef" with len 4 returns "abcd" and leaves "ef"; a shorter
        /// source returns whole and leaves an empty string.
        /// </summary>
        private static string GetNextSubstring(ref string source, int len)
        {
            var actualLen = Math.Min(source.Length, len);
            var result = source.Substring(0, actualLen);
            source = source.Remove(0, actualLen);
            return result;
        }

        /// <summary>
        /// The sign of the sum picks the item type and the name's sign, while the percent is shown
        /// unsigned. For example, sum −5 with −10 % gives "-10%", a Decrease, and sum −5, or +5 on
        /// refunds.
        /// </summary>
        private static DiscountItemData CreateDiscountItem(bool isRefund, decimal increasePercent, decimal increaseSum, byte taxMask)
        {
            var name = string.Format(
                CultureInfo.InvariantCulture,
                increaseSum > decimal.Zero ? "+{0}%" : "-{0}%",
                Math.Abs(increasePercent));
                
            return new DiscountItemData
            {
                DiscountItemType = increaseSum > 0 ? DiscountItemType.Increase : DiscountItemType.Decrease,
                Number = 1,
                Name = name,
                Name2 = string.Empty,
                Description = string.Empty,
                Amount = isRefund ? -1.0M : 1.0M,
                Sum = isRefund ? -increaseSum : increaseSum,
                TaxMask = taxMask
            };
        }

        /// <summary>
        /// Sends the pages with check arguments built from the fiscal total, the table, the order
        /// number and the open time. The request is saved before it is sent, so a stored copy
        /// exists even if the device then fails.
        /// </summary>
        private void Check(
            PagesData pagesData, ChequeTask chequeTask, decimal fiscalPaymentSum, 
            IOrder order, PastOrder pastOrder, bool isFirstCopy
        )
        {
            if (chequeTask == null)
            {
                throw new ArgumentNullException("chequeTask");
            }
            if (order == null && pastOrder == null)
            {
                throw new ArgumentException("Base order and past order are empty.");
            }

            GalvotoMathUtils.EnumeratePageNumbers(pagesData);

            var request = CreateFiscalRequestPacket();

            var personsCount = chequeTask.Sales.Select(saleItem => saleItem.GuestName).Distinct().Count();
            var checkArgs = new CheckArgs
            {
                MarginLeft = 0,
                MarginTop = 0,
                TotalSum = chequeTask.IsRefund
                    ? -GalvotoMathUtils.MoneyRound(fiscalPaymentSum, false)
                    : GalvotoMathUtils.MoneyRound(fiscalPaymentSum, false),
                TableNumber = chequeTask.TableNumber,
                CheckNumber = chequeTask.OrderNumber,
                OpenDateTime = order != null ? order.OpenTime : pastOrder.OpenTime,
                AdjustClosedCheck = false,
                TableGroupNumber = 0,
                WaiterName = string.Empty,
                GuestsNumber = personsCount
            };

            request.Args = checkArgs;
            request.Data = pagesData;

            // Saving needs the first copy, a sale rather than a refund, and a prepayment list that
            // is present and empty; a null list compares false.
            var needSaveRequest =
                isFirstCopy &&
                !chequeTask.IsRefund &&
                chequeTask.PrepaymentIds?.Count == 0;

            SaveFiscalRequestIfRequired(request, order, needSaveRequest);

            driver.Check(request);
        }

        /// <summary>
        /// Saves fiscal request packet
        /// Server uses it to copy cheque.
        /// </summary>
        /// <param name="fiscalRequest">It should not be modified</param>
        /// <param name="order">Opened or closed order</param>
        /// <param name="needSaveRequest">True when 
        ///     needSaveRequest == true and
        ///     order != null and
        ///     chequeTask.IsRefund != true
        /// </param>
        private void SaveFiscalRequestIfRequired(FiscalGalvotoPacket fiscalRequest, IOrder order, bool needSaveRequest)
        {
            // Serializes the packet with the current time under the order id, which is the record
            // PrintChequeCopy later fetches. Past orders have no live order here and are never
            // saved.
            if (fiscalRequest == null)
            {
                throw new ArgumentNullException("fiscalRequest");
            }

            if (!needSaveRequest || order == null)
            {
                return;
            }

            var request = new FiscalRequest
            {
                OrderId = order.Id,
                DateTime = DateTime.Now,
                Request = GalvotoSerializer.Serialize(fiscalRequest)
            };
            
            storage.Insert(request);
        }

        /// <summary>
        /// Numbers the pages and sends them as a plain print, with all PrintArgs values set to
        /// zero.
        /// </summary>
        private void Print(PagesData pagesData)
        {
            GalvotoMathUtils.EnumeratePageNumbers(pagesData);

            var args = new PrintArgs(0, 0, 0);

            var request = CreateFiscalRequestPacket();

            request.Args = args;
            request.Data = pagesData;

            driver.Print(request);
        }

        /// <summary>
        /// Uses the same success test as CheckLastError but logs both codes and the message and
        /// returns a flag instead of throwing.
        /// </summary>
        private bool IsLastOperationSuccessfull()
        {
            var loadSuccess = driver.DriverResultCode == 0 && driver.OperationResultCode == 0;
            if (!loadSuccess)
            {
                Log.ErrorFormat(
                    "Operation failed with driver code: {0}, operation code: {1}, message: {2}",
                    driver.DriverResultCode,
                    driver.OperationResultCode,
                    driver.ResultMessage);
            }
            return loadSuccess;
        }

        /// <summary>
        /// Queries model, library, firmware and taxes in that order, stopping with false at the
        /// first failed step. A model value of zero means there is no fiscal printer; it counts as
        /// success and skips the remaining queries.
        /// </summary>
        private bool LoadFiscalPrinterInfo()
        {
            modelInfo = driver.GetModelInfo(CreateFiscalRequestPacket());
            if (!IsLastOperationSuccessfull())
            {
                return false;
            }
            if (modelInfo.FiscalRegisterModel == 0)
            {
                Log.InfoFormat("No Fiscal Printer detected");
                return true;
            }

            var libInfo = driver.GetLibraryInfo(CreateFiscalRequestPacket());
            if (!IsLastOperationSuccessfull())
            {
                return false;
            }

            Log.InfoFormat("Library filename: {0}, loaded={1}", libInfo.LibraryFileName, libInfo.LibraryLoaded);
            Log.InfoFormat("Library info: {0}", libInfo.LibraryInfo);
            Log.InfoFormat("PortName: {0}, BaudRate: {1}", libInfo.PortName, libInfo.BaudRate);
            Log.InfoFormat("Library errorCode: {0}, errorCode2: {1}, resultDescription={2}", libInfo.LibraryErrorCode,
                libInfo.LibraryErrorCode2, libInfo.LibraryErrorDescription);

            Log.InfoFormat("Fiscal Printer Model: ({0}) {1}", modelInfo.FiscalRegisterModel,
                modelInfo.FiscalRegisterModelName);
            Log.InfoFormat("Fiscal Printer RTC: {0}", modelInfo.DateTime);

            Log.InfoFormat("Display Model: ({0}) {1}", modelInfo.DisplayModel, modelInfo.DisplayModelName);

            firmwareInfo = driver.GetFirmwareInfo(CreateFiscalRequestPacket());
            if (!IsLastOperationSuccessfull())
            {
                return false;
            }

            Log.InfoFormat("Model Name: {0} Version: {1}, SN: {2}", firmwareInfo.ModelName, firmwareInfo.Version,
                firmwareInfo.SerialNumber);
            Log.InfoFormat("Firmware: {0} {1}", firmwareInfo.FirmwareVersion, firmwareInfo.FirmwareDateTime);
            Log.InfoFormat("Country: {0}", firmwareInfo.Country);
            Log.InfoFormat("Protocol Version: {0}", firmwareInfo.ProtocolVersion);

            var taxesInfo = driver.GetTaxes(CreateFiscalRequestPacket());
            var taxCount = 0;
            for (var index = 0; index < taxesInfo.Taxes.Count; index++)
            {
                var taxInfo = taxesInfo.Taxes[index];

                // Bit i of the mask marks tax slot i as valid. For example, mask 0b101 logs slots
                // 0 and 2 and gives a count of 2.
                var isValidTax = ((1 << index) & taxesInfo.TaxesMask) != 0;
                if (!isValidTax)
                {
                    continue;
                }
                taxCount++;

                Log.InfoFormat("Vat ID={0}, Rate={1}, Name={2}, Type={3}", index, taxInfo.TaxRate, taxInfo.TaxName,
                    taxInfo.TaxType);
            }

            Log.InfoFormat("Taxes: total {0} rates", taxCount);

            return true;
        }

        /// <summary>
        /// An item counts as this system's only when its type is external and the host's stored key
        /// equals PaymentSystemKey.
        /// </summary>
        private bool IsGalvotoPaymentType(IPaymentItem paymentItem)
        {
            if (paymentItem == null)
            {
                throw new ArgumentNullException("paymentItem");
            }

            var paySystemKey = PluginContext.Operations.GetPaymentSystemKey(paymentItem.Type);
            return paymentItem.Type.Kind == PaymentTypeKind.External
                && !string.IsNullOrWhiteSpace(paySystemKey)
                && paySystemKey == PaymentSystemKey;
        }

        private bool IsGalvotoPaymentType(IPaymentType paymentType)
        {
            if (paymentType == null)
            {
                throw new ArgumentNullException("paymentType");
            }

            var paySystemKey = PluginContext.Operations.GetPaymentSystemKey(paymentType);
            return paymentType.Kind == PaymentTypeKind.External
                && !string.IsNullOrWhiteSpace(paySystemKey)
                && paySystemKey == PaymentSystemKey;
        }

        private bool IsGalvotoPaymentType(PastOrderPayment pastOrderPayment)
        {
            if (pastOrderPayment == null)
            {
                throw new ArgumentNullException("pastOrderPayment");
            }

            return IsGalvotoPaymentType(pastOrderPayment.PaymentType);
        }

        /// <summary>
        /// Returns the first config entry for the host payment type id. The onError callback is
        /// expected to throw; the ArgumentException after it is reached only if the callback
        /// returns.
        /// </summary>
        private static PaymentTypeInfo GetPaymentTypeInfo(Guid paymentTypeId, Action onError)
        {
            var config = GalvotoConfig.Instance.PaymentTypeInfos.FirstOrDefault(pti => pti.BraratroPaymentTypeId == paymentTypeId);

            if (config != null)
            {
                return config;
            }

            onError();
            throw new ArgumentException("paymentTypeId");
        }

        /// <summary>
        /// Untagged lines default to f0, and whitespace in the text becomes plain spaces.
        /// </summary>
        private static Tuple<string, string> ParseWithFont(string line)
        {
            var match = LineWithFontRegex.Match(line);

            var lineWithoutTag = match.Groups["line"].Success ? match.Groups["line"].Value : string.Empty;
            var tag = match.Groups["tag"].Success ? match.Groups["tag"].Value : TextFontTag;

            return new Tuple<string, string>(FormatWhiteSpace(lineWithoutTag), tag);
        }

        /// <summary>
        /// Each template line, with normalized whitespace and formatted with guest data, becomes an
        /// f0 element under a "left" root. A template with malformed braces makes string.Format
        /// throw FormatException.
        /// </summary>
        private static XElement FormatLineToXElement(string format, PmsData pmsData)
        {
            var lines = format
                                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                                .Select(FormatWhiteSpace)
                                .Select(line => FormatLine(line, pmsData))
                                .Select(line => new XElement(TextFontTag, line));
            
            return new XElement("left", lines);
        }

        /// <summary>
        /// Replaces each whitespace character, such as a tab, with a space and keeps the length
        /// unchanged.
        /// </summary>
        private static string FormatWhiteSpace(string line)
        {
            return new string(line.Select(c => char.IsWhiteSpace(c) ? ' ' : c).ToArray());
        }

        private static string FormatLine(string format, PmsData pmsData)
        {
            return string.Format(format, pmsData.UserEntry, pmsData.GuestName);
        }

        /// <summary>
        /// Resends the stored first-copy request for a closed order exactly as it was saved. A
        /// missing record or any exception from the driver is shown to the cashier as an error
        /// popup.
        /// </summary>
        public void PrintChequeCopy(Guid closedOrderId, ICashRegisterInfo cashRegister, IViewManager viewManager)
        {
            var request = storage.TryGet(closedOrderId);

            if (request == null)
            {
                Log.WarnFormat("Copy of the check was not printed. The order {0} is not found in the database.", closedOrderId);
                viewManager.ShowErrorPopup(GalvotoLocalResources.PrintChequeCopyError);
                return;
            }

            try
            {
                driver.Check(request.Request);
            }
            catch (Exception e)
            {
                viewManager.ShowErrorPopup(string.Format(GalvotoLocalResources.PrintChequeCopyErrorFormat, e.Message));
                return;
            }

            viewManager.ShowOkPopup(GalvotoLocalResources.InputDialogTitle, GalvotoLocalResources.PrintChequeCopySuccess);
        }

        /// <summary>
        /// Builds one snapshot per payment with cash sorted last, taking the live order when
        /// present. The past-order list is used only when the order is null; for past orders the
        /// guest data comes from the order's single card transaction.
        /// </summary>
        private List<ProcessedPaymentInfo> GetProcessedPaymentsInfo(IOrder order, PastOrder pastOrder)
        {
            if (order == null && pastOrder == null)
            {
                throw new ArgumentException("Base order and past order are empty.");
            }

            return order?.GetPaymentItems().SortCashToEnd().Select(p => new ProcessedPaymentInfo
            {
                TypeId = p.Type.Id,
                PaymentSum = p.Sum,
                PmsData = IsGalvotoPaymentType(p) ? GetPmsData(p) : null,
                IsFiscal = IsFiscalPaymentType(p.Type.Id, order.OrderType),
                IsGalvotoPaymentType = IsGalvotoPaymentType(p),
                IsCashPaymentType = p.Type.Kind == PaymentTypeKind.Cash,
                OpenCashDrawerOnPay = p.Type.OpenCashDrawerOnPay
            }).ToList() ?? pastOrder.Payments.SortCashToEnd().Select(p => new ProcessedPaymentInfo
            {
                TypeId = p.PaymentType.Id,
                PaymentSum = p.Sum,
                PmsData = IsGalvotoPaymentType(p) ? GetPmsData(pastOrder) : null,
                IsFiscal = IsFiscalPaymentType(p.PaymentType.Id, pastOrder.OrderType),
                IsGalvotoPaymentType = IsGalvotoPaymentType(p),
                IsCashPaymentType = p.PaymentType.Kind == PaymentTypeKind.Cash,
                OpenCashDrawerOnPay = p.PaymentType.OpenCashDrawerOnPay
            }).ToList();
        }

        /// <summary>
        /// Looks up whether this payment type is fiscal for the order type, with Guid.Empty when
        /// there is none. A missing or duplicated config entry becomes DeviceException instead of
        /// InvalidOperationException.
        /// </summary>
        private static bool IsFiscalPaymentType(Guid paymentTypeId, IOrderType orderType)
        {
            var paymentType = GetPaymentTypeInfo(paymentTypeId, () =>
                { throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError); });

            var orderTypeId = orderType != null ? orderType.Id : Guid.Empty;

            try
            {
                return paymentType.OrderTypes.Single(x => x.OrderTypeId == orderTypeId).SendToFiscal;
            }
            catch (InvalidOperationException)
            {
                throw new DeviceException(GalvotoLocalResources.PaymentNotFoundError);
            }
        }

        /// <summary>
        /// Read-only triple of the room or card entry, the device's guest key and the display name;
        /// it is serialized into payment custom data and rebuilt from it.
        /// </summary>
        private sealed class PmsData
        {
            public readonly string UserEntry;
            public readonly string GuestId;
            public readonly string GuestName;

            public PmsData(string userEntry, string guestId, string guestName)
            {
                UserEntry = userEntry;
                GuestId = guestId;
                GuestName = guestName;
            }
        }
        
        /// <summary>
        /// Per-payment snapshot taken once per call, so BeforeDoChequeAction, TestPayments and
        /// GetFiscalPages work from the same derived flags and sums.
        /// </summary>
        private sealed class ProcessedPaymentInfo
        {
            public Guid TypeId;
            public decimal PaymentSum;
            public PmsData PmsData;
            public bool IsFiscal;
            public bool IsGalvotoPaymentType;
            public bool IsCashPaymentType;
            public bool OpenCashDrawerOnPay;
        }
    }
}
