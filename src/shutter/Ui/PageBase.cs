using System.Windows.Controls;

namespace Shutter.Ui;

/// <summary>One page of the main window, listed there by its title.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>Whether the page fills the window and scrolls by itself; otherwise the window wraps it in a
    /// ScrollViewer.</summary>
    public virtual bool Fills => false;

    /// <summary>Called each time the page comes into view.</summary>
    public virtual void Shown() { }
}
