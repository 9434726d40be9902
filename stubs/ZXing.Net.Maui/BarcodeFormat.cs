// Replacement for the ZXing.Net.Maui package (not served here): the barcode format the app names.
namespace ZXing.Net.Maui;

public enum BarcodeFormat
{
	Code128,
}
