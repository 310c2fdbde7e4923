using System.Drawing;
using System.Drawing.Text;
using System.Text.RegularExpressions;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.EntityModels.Factories
{
    /// <summary>
    /// Makes the electronic signatures of users: a typed one is its name drawn in the signature font chosen (found among the
    /// machine's fonts by its family name; where the font is not installed, the drawing library's stand-in family draws it),
    /// a drawn one keeps the image of the signature pad.
    /// </summary>
    public class ElectronicSignatureFactory
    {
        private const float FONT_SIZE = 48f;

        public static ElectronicSignatureFactory Current { get; } = new ElectronicSignatureFactory();

        /// <summary>
        /// The signature of <paramref name="type"/>: <paramref name="typeName"/> drawn in <paramref name="font"/> with the ink
        /// <paramref name="inkColor"/> (an HTML color, black when none), or the drawing <paramref name="dataUrl"/> (a PNG data URL).
        /// A typed signature of no name, or a drawing that is no PNG data URL, is refused as an invalid signature.
        /// </summary>
        public ElectronicSignature CreateSignature(SignatureType type, string typeName, SignatureFont font, string dataUrl, string inkColor = null)
        {
            var signature = new ElectronicSignature { signature_type = type, type_font = font };
            if (type == SignatureType.TypedSignature)
            {
                if (string.IsNullOrWhiteSpace(typeName))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FieldValidationInvalidSignature);
                }
                signature.type_name = typeName.Trim();
                signature.data_url = Draw(signature.type_name, font, string.IsNullOrEmpty(inkColor) ? Color.Black : ColorTranslator.FromHtml(inkColor));
            }
            else
            {
                ElectronicSignature.ToImage(dataUrl).Dispose();
                signature.data_url = dataUrl;
            }
            return signature;
        }

        /// <summary>The font's family name: "CedarvilleCursive" is "Cedarville Cursive".</summary>
        public static string FamilyName(SignatureFont font)
        {
            return Regex.Replace(font.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }

        // The name drawn on a transparent image just large enough for it.
        private static string Draw(string name, SignatureFont font, Color ink)
        {
            using (var typeface = new Font(FamilyName(font), FONT_SIZE, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                SizeF size;
                using (var measure = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(measure))
                {
                    size = g.MeasureString(name, typeface);
                }
                using (var image = new Bitmap((int)System.Math.Ceiling(size.Width) + 1, (int)System.Math.Ceiling(size.Height) + 1))
                using (Graphics g = Graphics.FromImage(image))
                using (var brush = new SolidBrush(ink))
                {
                    g.Clear(Color.Transparent);
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(name, typeface, brush, 0, 0);
                    return ElectronicSignature.ToDataUrl(image);
                }
            }
        }
    }
}
