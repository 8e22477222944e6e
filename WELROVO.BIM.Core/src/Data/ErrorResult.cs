namespace WELROVO.BIM.Core.Data
{
    /// <summary>What went wrong in a job that a service reports through its OnError.</summary>
    public enum ErrorType
    {
        DuplicateConnections,
        ImportFailed,
        IfcExportFailed,
        ParseData,
        ValidationFailed,
    }

    /// <summary>An error report: its type, a count where the type counts something, and a message.</summary>
    /// <param name="type">What went wrong.</param>
    /// <param name="count">How many items it concerns, for example duplicate connections.</param>
    /// <param name="message">Text for the user, or null.</param>
    public sealed class ErrorResult(ErrorType type, int count = 0, string message = null)
    {
        public ErrorType Type { get; } = type;
        public int Count { get; } = count;
        public string Message { get; } = message;
    }
}
