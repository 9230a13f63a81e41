namespace System.Runtime.CompilerServices;

/// <remarks>
///     Lets this assembly reach the non-public members of the assembly it names.
/// </remarks>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    /// <summary>
    /// Not stored: the attribute only needs to appear on the assembly.
    /// </summary>
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
