/*
 * Stand-in for the Windows Phone 7.1 runtime: Silverlight's controls, popup, projection and
 * animation. No drawing and no layout: elements keep the values they are given. A control takes
 * its template from Themes/Generic.xaml in its own assembly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        private FrameworkElement templateRoot;
        private Dictionary<string, object> templateNames;

        protected object DefaultStyleKey { get; set; }

        internal override IEnumerable<FrameworkElement> Shown
        {
            get { return templateRoot == null ? base.Shown : new[] { templateRoot }; }
        }

        internal override void OnShowing() { ApplyTemplate(); }

        /// <summary>Builds the ControlTemplate for DefaultStyleKey's type, then calls OnApplyTemplate.</summary>
        public bool ApplyTemplate()
        {
            Type key = DefaultStyleKey as Type;
            if (templateRoot != null || key == null) return false;
            using (Stream generic = key.Assembly.GetManifestResourceStream("Themes/Generic.xaml"))
            {
                if (generic == null) return false;
                // This stub takes the first ControlTemplate whose TargetType, after any prefix,
                // equals the type's short name, so two types with the same name share a template;
                // Silverlight instead applies the Template setter of the Style whose TargetType is
                // that type.
                XElement template = XDocument.Load(generic).Descendants().FirstOrDefault(e => e.Name.LocalName == "ControlTemplate"
                    && ((string)e.Attribute("TargetType") ?? string.Empty).Split(':').Last() == key.Name);
                if (template == null) return false;
                templateNames = new Dictionary<string, object>();
                templateRoot = (FrameworkElement)XamlBuilder.Build(template.Elements().First(), null, this, templateNames);
            }
            Adopt(templateRoot);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object child = null;
            if (templateNames != null) templateNames.TryGetValue(childName, out child);
            return child as DependencyObject;
        }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set { object old = content; content = value; Adopt(value, old); }
        }

        internal override IEnumerable<FrameworkElement> Shown
        {
            get { return base.Shown.Concat(new[] { content as FrameworkElement }.Where(c => c != null)); }
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly Panel owner;

        internal UIElementCollection(Panel owner) { this.owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement item = this[index];
            base.RemoveItem(index);
            owner.Adopt(null, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }

        public UIElementCollection Children { get; private set; }

        internal override IEnumerable<FrameworkElement> Shown { get { return Children.OfType<FrameworkElement>(); } }
    }

    public class Grid : Panel { }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.Register("Left", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty TopProperty = DependencyProperty.Register("Top", typeof(double), typeof(Canvas), null);

        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
    }

    public class ScrollViewer : ContentControl { }

    public class Image : FrameworkElement { }

    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// In this stub Text starts as null, while Silverlight's TextBlock starts with an empty
        /// string.
        /// </summary>
        public string Text { get; set; }
    }

    public class Button : Control
    {
        public event RoutedEventHandler Click;

        /// <summary>Host side: the user taps the button.</summary>
        public void Tap()
        {
            if (Click != null) Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Plays nothing: an absolute http, https or file source opens, any other fails. Each change is
    /// written on standard output.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        private Uri source;

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                Console.WriteLine("media source " + value);
                bool opens = value.IsAbsoluteUri && new[] { "http", "https", "file" }.Contains(value.Scheme);
                Dispatcher.BeginInvoke(() =>
                {
                    if (opens && MediaOpened != null) MediaOpened(this, new RoutedEventArgs());
                    if (!opens && MediaFailed != null) MediaFailed(this, new ExceptionRoutedEventArgs());
                });
            }
        }

        public void Play() { Console.WriteLine("media play " + source); }
        public void Pause() { Console.WriteLine("media pause " + source); }
        public void Stop() { Console.WriteLine("media stop " + source); }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        public event EventHandler Closed;

        public UIElement Child
        {
            get { return child; }
            set { UIElement old = child; child = value; Adopt(value, old); }
        }

        internal override IEnumerable<FrameworkElement> Shown { get { return new[] { child as FrameworkElement }.Where(c => c != null); } }

        /// <summary>Opening shows the child; closing hides it and raises Closed.</summary>
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value) return;
                isOpen = value;
                if (value) { Open.Add(this); Show(); return; }
                Open.Remove(this);
                Hide();
                if (Closed != null) Closed(this, EventArgs.Empty);
            }
        }
    }
}

namespace System.Windows.Media
{
    public class Projection : DependencyObject { }

    public class PlaneProjection : Projection
    {
        public static readonly DependencyProperty RotationYProperty = DependencyProperty.Register("RotationY", typeof(double), typeof(PlaneProjection), null);
        public static readonly DependencyProperty LocalOffsetYProperty = DependencyProperty.Register("LocalOffsetY", typeof(double), typeof(PlaneProjection), null);
        public static readonly DependencyProperty GlobalOffsetZProperty = DependencyProperty.Register("GlobalOffsetZ", typeof(double), typeof(PlaneProjection), null);

        public double RotationY { get { return (double)GetValue(RotationYProperty); } set { SetValue(RotationYProperty, value); } }
    }

    /// <summary>Host side: what is shown, to find a page's browsers and the open popups.</summary>
    public static class VisualTreeHelper
    {
        public static IEnumerable<Popup> GetOpenPopups() { return Popup.Open.ToList(); }

        public static int GetChildrenCount(DependencyObject reference)
        {
            FrameworkElement element = reference as FrameworkElement;
            return element == null ? 0 : element.Shown.Count();
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((FrameworkElement)reference).Shown.ElementAt(childIndex);
        }
    }
}

namespace System.Windows.Media.Animation
{
    using System.Windows.Threading;

    public class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;

        public Duration Duration { get; set; }
        public event EventHandler Completed;

        internal void OnCompleted()
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        /// <summary>
        /// This stub never reads From, so the target keeps its value until it jumps to To at the
        /// end; in Silverlight the property starts at From and moves to To over the Duration.
        /// </summary>
        public double? From { get; set; }
        public double? To { get; set; }
    }

    /// <summary>
    /// Begin returns at once; when the longest child's Duration has passed, each target property
    /// is set to its To value and Completed is raised, on the UI thread.
    /// </summary>
    public sealed class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.Target = target; }
        public static void SetTargetProperty(Timeline timeline, PropertyPath path) { timeline.TargetProperty = path; }

        public void Begin()
        {
            TimeSpan length = Children.Select(c => c.Duration.TimeSpan).DefaultIfEmpty(TimeSpan.Zero).Max();
            Dispatcher.UIThread.Schedule(length, () =>
            {
                foreach (DoubleAnimation animation in Children.OfType<DoubleAnimation>().Where(a => a.To.HasValue))
                {
                    animation.Target.SetValue(animation.TargetProperty.Property, animation.To.Value);
                }
                // Only the storyboard's own Completed is raised here; in this stub a child
                // animation's Completed never fires, unlike Silverlight, where each child timeline
                // raises its own.
                OnCompleted();
            });
        }
    }
}
