/*
 * Code-behind for the power view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Power;

public partial class PowerView : UserControl
{
    public PowerView() => InitializeComponent();
}
