namespace Belrador.ConfigurationParasite
{
    /// <summary>
    /// Decides which settings a client is shown.
    /// </summary>
    public enum SettingScope
    {
        // Yours alone. Every player keeps their own.
        Player,

        // Set by the host; not shown on clients.
        ServerImposed,
    }
}
