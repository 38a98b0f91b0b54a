/*
 * Holds the per-layer recipe choices: recipe file path, selected measure group, the GUID of the
 * layer that receives results, and whether AOIs are shown. It is serialized as a data contract
 * with object references preserved. Setters raise PropertyChanged only when the value actually
 * changes, so bindings are not refreshed by repeated identical assignments.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using Maps.Avizo2D.Plugin.Interoperability;

namespace Maps.Avizo2D.Plugin.Configuration
{
    [Serializable]
    [DataContract(IsReference = true)]
    public class Avizo2DLayerParameters : INotifyPropertyChanged
    {
        [DataMember]
        private string recipeFilePath;

        /// <summary>
        /// New instances start at the "none" measure group. Data contract deserialization skips
        /// field initializers, so a stored object that lacks this member comes back with null
        /// instead.
        /// </summary>
        [DataMember]
        private string selectedMeasure = Avizo2DConstants.NoneMeasureGroup;

        [DataMember]
        private Guid resultLayerGuid;

        [DataMember]
        private bool visualizeAOI;

        #region Properties
        public string RecipeFilePath
        {
            get
            {
                return recipeFilePath;
            }
            set
            {
                // Plain string comparison, so a path differing only in letter case counts as a
                // change and notifies.
                if (recipeFilePath != value)
                {
                    recipeFilePath = value;
                    OnPropertyChanged("RecipeFilePath");
                }
            }
        }

        public Guid ResultLayerGuid
        {
            get
            {
                return resultLayerGuid;
            }
            set
            {
                // Unlike the other properties, this setter raises no PropertyChanged, so bindings
                // are not told when the result layer changes.
                resultLayerGuid = value;
            }
        }

        public string SelectedMeasure
        {
            get
            {
                return selectedMeasure;
            }
            set
            {
                if (selectedMeasure != value)
                {
                    selectedMeasure = value;
                    OnPropertyChanged("SelectedMeasure");
                }
            }
        }

        public bool VisualizeAOI
        {
            get
            {
                return visualizeAOI;
            }
            set
            {
                if (visualizeAOI != value)
                {
                    visualizeAOI = value;
                    OnPropertyChanged("VisualizeAOI");
                }
            }
        }
        #endregion

        #region On Changed helpers
        /// <summary>
        /// Called when property has changed.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region INotifyPropertyChanged Members
        /// <summary>
        /// The event's backing field is marked non-serialized so handlers attached by views are not
        /// written out with the parameters.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
