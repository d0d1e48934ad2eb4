/*
 * Stand-in for the Windows Phone 7.1 runtime: the core of Silverlight's System.Windows. Nothing is
 * drawn. Showing an element (the application's RootVisual, a panel's or a page's content, an open
 * popup's child) applies templates and raises Loaded down the tree; taking it away raises Unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible = 0, Collapsed = 1 }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
    }

    public class RoutedEventArgs : EventArgs { }

    public class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class PropertyPath
    {
        public PropertyPath(object parameter) { Property = (DependencyProperty)parameter; }
        internal DependencyProperty Property { get; private set; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        internal object DefaultValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        internal object DefaultValue { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            object type_default = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            return new DependencyProperty { DefaultValue = typeMetadata != null ? typeMetadata.DefaultValue : type_default };
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher { get { return Dispatcher.UIThread; } }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>
        /// Accepts any value, with no type check and no change callback. Silverlight rejects a
        /// value of the wrong type for the property.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value) { values[dp] = value; }
    }

    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> items = new Dictionary<object, object>();

        public void Add(object key, object value) { items.Add(key, value); }

        /// <summary>A missing key gives null.</summary>
        public object this[object key]
        {
            get { object value; return items.TryGetValue(key, out value) ? value : null; }
            set { items[key] = value; }
        }
    }

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public Visibility Visibility { get; set; }
        /// <summary>
        /// Set only when an element becomes the RootVisual, so every other element stays 0 x 0.
        /// Silverlight fills it for each element from its layout pass.
        /// </summary>
        public Size RenderSize { get; internal set; }
        public Media.Projection Projection { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));

        internal Dictionary<string, object> NameScope;

        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        internal bool IsLoaded { get; private set; }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        public object FindName(string name)
        {
            // Finds only names in this element's own scope, and only XamlBuilder.Load sets one, on
            // the root it builds. A child element therefore finds nothing, whereas Silverlight's
            // FindName searches the name scope the element belongs to.
            object element = null;
            if (NameScope != null) NameScope.TryGetValue(name, out element);
            return element;
        }

        /// <summary>What is shown with this element: a panel's children, a content, a template.</summary>
        internal virtual IEnumerable<FrameworkElement> Shown { get { return Enumerable.Empty<FrameworkElement>(); } }

        internal virtual void OnShowing() { }

        internal void Show()
        {
            if (IsLoaded) return;
            OnShowing();
            IsLoaded = true;
            if (Loaded != null) Loaded(this, new RoutedEventArgs());
            foreach (FrameworkElement child in Shown.ToList()) child.Show();
        }

        internal void Hide()
        {
            if (!IsLoaded) return;
            IsLoaded = false;
            foreach (FrameworkElement child in Shown.ToList()) child.Hide();
            if (Unloaded != null) Unloaded(this, new RoutedEventArgs());
        }

        /// <summary>Shows a child that replaces old while this element is shown, and hides old.</summary>
        internal void Adopt(object child, object old = null)
        {
            FrameworkElement gone = old as FrameworkElement;
            if (gone != null) gone.Hide();
            FrameworkElement element = child as FrameworkElement;
            if (element != null && IsLoaded) element.Show();
        }
    }

    public class Application
    {
        private UIElement rootVisual;

        public Application() { Current = this; }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event EventHandler Exit;

        /// <summary>Setting it shows it, on the phone's 480 x 800 screen.</summary>
        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                value.RenderSize = new Size(480, 800);
                FrameworkElement element = value as FrameworkElement;
                if (element != null) element.Show();
            }
        }

        /// <summary>Builds component from the XAML at "/ASSEMBLY;component/PATH", a resource of its assembly.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString.Substring(resourceLocator.OriginalString.IndexOf(";component/") + 11);
            using (Stream xaml = component.GetType().Assembly.GetManifestResourceStream(path))
            {
                Markup.XamlBuilder.Load(xaml, (FrameworkElement)component);
            }
        }

        /// <summary>Host side: the user ends the app, which raises Exit.</summary>
        public void Terminate()
        {
            if (Exit != null) Exit(this, EventArgs.Empty);
        }
    }
}
