namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Whether a listener signals when any of its filters matched, or only once all of them did.
    /// </summary>
    public enum ListenerWaitType
    {
        One,
        All,
    }
}
