using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Belrador.ConfigurationParasite;

/// <remarks>
///     Kind of control a setting is shown with: toggle, integer, enum value, shortcut or
///     choice from a list.
/// </remarks>
internal enum SettingKind
{
    Bool,
    Int,
    Enum,
    Shortcut,
    Choices,
}
