using ChestNetwork.Core.State;

namespace ChestNetwork.Core.Panel;

// One item family entry, carrying its role.
public sealed record ItemFamily(string Id, FamilyRole Role);
