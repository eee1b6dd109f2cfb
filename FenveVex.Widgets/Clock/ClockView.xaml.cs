/*
 * Code-behind for the clock's XAML view; it only loads the markup.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Clock;

public partial class ClockView : UserControl
{
    public ClockView()
    {
        InitializeComponent();
    }
}
