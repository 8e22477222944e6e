namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets records and init-only setters compile for .NET Framework 4.8, which does not define
    /// this marker type.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
