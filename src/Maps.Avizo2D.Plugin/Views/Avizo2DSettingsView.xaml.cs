using System.Windows.Controls;

namespace Maps.Avizo2D.Plugin.Views
{
    /// <summary>
    ///     Interaction logic for Avizo2DSettingsView.xaml
    /// </summary>
    public partial class Avizo2DSettingsView : UserControl
    {
        /// <summary>
        /// Loads the XAML view. The plugin sets Avizo2DSettingsViewModel as its DataContext.
        /// </summary>
        public Avizo2DSettingsView()
        {
            InitializeComponent();
        }
    }
}
