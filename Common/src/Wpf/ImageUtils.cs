/*
 * Decodes PNG data from a stream into a WPF image, keeping the stored pixel format and returning
 * only the first frame.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Common.Wpf
{
	public static class ImageUtils
	{
		public static System.Windows.Media.ImageSource PngByteArrayToImageSource(MemoryStream memoryStream)
		{
			PngBitmapDecoder decoder = new PngBitmapDecoder(memoryStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
			return decoder.Frames[0];
		}
	}
}
