using System.Windows.Controls;

namespace Maps.Avizo2D.Plugin.Views
{
    /// <summary>
    /// Interaction logic for Avizo2DLayerContextMenu.xaml
    /// </summary>
    public partial class Avizo2DLayerContextMenu : Menu
    {
        /// <summary>
        /// Loads the XAML menu. Its DataContext is set by the plugin.
        /// </summary>
        public Avizo2DLayerContextMenu()
        {
            InitializeComponent();
        }
    }
}
