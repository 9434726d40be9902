// Replacement for the ZXing.Net.Maui package (not served here): the camera barcode reader view.
// The camera is a device: the host hands the frame the camera sees as an image file (Show), and
// ZXing.Net decodes it for the reader that is on screen.
using SkiaSharp;
using ZXing;

namespace ZXing.Net.Maui.Controls;

public class CameraBarcodeReaderView : View
{
	static CameraBarcodeReaderView _onScreen;

	public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

	/// <summary>The camera sees the image: false when no reader is on screen or it holds no barcode.</summary>
	public static bool Show(string file)
	{
		using var codec = SKCodec.Create(file);
		using var bitmap = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Bgra8888));
		var result = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
		var reader = _onScreen;
		if (result == null || reader == null)
			return false;
		reader.BarcodesDetected?.Invoke(reader, new(new[] { result }));
		return true;
	}

	protected override void OnPropertyChanged(string propertyName = null)
	{
		base.OnPropertyChanged(propertyName);
		if (propertyName == nameof(Window))
			_onScreen = Window != null ? this : _onScreen == this ? null : _onScreen;
	}
}

public class BarcodeDetectionEventArgs(Result[] results) : EventArgs
{
	public Result[] Results { get; } = results;
}
