/*
 * Code-behind for the Sensors widget view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Sensors;

public partial class SensorsView : UserControl
{
    public SensorsView()
    {
        InitializeComponent();
    }
}
