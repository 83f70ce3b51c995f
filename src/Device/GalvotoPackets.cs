/*
 * Declares the data shapes of a field-based text protocol: pages, check line items, command
 * arguments, device responses, and a small XML-serializable key/value list. Most classes hold only
 * fields. Their GalvotoPacket attribute gives a command name, a field delimiter or an end marker,
 * and each GalvotoField gives the field's position plus formatting rules such as precision, length
 * limits, hex output or a fixed literal. The only logic here is in property setters and one
 * factory. The setters keep formatted or size-checked private fields in step with typed values.
 * TestPaymentPmsArgs.FromFiscalItem turns a PaymentData line item into a payment test request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Utils;

namespace Brarovo.Front.Api.Galvoto.Device
{
    /// <summary>
    /// Page whose body is a list of packet objects rather than text lines; the caption and page
    /// data come from PageWithCaption.
    /// </summary>
    public sealed class FiscalPage : PageWithCaption
    {
        [GalvotoField(Index = 1)] public List<IGalvotoPacket> FiscalItems;

        public FiscalPage(PageType pageType, int number, int lineWidth, List<IGalvotoPacket> fiscalItems) : base(
            pageType,
            number,
            lineWidth)
        {
            // Stores the caller's list reference as is, so later edits to that list by the caller
            // show through FiscalItems, and a null argument leaves FiscalItems null.
            FiscalItems = fiscalItems;
        }
    }

    /// <summary>
    /// Text-only page; each entry in Lines is one line of output text.
    /// </summary>
    public sealed class NonFiscalPage : PageWithCaption
    {
        [GalvotoField(Index = 1)] public List<string> Lines;

        public NonFiscalPage(PageType pageType, int number, int lineWidth) : base(pageType, number, lineWidth)
        {
            // Starting with an empty list lets callers add lines at once without a null check.
            Lines = new List<string>();
        }

        public NonFiscalPage(PageType pageType, int number, int lineWidth, List<string> lines) : base(
            pageType,
            number,
            lineWidth)
        {
            // Keeps the given list reference, null included; unlike the three-argument
            // constructor, nothing ensures Lines is non-null.
            Lines = lines;
        }
    }

    /// <summary>
    /// Fields are split by U+001C, and AppendDelimiterToLast = false means no delimiter follows the
    /// final field.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\u001C', AppendDelimiterToLast = false)]
    public sealed class TestPaymentData : IGalvotoPacket
    {
        /// <summary>
        /// Only this field has no InternalName; every other field of the class maps to a name
        /// starting with CHK_.
        /// </summary>
        [GalvotoField(Index = 0)] public int CheckNumber;
        [GalvotoField(InternalName = "CHK_CKID", Index = 1, MaxLength = 16)] public string CheckName;
        [GalvotoField(InternalName = "CHK_GSS_CUSTOMER", Index = 2, MaxLength = 20)] public string GuestName;
        /// <summary>
        /// The attributed field is this preformatted string, not the DateTime beside it, and only
        /// the OpenDateTime setter assigns it; until that setter runs it stays null.
        /// </summary>
        [GalvotoField(InternalName = "CHK_OPEN_TIME", Index = 3)] string openDateTimeAsString;
        DateTime openDateTime;
        [GalvotoField(InternalName = "CHK_CKCSHR", Index = 4)] public int CashierNumber;
        [GalvotoField(InternalName = "CHK_CKCSHR", Index = 5)] public int WaiterNumber;
        [GalvotoField(InternalName = "CHK_RVC", Index = 6)] public int PosNumber;
        [GalvotoField(InternalName = "CHK_TBLNUM", Index = 7)] public int TableNumber;
        [GalvotoField(InternalName = "CHK_GRPNUM", Index = 8)] public int SeatNumber;
        [GalvotoField(InternalName = "CHK_TBLID", Index = 9)] public string TableName;
        [GalvotoField(InternalName = "CHK_GST", Index = 10)] public int GuestsNumber;
        [GalvotoField(InternalName = "CHK_SRVPRD", Index = 11)] public int ServeTime;
        [GalvotoField(InternalName = "CHK_FINAL_TENDER", Index = 12)] public bool ToCloseCheck;
        [GalvotoField(InternalName = "CHK_ADJ_CHECK", Index = 13)] public bool ToEditCheck;
        [GalvotoField(InternalName = "CHK_VOIDSTATUS", Index = 14)] public bool IsStornoCheck;
        [GalvotoField(InternalName = "CHK_NUMDTLT", Index = 15)] public int CheckDetailsNumber;
        [GalvotoField(InternalName = "CHK_NUMDTLR", Index = 16)] public int TransactionDetailsNumber;
        /// <summary>
        /// Money fields use two decimal places and ask for an exception when a value cannot be
        /// represented, rather than a silent cut.
        /// </summary>
        [GalvotoField(InternalName = "CHK_TTLDUE", Index = 17, Precision = 2, ThrowIfOutOfRange = true)] public decimal PaymentSum;
        [GalvotoField(InternalName = "CHK_PREVPAY", Index = 18, Precision = 2, ThrowIfOutOfRange = true)] public decimal PriorPaymentSum;
        /// <summary>
        /// Private list fields carry the attributes, and the public properties below are the only
        /// code here that assigns them, so each keeps a fixed count once set.
        /// </summary>
        [GalvotoField(InternalName = "CHK_SI1…CHK_SI16", Index = 19, Precision = 2, ThrowIfOutOfRange = true)] List<decimal> departmentsSum;
        [GalvotoField(InternalName = "CHK_DSC", Index = 20, Precision = 2, ThrowIfOutOfRange = true)] public decimal DiscountSum;
        [GalvotoField(InternalName = "CHK_SVC", Index = 21, Precision = 2, ThrowIfOutOfRange = true)] public decimal SurchargeSum;
        [GalvotoField(InternalName = "CHK_AUTOSVC", Index = 22, Precision = 2, ThrowIfOutOfRange = true)] public decimal SurchargeAutoSum;
        [GalvotoField(InternalName = "CHK_CHGTIP", Index = 23, Precision = 2, ThrowIfOutOfRange = true)] public decimal TipsSum;
        [GalvotoField(InternalName = "CHK_CHANGE", Index = 24, Precision = 2, ThrowIfOutOfRange = true)] public decimal ChangeSum;
        [GalvotoField(InternalName = "CHK_DSCTTL1-16", Index = 25, Precision = 2, ThrowIfOutOfRange = true)] List<decimal> discountDepartmentsSum;
        [GalvotoField(InternalName = "CHK_SVCTTL1-8", Index = 26, Precision = 2, ThrowIfOutOfRange = true)] List<decimal> surchargeDepartmentsSum;
        [GalvotoField(InternalName = "CHK_TAX1-8", Index = 27, Precision = 2, ThrowIfOutOfRange = true)] List<decimal> taxesSum;
        [GalvotoField(InternalName = "CHK_TXBL1-8", Index = 28, Precision = 2, ThrowIfOutOfRange = true)] List<decimal> taxableSum;

        public DateTime OpenDateTime
        {
            get { return openDateTime; }
            set
            {
                openDateTime = value;
                // Month, day, two-digit year, then 24-hour time. The invariant culture keeps '/'
                // and ':' as separators whatever the thread culture is.
                openDateTimeAsString = openDateTime.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        public List<decimal> DepartmentsSum
        {
            get { return departmentsSum; }
            set
            {
                // Exactly 16 entries are required; 15 or 17 throw ArgumentException and the old
                // list stays. A null value fails on .Count with NullReferenceException before the
                // check.
                if (value.Count != 16)
                    throw new ArgumentException("value");
                departmentsSum = value;
            }
        }

        public List<decimal> DiscountDepartmentsSum
        {
            get { return discountDepartmentsSum; }
            set
            {
                // Same 16-entry rule as DepartmentsSum.
                if (value.Count != 16)
                    throw new ArgumentException("value");
                discountDepartmentsSum = value;
            }
        }

        public List<decimal> SurchargeDepartmentsSum
        {
            get { return surchargeDepartmentsSum; }
            set
            {
                // Surcharge, tax and taxable lists must each hold exactly 8 entries, half the size
                // of the department and discount lists.
                if (value.Count != 8)
                    throw new ArgumentException("value");
                surchargeDepartmentsSum = value;
            }
        }

        public List<decimal> TaxesSum
        {
            get { return taxesSum; }
            set
            {
                if (value.Count != 8)
                    throw new ArgumentException("value");
                taxesSum = value;
            }
        }

        public List<decimal> TaxableSum
        {
            get { return taxableSum; }
            set
            {
                if (value.Count != 8)
                    throw new ArgumentException("value");
                taxableSum = value;
            }
        }
    }

    /// <summary>
    /// Sale line item, pipe-delimited, and the first field is the fixed tag "M".
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class SaleItemData : IGalvotoPacket
    {
        [GalvotoField(Index = 0, FixedValue = "M")] string cmd;

        [GalvotoField(Index = 1, MaxLength = 9, ThrowIfOutOfRange = true)] public int ArticleNumber;
        [GalvotoField(Index = 2)] public string Name;
        [GalvotoField(Index = 3)] public string Name2;
        [GalvotoField(Index = 4)] public string Description;
        /// <summary>
        /// Quantity keeps three decimals while the money amount keeps two.
        /// </summary>
        [GalvotoField(Index = 5, Precision = 3, ThrowIfOutOfRange = true)] public decimal Amount;
        [GalvotoField(Index = 6, Precision = 2, ThrowIfOutOfRange = true)] public decimal Sum;
        /// <summary>
        /// Tax flags go out as a hex byte rather than decimal.
        /// </summary>
        [GalvotoField(Index = 7, IsHex = true)] public byte TaxMask;

        /// <summary>
        /// Group numbers allow at most nine digits, and group names at most 16 characters.
        /// </summary>
        [GalvotoField(Index = 8, MaxLength = 9, ThrowIfOutOfRange = true)] public int MajorGroupNumber;
        [GalvotoField(Index = 9, MaxLength = 16)] public string MajorGroupName;

        [GalvotoField(Index = 10, MaxLength = 9, ThrowIfOutOfRange = true)] public int FamilyGroupNumber;
        [GalvotoField(Index = 11, MaxLength = 16)] public string FamilyGroupName;
    }

    /// <summary>
    /// Discount or surcharge line item with the same field layout as SaleItemData after the tag.
    /// The tag is chosen at run time, not fixed.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class DiscountItemData : IGalvotoPacket
    {
        public const string CmdIncrease = "S";
        public const string CmdDiscount = "D";

        /// <summary>
        /// No FixedValue here. The field stays null until DiscountItemType is assigned, because
        /// that setter is its only writer.
        /// </summary>
        [GalvotoField(Index = 0)] string cmd;

        DiscountItemType discountItemType;

        [GalvotoField(Index = 1, MaxLength = 9, ThrowIfOutOfRange = true)] public int Number;
        [GalvotoField(Index = 2)] public string Name;
        [GalvotoField(Index = 3)] public string Name2;
        [GalvotoField(Index = 4)] public string Description;
        [GalvotoField(Index = 5, Precision = 3, ThrowIfOutOfRange = true)] public decimal Amount;
        [GalvotoField(Index = 6, Precision = 2, ThrowIfOutOfRange = true)] public decimal Sum;
        [GalvotoField(Index = 7, IsHex = true)] public byte TaxMask;

        public string Cmd
        {
            get { return cmd; }
        }

        public DiscountItemType DiscountItemType
        {
            get { return discountItemType; }
            set
            {
                discountItemType = value;

                // The enum's default (zero) value gives "S" (CmdIncrease) and any other value
                // gives "D" (CmdDiscount). Setting the default explicitly still writes "S".
                cmd = value == default(DiscountItemType) ? CmdIncrease : CmdDiscount;
            }
        }
    }

    /// <summary>
    /// Carries nothing but the fixed "=" tag.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class SubtotalData : IGalvotoPacket
    {
        [GalvotoField(Index = 0, FixedValue = "=")] string cmd;
    }

    /// <summary>
    /// Tax line tagged "%": the id has at most two digits, the rate three decimals, and the amounts
    /// two.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class TaxData : IGalvotoPacket
    {
        [GalvotoField(Index = 0, FixedValue = "%")] string cmd;

        [GalvotoField(Index = 1, MaxLength = 2, ThrowIfOutOfRange = true)] public int TaxId;
        [GalvotoField(Index = 2, MaxLength = 16)] public string TaxName;
        [GalvotoField(Index = 3, MaxLength = 24)] public string TaxType;
        [GalvotoField(Index = 4, Precision = 3, ThrowIfOutOfRange = true)] public decimal TaxRate;
        [GalvotoField(Index = 5, Precision = 2, ThrowIfOutOfRange = true)] public decimal TaxSum;
        [GalvotoField(Index = 6, Precision = 2, ThrowIfOutOfRange = true)] public decimal TaxableSum;
    }

    /// <summary>
    /// Payment line tagged "$". FromFiscalItem copies its PaymentId and Sum into a payment test
    /// request.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class PaymentData : IGalvotoPacket
    {
        [GalvotoField(Index = 0, FixedValue = "$")] string cmd;

        [GalvotoField(Index = 1)] public int PaymentId;
        [GalvotoField(Index = 2, MaxLength = 16)] public string PaymentName;
        [GalvotoField(Index = 3, MaxLength = 24)] public string CardNumber;
        [GalvotoField(Index = 4, Precision = 2, ThrowIfOutOfRange = true)] public decimal Sum;
    }

    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class RecMessageData : IGalvotoPacket
    {
        /// <summary>
        /// Text message line: the tag "I", then an always-empty reserved field, so Text is the
        /// third field.
        /// </summary>
        [GalvotoField(Index = 0, FixedValue = "I")] string cmd;
        [GalvotoField(Index = 1, FixedValue = "")] string reserved;
        [GalvotoField(Index = 2)] public string Text;

        public RecMessageData(string text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// Announces a file by name and size, using the U+001C delimiter and an added
    /// end-of-transmission marker.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class FileGalvotoPacket : IGalvotoPacket
    {
        [GalvotoField(Index = 0, FixedValue = "File")] string request;

        [GalvotoField(Index = 1)] public string FileName;
        [GalvotoField(Index = 2)] public int FileSize;
    }

    /// <summary>
    /// Argument packets without fields consist of the command name alone.
    /// </summary>
    [GalvotoPacket(Command = "Sign In")]
    public sealed class SignInArgs : IGalvotoPacket {}

    [GalvotoPacket(Command = "X-Report")]
    public sealed class XReportArgs : IGalvotoPacket {}

    [GalvotoPacket(Command = "Z-Report")]
    public sealed class ZReportArgs : IGalvotoPacket {}

    [GalvotoPacket(Command = "Cash Loan")]
    public sealed class CashInArgs : IGalvotoPacket
    {
        /// <summary>
        /// Cash amounts keep two decimals and throw when out of range instead of being cut.
        /// </summary>
        [GalvotoField(Index = 0, Precision = 2, ThrowIfOutOfRange = true)] public decimal Sum;
    }

    [GalvotoPacket(Command = "Cash Pickup")]
    public sealed class CashOutArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0, Precision = 2, ThrowIfOutOfRange = true)] public decimal Sum;
    }

    [GalvotoPacket(Command = "No Sale")]
    public sealed class OpenCashDrawerArgs : IGalvotoPacket {}

    /// <summary>
    /// LinesFlag and Text are separated by '|'.
    /// </summary>
    [GalvotoPacket(Command = "Display", FieldDelimiter = '|')]
    public sealed class DisplayTextArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public int LinesFlag;
        [GalvotoField(Index = 1)] public string Text;
    }

    [GalvotoPacket(Command = "Config")]
    public sealed class ConfigArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public int RegisterNumber;
    }

    /// <summary>
    /// Shares the "Select Guest" command with SelectGuestUserEntry. This shape sends a numeric
    /// payment id, the other free text.
    /// </summary>
    [GalvotoPacket(Command = "Select Guest")]
    public sealed class SelectGuestArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public int PosPaymentId;
    }

    [GalvotoPacket(Command = "Select Guest")]
    public sealed class SelectGuestUserEntry : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public string UserEntry;
    }

    /// <summary>
    /// The check's moment is split into separate date and time fields, both filled from
    /// CheckDateTime.
    /// </summary>
    [GalvotoPacket(Command = "Check Image", FieldDelimiter = '|')]
    public sealed class CheckImageArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] string checkDate;
        [GalvotoField(Index = 1)] string checkTime;
        [GalvotoField(Index = 2)] public int PosNumber;
        [GalvotoField(Index = 3)] public int CheckNumber;

        public DateTime CheckDateTime
        {
            get { return checkDateTime; }
            set
            {
                checkDateTime = value;
                // Date is compact year-month-day with no separators and the time uses 24-hour
                // hh:mm:ss, both in invariant culture. Until this setter runs, both strings stay
                // null.
                checkDate = checkDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                checkTime = checkDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        DateTime checkDateTime;
    }

    /// <summary>
    /// Not sealed, because TestPaymentPmsArgs continues its field indexes from 5.
    /// </summary>
    [GalvotoPacket(Command = "Test", FieldDelimiter = '|')]
    public class TestPaymentArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public int PosPaymentId;
        [GalvotoField(Index = 1, Precision = 2, ThrowIfOutOfRange = true)] public decimal Sum;
        [GalvotoField(Index = 2)] public int PaymentId;
        /// <summary>
        /// Payment flags are written as hex with a fixed width of four.
        /// </summary>
        [GalvotoField(Index = 3, IsHex = true, FixedLength = 4)] public int PaymentsMask;
        [GalvotoField(Index = 4, Precision = 2, ThrowIfOutOfRange = true)] public decimal StornoSum;
    }

    public sealed class TestPaymentPmsArgs : TestPaymentArgs
    {
        [GalvotoField(Index = 5)] public string UserEntry;
        [GalvotoField(Index = 6)] public string GuestNumber;
        [GalvotoField(Index = 7)] public string GuestResponse;

        /// <summary>
        /// Builds a request only from a PaymentData item. Any other packet type, or null, gives a
        /// null result, since the 'as' cast yields null and the block is skipped.
        /// </summary>
        public static TestPaymentPmsArgs FromFiscalItem(IGalvotoPacket fiscalItem, int paymentsMask, decimal stornoSum, string userEntry, int guestNumber,string guestResponse)
        {
            TestPaymentPmsArgs result = null;
            var paymentData = fiscalItem as PaymentData;
            if (paymentData != null)
            {
                // A non-zero storno amount must have the opposite sign to the payment. With Sum
                // 100, a stornoSum of -20 passes and 20 throws. A zero stornoSum or a zero Sum
                // never throws here.
                if (Math.Sign(stornoSum) != 0 && Math.Sign(paymentData.Sum) == Math.Sign(stornoSum))
                    throw new ArgumentException("stornoSum");

                // PosPaymentId and PaymentId both receive paymentData.PaymentId.
                result = new TestPaymentPmsArgs
                {
                    PosPaymentId = paymentData.PaymentId,
                    Sum = paymentData.Sum,
                    PaymentId = paymentData.PaymentId,
                    PaymentsMask = paymentsMask,
                    StornoSum = stornoSum,
                    UserEntry = !string.IsNullOrEmpty(userEntry) ? userEntry: string.Empty,
                    GuestNumber = !string.IsNullOrEmpty(userEntry) ? guestNumber.ToString(CultureInfo.InvariantCulture): string.Empty,
                    GuestResponse = !string.IsNullOrEmpty(userEntry) ? guestResponse : string.Empty
                };
            }
            return result;
        }
    }

    /// <summary>
    /// Same "Test" command as TestPaymentArgs, but with no fields.
    /// </summary>
    [GalvotoPacket(Command = "Test")]
    public sealed class TestGalvotoArgs : IGalvotoPacket { }

    [GalvotoPacket(Command = "Check", FieldDelimiter = '|')]
    public sealed class CheckArgs : IGalvotoPacket
    {
        /// <summary>
        /// Margins are hex bytes here, unlike PrintArgs, whose margins carry no IsHex.
        /// </summary>
        [GalvotoField(Index = 0, IsHex = true)] public byte MarginLeft;
        [GalvotoField(Index = 1, IsHex = true)] public byte MarginTop;
        [GalvotoField(Index = 2, Precision = 2, ThrowIfOutOfRange = true)] public decimal TotalSum;
        [GalvotoField(Index = 3)] public int TableNumber;
        /// <summary>
        /// Check number has a fixed width of four.
        /// </summary>
        [GalvotoField(Index = 4, FixedLength = 4)] public int CheckNumber;
        /// <summary>
        /// Same date-time format as TestPaymentData. It is filled only through OpenDateTime and is
        /// null until then.
        /// </summary>
        [GalvotoField(Index = 5)] string openDateTimeAsString;
        [GalvotoField(Index = 6)] public bool AdjustClosedCheck;
        [GalvotoField(Index = 7)] public int TableGroupNumber;
        [GalvotoField(Index = 8, MaxLength = 16)] public string WaiterName;
        [GalvotoField(Index = 9)] public int GuestsNumber;

        DateTime openDateTime;

        public DateTime OpenDateTime
        {
            get { return openDateTime; }
            set
            {
                openDateTime = value;
                openDateTimeAsString = openDateTime.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }
    }

    [GalvotoPacket(Command = "Print", FieldDelimiter = '|')]
    public sealed class PrintArgs : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public byte MarginLeft;
        [GalvotoField(Index = 1)] public byte MarginTop;
        /// <summary>
        /// Two always-empty reserved fields sit between the margins and the receipt number, so
        /// ReceiptNumber stays the fifth field.
        /// </summary>
        [GalvotoField(Index = 2, FixedValue = "")] string reserved1;
        [GalvotoField(Index = 3, FixedValue = "")] string reserved2;
        [GalvotoField(Index = 4, FixedLength = 4)] public int ReceiptNumber;

        /// <summary>
        /// The constructor sets every non-fixed field, so a PrintArgs never leaves ReceiptNumber at
        /// an unintended zero unless zero is passed.
        /// </summary>
        public PrintArgs(byte marginLeft, byte marginTop, int receiptNumber)
        {
            MarginLeft = marginLeft;
            MarginTop = marginTop;
            ReceiptNumber = receiptNumber;
        }
    }

    /// <summary>
    /// Response with no fields of its own beyond those of GalvotoOperationResponse.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class DefaultGalvotoResponse : GalvotoOperationResponse {}

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class ModelInfoResponse : GalvotoOperationResponse
    {
        /// <summary>
        /// Field indexes in response classes start at 2, so this class does not use 0 and 1. The
        /// fields are readonly and assigned nowhere in this file.
        /// </summary>
        [GalvotoField(Index = 2)] public readonly string DateTime;
        [GalvotoField(Index = 3)] public readonly int FiscalRegisterModel;
        [GalvotoField(Index = 4)] public readonly string FiscalRegisterModelName;
        [GalvotoField(Index = 5)] public readonly int PrinterModel;
        [GalvotoField(Index = 6)] public readonly string PrinterModelName;
        [GalvotoField(Index = 7)] public readonly int DisplayModel;
        [GalvotoField(Index = 8)] public readonly string DisplayModelName;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class LibraryInfoResponse : GalvotoOperationResponse
    {
        [GalvotoField(Index = 2)] public readonly bool LibraryLoaded;
        [GalvotoField(Index = 3)] public readonly string LibraryFileName;
        [GalvotoField(Index = 4)] public readonly string LibraryInfo;
        [GalvotoField(Index = 5)] public readonly string PortName;
        [GalvotoField(Index = 6)] public readonly int BaudRate;
        [GalvotoField(Index = 7)] public readonly int LibraryErrorCode;
        [GalvotoField(Index = 8)] public readonly int LibraryErrorCode2;
        [GalvotoField(Index = 9)] public readonly string LibraryErrorDescription;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class FirmwareInfoResponse : GalvotoOperationResponse
    {
        [GalvotoField(Index = 2)] public readonly bool IsOnline;
        [GalvotoField(Index = 3)] public readonly bool IsBusy;
        [GalvotoField(Index = 4)] public readonly string SerialNumber;
        [GalvotoField(Index = 5)] public readonly string ModelName;
        [GalvotoField(Index = 6)] public readonly string Version;
        [GalvotoField(Index = 7)] public readonly string FirmwareVersion;
        [GalvotoField(Index = 8)] public readonly string FirmwareDateTime;
        [GalvotoField(Index = 9)] public readonly string Country;
        [GalvotoField(Index = 10)] public readonly string ProtocolVersion;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class TestPaymentResponse : GalvotoOperationResponse
    {
        [GalvotoField(Index = 2)] public readonly string GuestName;
    }

    /// <summary>
    /// Nested entry in TaxesInfoResponse.Taxes. It uses the same U+001C delimiter but, unlike
    /// top-level responses, no end marker.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\u001C')]
    public sealed class TaxInfo : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public readonly string TaxName;
        [GalvotoField(Index = 1)] public readonly string TaxType;
        /// <summary>
        /// A rate that cannot be read falls back to the text "0.0" rather than failing the whole
        /// entry.
        /// </summary>
        [GalvotoField(Index = 2, DefaultValueOnError = "0.0")] public readonly decimal TaxRate;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class TaxesInfoResponse : GalvotoOperationResponse
    {
        /// <summary>
        /// The tax mask is a hex byte, while PaymentsInfoResponse reads its mask as a hex int.
        /// </summary>
        [GalvotoField(Index = 2, IsHex = true)] public readonly byte TaxesMask;
        [GalvotoField(Index = 3)] public readonly List<TaxInfo> Taxes;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C')]
    public sealed class PaymentInfo : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public readonly string PaymentName;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class PaymentsInfoResponse : GalvotoOperationResponse
    {
        [GalvotoField(Index = 2, IsHex = true)] public readonly int PaymentsMask;
        [GalvotoField(Index = 3)] public readonly List<PaymentInfo> Payments;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class SessionInfoResponse : GalvotoOperationResponse
    {
        [GalvotoField(Index = 2)] public readonly bool IsFiscalized;
        /// <summary>
        /// Raw status is read as hex into a private int and exposed only as an enum through
        /// SessionStatus.
        /// </summary>
        [GalvotoField(Index = 3, IsHex = true)] int sessionStatus;
        [GalvotoField(Index = 4)] public readonly string SessionOpenDateTime;
        [GalvotoField(Index = 5)] public readonly int SessionNumber;
        [GalvotoField(Index = 6)] public readonly int TotalSessions;

        public SessionStatusType SessionStatus
        {
            // The cast does no range check, so a number without a matching SessionStatusType
            // member still converts to an undefined enum value.
            get { return (SessionStatusType)sessionStatus; }
            set { sessionStatus = (int)value; }
        }
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class StatusInfoResponse : GalvotoOperationResponse
    {
        /// <summary>
        /// Each status item is its own boolean field, in fixed order from index 2 to 11.
        /// </summary>
        [GalvotoField(Index = 2)] public readonly bool IsAlive;
        [GalvotoField(Index = 3)] public readonly bool HasReceiptTape;
        [GalvotoField(Index = 4)] public readonly bool HasJournalTape;
        [GalvotoField(Index = 5)] public readonly bool HasReceiptPaper;
        [GalvotoField(Index = 6)] public readonly bool HasJournalPaper;
        [GalvotoField(Index = 7)] public readonly bool HasInputSlip;
        [GalvotoField(Index = 8)] public readonly bool HasOutputSlip;
        [GalvotoField(Index = 9)] public readonly bool IsCoverClosed;
        [GalvotoField(Index = 10)] public readonly bool StatusOk;
        [GalvotoField(Index = 11)] public readonly bool IsCashDrawerClosed;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class SumInfoResponse : GalvotoOperationResponse
    {
        /// <summary>
        /// These amounts give no Precision or range flags, unlike the money fields of the request
        /// packets.
        /// </summary>
        [GalvotoField(Index = 2)] public readonly decimal CashSum;
        [GalvotoField(Index = 3)] public readonly decimal SalesSum;
        [GalvotoField(Index = 4)] public readonly decimal RefundsSum;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C')]
    public sealed class GuestInfo : IGalvotoPacket
    {
        [GalvotoField(Index = 0)] public readonly string Name;
    }

    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class SelectGuestResponse : GalvotoOperationResponse
    {
        /// <summary>
        /// GuestsNumber is a separate field, and nothing here checks it against Guests.Count.
        /// </summary>
        [GalvotoField(Index = 2)] public readonly int GuestsNumber;
        [GalvotoField(Index = 3)] public readonly List<GuestInfo> Guests;
    }

    /// <summary>
    /// Serialized by XmlSerializer as a "pair" element with Key and Value child elements.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("pair")]
    public sealed class KeyValue<TKey, TValue>
    {
        [System.Xml.Serialization.XmlElement]
        public TKey Key;

        [System.Xml.Serialization.XmlElement]
        public TValue Value;

        public KeyValue(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build instances while reading.
        /// </summary>
        public KeyValue()
        {
        }
    }

    [System.Xml.Serialization.XmlRoot("pairs")]
    public sealed class KeyValueList<TKey, TValue>
    {
        /// <summary>
        /// XmlElement on the list writes each item as a "pair" element directly under "pairs", with
        /// no wrapper element for Items.
        /// </summary>
        [System.Xml.Serialization.XmlElement("pair")]
        public List<KeyValue<TKey, TValue>> Items;

        public KeyValueList()
        {
            Items = new List<KeyValue<TKey, TValue>>();
        }

        /// <summary>
        /// Adds with no check for an existing key, so duplicate keys can sit side by side in Items.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            Items.Add(new KeyValue<TKey, TValue>(key, value));
        }

        public TValue GetOrDefault(TKey key)
        {
            // Calls Equals on each stored key, so for a reference-type key, a null key stored
            // earlier in Items throws when the search reaches it.
            return Items.FirstOrDefault(pair => pair.Key.Equals(key), pair => pair.Value);
        }
    }
}
