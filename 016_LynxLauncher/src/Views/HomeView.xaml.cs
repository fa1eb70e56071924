/*
 * Code-behind of the Home page; the page binds to its view model's Shell.
 */
using System.Windows.Controls;

namespace Lynx.Launcher.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
