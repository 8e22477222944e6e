using System;
using System.Windows;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.Core.Resources;
using WELROVO.BIM.Core.UI.Theming;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.TeklaPlugin.Helpers;
using Tekla.Structures.Dialog;

namespace WELROVO.BIM.TeklaPlugin.UI
{
    public partial class HostWindow : Window
    {
        private DataModel _dataModel;

        /// <summary>
        /// Hides the window, clears its DataContext, and disposes the child view. Called from both the
        /// view-model close request and the window's close button.
        /// </summary>
        private void CloseAndDisconnect()
        {
            // Close any open dropdown before hiding.
            if (DataContext is MainWindowViewModel vm)
            {
                vm.IsDropDownOpen = false;
            }

            DataContext = null;
            Hide();
            MainView.Dispose();
        }

        public HostWindow(DataModel dataModel)
        {
            try
            {
                Host.Start();
                var viewModel = Host.GetService<MainWindowViewModel>();
                viewModel.SetDataModel();
                DataContext = viewModel;

                // Close the window when the view model requests it.
                viewModel.Close += (s, e) => Dispatcher.Invoke(CloseAndDisconnect);

                // Swallow the red X so it behaves like the in-app X: hide and disconnect instead of closing.
                Closing += (s, e) =>
                {
                    // Cancelling keeps the window object alive, so the plugin can tell an open
                    // window from a hidden one through IsVisible.
                    e.Cancel = true;
                    CloseAndDisconnect();
                };

                // MainView is created before InitializeComponent, which then sets the field from
                // the XAML.
                MainView = new();
                InitializeComponent();

                // Resolve the effective theme, apply it, and follow later theme requests.
                bool os = ThemeManager.ReadDefaultDarkModeFlag();
                var mode = ThemeManager.Resolve(os);
                ThemeManager.Apply(this, mode);
                viewModel.IsDarkTheme = mode == ThemeMode.Dark;
                viewModel.ThemeRequested += RequestThemeChange;

                _dataModel = dataModel;

                // Attach to Tekla's main window as owner.
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                // Owning the window to the host frame keeps it above that frame and minimises it
                // with it.
                helper.Owner = MainWindow.Frame.Handle;

                Show();
                // The handle exists only after Show, so the authenticator gets it afterwards.
                Host.GetService<AuthenticatorApiService>().ParentWindowHandle = helper.Handle;
            }
            catch (Exception) { throw; }
        }

        /// <summary>Applies a requested theme on the window's dispatcher.</summary>
        private void RequestThemeChange(ThemeMode mode)
        {
            Dispatcher.Invoke(() => ThemeManager.Apply(this, mode));
        }

        public class DataModel
        {
            public DataModel() { }
        }
    }
}
