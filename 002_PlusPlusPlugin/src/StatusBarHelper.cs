using Autodesk.AutoCAD.Windows;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Shows messages in bubbles on the AutoCAD status bar.
    /// </summary>
    public static class StatusBarHelper
    {
        /// <summary>
        /// Shows the message in a bubble from a new tray item, which is removed when the bubble
        /// closes. Without a status bar nothing is shown and the bubble is still returned.
        /// </summary>
        public static TrayItemBubbleWindow WriteStatusBubble(string title, string text, IconType iconType)
        {
            var bubble = new TrayItemBubbleWindow { Title = title, Text = text, IconType = iconType };
            StatusBar statusBar = Autodesk.AutoCAD.ApplicationServices.Application.StatusBar;
            if (statusBar == null)
            {
                return bubble;
            }

            var trayItem = new TrayItem { ToolTipText = title, Visible = true };
            statusBar.TrayItems.Add(trayItem);
            bubble.Closed += (sender, e) =>
            {
                statusBar.TrayItems.Remove(trayItem);
                statusBar.Update();
            };
            trayItem.ShowBubbleWindow(bubble);
            statusBar.Update();
            return bubble;
        }
    }
}
