/*
 * Stand-in for the phone's own parts that the app uses: the page frame and navigation
 * (Microsoft.Phone.Controls, with the toolkit's ToggleSwitch), the tasks, which print what the phone
 * would open (Microsoft.Phone.Tasks), the system tray (Microsoft.Phone.Shell) and the GPS
 * (System.Device.Location), which reports PHONE_LOCATION=lat,long after Start and nothing when it is unset.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; } = new NavigationContext();

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }
    }

    /// <summary>Creates the page class of "/X.xaml?k=v" (X.xaml's x:Class) and keeps the pages gone back to.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> _BackStack = new Stack<PhoneApplicationPage>();

        public bool Navigate(Uri source)
        {
            string[] parts = source.OriginalString.TrimStart('/').Split('?');
            Assembly app = Application.Current.GetType().Assembly;
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(app.GetType((string)Application.Read(app, parts[0]).Attribute(Application.X + "Class")));
            page.NavigationService = new NavigationService(this);
            foreach (string[] pair in parts.Skip(1).SelectMany(query => query.Split('&')).Select(p => p.Split('=')))
            {
                page.NavigationContext.QueryString[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1]);
            }
            if (Content is PhoneApplicationPage current)
            {
                _BackStack.Push(current);
            }
            Show(page);
            return true;
        }

        /// <summary>From the first page, leaves the app.</summary>
        public void GoBack()
        {
            Show(_BackStack.Count > 0 ? _BackStack.Pop() : null);
        }

        /// <summary>Leaves the app: the page gets OnNavigatedFrom with null Content, as on the phone.</summary>
        public void Close()
        {
            Show(null);
        }

        private void Show(PhoneApplicationPage page)
        {
            (Content as PhoneApplicationPage)?.OnNavigatedFrom(new NavigationEventArgs(page));
            Content = page;
            page?.OnNavigatedTo(new NavigationEventArgs(page));
        }
    }

    public class Pivot : FrameworkElement
    {
        public List<FrameworkElement> Items { get; } = new List<FrameworkElement>();

        public override IEnumerable<FrameworkElement> Kids => Items;

        internal override void Add(FrameworkElement child)
        {
            Items.Add(child);
        }
    }

    public class PivotItem : ContentControl
    {
    }

    /// <summary>The toolkit's switch: a tap flips IsChecked, then Click.</summary>
    public class ToggleSwitch : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;

        public bool? IsChecked { get; set; } = false;

        public override void RaiseTap()
        {
            base.RaiseTap();
            IsChecked = IsChecked != true;
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class PhoneCallTask
    {
        public string PhoneNumber { get; set; }
        public string DisplayName { get; set; }

        public void Show()
        {
            Console.WriteLine("[phone] call " + PhoneNumber + " (" + DisplayName + ")");
        }
    }

    public class LabeledMapLocation
    {
        public LabeledMapLocation(string label, GeoCoordinate location)
        {
            Label = label;
            Location = location;
        }

        public string Label { get; set; }
        public GeoCoordinate Location { get; set; }
    }

    public class BingMapsDirectionsTask
    {
        public LabeledMapLocation Start { get; set; }
        public LabeledMapLocation End { get; set; }

        public void Show()
        {
            Console.WriteLine("[maps] directions from " + Start.Label + " (" + Start.Location + ") to " + End.Label + " (" + End.Location + ")");
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public static class SystemTray
    {
    }
}

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public override string ToString()
        {
            return Latitude.ToString(CultureInfo.InvariantCulture) + ", " + Longitude.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class GeoPosition<T>
    {
        public T Location { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; }
    }

    public class GeoCoordinateWatcher
    {
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public void Start()
        {
            string fix = Environment.GetEnvironmentVariable("PHONE_LOCATION");
            if (!String.IsNullOrEmpty(fix))
            {
                double[] p = fix.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(new GeoPosition<GeoCoordinate> { Location = new GeoCoordinate(p[0], p[1]) }));
            }
        }

        public void Stop()
        {
        }
    }
}
