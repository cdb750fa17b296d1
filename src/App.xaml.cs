using System.Windows;
using Microsoft.Phone.Controls;

namespace IxraVo
{
    public partial class App : Application
    {
        /// <summary>
        /// The root frame of the phone application; the phone navigates it to the start page.
        /// </summary>
        public static PhoneApplicationFrame RootFrame { get; private set; }

        // Constructor
        public App()
        {
            InitializeComponent();

            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
        }
    }
}
