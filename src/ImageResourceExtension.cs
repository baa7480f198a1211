/*
 * XAML markup extension that loads an image from an embedded resource in the assembly that holds
 * this class. Source must be the full resource name, and a null Source gives no image.
 */
using System;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Client
{
    /// <summary>
    /// Immagine dalle risorse incorporate, e.g. {local:ImageResource Client.Assets.img.home.png}
    /// </summary>
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return Source == null ? null : ImageSource.FromResource(Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
    }
}
