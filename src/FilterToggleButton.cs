using System.Windows.Controls.Primitives;

namespace ScriptPortal.Vegas.TransitionWPF
{
    /// <summary>
    /// A panel's Filter button; while it is checked the group filter popup is open.
    /// </summary>
    public class FilterToggleButton : ToggleButton
    {
    }
}
