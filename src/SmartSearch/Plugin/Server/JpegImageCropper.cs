/*
 * Cuts the region given by a fractional bounding box out of an encoded image, widens it by a
 * margin, stretches it to 90 by 160 pixels and returns it PNG-encoded. Any failure yields an empty
 * array.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SmartSearch.Plugin.Server;

public sealed class JpegImageCropper
{
    public static byte[] CropImage(byte[] imageData, Rect box, int quality = 90)
    {
        try
        {
            BitmapSource original;
            using (var stream = new MemoryStream(imageData))
            {
                // OnLoad decodes the whole image now, so the bitmap stays usable after the stream
                // is disposed.
                original = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            int imageWidth = original.PixelWidth;
            int imageHeight = original.PixelHeight;

            // Box values are fractions of the image size, and 20% of the box size is added on each
            // side. Example: X 0.5 and Width 0.1 on a 1920-pixel-wide image give x 0.48 and width
            // 0.14, so cropX 921 and cropWidth 268.
            double x = Math.Max(box.X - box.Width * 0.2, 0.0);
            double y = Math.Max(box.Y - box.Height * 0.2, 0.0);
            double width = Math.Min(box.Width * 1.4, 1.0);
            double height = Math.Min(box.Height * 1.4, 1.0);

            int cropX = (int)(x * imageWidth);
            int cropY = (int)(y * imageHeight);
            int cropWidth = (int)(width * imageWidth);
            int cropHeight = (int)(height * imageHeight);

            cropX = Math.Max(0, Math.Min(imageWidth - 1, cropX));
            cropY = Math.Max(0, Math.Min(imageHeight - 1, cropY));
            cropWidth = Math.Max(0, Math.Min(imageWidth - cropX, cropWidth));
            cropHeight = Math.Max(0, Math.Min(imageHeight - cropY, cropHeight));

            var cropBitmap = new CroppedBitmap(original, new Int32Rect(cropX, cropY, cropWidth, cropHeight));

            // Separate X and Y factors make the result exactly 90 by 160 pixels, whatever the
            // crop's aspect ratio.
            var scaleX = 90.0 / cropWidth;
            var scaleY = 160.0 / cropHeight;
            var scaledBitmap = new TransformedBitmap(cropBitmap, new ScaleTransform(scaleX, scaleY));
            
            RenderOptions.SetBitmapScalingMode(scaledBitmap, BitmapScalingMode.HighQuality);
            
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(scaledBitmap));

            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<byte>();
        }
    }
}
