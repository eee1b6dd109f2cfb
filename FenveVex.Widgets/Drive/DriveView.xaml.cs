/*
 * Code-behind for the storage view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Drive;

public partial class DriveView : UserControl
{
    public DriveView()
    {
        InitializeComponent();
    }
}
