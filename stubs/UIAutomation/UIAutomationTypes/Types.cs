/*
 * Stand-in for the part of Windows' UIAutomationTypes.dll that DrateTra's chat readers (PcChats,
 * LarkChats, MessengerList) use: the identifiers of properties, patterns and control types and the
 * scope of a search. Mono has no UI Automation, so nothing here names a real element; the client
 * stand-in that uses these finds no elements.
 */
namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7
    }

    /// <summary>Names one property an element can be searched by.</summary>
    public sealed class AutomationProperty
    {
        internal AutomationProperty(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; private set; }
    }

    /// <summary>Names one control pattern an element may support.</summary>
    public sealed class AutomationPattern
    {
        internal AutomationPattern(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; private set; }
    }

    public sealed class ControlType
    {
        private ControlType(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; private set; }

        public static readonly ControlType ListItem = new ControlType("ControlType.ListItem");
        public static readonly ControlType Text = new ControlType("ControlType.Text");
        public static readonly ControlType Hyperlink = new ControlType("ControlType.Hyperlink");
    }
}
