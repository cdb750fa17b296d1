/*
 * Stand-in for the phone's Silverlight runtime (System.Windows.*), drawing nothing: the members that the
 * app and its XAML use, the XAML loader, and Raise* and Kids for the phone's part (example/).
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public object RootVisual { get; set; }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            Fill(component, Read(Assembly.Load(parts[0]), parts[1]), component, null);
        }

        internal static XElement Read(Assembly assembly, string file) => XElement.Load(assembly.GetManifestResourceStream(file));

        // null for an element name that the stand-in doesn't have
        internal static FrameworkElement Build(XElement x, object root, object dataContext)
        {
            // An element name with no matching type gives null, and Fill drops it with its whole
            // subtree. The platform's XAML loader throws on an unknown element instead.
            Type type = typeof(Application).Assembly.GetTypes().FirstOrDefault(t => t.Name == x.Name.LocalName && t.IsSubclassOf(typeof(FrameworkElement)));
            FrameworkElement element = type == null ? null : (FrameworkElement)Activator.CreateInstance(type);
            if (element != null)
            {
                Fill(element, x, root, dataContext);
            }
            return element;
        }

        // An attribute sets a property, or adds the root's handler of that name to an event; {Binding P} reads P of the data context.
        private static void Fill(object target, XElement x, object root, object dataContext)
        {
            foreach (XAttribute a in x.Attributes().Where(a => a.Name.Namespace == XNamespace.None || a.Name == X + "Name"))
            {
                // A binding is read once, when the element is built. Unlike a Silverlight binding,
                // it never follows later changes to the property. Other markup extensions, which
                // start with "{", are skipped below.
                string value = a.Value.StartsWith("{Binding ") ? dataContext.GetType().GetProperty(a.Value[9..^1].Trim()).GetValue(dataContext)?.ToString() : a.Value;
                EventInfo ev = target.GetType().GetEvent(a.Name.LocalName);
                PropertyInfo property = target.GetType().GetProperty(a.Name.LocalName);
                if (ev != null)
                {
                    ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, root, value));
                }
                else if (property != null && property.CanWrite && value != null && !value.StartsWith("{"))
                {
                    property.SetValue(target, FromText(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                }
            }
            foreach (XElement child in x.Elements())
            {
                if (child.Name.LocalName.EndsWith(".ItemTemplate"))
                {
                    ((Controls.ListBox)target).ItemTemplate = new DataTemplate { Content = child.Elements().First().Elements().First(), Root = root };
                }
                else if (!child.Name.LocalName.Contains('.') && Build(child, root, dataContext) is FrameworkElement element)
                {
                    element.Parent = (FrameworkElement)target;
                    element.Parent.Add(element);
                }
            }
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(Thickness))
            {
                double[] n = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                return new Thickness(n[0], n[1], n[2], n[3]);
            }
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type == typeof(object) ? typeof(string) : type, CultureInfo.InvariantCulture);
        }
    }

    // A ListBox row's XAML and the page whose handlers it names
    public class DataTemplate
    {
        internal XElement Content;
        internal object Root;
    }

    public class FrameworkElement
    {
        public string Name { get; set; }
        public FrameworkElement Parent { get; internal set; }
        public Thickness Margin { get; set; }
        public Visibility Visibility { get; set; }

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<RoutedEventArgs> LostFocus;

        public virtual IEnumerable<FrameworkElement> Kids => Enumerable.Empty<FrameworkElement>();

        internal virtual void Add(FrameworkElement child) { }

        public object FindName(string name) => Name == name ? this : Kids.Select(k => k.FindName(name)).FirstOrDefault(found => found != null);

        public virtual void RaiseTap() => Tap?.Invoke(this, new GestureEventArgs());
        public void RaiseDoubleTap() => DoubleTap?.Invoke(this, new GestureEventArgs());
        public void RaiseLostFocus() => LostFocus?.Invoke(this, new RoutedEventArgs());
    }

    public struct Thickness
    {
        /// <summary>
        /// All four values are dropped, unlike the real Thickness, which keeps Left, Top, Right and
        /// Bottom.
        /// </summary>
        public Thickness(double left, double top, double right, double bottom) { }
    }

    public enum Visibility { Visible, Collapsed }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel }

    public class RoutedEventArgs : EventArgs { }

    // On the console: an OK/Cancel box reads the next input line, "ok" or "cancel".
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            bool ask = button == MessageBoxButton.OKCancel;
            Console.WriteLine("[" + caption + "] " + messageBoxText + (ask ? " (ok/cancel)" : ""));
            // No dialog appears: an OK/Cancel box takes one console line, and anything but "ok",
            // end of input included, gives Cancel. An OK-only box returns OK at once.
            return !ask || Console.ReadLine()?.Trim().ToLower() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Controls
{
    public class Panel : FrameworkElement
    {
        public List<FrameworkElement> Children { get; } = new List<FrameworkElement>();
        public override IEnumerable<FrameworkElement> Kids => Children;
        internal override void Add(FrameworkElement child) => Children.Add(child);
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class TextBox : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class ContentControl : FrameworkElement
    {
        public object Content { get; set; }
        public override IEnumerable<FrameworkElement> Kids => Content is FrameworkElement element ? new[] { element } : base.Kids;
        internal override void Add(FrameworkElement child) => Content = child;
    }

    public class Button : Primitives.ButtonBase { }

    public class HyperlinkButton : Primitives.ButtonBase
    {
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }

        public override void RaiseTap()
        {
            base.RaiseTap();
            if (NavigateUri != null)
            {
                Console.WriteLine("[browser] open " + NavigateUri + " (" + TargetName + ")");
            }
        }
    }

    // Each item is a row built from ItemTemplate, again when ItemsSource is set again or changes.
    public class ListBox : FrameworkElement
    {
        private IEnumerable _ItemsSource;
        private List<FrameworkElement> _Rows = new List<FrameworkElement>();
        private int _SelectedIndex = -1;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public DataTemplate ItemTemplate { get; set; }
        public override IEnumerable<FrameworkElement> Kids => _Rows;

        public IEnumerable ItemsSource
        {
            get { return _ItemsSource; }
            set
            {
                if (_ItemsSource is INotifyCollectionChanged before)
                {
                    before.CollectionChanged -= Refill;
                }
                if ((_ItemsSource = value) is INotifyCollectionChanged now)
                {
                    now.CollectionChanged += Refill;
                }
                Refill(null, null);
            }
        }

        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            // The event is raised on every set, even for the same index and with no range check.
            // The real ListBox raises SelectionChanged only when the selection changes.
            set { _SelectedIndex = value; SelectionChanged?.Invoke(this, new SelectionChangedEventArgs()); }
        }

        private void Refill(object sender, NotifyCollectionChangedEventArgs e)
        {
            _SelectedIndex = -1;
            _Rows = _ItemsSource.Cast<object>().Select(item => Application.Build(ItemTemplate.Content, ItemTemplate.Root, item)).ToList();
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;

        public override void RaiseTap()
        {
            base.RaiseTap();
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content) { Content = content; }
        public object Content { get; }
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _Frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { _Frame = frame; }
        public bool Navigate(Uri source) => _Frame.Navigate(source);
    }
}
