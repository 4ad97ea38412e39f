// Stand-in for the Navisworks .NET API's plug-in part (Autodesk.Navisworks.Api.Plugins): only the
// members that the add-in and the host stand-in call. Navisworks itself can't be had here.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    public enum AddInLocation { AddIn }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location) { }
    }

    /// <summary>A plug-in that the host shows as a button; a click calls Execute on the UI thread.</summary>
    public abstract class AddInPlugin
    {
        public abstract int Execute(params string[] parameters);
    }
}
