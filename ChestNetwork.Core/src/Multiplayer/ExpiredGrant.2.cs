/*
 * A lapsed grant's container id and the revision it was granted at.
 */
namespace ChestNetwork.Core.Multiplayer;

public sealed record ExpiredGrant(string ContainerId, uint GrantedRevision);
