/*
 * Code-behind for the tile set recipe process control; its constructor only loads the XAML content
 * via InitializeComponent.
 */
using System.Windows.Controls;

namespace Maps.Avizo2D.Plugin.Views
{
    /// <summary>
    /// Interaction logic for TileSetRecipeProcessControlView.xaml
    /// </summary>
    public partial class TileSetRecipeProcessControlView : UserControl
    {
        public TileSetRecipeProcessControlView()
        {
            InitializeComponent();
        }
    }
}
