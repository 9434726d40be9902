/*
 * A map pin that carries an extra Image, stored through the bindable ImageProperty so it can take
 * part in bindings; it defaults to null and binds one way.
 */
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Controls;

namespace MireVel.Views
{
    public class CustomPin : Pin
    {
        public static readonly BindableProperty ImageProperty = BindableProperty.Create(
            propertyName: nameof(Image),
            returnType: typeof(Image),
            declaringType: typeof(CustomPin),
            defaultValue: default(Image),
            defaultBindingMode: BindingMode.OneWay);

        public Image Image
        {
            get { return (Image)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
    }
}
