/*
 * Tekla plugin entry point that opens the interface window, keeping one instance in a static
 * field. Run checks the version, deploys the UDA definition synchronously, then queues the custom
 * component import at background priority on the window's dispatcher. DefineInput asks for no
 * picks.
 */
using System;
using System.Collections.Generic;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.TeklaPlugin.Helpers;
using WELROVO.BIM.TeklaPlugin.UI;
using Tekla.Structures.Plugins;
using static WELROVO.BIM.TeklaPlugin.UI.HostWindow;

namespace WELROVO.BIM.TeklaPlugin.Plugins
{
    [Plugin("ObneTix Connector")]
    [PluginUserInterface("WELROVO.BIM.TeklaPlugin.HostWindow")]
    [PluginSymbolVisiblity(PluginBase.SymbolVisibility.HIDDEN)]
    public class ObneTixConnector : PluginBase
    {
        private static HostWindow _window;

        public override bool Run(List<InputDefinition> input)
        {
            // Nothing to do if the window is already open
            if (_window != null && _window.IsVisible)
            {
                return true;
            }

            // The HostWindow constructor starts Host and shows the window itself.
            _window = new HostWindow(new());
            VersionValidation.RunOnce(PluginHost.Tekla, _window.Dispatcher, _window);

            // Deploy the UDA definition into the model folder, then import the custom component in the background.
            var teklaModel = new Tekla.Structures.Model.Model();
            UdaDefinitionDeployer.EnsureInModelFolder(teklaModel);
            _window.Dispatcher.BeginInvoke((System.Action)(() =>
                CustomComponentImporter.EnsureImported(teklaModel)),
                System.Windows.Threading.DispatcherPriority.Background);

            return true;
        }

        public override List<InputDefinition> DefineInput()
        {
            return new();
        }
    }
}
