/*
 * Stand-in for the part of Windows' UIAutomationClient.dll that DrateTra's chat readers (PcChats,
 * LarkChats, MessengerList) call: an element from a window handle, searching under it by a
 * property, its name and off-screen flag, and the invoke, select and value patterns. Mono has no UI
 * Automation, so every element found here is empty: searches find nothing, the name is "", and no
 * pattern is supported. The readers then answer that the chat is not shown.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
    public abstract class Condition
    {
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; private set; }
        public object Value { get; private set; }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> items = new List<AutomationElement>();

        public int Count { get { return items.Count; } }
        public AutomationElement this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty =
            new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");

        private AutomationElement() { }

        /// <summary>No window's elements can be read here: the element stands for nothing.</summary>
        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            return new AutomationElement();
        }

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation(); }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            return new AutomationElementCollection();
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public struct AutomationElementInformation
        {
            public string Name { get { return ""; } }
            public bool IsOffscreen { get { return false; } }
        }
    }

    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("InvokePatternIdentifiers.Pattern");

        private InvokePattern() { }

        public void Invoke() { }
    }

    public sealed class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("SelectionItemPatternIdentifiers.Pattern");

        private SelectionItemPattern() { }

        public void Select() { }
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");

        private ValuePattern() { }

        public ValuePatternInformation Current { get { return new ValuePatternInformation(); } }

        public struct ValuePatternInformation
        {
            public string Value { get { return ""; } }
        }
    }
}
