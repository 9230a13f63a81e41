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

        // Declared without a scope: each player keeps their own, as with Player.
        Shared = Player,

        // Set by the host for every player in the game, as with ServerImposed.
        Server = ServerImposed,
        HostedAll = ServerImposed,
    }
}
