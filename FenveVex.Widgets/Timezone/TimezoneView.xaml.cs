/*
 * Code-behind for the world clock view; it only loads its markup.
 */
using System.Windows.Controls;

namespace FenveVex.Widgets.Timezone;

public partial class TimezoneView : UserControl
{
    public TimezoneView() => InitializeComponent();
}
