// Stand-in for Tekla Structures' Open API (namespace Tekla.Structures.Dialog): the host's main
// window, which has no handle here. Not Tekla's code.
using System;

namespace Tekla.Structures.Dialog
{
    public class MainWindow
    {
        /// <summary>The host's main frame.</summary>
        public static MainWindow Frame { get; } = new();

        /// <summary>Zero: the stand-in has no window.</summary>
        public IntPtr Handle => IntPtr.Zero;
    }
}
