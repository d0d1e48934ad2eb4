/*
 * Stand-in for the Windows Phone 7.1 runtime: the XAML reader behind Application.LoadComponent and
 * control templates. An element becomes the stand-in type of its name, x:Name enters the name
 * scope, plain attributes set properties, event attributes attach the component's handler, and
 * property elements (Grid.Projection) set that property. What has no stand-in type or property
 * (row definitions, Grid.Row) is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal static class XamlBuilder
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        internal static void Load(Stream xaml, FrameworkElement component)
        {
            component.NameScope = new Dictionary<string, object>();
            Build(XDocument.Load(xaml).Root, component, component, component.NameScope);
        }

        internal static object Build(XElement element, object target, object component, Dictionary<string, object> names)
        {
            object built = target;
            if (built == null)
            {
                Type type = typeof(XamlBuilder).Assembly.GetTypes().Concat(component.GetType().Assembly.GetTypes()).FirstOrDefault(t =>
                    t.Name == element.Name.LocalName && typeof(DependencyObject).IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null) return null;
                built = Activator.CreateInstance(type);
            }
            Type builtType = built.GetType();

            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name.NamespaceName == XamlNamespace)
                {
                    if (name != "Name") continue;
                    names[attribute.Value] = built;
                    continue;
                }
                EventInfo handled = builtType.GetEvent(name);
                PropertyInfo property = builtType.GetProperty(name);
                if (handled != null)
                {
                    MethodInfo handler = component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    handled.AddEventHandler(built, Delegate.CreateDelegate(handled.EventHandlerType, component, handler));
                }
                else if (property != null && property.CanWrite)
                {
                    Type valueType = property.PropertyType;
                    // Text becomes a value only through Enum.Parse or Convert.ChangeType, so
                    // Width="Auto" throws a FormatException here. Silverlight's XAML parser reads
                    // it as NaN through the property's type converter.
                    property.SetValue(built, valueType.IsEnum ? Enum.Parse(valueType, attribute.Value) : Convert.ChangeType(attribute.Value, valueType, CultureInfo.InvariantCulture));
                }
            }

            foreach (XElement child in element.Elements())
            {
                string childName = child.Name.LocalName;
                if (childName.Contains("."))
                {
                    PropertyInfo property = builtType.GetProperty(childName.Substring(childName.IndexOf('.') + 1));
                    object value = property == null ? null : child.Elements().Select(e => Build(e, null, component, names)).FirstOrDefault();
                    if (value != null) property.SetValue(built, value);
                    continue;
                }
                object content = Build(child, null, component, names);
                if (content == null) continue;
                if (built is Panel) ((Panel)built).Children.Add((UIElement)content);
                else if (built is ContentControl) ((ContentControl)built).Content = content;
            }
            return built;
        }
    }
}
