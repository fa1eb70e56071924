/*
 * Code-behind for an empty placeholder view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Lynx.Launcher.Views
{
    public partial class StrategyView : UserControl
    {
        public StrategyView()
        {
            InitializeComponent();
        }
    }
}
