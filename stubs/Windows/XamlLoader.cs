// Stand-in for the Windows Phone 8.1 runtime: the XAML parser behind Application.LoadComponent.
// It reads a page's .xaml (embedded by Xaml.targets), builds the element tree under the page,
// sets the attributes that the stand-in types have, wires the named event handlers to the page
// and registers each x:Name so FindName finds it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    internal static class XamlLoader
    {
        private static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static readonly string[] Namespaces =
        {
            "Windows.UI.Xaml", "Windows.UI.Xaml.Controls", "Windows.UI.Xaml.Controls.Primitives",
            "Windows.UI.Xaml.Shapes", "Windows.UI.Xaml.Media", "Windows.UI.Xaml.Media.Animation",
            "Windows.UI.Xaml.Media.Imaging", "Windows.UI.Xaml.Documents"
        };

        internal static void Load(object component, Uri resourceLocator)
        {
            var assembly = component.GetType().Assembly;
            string name = Path.GetFileName(resourceLocator.AbsolutePath);
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new ArgumentException("No XAML resource " + resourceLocator, nameof(resourceLocator));
                }
                var page = (FrameworkElement)component;
                page.NameScope = new global::System.Collections.Generic.Dictionary<string, object>();
                Build(XDocument.Load(stream).Root, page, page);
            }
        }

        private static void Build(XElement element, object target, FrameworkElement page)
        {
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == X + "Name")
                {
                    page.NameScope[attribute.Value] = target;
                    if (target is FrameworkElement named)
                    {
                        named.Name = attribute.Value;
                    }
                }
                else if (attribute.Name.Namespace == XNamespace.None)
                {
                    Set(target, attribute.Name.LocalName, attribute.Value, page);
                }
            }

            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName.EndsWith(".Resources"))
                {
                    foreach (var resource in child.Elements())
                    {
                        string key = (string)resource.Attribute(X + "Key") ?? (string)resource.Attribute(X + "Name");
                        ((FrameworkElement)target).Resources[key] = Create(resource, page);
                    }
                    continue;
                }

                var content = Create(child, page);
                switch (target)
                {
                    case Panel panel:
                        panel.Children.Add((UIElement)content);
                        break;
                    case UserControl userControl:
                        userControl.Content = (UIElement)content;
                        break;
                    default:
                        // Only a Panel or a UserControl takes child elements in this stub, and
                        // anything else throws. The runtime's parser also fills, for example, a
                        // Border's Child or a ContentControl's Content.
                        throw new NotSupportedException(element.Name.LocalName + " takes no content.");
                }
            }
        }

        private static object Create(XElement element, FrameworkElement page)
        {
            Type type = null;
            if (element.Name.Namespace == Presentation)
            {
                // Elements resolve only in the presentation namespace and these listed namespaces,
                // so a custom control under a using: prefix throws here, though the runtime loads
                // such types.
                type = Namespaces.Select(n => typeof(XamlLoader).Assembly.GetType(n + "." + element.Name.LocalName)).FirstOrDefault(t => t != null);
            }
            if (type == null)
            {
                throw new NotSupportedException("Unknown XAML element " + element.Name);
            }
            var created = Activator.CreateInstance(type);
            Build(element, created, page);
            return created;
        }

        private static void Set(object target, string name, string value, FrameworkElement page)
        {
            var type = target.GetType();
            var eventInfo = type.GetEvent(name);
            if (eventInfo != null)
            {
                var handler = page.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, page, handler));
                return;
            }

            var property = type.GetProperty(name);
            if (property == null || !property.CanWrite)
            {
                // An attribute the stand-in type has no property for only affects rendering.
                return;
            }
            var propertyType = property.PropertyType;
            object converted;
            if (propertyType.IsEnum)
            {
                converted = Enum.Parse(propertyType, value);
            }
            else if (propertyType == typeof(Brush))
            {
                converted = new SolidColorBrush(value);
            }
            else if (propertyType == typeof(object))
            {
                converted = value;
            }
            else
            {
                converted = Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture);
            }
            property.SetValue(target, converted);
        }
    }
}
