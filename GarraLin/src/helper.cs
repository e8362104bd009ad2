using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Net.Http;
using System.Net.NetworkInformation;
using Xamarin.Forms;
using System.Text;
using System.Globalization;
using Xamarin.Forms.Xaml;


namespace GarraLin
{
    //  The ImageResourceExtension class provides a way to reference a resource
    //  from a XAML document by name.
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        static Assembly assembly = null;
        static Dictionary<string, ImageSource> cache = new Dictionary<string, ImageSource>();

        public string Source { get; set; }            // string from XAML that gets injected

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                if (assembly == null)
                {
                    assembly = typeof(ImageResourceExtension).GetTypeInfo().Assembly;
                }

                // With no Source or no service provider there is nothing to load, so the element
                // gets null.
                if (Source == null || serviceProvider == null)
                {
                    return null;
                }


                // Only names containing "_cached" are kept in memory, so each such image source is
                // built once and reused on later lookups.
                if (Source.Contains("_cached"))
                {
                    // find image data in memory cache and, if not found, add it to the cache
                    if (!cache.TryGetValue(Source, out ImageSource imageSource))
                    {
                        imageSource = ImageSource.FromResource(Source, assembly);
                        cache.Add(Source, imageSource);
                    }
                    return imageSource;
                }
                else
                {
                    return ImageSource.FromResource(Source, assembly);
                }
            }
            catch (Exception er)
            {
                // Errors go out as a message on the error channel instead of throwing, so a bad
                // resource name leaves the XAML element empty rather than failing the page load.
                MessagingCenter.Send<Object, Exception>(this, MessageCenterMessage.error.ToString(), er);
                return null;
            }
        }
    }



    //  The TranslateExtension class provides a way to reference a user interface
    //  string from a XAML document by name from the ApplicationResource.resx file.
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }          // string from XAML that gets injected

        private readonly CultureInfo ci;
        private const string ResourceId = "GarraLin.res.ApplicationResource";
        private static Lazy<System.Resources.ResourceManager> ResMgr;

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                // Created on first use and shared by all instances; the Lazy defers building the
                // manager until a string is actually looked up.
                if (ResMgr == null)
                {
                    ResMgr = new Lazy<System.Resources.ResourceManager>(
                        () => new System.Resources.ResourceManager(ResourceId,
                            typeof(TranslateExtension).GetTypeInfo().Assembly));
                }
                // Blank keys yield an empty string so the layout shows no text.
                if (string.IsNullOrWhiteSpace(Text) || serviceProvider == null)
                {
                    return string.Empty;
                }
                // A null ci makes ResourceManager use the current UI culture, which falls back
                // through parent cultures to the neutral resources.
                string translation = ResMgr.Value.GetString(Text, ci);
                if (string.IsNullOrWhiteSpace(translation))
                {
                    // Second lookup forces English when the user's culture yields nothing or only
                    // whitespace for this key.
                    translation = ResMgr.Value.GetString(Text, new CultureInfo("en"));
                }
                return string.IsNullOrWhiteSpace(translation) ? string.Empty : translation;
            }
            catch (Exception er)
            {
                MessagingCenter.Send<Object, Exception>(this, MessageCenterMessage.error.ToString(), er);
                return string.Empty;
            }
        }
    }



    //
    //  Helper classes and methods
    //
    class IntHolder                 // needed for closures to be able to change value
    {
        public int Value;
    }
}
