/*
 * Code-behind for the network widget's view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Network;

public partial class NetworkView : UserControl {
    public NetworkView() => InitializeComponent();
}
