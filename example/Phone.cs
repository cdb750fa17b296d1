/*
 * The phone's part: opens the app at its manifest's start page, takes commands from standard input and
 * prints the screen. It is the app's UI thread, pumped until web requests have answered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

/// <summary>
/// A SynchronizationContext that runs nothing on its own. Posted callbacks wait in _Queue until Do
/// drains it on the caller's thread, and OperationStarted/Completed keep a count of async work
/// still in flight in _Pending.
/// </summary>
public class Phone : SynchronizationContext
{
    private readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
    /// <summary>
    /// Other threads may change this, so it is only changed through Interlocked. The pump in Do
    /// reads it without a lock.
    /// </summary>
    private int _Pending;

    public PhoneApplicationFrame Frame { get; private set; }

    public static void Main()
    {
        Phone phone = new Phone();
        phone.Start();
        // The first pass runs the empty command, so the start screen prints before any input is
        // read. The loop ends at end of input, when ReadLine gives null, or once the frame holds
        // no page.
        for (string line = ""; line != null && phone.Frame.Content != null; line = Console.ReadLine())
        {
            try
            {
                phone.Do(line);
            }
            catch (Exception e)
            {
                // A failing command only prints its message, and the session goes on.
                Console.WriteLine(e.Message);
            }
            Console.Write(phone.Screen());
        }
        // Closing here gives a page that is still shown its OnNavigatedFrom when input runs out.
        phone.Frame.Close();
    }

    /// <summary>
    /// Nothing runs at once: the callback waits in the queue until Do pumps it on its own thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => _Queue.Add(() => d(state));
    public override void OperationStarted() => Interlocked.Increment(ref _Pending);
    public override void OperationCompleted() => Interlocked.Decrement(ref _Pending);

    public void Start()
    {
        // This must happen before the app is built. WebClient's async calls go through
        // AsyncOperationManager, which captures the current context, counts the operation through
        // it and posts the completion back here.
        SetSynchronizationContext(this);
        string proxy = Environment.GetEnvironmentVariable("PHONE_PROXY");
        // An unset or empty variable means no proxy; otherwise every WebRequest goes through the
        // given address.
        WebRequest.DefaultWebProxy = String.IsNullOrEmpty(proxy) ? null : new WebProxy(proxy);
        Application app = new IxraVo.App();
        XElement task = XDocument.Load(app.GetType().Assembly.GetManifestResourceStream("WMAppManifest.xml")).Descendants("DefaultTask").First();
        Frame = (PhoneApplicationFrame)app.RootVisual;
        Frame.Navigate(new Uri("/" + task.Attribute("NavigationPage").Value, UriKind.Relative));
        // No command runs; this only pumps work the start page queued while it was being shown.
        Do("");
    }

    /// <summary>tap X, doubletap X, type X TEXT, select X N, back, quit; X is a name or a shown text, X:N its N-th match.</summary>
    public void Do(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        // For type, X is the first word, so TEXT may hold spaces. For select, X is everything
        // before the last space ("select my list 2" gives "my list"). Every other command takes
        // the whole rest, so "tap add player" gives "add player".
        string x = words[0] == "type" ? rest.Split(' ')[0] : words[0] == "select" ? rest.Substring(0, Math.Max(rest.LastIndexOf(' '), 0)) : rest;
        // For example, "type txtAddPlayer bob smith" gives the arg "bob smith".
        string arg = rest.Substring(x.Length).Trim();
        // The lazy group leaves an optional ":N" to group 2, so "txt_Owe:2" gives the name
        // "txt_Owe" and N=2.
        Match name = Regex.Match(x, @"^(.*?)(?::(\d+))?$");
        // The search runs only for commands that call find. It matches a Name or a shown text in
        // the order Visible walks, and skips N-1 matches.
        Func<FrameworkElement> find = () => Visible(Frame).Where(e => e.Name == name.Groups[1].Value || Text(e) == name.Groups[1].Value)
            .Skip(name.Groups[2].Success ? int.Parse(name.Groups[2].Value) - 1 : 0).FirstOrDefault()
            ?? throw new ArgumentException("nothing on the screen is named or reads " + x);
        switch (words[0])
        {
            case "tap": find().RaiseTap(); break;
            case "doubletap": find().RaiseDoubleTap(); break;
            case "type": TextBox box = (TextBox)find(); box.Text = arg; box.RaiseLostFocus(); break;
            // N counts from 1, so "select lstResults 2" sets index 1.
            case "select": ((ListBox)find()).SelectedIndex = int.Parse(arg) - 1; break;
            case "back": Frame.GoBack(); break;
            case "quit": Frame.Close(); break;
            case "": break;
            default: throw new ArgumentException("commands: tap X, doubletap X, type X TEXT, select X N, back, quit");
        }
        // The command may have started requests, and work run here may post or start more. TryTake
        // waits at most 50 ms, so the loop rechecks _Pending while a request is still running.
        while (_Pending > 0 || _Queue.Count > 0)
        {
            if (_Queue.TryTake(out Action work, 50))
            {
                work();
            }
        }
    }

    public string Screen()
    {
        // The output is one line per visible element that has a name or a text, e.g. "toggle
        // [Off]", or " [12 Main St]" for an unnamed block.
        return "== " + (Frame.Content?.GetType().Name ?? "the app is closed") + " ==\n"
            + String.Concat(Visible(Frame).Where(e => e.Name != null || Text(e) != null).Select(e => e.Name + (Text(e) != null ? " [" + Text(e) + "]" : "") + "\n"));
    }

    /// <summary>
    /// A ContentControl counts only when its content is a string; content that is an element gives
    /// null.
    /// </summary>
    private static string Text(FrameworkElement element) => element switch
    {
        TextBlock block => block.Text,
        TextBox box => box.Text,
        ContentControl control => control.Content as string,
        _ => null,
    };

    private static IEnumerable<FrameworkElement> Visible(FrameworkElement element)
    {
        // The walk goes parent first, then its children in order. A collapsed element hides its
        // whole subtree.
        return element.Visibility == Visibility.Collapsed ? Enumerable.Empty<FrameworkElement>() : element.Kids.SelectMany(Visible).Prepend(element);
    }
}
