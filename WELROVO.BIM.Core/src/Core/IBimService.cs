using System;
using System.Threading.Tasks;
using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Core
{
    /// <summary>
    /// The jobs that a BIM host plug-in offers to the core views: applying and removing connection
    /// datasets, checking and counting them, IFC export and stick-model import. Failures are
    /// reported through <see cref="OnError"/>, progress through the Action properties and
    /// <see cref="ProgressUpdated"/>.
    /// </summary>
    public interface IBimService
    {
        Action<int> CurrentConnectionNumber { get; set; }
        Action<int> PercentageComplete { get; set; }
        Action<string> ProgressMessage { get; set; }
        Action<ErrorResult> OnError { get; set; }
        Action<string> ActiveModelChanged { get; set; }

        event Action<string> ProgressUpdated;

        /// <summary>Applies a connection dataset to the open model; false on failure or duplicates.</summary>
        Task<bool> Import(string jsonString, IProgress<(int Current, int Total, int Percentage, string Message)> progress = null);

        /// <summary>Deletes the connections that a dataset applied; gives how many were deleted.</summary>
        Task<int> RemoveAppliedConnections(string jsonString, IProgress<(int Current, int Total, int Percentage, string Message)> progress = null);

        /// <summary>Exports the model to IFC; gives the file's path, or "" on failure.</summary>
        Task<string> ExportIfc(IProgress<(int Current, string Message)> progress, IfcExportOptions ifcExportOptions);

        /// <summary>How many connections a dataset holds.</summary>
        int GetConnectionsCount(string jsonString);

        /// <summary>A dataset's connections counted by status.</summary>
        ConnectionStatistics GetConnectionStatistics(string jsonString);

        /// <summary>True where at least one of the dataset's member pairs exists in the model.</summary>
        Task<bool> ValidateJson(string jsonString, IProgress<(int Current, int Total, int Percentage, string Message)> progress = null);

        /// <summary>The open model's name.</summary>
        string GetActiveModelName();

        /// <summary>How many steel members the open model holds.</summary>
        Task<int> GetSteelMemberCount();

        /// <summary>Builds a new model from a stick-model CSV file.</summary>
        Task<bool> ImportStickModelCsv(string csvFilePath, IProgress<(int Current, string Message)> progress = null);

        /// <summary>Builds a new model from a project's downloaded parts CSV text.</summary>
        Task<bool> ImportStickModelFromProject(string partsJson, string projectName, IProgress<(int Current, string Message)> progress = null);
    }
}
