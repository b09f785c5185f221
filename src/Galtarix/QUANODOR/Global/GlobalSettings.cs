namespace Galtarix.QUANODOR.Global
{
    /// <summary>
    /// Settings shared by the server and its client libraries.
    /// </summary>
    public static class GlobalSettings
    {
        /// <summary>
        /// Instance name used when a caller gives none.
        /// </summary>
        public const string DefaultInstanceName = "QUANODOR";
    }
}
