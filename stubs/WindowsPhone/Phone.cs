/*
 * Stand-in for the phone's parts that the app uses: frame and pages, the toolkit's ToggleSwitch, the
 * tasks (they print what the phone would open), and the GPS, which reports PHONE_LOCATION=lat,long.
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
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
    }

    // Navigate creates X.xaml's x:Class; GoBack from the first page, or Close, leaves the app (null Content).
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

        public void GoBack() => Show(_BackStack.Count > 0 ? _BackStack.Pop() : null);

        public void Close() => Show(null);

        private void Show(PhoneApplicationPage page)
        {
            (Content as PhoneApplicationPage)?.OnNavigatedFrom(new NavigationEventArgs(page));
            Content = page;
            page?.OnNavigatedTo(new NavigationEventArgs(page));
        }
    }

    public class Pivot : Panel { }

    public class PivotItem : ContentControl { }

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
        /// <summary>
        /// Show prints the number and name instead of opening the phone's call dialog.
        /// </summary>
        public void Show() => Console.WriteLine("[phone] call " + PhoneNumber + " (" + DisplayName + ")");
    }

    public class LabeledMapLocation
    {
        public LabeledMapLocation(string label, GeoCoordinate location) { Label = label; Location = location; }
        public string Label { get; set; }
        public GeoCoordinate Location { get; set; }
    }

    public class BingMapsDirectionsTask
    {
        public LabeledMapLocation Start { get; set; }
        public LabeledMapLocation End { get; set; }
        public void Show() => Console.WriteLine("[maps] directions from " + Start.Label + " (" + Start.Location + ") to " + End.Label + " (" + End.Location + ")");
    }
}

namespace Microsoft.Phone.Shell
{
    public static class SystemTray { }
}

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public override string ToString() => String.Format(CultureInfo.InvariantCulture, "{0}, {1}", Latitude, Longitude);
    }

    public class GeoPosition<T>
    {
        public T Location { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }
        public GeoPosition<T> Position { get; }
    }

    public class GeoCoordinateWatcher
    {
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public void Start()
        {
            // The real watcher reports positions from the device, later and repeatedly. This one
            // raises PositionChanged at most once, synchronously inside Start, and only when
            // PHONE_LOCATION holds two invariant numbers such as 47.674,-122.121.
            double[] fix = (Environment.GetEnvironmentVariable("PHONE_LOCATION") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (fix.Length == 2)
            {
                PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(new GeoPosition<GeoCoordinate> { Location = new GeoCoordinate(fix[0], fix[1]) }));
            }
        }

        /// <summary>
        /// Stop does nothing here, where the real watcher ends its updates; this stub sends none
        /// after Start returns.
        /// </summary>
        public void Stop() { }
    }
}
