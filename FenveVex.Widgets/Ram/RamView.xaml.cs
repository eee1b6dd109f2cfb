/*
 * Code-behind for the RAM view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Ram;

public partial class RamView : UserControl
{
    public RamView() => InitializeComponent();
}
