/*
 * Lists the poker venues near the phone. OnNavigatedTo starts the location watcher; the first
 * position is kept in Latitude and Longitude (where ContactDetails starts its directions), the
 * watcher stops and the Bing API 2.0 Phonebook search is sent. Its response is kept in resultXml,
 * which ContactDetails searches by UniqueId, and each result's title and address are listed.
 */
using System;
using System.Device.Location;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace IxraVo
{
    public partial class NearMe : PhoneApplicationPage
    {
        // Placeholder for the AppId that Bing issued to this app.
        private const string BingAppId = "YOUR-BING-APPID";

        public static XDocument resultXml;
        public static XNamespace web2 = "http://schemas.microsoft.com/LiveSearch/2008/04/XML/phonebook";
        public static double Latitude;
        public static double Longitude;

        private GeoCoordinateWatcher _Watcher;

        public NearMe()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _Watcher = new GeoCoordinateWatcher();
            _Watcher.PositionChanged += _Watcher_PositionChanged;
            _Watcher.Start();
        }

        private void _Watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            Latitude = e.Position.Location.Latitude;
            Longitude = e.Position.Location.Longitude;
            _Watcher.Stop();

            WebClient _Client = new WebClient();
            _Client.DownloadStringCompleted += _Client_DownloadStringCompleted;
            _Client.DownloadStringAsync(new Uri(String.Format(CultureInfo.InvariantCulture,
                "http://api.bing.net/xml.aspx?AppId={0}&Version=2.2&Market=en-US&Query=poker&Sources=Phonebook&Latitude={1}&Longitude={2}",
                BingAppId, Latitude, Longitude)));
        }

        private void _Client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Without an answer the list stays empty.
            if (e.Error == null)
            {
                resultXml = XDocument.Parse(e.Result);
                lstResults.ItemsSource = from query in resultXml.Descendants(web2 + "PhonebookResult")
                                         select new { Title = (string)query.Element(web2 + "Title"), Address = (string)query.Element(web2 + "Address") };
            }
        }

        // The rows stand in the order of the results.
        private void lstResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstResults.SelectedIndex >= 0)
            {
                XElement result = resultXml.Descendants(web2 + "PhonebookResult").ElementAt(lstResults.SelectedIndex);
                NavigationService.Navigate(new Uri("/ContactDetails.xaml?queryID=" + result.Element(web2 + "UniqueId").Value, UriKind.Relative));
            }
        }
    }
}
