/*
 * Code-behind of the Account page; the page binds to its view model's Shell.
 */
using System.Windows.Controls;

namespace Lynx.Launcher.Views
{
    public partial class AccountView : UserControl
    {
        public AccountView()
        {
            InitializeComponent();
        }
    }
}
