namespace WELROVO.BIM.Core.UI.Views.Components
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Code-behind for StickModelProjectPickerComponent.
    /// Closes the project drop-down when the component is unloaded.
    /// </summary>
    public partial class StickModelProjectPickerComponent : UserControl
    {
        public StickModelProjectPickerComponent()
        {
            this.InitializeComponent();
            // Unloaded can fire more than once; closing an already closed list is harmless.
            this.Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // A drop-down left open would keep its popup on screen after the picker is gone, so it
            // is forced shut on unload.
            this.StickModelProjectComboBox.IsDropDownOpen = false;
        }
    }
}
