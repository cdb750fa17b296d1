/*
 * Keeps a poker session's player list on a Windows Phone page: each player has an ID, a name and
 * bought, owe and total amounts, and the page shows the sum of all totals as the pot. One shared
 * panel handles both adding and renaming players; in edit mode, the edited player's ID is stored
 * at the end of btnAdd.Name after a ';'. When a row's amount box loses focus, its values are
 * copied back into the matching PlayerInfo and the pot is recomputed. The list is loaded from an
 * isolated-storage text file when the page is shown and rewritten when the app is left, one
 * "ID;Name;Bought;Owe;Total" line per player.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Input;


namespace IxraVo
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Static, but each MainPage constructor replaces it with a new empty collection, so only
        /// the current page's list is live.
        /// </summary>
        public static ObservableCollection<PlayerInfo> _PlayerInfoItems;
        /// <summary>
        /// Last ID handed out; new players get _PlayerCount + 1. The constructor does not reset it,
        /// so only Reset and loading from the file set it.
        /// </summary>
        public static int _PlayerCount;
        /// <summary>
        /// Name of the isolated-storage file written by OnNavigatedFrom and read by OnNavigatedTo.
        /// </summary>
        public String _AppFileName = "PokerTime.txt";
        private IsolatedStorageFile _MyIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();

        // Constructor
        public MainPage()
        {
            _PlayerInfoItems = new ObservableCollection<PlayerInfo>();
            InitializeComponent();
            // Runs after InitializeComponent because it sets named elements that only exist once
            // the XAML is loaded.
            ShowHideAddPanel(false);
            txtbLocServiceText.Text = "Tap to allow this app to use location services (currently used by the Bing Maps).\r\n\r\nYour location info will not be saved.";
        }
        

        private void btnAddPlayer_Click(object sender, RoutedEventArgs e)
        {
            // Puts the panel in add mode: clearing a ";ID" suffix left on btnAdd.Name by an
            // earlier edit stops btnAdd_Click from treating the next submit as an edit of that
            // player.
            txtAddPlayer.Text = String.Empty;
            btnAdd.Content = "Add";
            btnAdd.Name = "btnAdd";
            ShowHideAddPanel(true);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrWhiteSpace(txtAddPlayer.Text))
            {
                MessageBox.Show("Please enter Player Name", "Error", MessageBoxButton.OK);
                ShowHideAddPanel(true);
                return;
            }
            else
            {
                // Case-insensitive duplicate check. The player whose ID ends btnAdd.Name is
                // skipped, so renaming a player to a new casing of their own name is allowed. For
                // example, with Name "btnAdd;3", player 3 is ignored.
                var existingPlayer = _PlayerInfoItems.Where(p => String.Equals(p.Name.ToLower(), txtAddPlayer.Text, StringComparison.OrdinalIgnoreCase) && !btnAdd.Name.EndsWith(";" + p.ID)).FirstOrDefault();
                if (existingPlayer != null && !String.IsNullOrWhiteSpace(existingPlayer.Name))
                {
                    MessageBox.Show("Player Name already exists, please try again.", "Error", MessageBoxButton.OK);
                    ShowHideAddPanel(true);
                    return;
                }
            }

            // Normalises the name to an initial capital: for input "aLICE" this line gives "lice",
            // and the next line prepends "A" to make "Alice". Input is known to be non-empty
            // because whitespace-only text was rejected above.
            string playerName = txtAddPlayer.Text.ToLower().Substring(1);

            playerName = txtAddPlayer.Text.ToLower().ElementAt(0).ToString().ToUpper() + playerName;

            Button btn = sender as Button;
            // The button's caption chooses the branch: "Add" creates a player, and anything else
            // ("Edit") renames the player whose ID follows the last ';' in the button's name.
            if (btn.Content.Equals("Add"))
            {
                // The incremented counter becomes the new player's ID string, so IDs rise in the
                // order players are added.
                _PlayerCount++;
                _PlayerInfoItems.Add(new PlayerInfo(_PlayerCount.ToString(), playerName, 0, 0, 0));
                txtbTotalPot.Text = "Total Pot : " + Convert.ToString(_PlayerInfoItems.Select(p => p.Total).Sum());
            }
            else
            {
                // Takes the text after the last ';', so "btnAdd;3" gives "3" even if more than one
                // ";ID" has been appended.
                String indexID = btn.Name.Substring(btn.Name.LastIndexOf(";") + 1);
                PlayerInfo _Player = _PlayerInfoItems.Where(p => String.Equals(p.ID, indexID)).FirstOrDefault();
                // Name's setter raises PropertyChanged, which updates the bound list row without
                // rebinding.
                _Player.Name = playerName;
            }

            ShowHideAddPanel(false);
            lstPlayerInfo.ItemsSource = _PlayerInfoItems;
        }

        private void txtb_Name_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            TextBlock txtb = sender as TextBlock;
            // The tapped name sits in the same Grid as the row's hidden ID block, so FindName on
            // that grid finds this row's ID.
            Grid _gridItem = txtb.Parent as Grid;
            TextBlock _ind_ID = _gridItem.FindName("txtb_ID") as TextBlock;
            ShowHideAddPanel(true);

            txtAddPlayer.Text = txtb.Text;
            btnAdd.Content = "Edit";
            // Appends the ID rather than replacing the name; btnAdd_Click and the duplicate check
            // both read only the part after the last ';'.
            btnAdd.Name = btnAdd.Name + ";" + _ind_ID.Text;
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            txtAddPlayer.Text = String.Empty;
            ShowHideAddPanel(false);
        }

        /// <summary>
        /// Text that is empty or not a whole number counts as 0, so "20" bought with "abc" owed
        /// shows a total of 20. The sum goes into the row's total box, and CalculateTotalPot then
        /// stores all three values on the player.
        /// </summary>
        private void txt_Bought_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtb = sender as TextBox;
            String sBought = txtb.Text;
            Grid _gridItem = txtb.Parent as Grid;
            String sOwe = (_gridItem.FindName("txt_Owe") as TextBox).Text;
            TextBox txtTotal = _gridItem.FindName("txt_Total") as TextBox;

            int iRes1 = Int32.TryParse(sBought, out int iBought) ? iBought : 0;
            int iRes2 = Int32.TryParse(sOwe, out int iOwe) ? iOwe : 0;
            int iTotal = iRes1 + iRes2;

            txtTotal.Text = iTotal.ToString();
            CalculateTotalPot(_gridItem);
        }

        /// <summary>
        /// Same as txt_Bought_LostFocus, but starting from the owe box; both handlers must stay in
        /// step so either box updates the total.
        /// </summary>
        private void txt_Owe_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtb = sender as TextBox;
            String sOwe = txtb.Text;
            Grid _gridItem = txtb.Parent as Grid;
            String sBought = (_gridItem.FindName("txt_Bought") as TextBox).Text;
            TextBox txtTotal = _gridItem.FindName("txt_Total") as TextBox;
            int iRes1 = Int32.TryParse(sBought, out int iBought) ? iBought : 0;
            int iRes2 = Int32.TryParse(sOwe, out int iOwe) ? iOwe : 0;
            int iTotal = iRes1 + iRes2;

            txtTotal.Text = iTotal.ToString();
            CalculateTotalPot(_gridItem);
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list nothing is asked or deleted. After a confirmed reset, IDs start
            // again from 1.
            if (_PlayerInfoItems.Count > 0)
            {
                MessageBoxResult mRes = MessageBox.Show("Are you sure you want to reset the Player Info List.", "Warning", MessageBoxButton.OKCancel);
                if (mRes == MessageBoxResult.OK)
                {
                    _PlayerCount = 0;
                    _PlayerInfoItems.Clear();
                    lstPlayerInfo.ItemsSource = _PlayerInfoItems;
                    txtbTotalPot.Text = "Total Pot :";
                    // Removes the saved file, but OnNavigatedFrom still writes a fresh file from
                    // the now-empty list when the app is left.
                    DeleteIsolatedStorage();
                }
            }

        }

        private void btnNearMe_Click(object sender, RoutedEventArgs e)
        {
            // If the toggle cannot be found, neither block below runs and the button does nothing.
            ToggleSwitch _togLocService = pivot.FindName("toggle") as ToggleSwitch;

            if (_togLocService != null)
            {
                if (_togLocService.IsChecked.HasValue)
                {
                    // An unchecked switch needs consent first; on OK it is switched on and
                    // navigation happens. Either answer returns, so the second block only handles
                    // a switch that was already on.
                    if (_togLocService.IsChecked == false)
                    {
                        String strMess = "Poker Time needs to know your location in order to work correctly. Your location info will not be saved.\r\nDo you wish to give it permission to use your location?";
                        MessageBoxResult _mbRes = MessageBox.Show(strMess, "Allow access to location?", MessageBoxButton.OKCancel);

                        if (_mbRes == MessageBoxResult.OK)
                        {
                            _togLocService.Content = "On";
                            _togLocService.IsChecked = true;
                            this.NavigationService.Navigate(new Uri("/NearMe.xaml", UriKind.Relative));
                        }
                        return;
                    }
                }
            }
            if (_togLocService != null)
            {
                if (_togLocService.IsChecked.HasValue)
                {
                    if (_togLocService.IsChecked == true)
                    {
                        this.NavigationService.Navigate(new Uri("/NearMe.xaml", UriKind.Relative));
                    }
                }
            }

        }

        private void DeleteIsolatedStorage()
        {
            // Checks first so that a reset with no saved file does not try to delete a missing
            // file.
            if (_MyIsolatedStorage.FileExists(_AppFileName))
            {
                _MyIsolatedStorage.DeleteFile(_AppFileName);
            }
        }

        private void ShowHideAddPanel(Boolean Flag)
        {
            // Showing the panel moves the player list down to a top margin of 190 to make room for
            // it; hiding it moves the list back to 120 and shows the Add Player button again.
            if (Flag == true)
            {
                grdAddPlayer.Margin = new Thickness(12, 0, 12, 0);

                grdPlayerList.Margin = new Thickness(17, 190, 14, 0);
                btnAddPlayer.Visibility = Visibility.Collapsed;
                grdAddPlayer.Visibility = Visibility.Visible;
            }
            else
            {
                grdAddPlayer.Margin = new Thickness(12, 0, 12, 0);

                grdPlayerList.Margin = new Thickness(17, 120, 14, 0);
                btnAddPlayer.Visibility = Visibility.Visible;
                grdAddPlayer.Visibility = Visibility.Collapsed;
            }

        }

        private void CalculateTotalPot(Grid GridItem)
        {
            TextBlock txtName = GridItem.FindName("txtb_Name") as TextBlock;

            // The row is matched to its player by name, ignoring case and surrounding spaces; this
            // works because btnAdd_Click stops two players having the same name.
            PlayerInfo _Player = _PlayerInfoItems.Where(p => String.Equals(p.Name, txtName.Text.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (_Player != null)
            {
                // Bought, Owe and Total do not raise PropertyChanged, so these assignments update
                // the stored data without redrawing the row. Any number typed into the total box
                // is copied as is, and Convert.ToInt32 throws FormatException if that text is not
                // a number.
                _Player.Bought = Int32.TryParse((GridItem.FindName("txt_Bought") as TextBox).Text, out int iBought) ? iBought : 0;
                _Player.Owe = Int32.TryParse((GridItem.FindName("txt_Owe") as TextBox).Text, out int iOwe) ? iOwe : 0;
                _Player.Total = Convert.ToInt32(!String.IsNullOrWhiteSpace((GridItem.FindName("txt_Total") as TextBox).Text) ? (GridItem.FindName("txt_Total") as TextBox).Text : "0");

                txtbTotalPot.Text = "Total Pot : " + Convert.ToString(_PlayerInfoItems.Select(p => p.Total).Sum());
            }
        }


        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (_MyIsolatedStorage.FileExists(_AppFileName))
            {
                // Open the file.
                StreamReader _StreamReader = new StreamReader(new IsolatedStorageFileStream(_AppFileName, FileMode.Open, _MyIsolatedStorage));

                // Read the entire file and then close it.
                string strFileContents = _StreamReader.ReadToEnd();
                _StreamReader.Close();

                // Blank lines are dropped, and every remaining line is one player record.
                string[] records = strFileContents.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                Int32 iCount = 0;

                if (records != null && records.Length > 0)
                {
                    // The list is cleared only when the file has records, so an empty file leaves
                    // the current list as it is.
                    _PlayerInfoItems.Clear();
                    foreach (String record in records)
                    {
                        String[] rec = record.Split(';');
                        // Lines with fewer than five fields are skipped. The first field is the ID
                        // and the last three are the amounts; the fields in between are joined
                        // back, so a name containing ';' survives. For "2;Bo;b;10;5;15", the name
                        // is "Bo;b", and bought, owe and total are 10, 5 and 15.
                        if (rec.Length >= 5)
                        {
                            PlayerInfo Cl_PlayerInfo = new PlayerInfo();
                            Cl_PlayerInfo.ID = rec[0];
                            Cl_PlayerInfo.Name = String.Join(";", rec, 1, rec.Length - 4);
                            Cl_PlayerInfo.Bought = Convert.ToInt32(rec[rec.Length - 3]);
                            Cl_PlayerInfo.Owe = Convert.ToInt32(rec[rec.Length - 2]);
                            Cl_PlayerInfo.Total = Convert.ToInt32(rec[rec.Length - 1]);
                            _PlayerInfoItems.Add(Cl_PlayerInfo);

                            // Records are saved in list order and IDs rise in that order, so the
                            // last valid record's ID restores the counter, and new players
                            // continue from it.
                            iCount = Convert.ToInt32(rec[0]);
                        }
                    }

                    _PlayerCount = iCount;
                    lstPlayerInfo.ItemsSource = _PlayerInfoItems;
                    txtbTotalPot.Text = "Total Pot : " + Convert.ToString(_PlayerInfoItems.Select(p => p.Total).Sum());
                }
            }

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // NavigationEventArgs.Content is null when the navigation has no page content, as when
            // leaving the app, so going to NearMe.xaml does not save the list here.
            if(e.Content==null)
            {
                    // The old file is deleted first because FileMode.OpenOrCreate does not
                    // truncate, so a shorter list would otherwise leave old bytes at the end of
                    // the file.
                    DeleteIsolatedStorage();

                    StreamWriter writer = new StreamWriter(new IsolatedStorageFileStream(_AppFileName, FileMode.OpenOrCreate, _MyIsolatedStorage));

                    foreach (PlayerInfo Player in _PlayerInfoItems)
                    {
                        // Writes fields in the order OnNavigatedTo reads them: ID first, then the
                        // name, then the three amounts.
                        writer.WriteLine(Player.ID + ";" + Player.Name + ";" + Player.Bought + ";" + Player.Owe + ";" + Player.Total);
                    }
                    writer.Close();
            }
            
            base.OnNavigatedFrom(e);
        }

        private void toggle_Click(object sender, RoutedEventArgs e)
        {
            ToggleSwitch _toggle = sender as ToggleSwitch;

            // A null IsChecked falls through and labels the switch "Off".
            if (_toggle.IsChecked.HasValue)
            {
                if (_toggle.IsChecked == true)
                {
                    _toggle.Content = "On";
                    return;
                }
            }

            _toggle.Content = "Off";
        }

        [DataContract]
        public class PlayerInfo : INotifyPropertyChanged
        {
            private String _Name;

            public event PropertyChangedEventHandler PropertyChanged;

            public PlayerInfo()
            {

            }

            public PlayerInfo(String cID, String cdName, int iBought, int iOwe, int iTotal)
            {
                this.ID = cID;
                this.Name = cdName;
                this.Bought = iBought;
                this.Owe = iOwe;
                this.Total = iTotal;
            }

            [DataMember]
            public String Name
            {
                get
                {
                    return _Name;
                }
                set
                {
                    _Name = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                    }
                }
            }

            [DataMember]
            public String ID { get; set; }

            [DataMember]
            public int Bought { get; set; }

            [DataMember]
            public int Owe { get; set; }

            [DataMember]
            public int Total { get; set; }
        }
    }
}
