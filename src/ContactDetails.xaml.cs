/*
 * Shows the details of one search result chosen by its unique id and lets the user call it or get
 * driving directions to it. OnNavigatedTo reads the "queryID" value from the navigation query
 * string into _QueryValue, finds the matching PhonebookResult in the shared NearMe.resultXml and
 * fills the text blocks and link. The two tap handlers rely on that order: the call handler reuses
 * the filled text blocks, and the directions handler searches the same XML again with the stored
 * id to read coordinates.
 */
using System;
using System.Device.Location;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using System.Linq;

namespace IxraVo
{
    public partial class ContactDetails : PhoneApplicationPage
    {
        /// <summary>
        /// Id of the displayed result, kept after navigation so the directions handler can find the
        /// same XML element.
        /// </summary>
        private string _QueryValue;

        public ContactDetails()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _QueryValue = string.Empty;

            // When "queryID" is absent, TryGetValue leaves _QueryValue null and the page stays
            // blank.
            NavigationContext.QueryString.TryGetValue("queryID", out _QueryValue);
            if(_QueryValue != null)
            {
                // Each optional child element becomes null when absent rather than throwing, so
                // partial results still display.
                var data = from query in NearMe.resultXml.Descendants(NearMe.web2 + "PhonebookResult")
                           where query.Element(NearMe.web2 + "UniqueId").Value == _QueryValue
                           select new
                           {
                               Title = query.Elements(NearMe.web2 + "Title").Any() ? query.Element(NearMe.web2 + "Title").Value : null,
                               Address = query.Elements(NearMe.web2 + "Address").Any() ? query.Element(NearMe.web2 + "Address").Value : null,
                               City = query.Elements(NearMe.web2 + "City").Any() ? query.Element(NearMe.web2 + "City").Value : null,
                               State = query.Elements(NearMe.web2 + "StateOrProvince").Any() ? query.Element(NearMe.web2 + "StateOrProvince").Value : null,
                               Country = query.Elements(NearMe.web2 + "CountryOrRegion").Any() ? query.Element(NearMe.web2 + "CountryOrRegion").Value : null,
                               PostalCode = query.Elements(NearMe.web2 + "PostalCode").Any() ? query.Element(NearMe.web2 + "PostalCode").Value : null,
                               PhoneNo = query.Elements(NearMe.web2 + "PhoneNumber").Any() ? query.Element(NearMe.web2 + "PhoneNumber").Value : null,
                               UserRating = query.Elements(NearMe.web2 + "UserRating").Any() ? query.Element(NearMe.web2 + "UserRating").Value : null,
                               BingURL = query.Elements(NearMe.web2 + "DisplayUrl").Any() ? query.Element(NearMe.web2 + "DisplayUrl").Value : null,
                           };
                // Only the first result with a matching id is used; with no match the result is
                // null and nothing is filled in.
                var result = data.FirstOrDefault();
                if (result != null)
                {
                    txtbRestaurant.Text = result.Title;
                    // Null parts concatenate as empty text, so a result without a City gives "12
                    // Main St, , WA, 98052, US".
                    txtbAddress.Text = result.Address + ", " + result.City + ", " + result.State + ", " + result.PostalCode + ", " + result.Country;
                    txtbPhone.Text = result.PhoneNo;
                    txtbUserRating.Text = result.UserRating;
                    if (result.BingURL != null)
                    {
                        hypBingURL.NavigateUri = new Uri(result.BingURL);
                        // "_blank" makes the link open outside this page.
                        hypBingURL.TargetName = "_blank";
                    }
                }
            }
        }

        /// <summary>
        /// Uses the number and venue name already shown on the page, so it depends on OnNavigatedTo
        /// having filled them.
        /// </summary>
        private void txtbPhone_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            PhoneCallTask phoneCallTask = new PhoneCallTask();
            phoneCallTask.PhoneNumber = txtbPhone.Text;
            phoneCallTask.DisplayName = txtbRestaurant.Text;
            phoneCallTask.Show();
        }

        private void txtbDirections_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var data = from query in NearMe.resultXml.Descendants(NearMe.web2 + "PhonebookResult")
                       where query.Element(NearMe.web2 + "UniqueId").Value == _QueryValue
                       select new
                       {
                           // A missing latitude or longitude becomes 0.
                           Latitude = query.Elements(NearMe.web2 + "Latitude").Any() ? Convert.ToDouble(query.Element(NearMe.web2 + "Latitude").Value, CultureInfo.InvariantCulture) : 0,
                           Longitude = query.Elements(NearMe.web2 + "Longitude").Any() ? Convert.ToDouble(query.Element(NearMe.web2 + "Longitude").Value, CultureInfo.InvariantCulture) : 0,
                       };
            var coordinates = data.FirstOrDefault();

            // A 0 coordinate counts as missing, so directions open only when both values were
            // found.
            if (coordinates != null && coordinates.Latitude != 0 && coordinates.Longitude != 0)
            {
                BingMapsDirectionsTask bingMapsDirectionsTask = new BingMapsDirectionsTask();

                // The start point is read from NearMe.Latitude and NearMe.Longitude at tap time,
                // not when the page opened.
                LabeledMapLocation myLocation = new LabeledMapLocation("my location", new GeoCoordinate(NearMe.Latitude, NearMe.Longitude));
                // The destination is labelled with the address text shown on the page.
                LabeledMapLocation destLocation = new LabeledMapLocation(txtbAddress.Text, new GeoCoordinate(coordinates.Latitude, coordinates.Longitude));

                //Starting point is the phone's current location
                bingMapsDirectionsTask.Start = myLocation;

                //End point is restaurant's current location
                bingMapsDirectionsTask.End = destLocation;

                bingMapsDirectionsTask.Show();
            }
        }
    }
}
