using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ChromeTabs
{
    /// <summary>
    /// Tab with a close button: a click selects the tab, raises Closing with a CancelEventArgs and,
    /// unless a handler cancels it, removes the tab from its ChromeTabControl, then raises Closed.
    /// </summary>
    [TemplatePart(Name = "PART_CloseButton", Type = typeof(ButtonBase))]
    public class ChromeTabItem : TabItem
    {
        public event EventHandler Closing;

        public event EventHandler Closed;

        static ChromeTabItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ChromeTabItem), new FrameworkPropertyMetadata(typeof(ChromeTabItem)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_CloseButton") is ButtonBase closeButton)
            {
                closeButton.Click += (sender, e) => Close();
            }
        }

        private void Close()
        {
            // Selected first: the handlers of Closing act on the selected tab.
            IsSelected = true;
            var closing = new CancelEventArgs();
            Closing?.Invoke(this, closing);
            if (closing.Cancel)
            {
                return;
            }
            (ItemsControl.ItemsControlFromItemContainer(this) as ChromeTabControl)?.RemoveTab(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
