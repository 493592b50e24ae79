using System;
using System.Windows;
using System.Windows.Threading;

namespace ScriptPortal.Vegas.TransitionWPF
{
    public static class ExtensionMethods
    {
        private static readonly Action EmptyDelegate = delegate { };

        /// <summary>
        /// Lets the element's Dispatcher run a pass at render priority, so that pending layout and
        /// rendering of the element are done before this returns.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
}
