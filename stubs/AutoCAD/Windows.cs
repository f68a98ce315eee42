// Stand-in for the AutoCAD .NET status bar (Autodesk.AutoCAD.Windows: tray items and their bubble windows) and the UI namespace Autodesk.Windows.
using System;
using System.Collections;
using System.Collections.Generic;
using AutoCADStandIn;

namespace Autodesk.AutoCAD.Windows
{
    public enum IconType { None = 0, Information = 1, Warning = 2, Critical = 3 }

    public enum TrayItemBubbleWindowCloseReason { FailedToCreate = 0, NoIcons = 1, TimedOut = 2, ClosedByUser = 3, HyperlinkClicked = 4, DocumentDeactivated = 5 }

    public class TrayItemBubbleWindowClosedEventArgs : EventArgs
    {
        internal TrayItemBubbleWindowClosedEventArgs(TrayItemBubbleWindowCloseReason closeReason) { CloseReason = closeReason; }
        public TrayItemBubbleWindowCloseReason CloseReason { get; }
    }

    public delegate void TrayItemBubbleWindowClosedEventHandler(object sender, TrayItemBubbleWindowClosedEventArgs e);

    public class TrayItemBubbleWindow
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public IconType IconType { get; set; }
        public event TrayItemBubbleWindowClosedEventHandler Closed;

        internal void Close(TrayItemBubbleWindowCloseReason reason) => Closed?.Invoke(this, new TrayItemBubbleWindowClosedEventArgs(reason));
    }

    public class TrayItem
    {
        public string ToolTipText { get; set; }
        public bool Visible { get; set; }
        public System.Drawing.Icon Icon { get; set; }

        /// <summary>Prints "title: text" to Host.Output, records the bubble in Host.Bubbles, then lets it time out.</summary>
        public void ShowBubbleWindow(TrayItemBubbleWindow bubble)
        {
            Host.Output.Write($"\n{bubble.Title}: {bubble.Text}");
            Host.Bubbles.Add(bubble);
            bubble.Close(TrayItemBubbleWindowCloseReason.TimedOut);
        }
    }

    public class TrayItemCollection : IEnumerable<TrayItem>
    {
        private readonly List<TrayItem> items = new List<TrayItem>();
        internal TrayItemCollection() { }
        public int Count => items.Count;
        public void Add(TrayItem item) => items.Add(item);
        public void Remove(TrayItem item) => items.Remove(item);
        public IEnumerator<TrayItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StatusBar
    {
        internal StatusBar() { }
        public TrayItemCollection TrayItems { get; } = new TrayItemCollection();
        public void Update() { }
    }
}

namespace Autodesk.Windows
{
    // The plug-in imports this namespace and uses nothing from it; a namespace exists only through a type.
    internal static class NamespaceMarker { }
}
