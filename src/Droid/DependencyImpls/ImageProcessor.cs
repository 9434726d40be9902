/*
 * Decodes an image stream, rotates it by its EXIF orientation tag and scales it so its longer side
 * equals maxDimensionPx. It then re-encodes the result as JPEG into a new MemoryStream positioned
 * at 0. ExifHelper rewinds the same stream after decoding to read the tag. If the stream cannot
 * seek, that throws inside the helper and the image is processed without rotation. Both bitmaps
 * are recycled in finally blocks, after the JPEG bytes are written or when a step fails.
 */
using Android.Graphics;
using AndroidX.ExifInterface.Media;
using System;
using System.IO;

namespace MireVel.Droid.DependencyImpls;

public class ImageProcessor : ImageProcessing.IImageProcessor
{
    private class ExifHelper
    {
        /// <summary>
        /// Values are EXIF orientation codes. Codes without a name here, such as the mirrored ones,
        /// still parse as numbers but match no case, so they get no rotation.
        /// </summary>
        private enum Orientations
        {
            Undefined = 0,
            Normal = 1,
            Rotate180 = 3,
            Rotate90 = 6,
            Rotate270 = 8,
        }

        public static void ApplyOrientation(Matrix matrix, Stream stream)
        {
            string? orientation = null;
            try
            {
                // Decoding consumed the stream, so it is rewound before ExifInterface reads the
                // header.
                stream.Position = 0;

                Orientations exifOrientation;
                using (var exif = new ExifInterface(stream))
                {
                    orientation = exif.GetAttribute(ExifInterface.TagOrientation);
                    // A missing or blank tag becomes Undefined and leaves the matrix unchanged.
                    exifOrientation =
                        string.IsNullOrWhiteSpace(orientation)
                            ? Orientations.Undefined
                            : Enum.Parse<Orientations>(orientation);
                }

                switch (exifOrientation)
                {
                    case Orientations.Rotate180:
                        matrix.PreRotate(180);
                        break;
                    case Orientations.Rotate90:
                        matrix.PreRotate(90);
                        break;
                    case Orientations.Rotate270:
                        matrix.PreRotate(270);
                        break;
                }
            }
            catch (Exception exc)
            {
                // A failure, such as a non-numeric tag, is only logged. The caller goes on with
                // whatever rotation the matrix already holds.
                Log.Warn(exc, $"ExifHelper failed to apply orientation '{orientation}', ignoring");
            }
        }
    }

    public MemoryStream ResizeJpeg(Stream stream, int maxDimensionPx, int qualityPct)
    {
        Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 1 maxDimensionPx={maxDimensionPx} qualityPct={qualityPct}");

        var bmp = BitmapFactory.DecodeStream(stream)
            ?? throw new ArgumentException("The stream holds no image that can be decoded", nameof(stream));

        try
        {
            Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 2 bmp={bmp}");

            var matrix = new Matrix();
            ExifHelper.ApplyOrientation(matrix, stream);

            int newWidth, newHeight;
            // The longer side becomes maxDimensionPx, and a square image takes the else branch.
            // Example: 3000x4000 with max 1024 gives width round(3000*1024/4000)=768 and height
            // 1024. An image smaller than the limit is enlarged.
            if (bmp.Height > bmp.Width)
            {
                newWidth = (int)Math.Round((double)bmp.Width * maxDimensionPx / bmp.Height);
                newHeight = maxDimensionPx;
            }
            else
            {
                newWidth = maxDimensionPx;
                newHeight = (int)Math.Round((double)bmp.Height * maxDimensionPx / bmp.Width);
            }

            Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 3 newWidth={newWidth}, newHeight={newHeight}");

            // The scale factors map the decoded width and height to the target size. They are
            // applied after the EXIF rotation set above.
            matrix.PostScale((float)newWidth / bmp.Width, (float)newHeight / bmp.Height);

            // The filter flag smooths the scaled pixels instead of using nearest-neighbour
            // sampling.
            var newBmp = Bitmap.CreateBitmap(bmp, 0, 0, bmp.Width, bmp.Height, matrix, true);
            try
            {
                Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 4 newBmp={newBmp}");

                var memStream = new MemoryStream();
                newBmp.Compress(Bitmap.CompressFormat.Jpeg, qualityPct, memStream);

                Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 5");

                // The stream is rewound so the caller reads the JPEG from its start.
                memStream.Position = 0;

                return memStream;
            }
            finally
            {
                Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 6");

                // This runs after Compress has written the bytes, so the returned stream does not
                // depend on the bitmap.
                newBmp.Recycle();
            }
        }
        finally
        {
            Log.SetCheckpoint($"{GetType().Name}.ResizeJpeg() 7");

            bmp.Recycle();
        }
    }
}
