/*
 * Loads the application's style ResourceDictionary by parsing XAML. It first tries a manifest
 * resource embedded in this assembly. When that resource is absent or its root is not a
 * ResourceDictionary, it falls back to Resources\Styles.xaml beside the executable. It throws
 * FileNotFoundException when that file is missing and InvalidOperationException when the file's
 * root is not a dictionary.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace ShellFrame.Helpers
{
    internal static class StyleDictionaryLoader
    {
        private const string ResourceName = "ShellFrame.Resources.Styles.xaml";

        public static ResourceDictionary Load()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // A null stream means the resource is not embedded, and the loader then falls through
            // to the loose file.
            using (var stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream != null)
                {
                    if (XamlReader.Load(stream) is ResourceDictionary embedded)
                    {
                        return embedded;
                    }
                }
            }

            var fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Styles.xaml");
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Styles.xaml not found as embedded resource or loose file.", fileName);
            }

            using (var stream = File.OpenRead(fileName))
            {
                if (XamlReader.Load(stream) is not ResourceDictionary dictionary)
                {
                    throw new InvalidOperationException("Unable to load resource dictionary from Styles.xaml.");
                }

                return dictionary;
            }
        }
    }
}
