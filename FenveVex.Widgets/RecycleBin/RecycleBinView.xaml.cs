/*
 * Code-behind for the Recycle Bin widget view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.RecycleBin;

public partial class RecycleBinView : UserControl
{
    public RecycleBinView()
    {
        InitializeComponent();
    }
}
