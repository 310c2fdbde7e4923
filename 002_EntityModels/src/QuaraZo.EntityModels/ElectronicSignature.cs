using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.EntityModels
{
    /// <summary>How a user's signature was made: a name typed and drawn in a signature font, or drawn by hand on the signature pad.</summary>
    public enum SignatureType
    {
        TypedSignature = 0,
        DrawnSignature = 1
    }

    /// <summary>The fonts a typed signature is drawn in (their family names, without the spaces).</summary>
    public enum SignatureFont
    {
        Allura = 0,
        Scheherazade = 1,
        Tangerine = 2,
        CedarvilleCursive = 3
    }

    /// <summary>
    /// An electronic signature: how it was made (the typed name and its font, or the drawing) and its image as a PNG data URL.
    /// </summary>
    public class ElectronicSignature
    {
        internal const string DATA_URL_PREFIX = "data:image/png;base64,";
        private const int THUMBNAIL_HEIGHT = 40;

        public SignatureType signature_type { get; set; }
        public string type_name { get; set; }
        public SignatureFont type_font { get; set; }
        public string data_url { get; set; }

        /// <summary>The signature's image at full size (a PNG data URL).</summary>
        public string GenerateSignature()
        {
            return data_url;
        }

        /// <summary>The signature's image scaled to the height of a thumbnail (a PNG data URL).</summary>
        public string GenerateThumbnail()
        {
            using (Bitmap image = ToImage(data_url))
            {
                int width = Math.Max(1, image.Width * THUMBNAIL_HEIGHT / Math.Max(1, image.Height));
                using (var thumbnail = new Bitmap(width, THUMBNAIL_HEIGHT))
                using (Graphics g = Graphics.FromImage(thumbnail))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, 0, 0, width, THUMBNAIL_HEIGHT);
                    return ToDataUrl(thumbnail);
                }
            }
        }

        /// <summary>The image of a PNG data URL; a text that is none is refused as an invalid signature.</summary>
        internal static Bitmap ToImage(string dataUrl)
        {
            try
            {
                if (dataUrl == null || !dataUrl.StartsWith(DATA_URL_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException();
                }
                return new Bitmap(new MemoryStream(Convert.FromBase64String(dataUrl.Substring(DATA_URL_PREFIX.Length))));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FieldValidationInvalidSignature);
            }
        }

        internal static string ToDataUrl(Image image)
        {
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                return DATA_URL_PREFIX + Convert.ToBase64String(png.ToArray());
            }
        }
    }
}
