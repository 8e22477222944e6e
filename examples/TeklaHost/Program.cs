using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;
using WELROVO.BIM.TeklaPlugin.Plugins;

namespace WELROVO.BIM.Examples.TeklaHost
{
    /// <summary>
    /// Plays Tekla Structures' part: opens a model in the stand-in, runs the plug-in as Tekla does,
    /// and runs the dispatcher for its window. Ctrl+C ends it.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string modelFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "TeklaHostExample");
            new ModelHandler().CreateNewSingleUserModel("TeklaHostExample", modelFolder, "");
            new ObneTixConnector().Run(new List<InputDefinition>());
            Dispatcher.Run();
        }
    }
}
