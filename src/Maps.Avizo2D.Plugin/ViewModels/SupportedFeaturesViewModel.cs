/*
 * Holds the data for the dialog shown after a fully successful verification: the connection
 * message and the label and value feature pairs. Replacing either one raises a property change,
 * while FeaturesMessage is a fixed heading.
 */
using Maps.Plugins.ViewModels;
using System.Collections.Generic;

namespace Maps.Avizo2D.Plugin.ViewModels
{
    public class SupportedFeaturesViewModel : ViewModelBase
    {
        private string mainMessage;
        private List<KeyValuePair<string, string>> supportedFeatures;

        public string MainMessage
        {
            get => this.mainMessage;
            set
            {
                if (this.mainMessage != value)
                {
                    this.mainMessage = value;
                    OnPropertyChanged(nameof(MainMessage));
                }
            }
        }

        public string FeaturesMessage => "This Amira-Avizo2D version supports the following settings:";

        public List<KeyValuePair<string, string>> SupportedFeatures
        {
            get => this.supportedFeatures;
            set
            {
                // The comparison is by reference, so changing items inside the same list raises no
                // notification.
                if (this.supportedFeatures != value)
                {
                    this.supportedFeatures = value;
                    OnPropertyChanged(nameof(SupportedFeatures));
                }
            }
        }

        public SupportedFeaturesViewModel(string mainMessage, List<KeyValuePair<string, string>> supportedFeatures)
        {
            MainMessage = mainMessage;
            SupportedFeatures = supportedFeatures;
        }
    }
}
