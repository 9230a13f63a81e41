namespace ChestNetwork.Core.Multiplayer;

/// <summary>A grant whose data did not arrive in time, with the revision it named.</summary>
public sealed record ExpiredGrant(string ContainerId, uint GrantedRevision);
