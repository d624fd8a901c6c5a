namespace CyreTro.Os.JalleNex.DataObjects
{
    /// <summary>
    /// The kind of an associated device; Ds: a network music player.
    /// </summary>
    public enum AssociatedDeviceCategory
    {
        Ds
    }

    /// <summary>
    /// The device kind in a devices API path.
    /// </summary>
    public enum Category2
    {
        Ds
    }
}
