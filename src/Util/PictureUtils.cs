/*
 * Image helpers: copyImage returns a new Bitmap of the image, and Image2Base64 encodes it as JPEG
 * in base64, whatever its original format.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CommonTask.Util
{
    public static class PictureUtils
    {
        public static Image copyImage(Image image)
        {
            return new Bitmap(image);
        }

        public static string Image2Base64(Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Jpeg);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
