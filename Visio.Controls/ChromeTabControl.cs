using System.Windows.Controls;

namespace ChromeTabs
{
    /// <summary>
    /// Tab control whose tabs carry their own close button.
    /// </summary>
    public class ChromeTabControl : TabControl
    {
        /// <summary>
        /// Removes the tab from the control.
        /// </summary>
        public void RemoveTab(object item)
        {
            Items.Remove(item);
        }
    }
}
