namespace daltavel
{
    /// <summary>
    /// provides Entries for ProtocolMessages
    /// </summary>
    public enum ProtocolSeverity
    {
        /// information = 0
        INFO,
        /// warning = 1
        WARNING,
        /// error = 2
        ERROR
    }
}
