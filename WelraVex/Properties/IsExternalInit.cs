namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler needs this type for init accessors and records; .NET Framework 4.8 does not have it.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
