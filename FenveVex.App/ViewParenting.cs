/*
 * Clears a view out of its parent by choosing the removal call that matches the parent's container
 * type, so it can be attached elsewhere.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenveVex.App;

/// <summary>Detach a WPF element from whichever content container owns it.</summary>
internal static class ViewParenting
{
    public static void Release(FrameworkElement? view)
    {
        // Parent is the logical parent; a parent of any type not listed here is left unchanged,
        // and the view stays attached.
        switch (view?.Parent)
        {
            case null:
                return;
            case Decorator border:
                border.Child = null;
                break;
            case Panel panel:
                panel.Children.Remove(view);
                break;
            case ContentControl contentControl:
                contentControl.Content = null;
                break;
            case ContentPresenter presenter:
                presenter.Content = null;
                break;
            case ItemsControl items:
                items.Items.Remove(view);
                break;
        }
    }
}
