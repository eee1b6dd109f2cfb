/*
 * Code-behind for the media widget's view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Media;

public partial class MediaView : UserControl {
    public MediaView() => InitializeComponent();
}
