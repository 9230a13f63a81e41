namespace ChestNetwork.Core.Panel;

/// <summary>The material groups; the order is the order their rows are shown in.</summary>
public enum MaterialGroup
{
    Treasures,
    SmelterFuel,
    Metals,
    Construction,
    Seeds,
    Cooking,
    Loot,
    Components,
    Other,
}

/// <summary>The rows the material groups are shown in.</summary>
public static class MaterialGroups
{
    /// <summary>The group whose row shows a group's materials; smelter fuel sits with the metals.</summary>
    public static MaterialGroup Row(MaterialGroup group) =>
        group == MaterialGroup.SmelterFuel ? MaterialGroup.Metals : group;
}
