// One test a job: App started as the phone starts it and driven through
// the phone's part (example/), the Bing stand-in on a free port as the phone's proxy.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using IxraVo;
using Xunit;

/// <summary>
/// xunit builds a new instance for each test, so each test gets a fresh phone and an empty store.
/// </summary>
public class Jobs
{
    /// <summary>
    /// Turns the location setting on, opens NearMe and selects the second result, which lands on
    /// the River Card Club details page.
    /// </summary>
    private const string RiverCardClub = "tap toggle\ntap near me\nselect lstResults 2\n";
    private readonly StringWriter _Console = new StringWriter();
    /// <summary>
    /// PokerTime.txt in this store is where players outlive a restart, as the reset and restore
    /// tests check.
    /// </summary>
    private readonly IsolatedStorageFile _Store = IsolatedStorageFile.GetUserStoreForApplication();
    private Phone _Phone;

    /// <summary>
    /// This runs once for all tests. It walks up from the output folder to the one holding the
    /// server script and starts the script with port 0. The server is killed when the test process
    /// exits.
    /// </summary>
    static Jobs()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(dir + "/stubs/bing/server.py"))
        {
            dir = Path.GetDirectoryName(dir);
        }
        Process bing = Process.Start(new ProcessStartInfo("python3", dir + "/stubs/bing/server.py 0") { RedirectStandardOutput = true, RedirectStandardError = true });
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => bing.Kill();
        // ReadLine waits for the server's first line; taking the text after the last colon gives
        // the port, e.g. "...:8123" gives 8123.
        Environment.SetEnvironmentVariable("PHONE_PROXY", "http://127.0.0.1:" + bing.StandardOutput.ReadLine().Split(':').Last());
        // This is the same fix the directions test expects as "my location (47.674, -122.121)".
        Environment.SetEnvironmentVariable("PHONE_LOCATION", "47.674,-122.121");
    }

    public Jobs()
    {
        Console.SetOut(_Console);
        _Store.DeleteFile("PokerTime.txt");
        Restart();
    }

    // A new start of the app: a new process on the phone.
    private void Restart()
    {
        // The field is static, so it outlives the old Phone. Zeroing it makes the new start act
        // like a new process.
        MainPage._PlayerCount = 0;
        _Phone = new Phone();
        _Phone.Start();
    }

    // What the phone printed for the commands, OK/Cancel boxes answered from answers, then the screen.
    private string Do(string commands, string answers = "")
    {
        // Each OK/Cancel box reads one line from answers, and once they run out it gets Cancel.
        Console.SetIn(new StringReader(answers));
        SynchronizationContext.SetSynchronizationContext(_Phone);   // xunit sets its own for the test method
        // A trailing newline leaves an empty last command, which Phone.Do treats as a pump with no
        // action.
        foreach (string line in commands.Split('\n'))
        {
            _Phone.Do(line);
        }
        string printed = _Console.ToString();
        _Console.GetStringBuilder().Clear();
        return printed + _Phone.Screen();
    }

    /// <summary>
    /// Each name takes three commands: open the form, type the name, tap Add. Add("alice", "bob")
    /// gives six.
    /// </summary>
    private static string Add(params string[] names) => String.Concat(names.Select(name => "tap add player\ntype txtAddPlayer " + name + "\ntap Add\n"));

    [Fact]
    public void StartShowsMainPage()
    {
        string screen = Do("");
        Assert.StartsWith("== MainPage ==\n", screen);
        Assert.Contains("lstPlayerInfo\ntxtbTotalPot [Total Pot :]", screen);
        Assert.Contains("toggle [Off]", screen);
    }

    [Fact]
    public void AddListsTheNameCapitalisedOnceWithTheNextId()
    {
        Assert.Contains("[Error] Please enter Player Name", Do("tap add player\ntap Add"));
        string screen = Do("tap Cancel\n" + Add("alice", "bOB", "ALICE"));
        Assert.Contains("[Error] Player Name already exists, please try again.", screen);
        Assert.Contains("txtb_ID [1]\ntxtb_Name [Alice]\ntxt_Bought [0]\ntxt_Owe [0]\ntxt_Total [0]\ntxtb_ID [2]\ntxtb_Name [Bob]\ntxt_Bought [0]\ntxt_Owe [0]\ntxt_Total [0]\ntxtbTotalPot [Total Pot : 0]", screen);
    }

    [Fact]
    public void DoubleTapRenames()
    {
        // "doubletap Alice" finds the row's name text, and the form opens with that name and an
        // Edit button.
        Assert.Contains("txtAddPlayer [Alice]\nbtnAdd;1 [Edit]", Do(Add("alice", "bob") + "doubletap Alice"));
        Assert.Contains("txtb_ID [1]\ntxtb_Name [Alicia]", Do("type txtAddPlayer alicia\ntap Edit"));
    }

    [Fact]
    public void CancelAddsNothing()
    {
        string screen = Do("tap add player\ntype txtAddPlayer alice\ntap Cancel");
        Assert.Contains("btnAddPlayer [add player]", screen);
        Assert.DoesNotContain("txtb_Name", screen);
    }

    [Fact]
    public void AmountsSetTheRowTotalAndThePot()
    {
        // txt_Owe:2 is the second row's box. Alice's row shows 50+20=70, and the pot shows
        // 50+20+30=100.
        string screen = Do(Add("alice", "bob") + "type txt_Bought 50\ntype txt_Owe 20\ntype txt_Owe:2 30");
        Assert.Contains("txtb_Name [Alice]\ntxt_Bought [50]\ntxt_Owe [20]\ntxt_Total [70]", screen);
        Assert.Contains("Total Pot : 100", screen);
        // The expected pot of 20 is only Alice's owe, so neither "5x" nor "3.5" adds to it.
        Assert.Contains("Total Pot : 20", Do("type txt_Bought 5x\ntype txt_Owe:2 3.5"));
    }

    [Fact]
    public void ResetClearsOnlyAfterOk()
    {
        // Quitting and restarting means reset acts on a list that was restored from the store.
        Do(Add("alice") + "quit");
        Restart();
        Assert.Contains("txtb_Name [Alice]", Do("tap reset", "cancel"));
        Assert.Contains("lstPlayerInfo\ntxtbTotalPot [Total Pot :]", Do("tap reset", "ok"));
        Assert.False(_Store.FileExists("PokerTime.txt"));
        Assert.Contains("txtb_ID [1]", Do(Add("bob")));
    }

    [Fact]
    public void LeavingSavesAndTheNextStartRestores()
    {
        Do(Add("alice", "bob") + "type txt_Owe:2 20\nquit");
        Restart();
        string screen = Do(Add("carol"));
        Assert.Contains("txtb_ID [2]\ntxtb_Name [Bob]\ntxt_Bought [0]\ntxt_Owe [20]\ntxt_Total [20]\ntxtb_ID [3]\ntxtb_Name [Carol]", screen);
        Assert.Contains("Total Pot : 20", screen);
    }

    [Fact]
    public void ToggleContentFollowsIt()
    {
        Assert.Contains("toggle [On]", Do("tap toggle"));
        Assert.Contains("toggle [Off]", Do("tap toggle"));
    }

    [Fact]
    public void NearMeAsksWhileTheSettingIsOff()
    {
        Assert.Contains("[Allow access to location?]", Do("tap near me", "cancel"));
        Assert.Contains("== NearMe ==", Do("tap near me", "ok"));
        // StartsWith shows nothing was printed before the screen, so after OK no box asks again.
        Assert.StartsWith("== NearMe ==", Do("back\ntap near me"));
    }

    [Fact]
    public void SearchListsPokerVenuesNearTheFixNearestFirst()
    {
        Assert.EndsWith("lstResults\n [Lucky Seven Poker Room]\n [12 Main St]\n [River Card Club]\n [800 River Rd]\n [Eastside Poker House]\n [455 Bellevue Way NE]\n", Do("tap toggle\ntap near me"));
        Assert.Contains("txtbRestaurant [River Card Club]", Do("select lstResults 2"));
    }

    [Fact]
    public void DetailsShowTheResultWithoutItsCity()
    {
        Assert.Contains("txtbAddress [800 River Rd, , WA, 98052, US]\ntxtbDirections [directions]\ntxtbPhone [425-555-0123]\ntxtbUserRating [3.5]", Do(RiverCardClub));
    }

    [Fact]
    public void CallStartsWithTheNumberAndTheVenue()
    {
        Assert.Contains("[phone] call 425-555-0123 (River Card Club)", Do(RiverCardClub + "tap txtbPhone"));
    }

    [Fact]
    public void DirectionsFromTheFixToTheVenueOnlyWithItsCoordinates()
    {
        // This culture writes 47,674. The expected points show the fix and the coordinates are
        // formatted invariantly all the way through.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Assert.Contains("[maps] directions from my location (47.674, -122.121) to 800 River Rd, , WA, 98052, US (47.69, -122.1)", Do(RiverCardClub + "tap directions"));
        // A single result without coordinates replaces the search answer, and its page is opened
        // directly by UniqueId.
        NearMe.resultXml = XDocument.Parse("<PhonebookResult xmlns='" + NearMe.web2 + "'><Title>Unmapped Club</Title><UniqueId>PB9</UniqueId></PhonebookResult>");
        _Phone.Frame.Navigate(new Uri("/ContactDetails.xaml?queryID=PB9", UriKind.Relative));
        string screen = Do("tap directions");
        Assert.Contains("[Unmapped Club]", screen);
        Assert.DoesNotContain("[maps]", screen);
    }

    [Fact]
    public void MoreInfoOpensTheDisplayUrl()
    {
        Assert.Contains("[browser] open http://rivercard.example.com/ (_blank)", Do(RiverCardClub + "tap more info"));
    }
}
