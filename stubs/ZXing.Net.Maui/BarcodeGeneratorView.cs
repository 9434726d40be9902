// Replacement for the ZXing.Net.Maui package (not served here). Drawing the barcode is a
// renderer's work and there is no renderer, so the view only holds what it is bound to.
namespace ZXing.Net.Maui.Controls;

public class BarcodeGeneratorView : View
{
	public static readonly BindableProperty FormatProperty = BindableProperty.Create(nameof(Format), typeof(BarcodeFormat), typeof(BarcodeGeneratorView), BarcodeFormat.Code128);

	public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(BarcodeGeneratorView));

	public BarcodeFormat Format
	{
		get => (BarcodeFormat)GetValue(FormatProperty);
		set => SetValue(FormatProperty, value);
	}

	public string Value
	{
		get => (string)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}
}
