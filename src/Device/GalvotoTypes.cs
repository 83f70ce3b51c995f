namespace Brarovo.Front.Api.Galvoto.Device
{
    /// <summary>
    /// A packet of the GALVOTO protocol; its fields carry GalvotoField attributes
    /// </summary>
    public interface IGalvotoPacket
    {
    }

    /// <summary>
    /// Page type in CaptionData; the fiscal kinds are numbered as FiscalPageTypes
    /// </summary>
    public enum PageType
    {
        None = (int) FiscalPageTypes.None,
        TwoPages = (int) FiscalPageTypes.TwoPages,
        InternalForm = (int) FiscalPageTypes.InternalForm,
        NonFiscalPage
    }

    public enum DiscountItemType
    {
        Increase,
        Decrease
    }

    public enum SessionStatusType
    {
        Closed,
        Opened
    }

    /// <summary>
    /// Driver error codes (GalvotoDriver.DriverResultCode)
    /// </summary>
    public enum GalvotoDriverError
    {
        NoError = 0,
        ConnectionError,
        CodePageNotSupported,
        NeedToOpenPortError,
        IncorrectResponse,
        PrecisionNotSupported,
        ValueOutOfRange,
        UnknownErrorCode
    }
}
