namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// Registration state of a device.
    /// </summary>
    public enum DeviceStatus
    {
        None,
        Unknown,
        Init_Failed,
        Registered,
        Registing_Failed,
        Register_Error
    }
}
