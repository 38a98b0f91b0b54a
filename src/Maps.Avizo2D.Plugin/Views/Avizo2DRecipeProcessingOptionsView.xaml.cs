/*
 * Code-behind for the recipe processing options view; its constructor only loads the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows.Controls;

namespace Maps.Avizo2D.Plugin.Views
{
    /// <summary>
    /// Interaction logic for Avizo2DRecipeProcessingOptionsView.xaml
    /// </summary>
    public partial class Avizo2DRecipeProcessingOptionsView : UserControl
    {
        public Avizo2DRecipeProcessingOptionsView()
        {
            InitializeComponent();
        }
    }
}
