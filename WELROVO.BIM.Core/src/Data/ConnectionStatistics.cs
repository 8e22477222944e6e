namespace WELROVO.BIM.Core.Data
{
    /// <summary>How many connections a dataset holds, by status.</summary>
    /// <param name="Total">Every connection.</param>
    /// <param name="Rejected">Connections with status REJECTED.</param>
    /// <param name="NewSuggestions">Connections with status NEW_GENERATED.</param>
    /// <param name="UpdatedDims">Existing connections approved or with updated dimensions.</param>
    public sealed record ConnectionStatistics(int Total, int Rejected, int NewSuggestions, int UpdatedDims)
    {
        /// <summary>The statistics of a dataset without connections.</summary>
        public static ConnectionStatistics Empty { get; } = new(0, 0, 0, 0);
    }
}
