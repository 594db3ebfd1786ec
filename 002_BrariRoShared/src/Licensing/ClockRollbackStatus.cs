namespace BrariRo.Shared.Licensing
{
    /// <summary>
    /// Result codes for system clock tamper / rollback detection checks.
    /// </summary>
    public enum ClockRollbackStatus
    {
        /// <summary>
        /// System clock time is forward of or equal to the last check watermark.
        /// </summary>
        Valid = 0,

        /// <summary>
        /// System clock time is earlier than the registered last check watermark.
        /// </summary>
        RollbackDetected = 1,

        /// <summary>
        /// Local watermark is unreadable, corrupted, or failed its integrity check.
        /// </summary>
        InvalidWatermark = 2
    }
}
