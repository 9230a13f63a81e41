namespace ChestNetwork.Core.Panel;

/// <summary>The rows the material groups are shown in.</summary>
public static class MaterialGroups
{
    /// <summary>The group whose row shows a group's materials; smelter fuel sits with the metals.</summary>
    public static MaterialGroup Row(MaterialGroup group) =>
        group == MaterialGroup.SmelterFuel ? MaterialGroup.Metals : group;
}
