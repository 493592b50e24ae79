// Stand-in for the host editor's API: its UI helpers.
using System.Windows;
using System.Windows.Media;

namespace ScriptPortal.Vegas.UI
{
    public static class Helper
    {
        /// <summary>
        /// The first visual descendant of type T named childName, of any name when childName is
        /// empty; null when there is none.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T typed = child as T;
                if (typed != null && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                {
                    return typed;
                }

                T found = FindChild<T>(child, childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
