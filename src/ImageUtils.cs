using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;

using elnoTo.Common;

namespace elnoTo
{
	/// <summary>
	/// Artwork helpers: download, square thumbnail, blur.
	/// </summary>
	internal static class ImageUtils
	{
		/// <summary>
		/// Side of a square thumbnail, in pixels.
		/// </summary>
		public const int ThumbnailSize = 128;

		/// <summary>
		/// The bytes of the image at the URL, null when it cannot be had or is no image.
		/// </summary>
		public static byte[] DownloadWebImage(string url)
		{
			try
			{
				byte[] data;
				using (WebClient client = new WebClient())
					data = client.DownloadData(url);
				// Decoding only checks that the bytes are an image; a failed decode throws and
				// lands in the catch, so null is returned.
				using (Image image = data.ToImage())
					return data;
			}
			catch (Exception ex)
			{
				Logger.LogVerbose("DownloadWebImage " + url + " Exception: " + ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// The middle square of the image, scaled to ThumbnailSize.
		/// </summary>
		public static Image GetSquareThumbnailImage(Image image)
		{
			int side = Math.Min(image.Width, image.Height);
			// Takes the centred square: a 400x300 image gives side 300 and a source rectangle at
			// (50, 0).
			Rectangle source = new Rectangle((image.Width - side) / 2, (image.Height - side) / 2, side, side);
			Bitmap thumbnail = new Bitmap(ThumbnailSize, ThumbnailSize);
			using (Graphics g = Graphics.FromImage(thumbnail))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(image, new Rectangle(0, 0, ThumbnailSize, ThumbnailSize), source, GraphicsUnit.Pixel);
			}
			return thumbnail;
		}

		/// <summary>
		/// The image blurred with a box of (2 * horizontal + 1) x (2 * vertical + 1) pixels.
		/// </summary>
		public static Image Blur(Image image, int horizontal, int vertical)
		{
			Bitmap source = new Bitmap(image);
			Bitmap blurred = new Bitmap(source.Width, source.Height);
			for (int y = 0; y < source.Height; y++)
			{
				for (int x = 0; x < source.Width; x++)
				{
					int a = 0, r = 0, g = 0, b = 0, n = 0;
					// The box is clipped at the edges, so n counts only pixels inside the image:
					// at (0, 0) with horizontal 1 and vertical 2 it averages 2 x 3 = 6 pixels.
					for (int dy = Math.Max(0, y - vertical); dy <= Math.Min(source.Height - 1, y + vertical); dy++)
					{
						for (int dx = Math.Max(0, x - horizontal); dx <= Math.Min(source.Width - 1, x + horizontal); dx++)
						{
							Color c = source.GetPixel(dx, dy);
							a += c.A; r += c.R; g += c.G; b += c.B; n++;
						}
					}
					// n is at least 1, because the pixel itself is always in its box.
					blurred.SetPixel(x, y, Color.FromArgb(a / n, r / n, g / n, b / n));
				}
			}
			source.Dispose();
			return blurred;
		}
	}
}
