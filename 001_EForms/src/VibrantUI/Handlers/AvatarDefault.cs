/*
 * Draws a square PNG avatar of one or two initials on a colored background and streams it as the
 * response. The request's initial, colorSel and size parameters choose the text, the palette entry
 * and the pixel size. Any request carrying an If-Modified-Since header other than "no-cache" gets
 * an empty 304. Otherwise the image is drawn, written out, and marked cacheable for 100 days.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Web;
using QuaraZo.CommonUtils;

namespace E_Forms.Handlers {

	/// <summary>
	/// Returns the avatar image with the specified size & color. If a bad size is specified, 200px is used.
	/// Colors are indexes from a default colors library. See colorSel for details.
	/// </summary>
	public class AvatarDefault : IHttpHandler {

		public void ProcessRequest(HttpContext context) {
			var request = HttpContext.Current.Request;
			var response = HttpContext.Current.Response;

			// The header's date is not compared with anything, so once a browser holds the image
			// it always gets 304.
			string HttpHeader = context.Request.Headers["If-Modified-Since"];
			if (HttpHeader != null && HttpHeader != "no-cache") {
				context.Response.StatusCode = 304;
				context.Response.StatusDescription = "Not Modified";
				return;
			}

			// Missing or blank input becomes "?"; otherwise the text is trimmed and cut to two
			// characters, so " jd x " becomes "JD" after uppercasing.
			string initial = string.IsNullOrWhiteSpace(request["initial"]) ? "?" : request["initial"].Trim();
			initial = initial.Substring(0, Math.Min(initial.Length, 2));

			int usernameColorSelector = 0;
			// A missing or non-numeric colorSel leaves 0, the first palette entry.
			int.TryParse(request["colorSel"], out usernameColorSelector);

			AvatarSizes avatar_size = AvatarSizes.Badge;
			// Parsing ignores case. Any value other than Small or Regular, including an undefined
			// number, reaches the switch's default and gets 200 pixels.
			Enum.TryParse(request["size"], true, out avatar_size);

			int size;
			switch (avatar_size) {
			case AvatarSizes.Small:
				size = 28;
				break;
			case AvatarSizes.Regular:
				size = 40;
				break;
			case AvatarSizes.Badge:
			default:
				size = 200;
				break;
			}

			Brush brush = Brushes.Black;
			// The selector wraps modulo 12, so 14 picks entry 2; a negative selector yields a
			// negative remainder, matches no case, and leaves the brush black.
			switch (usernameColorSelector % 12) {
				case 0:  brush = new SolidBrush(ColorTranslator.FromHtml("#9dadb5")); break;
				case 1:  brush = new SolidBrush(ColorTranslator.FromHtml("#6b7d99")); break;
				case 2:  brush = new SolidBrush(ColorTranslator.FromHtml("#d7767a")); break;
				case 3:  brush = new SolidBrush(ColorTranslator.FromHtml("#ffbb83")); break;
				case 4:  brush = new SolidBrush(ColorTranslator.FromHtml("#9ce69c")); break;
				case 5:  brush = new SolidBrush(ColorTranslator.FromHtml("#94a7dd")); break;
				case 6:  brush = new SolidBrush(ColorTranslator.FromHtml("#ab7bb0")); break;
				case 7:  brush = new SolidBrush(ColorTranslator.FromHtml("#ff6b6b")); break;
				case 8:  brush = new SolidBrush(ColorTranslator.FromHtml("#ffd66b")); break;
				case 9:  brush = new SolidBrush(ColorTranslator.FromHtml("#d7e971")); break;
				case 10: brush = new SolidBrush(ColorTranslator.FromHtml("#6bd8f6")); break;
				case 11: brush = new SolidBrush(ColorTranslator.FromHtml("#d46bc7")); break;
			}

			Font font;
			// Font height follows the image size: 200 px gives 135 px text, or 130 px when loading
			// the font file throws and the fallback font is used.
			try {
				var privateFontCollection = new PrivateFontCollection();
				privateFontCollection.AddFontFile(HttpContext.Current.Server.MapPath("~")+"\\Styles\\Open_Sans\\OpenSans-Regular.ttf");
				font = new Font("Open Sans", size * 0.675f, GraphicsUnit.Pixel);
			}
			catch (Exception){
				font = new Font("Segoe UI", size * 0.65f, GraphicsUnit.Pixel);
			}

			using (Bitmap bitmap = new Bitmap(size, size)) {
				using (Graphics gfx = Graphics.FromImage(bitmap)) {
					string text = string.Format("{0}", initial).ToUpper();

					gfx.SmoothingMode = SmoothingMode.AntiAlias;
					gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
					gfx.FillRectangle(brush, 0, 0, size, size);
					gfx.TextRenderingHint = TextRenderingHint.AntiAlias;

					SizeF textSize = gfx.MeasureString(text, font);
					// Text is centered from its measured size and shifted one pixel right and
					// down.
					gfx.DrawString(text, font, Brushes.White, (size - textSize.Width) / 2 + 1, (size - textSize.Height) / 2 + 1);
					gfx.Flush();
				}

				// Clearing first drops anything already buffered, so only the PNG bytes reach the
				// client.
				response.Clear();
				using (MemoryStream stream = new MemoryStream())
				{
					bitmap.Save(stream, ImageFormat.Png);
					stream.WriteTo(response.OutputStream);
				}
				response.ContentType = "image/png";
				context.Response.Cache.SetLastModified(DateTime.Now);
				context.Response.Cache.SetExpires(DateTime.Now.AddDays(100)); //Cache for a 100 days
			}

		}

		/// <summary>
		/// Returning false makes ASP.NET use a fresh handler instance for each request.
		/// </summary>
		public bool IsReusable {
			get {
				return false;
			}
		}

	}

}
