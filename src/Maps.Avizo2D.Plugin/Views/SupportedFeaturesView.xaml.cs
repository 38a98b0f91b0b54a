using System.Windows.Controls;

namespace Maps.Avizo2D.Plugin.Views
{
    /// <summary>
    /// Interaction logic for SupportedFeaturesView.xaml
    /// </summary>
    public partial class SupportedFeaturesView : UserControl
    {
        /// <summary>
        /// Loads the XAML view registered for SupportedFeaturesViewModel through view lookup.
        /// </summary>
        public SupportedFeaturesView()
        {
            InitializeComponent();
        }
    }
}
