/*
 * A XAML markup extension that loads its Source text as an embedded resource image from the
 * assembly that holds this class; a null Source gives null.
 */
using System;
using System.Reflection;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace MireVel.Extensions
{
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
                return null;

            // The resource name is looked up in this class's assembly, not in the assembly of the
            // XAML that uses it.
            return ImageSource.FromResource(Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
    }
}
