namespace LorvaTro
{
    /// <summary>
    /// For controlling buttons' visibility
    /// </summary>
    public enum PluginStatus
    {
        /// <summary>
        /// Drives button visibility. Member order fixes the underlying values 0 to 2.
        /// </summary>
        NotInstalled,
        Installed,
        UpdateAvailable
    }
}
