namespace ChestNetwork.Core.Filling;

public enum RefuelRoute
{
    Nothing,
    HandOver,
    Host,
}

/// <summary>
/// Where refuelling runs, by who owns the machine it must act on.
/// </summary>
public static class RefuelRoutes
{
    /// <summary>
    /// ownerConnected only matters when the server does not own the machine, and dedicated only
    /// when it does.
    /// </summary>
    public static RefuelRoute Of(bool ownedByServer, bool dedicated, bool ownerConnected) =>
        // A machine owned elsewhere is handed to its owner, if that owner is connected.
        !ownedByServer ? !ownerConnected ? RefuelRoute.Nothing : RefuelRoute.HandOver
        : dedicated ? RefuelRoute.Nothing       // a dedicated server does not refuel itself,
        : RefuelRoute.Host;                     // so this applies on a host and for singleplayer only
}
