namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets the plug-in's records compile on netstandard2.1, which lacks this marker type.
/// </summary>
internal static class IsExternalInit
{
}
