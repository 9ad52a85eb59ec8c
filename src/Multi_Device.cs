namespace Apollo
{
    /// <summary>
    /// Handed to core_class.apply_device_settings; nothing of it is used there.
    /// </summary>
    public class Multi_Device
    {
    }
}
