using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.Core.UI.Theming;

namespace WELROVO.BIM.Core.UI.ViewModels
{
    /// <summary>
    /// State and commands of the plug-in's main window; every job goes through
    /// <see cref="IBimService"/>. A singleton, so each window that the plug-in opens shares it.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private const string DatasetFilter = "Connection dataset (*.json)|*.json";
        private const string StickModelFilter = "Stick model (*.csv)|*.csv";

        private readonly IBimService _bimService;
        private string _modelName = string.Empty;
        private int _steelMemberCount;
        private string _statusMessage = string.Empty;
        private int _percentage;
        private bool _isDropDownOpen;
        private bool _isDarkTheme;

        public MainWindowViewModel(IBimService bimService)
        {
            _bimService = bimService;
            // The event adds a handler, while the three delegate properties are assigned, so they
            // replace any handler set earlier; all of them end in the status line or the progress
            // bar.
            _bimService.ProgressUpdated += message => StatusMessage = message;
            _bimService.ProgressMessage = message => StatusMessage = message;
            _bimService.PercentageComplete = percent => Percentage = percent;
            // An error without a message shows its type and count instead, e.g.
            // "DuplicateConnections (2)".
            _bimService.OnError = error => StatusMessage = error.Message ?? $"{error.Type} ({error.Count})";

            ImportConnectionsCommand = new RelayCommand(ImportConnections);
            RemoveConnectionsCommand = new RelayCommand(RemoveConnections);
            ExportIfcCommand = new RelayCommand(ExportIfc);
            ImportStickModelCsvCommand = new RelayCommand(ImportStickModelCsv);
            // Nothing awaits the close, so the command hands back a finished task.
            CloseCommand = new RelayCommand(() =>
            {
                Close?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised by <see cref="CloseCommand"/>.</summary>
        public event EventHandler Close;

        /// <summary>Raised when the user picks the other theme.</summary>
        public event Action<ThemeMode> ThemeRequested;

        public ICommand ImportConnectionsCommand { get; }
        public ICommand RemoveConnectionsCommand { get; }
        public ICommand ExportIfcCommand { get; }
        public ICommand ImportStickModelCsvCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>The themes that the theme drop-down offers.</summary>
        public ThemeMode[] Themes { get; } = { ThemeMode.Light, ThemeMode.Dark };

        public string ModelName { get => _modelName; private set => Set(ref _modelName, value); }

        public int SteelMemberCount { get => _steelMemberCount; private set => Set(ref _steelMemberCount, value); }

        /// <summary>The status line: the last progress message or error.</summary>
        public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }

        public int Percentage { get => _percentage; private set => Set(ref _percentage, value); }

        public bool IsDropDownOpen { get => _isDropDownOpen; set => Set(ref _isDropDownOpen, value); }

        public bool IsDarkTheme
        {
            get => _isDarkTheme;
            set
            {
                // Theme is derived from this flag, so its change notice is raised here, and only
                // when the flag actually changed.
                if (Set(ref _isDarkTheme, value))
                    OnPropertyChanged(nameof(Theme));
            }
        }

        /// <summary>The theme picked in the drop-down; a change raises <see cref="ThemeRequested"/>.</summary>
        public ThemeMode Theme
        {
            get => IsDarkTheme ? ThemeMode.Dark : ThemeMode.Light;
            set
            {
                // A binding that writes back the current theme must not raise ThemeRequested
                // again.
                if (value == Theme) return;
                IsDarkTheme = value == ThemeMode.Dark;
                // Raised after the flag is set, so a handler that reads Theme sees the new value.
                ThemeRequested?.Invoke(value);
            }
        }

        /// <summary>Loads the open model's name and steel member count.</summary>
        public async Task SetDataModel()
        {
            // The name is read at once; the member count is awaited after it.
            ModelName = _bimService.GetActiveModelName();
            SteelMemberCount = await _bimService.GetSteelMemberCount();
        }

        /// <summary>Drops the handlers that windows attached to <see cref="Close"/> and <see cref="ThemeRequested"/>.</summary>
        public void ReleaseHandlers()
        {
            // Setting the event fields to null drops every subscriber at once; a window that
            // reuses this shared instance has to attach its handlers again.
            Close = null;
            ThemeRequested = null;
        }

        private async Task ImportConnections()
        {
            string json = ReadChosenFile(DatasetFilter);
            // A cancelled dialog or a dataset that fails validation ends the import before the
            // user is asked anything.
            if (json == null || !await _bimService.ValidateJson(json)) return;

            var stats = _bimService.GetConnectionStatistics(json);
            var answer = MessageBox.Show(
                $"{stats.Total} connection(s): {stats.Rejected} rejected, {stats.NewSuggestions} new suggestion(s), " +
                $"{stats.UpdatedDims} with updated dimensions.\n\nApply them to the model?",
                "Import connections", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Import runs only on OK; when it returns false the status line keeps what OnError
            // wrote.
            if (answer == MessageBoxResult.OK && await _bimService.Import(json))
                StatusMessage = "Connections applied.";
        }

        private async Task RemoveConnections()
        {
            string json = ReadChosenFile(DatasetFilter);
            // Unlike import, removal runs without validating the dataset first.
            if (json == null) return;

            int removed = await _bimService.RemoveAppliedConnections(json);
            StatusMessage = $"{removed} connection(s) removed.";
        }

        private async Task ExportIfc()
        {
            string path = await _bimService.ExportIfc(PercentProgress(),
                new IfcExportOptions { ExportType = IfcExportTypeEnum.EntireModel });
            // A failed export gives an empty path, and the status line keeps the error message.
            if (!string.IsNullOrEmpty(path))
                StatusMessage = $"IFC written to {path}";
        }

        private async Task ImportStickModelCsv()
        {
            string path = ChooseFile(StickModelFilter);
            if (path == null) return;

            await _bimService.ImportStickModelCsv(path, PercentProgress());
            // The import opens the new model, so the window shows that one from now on.
            await SetDataModel();
        }

        /// <summary>
        /// Progress&lt;T&gt; captures the synchronization context when it is built, so making it
        /// here on the UI thread posts each report back to that thread; every job gets a new one.
        /// </summary>
        private IProgress<(int Current, string Message)> PercentProgress() =>
            new Progress<(int Current, string Message)>(p =>
            {
                Percentage = p.Current;
                StatusMessage = p.Message;
            });

        private static string ChooseFile(string filter)
        {
            var dialog = new OpenFileDialog { Filter = filter };
            // ShowDialog returns a nullable bool; both false and null count as cancelled.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private static string ReadChosenFile(string filter)
        {
            string path = ChooseFile(filter);
            return path == null ? null : File.ReadAllText(path);
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The static Equals also handles null values; the result tells callers whether to
            // raise further notices.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>A command that runs an asynchronous job; always enabled.</summary>
        private sealed class RelayCommand(Func<Task> execute) : ICommand
        {
            /// <summary>
            /// CanExecute is always true, so the event is never raised and its accessors store
            /// nothing.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            /// <summary>
            /// ICommand.Execute must return void, so the job's task is awaited here and not handed
            /// back.
            /// </summary>
            public async void Execute(object parameter) => await execute();
        }
    }
}
