namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    /// <summary>
    /// Service States
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// Zero value, so a state never assigned reads as None.
        /// </summary>
        None,
        Idle,
        Running,
    };

    /// <summary>
    /// Command results
    /// </summary>
    public enum CommandStatus
    {
        /// <summary>
        /// Zero value, so an unset status reads as Unknown.
        /// </summary>
        Unknown,
        Success,
        Fail,
        Abort,
        Timeout
    };

}
