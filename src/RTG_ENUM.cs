namespace Apollo
{
    /// <summary>
    /// Transport types of an RTG_Interface, with the values its own comment gives.
    /// </summary>
    public enum RTG_ENUM
    {
        RTG_USB = 0,
        RTG_WIFI = 2,
        RTG_BT = 3,
        RTG_USB_LEGACY = 4
    }
}
