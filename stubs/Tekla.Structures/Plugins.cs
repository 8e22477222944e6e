// Stand-in for Tekla Structures' Open API (namespace Tekla.Structures.Plugins): the plug-in base
// class and attributes that the plug-in uses. Not Tekla's code.
using System;
using System.Collections.Generic;

namespace Tekla.Structures.Plugins
{
    /// <summary>A plug-in that the host runs.</summary>
    public abstract class PluginBase
    {
        public enum SymbolVisibility
        {
            HIDDEN,
        }

        public abstract bool Run(List<InputDefinition> input);

        public abstract List<InputDefinition> DefineInput();
    }

    /// <summary>One input that a plug-in asks the user for.</summary>
    public class InputDefinition
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginUserInterfaceAttribute : Attribute
    {
        public PluginUserInterfaceAttribute(string typeName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSymbolVisiblityAttribute : Attribute
    {
        public PluginSymbolVisiblityAttribute(PluginBase.SymbolVisibility visibility)
        {
        }
    }
}
