using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Helpers
{
    /// <summary>
    /// Writes the image of a layer to a file that Amira-Avizo2D reads.
    /// </summary>
    public static class ImageLayerHelper
    {
        /// <summary>
        /// Writes one channel of an image layer (its reference channel when none is given) with the encoder given.
        /// </summary>
        public static void SettingUpFilesForAvizo(IImageDataService imageDataService, IImageLayer layer, BitmapEncoder encoder, string filePath, int? channelIndex = null)
        {
            var pyramid = imageDataService.GetPyramidForLayer(layer.Guid);
            var pixels = pyramid.ReadChannel(channelIndex ?? layer.ReferenceChannelIndex, out var bitsPerPixel);
            var width = pyramid.ImageSize.Width;
            var bitmap = BitmapSource.Create(width, pyramid.ImageSize.Height, 96, 96,
                bitsPerPixel == 16 ? PixelFormats.Gray16 : PixelFormats.Gray8, null, pixels, width * bitsPerPixel / 8);

            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (var stream = File.Create(filePath))
            {
                encoder.Save(stream);
            }
        }
    }
}
