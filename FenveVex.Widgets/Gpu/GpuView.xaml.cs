/*
 * Code-behind for the GPU view; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Gpu;

public partial class GpuView : UserControl
{
    public GpuView()
    {
        InitializeComponent();
    }
}
