/*
 * Code-behind for the CPU view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Cpu;

public partial class CpuView : UserControl
{
    public CpuView()
    {
        InitializeComponent();
    }
}
