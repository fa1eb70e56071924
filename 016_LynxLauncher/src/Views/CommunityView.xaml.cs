/*
 * Code-behind of the Community page; the page binds to its view model's Shell and reads the
 * local Discord and VPN state each time it is shown.
 */
using System.Windows.Controls;

namespace Lynx.Launcher.Views
{
    public partial class CommunityView : UserControl
    {
        public CommunityView()
        {
            InitializeComponent();
            Loaded += (_, _) => (DataContext as Lynx.Launcher.ViewModels.CommunityViewModel)?.Shell.RefreshCommunityLocal();
        }
    }
}
