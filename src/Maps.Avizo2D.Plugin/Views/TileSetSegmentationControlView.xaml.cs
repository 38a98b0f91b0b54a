namespace Maps.Avizo2D.Plugin.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TileSetSegmentationControlView.xaml
    /// </summary>
    /// <seealso cref="System.Windows.Controls.UserControl" />
    public partial class TileSetSegmentationControlView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TileSetSegmentationControlView"/> class.
        /// </summary>
        public TileSetSegmentationControlView()
        {
            // This loads the content defined in the XAML. Named elements from the markup are not
            // set until it has run.
            InitializeComponent();
        }
    }
}
