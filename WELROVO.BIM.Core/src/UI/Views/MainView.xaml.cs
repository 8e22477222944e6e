using System;
using System.Windows.Controls;
using WELROVO.BIM.Core.UI.ViewModels;

namespace WELROVO.BIM.Core.UI.Views
{
    /// <summary>
    /// The plug-in's main view, bound to <see cref="MainWindowViewModel"/>. Disposing it lets go of
    /// the handlers that its window attached to the shared view model.
    /// </summary>
    public partial class MainView : UserControl, IDisposable
    {
        private MainWindowViewModel _viewModel;

        public MainView()
        {
            InitializeComponent();
            // The window clears its DataContext before it disposes the view, so the view model is
            // kept from when it arrived.
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is MainWindowViewModel viewModel)
                    _viewModel = viewModel;
            };
        }

        public void Dispose()
        {
            _viewModel?.ReleaseHandlers();
            _viewModel = null;
        }
    }
}
