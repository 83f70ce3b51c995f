/*
 * Declares the packet layouts the driver sends and parses, with attributes giving each field's
 * index, internal name, length limits and hex or fixed-value form, and each packet type's
 * delimiter. FiscalGalvotoPacket is the request envelope: setting its Args also fills its command
 * from the packet attribute of the args type. PagesData, PageWithCaption and CaptionData build
 * print pages, each page numbered by its position in the list. The declared delimiters (0x1C, form
 * feed, line feed and '|') match the characters the driver renders readably in its logs.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.Galvoto.Device
{
    #region Base packets

    /// <summary>
    /// Common base for device replies; HandleOperationResult recognizes it and copies its code and
    /// description into the driver's result properties.
    /// </summary>
    public class GalvotoOperationResponse : IGalvotoPacket
    {
        /// <summary>
        /// A byte, so codes range from 0 to 255; the driver treats 0 as success, and ZReport checks
        /// for 0x99.
        /// </summary>
        [GalvotoField(Index = 0, IsHex = true)] 
        public readonly byte ResultCode;

        [GalvotoField(Index = 1)] public readonly string ResultDescription;
    }

    /// <summary>
    /// Request envelope sent for every typed operation, with fields in index order 0 to 17.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\u001C', AddEot = true)]
    public sealed class FiscalGalvotoPacket : IGalvotoPacket
    {
        [GalvotoField(InternalName = "HDR_TERMNO", Index = 0, MaxLength = 9,
            ThrowIfOutOfRange = true)]
#pragma warning disable 0649
        public int TerminalNumber;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_FISC", Index = 1, FixedValue = "FISC")]
#pragma warning disable 0649
        public string Request;
#pragma warning restore 0649

        /// <summary>
        /// Set only by the Args setter, so a packet whose Args was never assigned has no command.
        /// </summary>
        [GalvotoField(InternalName = "HDR_CMD", Index = 2)]
        private string command; // Will be filled using the argument

        [GalvotoField(InternalName = "HDR_TREMP", Index = 3, MaxLength = 9,
            ThrowIfOutOfRange = true)]
#pragma warning disable 0649
        public int OperatorNumber;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_TREMP_FNAME", Index = 4, MaxLength = 16)]
#pragma warning disable 0649
        public string OperatorFirstName;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_TREMP_LNAME", Index = 5, MaxLength = 16)]
#pragma warning disable 0649
        public string OperatorSurname;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_EMPLOPT", Index = 6, IsHex = true)]
#pragma warning disable 0649
        public byte OperatorAccess;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_TRAININGMODE", Index = 7)]
#pragma warning disable 0649
        public bool TrainingMode;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_WSTYPE", Index = 8, IsHex = true)]
#pragma warning disable 0649
        public byte TerminalType;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_WSSUBTYPE", Index = 9, IsHex = true)]
#pragma warning disable 0649
        public byte TerminalSubType;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_WSLOCAL", Index = 10)]
#pragma warning disable 0649
        public bool IsLocalConnection;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_IFCNUM", Index = 11, MaxLength = 3,
            ThrowIfOutOfRange = true)]
#pragma warning disable 0649
        public byte InterfaceNumber;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_ONLINE", Index = 12)]
#pragma warning disable 0649
        public bool IsOnlineMode;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_CASHIER", Index = 13, MaxLength = 9,
            ThrowIfOutOfRange = true)]
#pragma warning disable 0649
        public int CashierNumber;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_RVC", Index = 14, MaxLength = 3,
            ThrowIfOutOfRange = true)]
#pragma warning disable 0649
        public int PosNumber;
#pragma warning restore 0649

        /// <summary>
        /// Nested packet for the user entry; QueryGuests puts a SelectGuestUserEntry here.
        /// </summary>
        [GalvotoField(InternalName = "HDR_USERENTRY", Index = 15)]
#pragma warning disable 0649
        public IGalvotoPacket UserEntry;
#pragma warning restore 0649

        [GalvotoField(InternalName = "HDR_ARGS", Index = 16)]
        private IGalvotoPacket args; // Will be set using property

        [GalvotoField(InternalName = "HDR_DATA", Index = 17)]
#pragma warning disable 0649
        public IGalvotoPacket Data;
#pragma warning restore 0649

        /// <summary>
        /// Assigning Args also looks up the value's type in the serializer and copies its packet
        /// attribute's Command, so the command always matches the args type. A null value throws,
        /// because GetType is called on it.
        /// </summary>
        public IGalvotoPacket Args
        {
            get { return args; }
            set
            {
                var serializationInfo = GalvotoSerializer.GetOrAddProcessedSerializationInfo(value.GetType());
                command = serializationInfo.PacketAttribute.Command;
                args = value;
            }
        }
    }

    /// <summary>
    /// Container of print pages.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\f', AppendDelimiterToLast = true)]
    public sealed class PagesData : IGalvotoPacket
    {
        #region Members

        [GalvotoField(InternalName = "HDR_PAGES", Index = 0)]
#pragma warning disable 0649
        public List<PageWithCaption> Pages;
#pragma warning restore 0649

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with an empty list so the Add methods can be used at once.
        /// </summary>
        public PagesData()
        {
            Pages = new List<PageWithCaption>();
        }

        /// <summary>
        /// Uses the caller's list as given; the Add methods then append to that same list.
        /// </summary>
        public PagesData(List<PageWithCaption> pages)
        {
            Pages = pages;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// The page number is the count before adding, so numbering starts at 0: the first page
        /// added is 0 and the second is 1.
        /// </summary>
        public NonFiscalPage AddNonFiscalPage(PageType pageType, int lineWidth)
        {
            var newPage = new NonFiscalPage(pageType, Pages.Count, lineWidth);
            Pages.Add(newPage);
            return newPage;
        }

        /// <summary>
        /// Numbered the same way as non-fiscal pages, in one shared sequence.
        /// </summary>
        public FiscalPage AddFiscalPage(PageType pageType, int lineWidth, List<IGalvotoPacket> fiscalItems)
        {
            var newPage = new FiscalPage(pageType, Pages.Count, lineWidth, fiscalItems);
            Pages.Add(newPage);
            return newPage;
        }

        #endregion Methods
    }

    /// <summary>
    /// Page header of three integers.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '|')]
    public sealed class CaptionData : IGalvotoPacket
    {
        #region Members

        [GalvotoField(Index = 0)] public int PageType;

        [GalvotoField(Index = 1)] public int Number;

        [GalvotoField(Index = 2)] public int LineWidth;

        #endregion

        #region Constructors

        public CaptionData(PageType pageType, int number, int lineWidth)
        {
            // The enum is stored as its integer value.
            PageType = (int) pageType;
            Number = number;
            LineWidth = lineWidth;
        }

        #endregion Constructors
    }

    /// <summary>
    /// Base page type; NonFiscalPage and FiscalPage are stored in PagesData's list of this type.
    /// </summary>
    [GalvotoPacket(FieldDelimiter = '\n', AppendDelimiterToLast = true)]
    public class PageWithCaption : IGalvotoPacket
    {
        #region Members

        [GalvotoField(Index = 0)] public CaptionData CaptionData;

        #endregion

        #region Constructors

        public PageWithCaption(CaptionData captionData)
        {
            CaptionData = captionData;
        }

        /// <summary>
        /// Builds the CaptionData from its three parts.
        /// </summary>
        public PageWithCaption(PageType pageType, int number, int lineWidth)
        {
            CaptionData = new CaptionData(pageType, number, lineWidth);
        }

        #endregion Constructors
    }


    #endregion
}
