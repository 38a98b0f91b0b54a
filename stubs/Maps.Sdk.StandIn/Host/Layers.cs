// Part of the MAPS stand-in host: in-memory layers as MAPS keeps them, for the example and the tests.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;

namespace Maps.Sdk.StandIn.Host
{
    public abstract class Layer : ILayer
    {
        protected Layer(string displayName, Guid pluginGuid)
        {
            DisplayName = displayName;
            PluginGuid = pluginGuid;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get; }
        public Guid PluginGuid { get; }

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class LayerGroup : Layer
    {
        public LayerGroup(string displayName) : base(displayName, Guid.Empty)
        {
        }
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
        public AnnotationLayer(string displayName, Guid pluginGuid, System.Collections.Generic.IList<Fei.Types.Point> outline) : base(displayName, pluginGuid)
        {
            Outline = outline;
        }

        public System.Collections.Generic.IList<Fei.Types.Point> Outline { get; }
    }

    public class ChannelDefinition : IChannelDefinition, ICloneable
    {
        public ChannelDefinition(string displayName)
        {
            DisplayName = displayName;
        }

        public Guid Guid { get; private set; } = Guid.NewGuid();
        public string DisplayName { get; }
        public Guid GroupGuid { get; set; }
        public bool IsVisible { get; set; }
        public double UserMinPixelIntensity { get; set; }
        public double UserMaxPixelIntensity { get; set; }

        public object Clone()
        {
            var clone = (ChannelDefinition)MemberwiseClone();
            clone.Guid = Guid.NewGuid();
            return clone;
        }
    }

    public abstract class ImageLayerBase : Layer, IMultiChannelVisibleLayer
    {
        protected ImageLayerBase(string displayName, Guid pluginGuid, Length width, Length height, params string[] channels) : base(displayName, pluginGuid)
        {
            Width = width;
            Height = height;
            ChannelDefinitions = new ObservableCollection<IChannelDefinition>(channels.Select(c => new ChannelDefinition(c)));
        }

        public Length Width { get; }
        public Length Height { get; }
        public ObservableCollection<IChannelDefinition> ChannelDefinitions { get; }
        public int ReferenceChannelIndex { get; set; }
    }

    public class ImageLayer : ImageLayerBase, IImageLayer
    {
        public ImageLayer(string displayName, int widthInPixels, int heightInPixels, double pixelSizeInMeters, params string[] channels)
            : base(displayName, Guid.Empty, new Length(widthInPixels * pixelSizeInMeters), new Length(heightInPixels * pixelSizeInMeters), channels)
        {
            WidthInPixels = widthInPixels;
            HeightInPixels = heightInPixels;
        }

        public int WidthInPixels { get; }
        public int HeightInPixels { get; }

        /// <summary>The file the layer was made from, if any.</summary>
        public string SourceFile { get; set; }
    }

    public class Tile : ITile
    {
        public bool Acquired { get; set; }
    }

    public class TileLayer : ImageLayerBase, ITileLayer
    {
        public TileLayer(string displayName, Guid pluginGuid, int rows, int columns, int tilePixelWidth, int tilePixelHeight, double pixelSizeInMeters, params string[] channels)
            : base(displayName, pluginGuid, new Length(columns * tilePixelWidth * pixelSizeInMeters), new Length(rows * tilePixelHeight * pixelSizeInMeters), channels)
        {
            Rows = rows;
            Columns = columns;
            TilePixelWidth = tilePixelWidth;
            TilePixelHeight = tilePixelHeight;
            TileHfw = new Length(tilePixelWidth * pixelSizeInMeters);
            TileVfw = new Length(tilePixelHeight * pixelSizeInMeters);
            Tiles = new ITile[columns, rows];
            for (var c = 0; c < columns; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    Tiles[c, r] = new Tile();
                }
            }
        }

        public int Rows { get; }
        public int Columns { get; }
        public ITile[,] Tiles { get; }
        public int DisplayPlaneIndex => 0;
        public uint TimeFrames => 1;
        public Length TileHfw { get; }
        public Length TileVfw { get; }
        public int TilePixelWidth { get; }
        public int TilePixelHeight { get; }
        public double HorizontalOverlap => 0;
        public double VerticalOverlap => 0;
        public bool AllTilesAreAcquired => Tiles.Cast<ITile>().All(t => t.Acquired);
        public bool HasAcquiredTiles => Tiles.Cast<ITile>().Any(t => t.Acquired);
        public LayerPixelFormat PixelFormat { get; set; }
        public Guid RegistrationOverrideLayer { get; set; }
        public StagePosition StagePosition { get; set; }

        public void GetScanResolution(out int width, out int height)
        {
            width = Columns * TilePixelWidth;
            height = Rows * TilePixelHeight;
        }

        public void ClearChannels() => ChannelDefinitions.Clear();

        public void AddChannel(IChannelDefinition channel) => ChannelDefinitions.Add(channel);
    }
}
