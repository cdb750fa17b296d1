/*
 * The phone's part of the stand-in phone, no more: it opens the app at its manifest's start page,
 * takes taps and text from standard input and prints the screen. It runs the app on a UI thread of
 * its own (this SynchronizationContext), pumped after each command until the app's web requests
 * have answered. PHONE_PROXY=http://127.0.0.1:PORT is the phone's web proxy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

public class Phone : SynchronizationContext
{
    private readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
    private int _Pending;

    public PhoneApplicationFrame Frame { get; private set; }

    public static void Main()
    {
        Phone phone = new Phone();
        phone.Start();
        Console.Write(phone.Screen());
        string line;
        while (phone.Frame.Content != null && (line = Console.ReadLine()) != null)
        {
            try
            {
                phone.Do(line);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
            }
            Console.Write(phone.Screen());
        }
        phone.Frame.Close();
    }

    public override void Post(SendOrPostCallback d, object state) => _Queue.Add(() => d(state));

    public override void OperationStarted() => Interlocked.Increment(ref _Pending);

    public override void OperationCompleted() => Interlocked.Decrement(ref _Pending);

    public void Start()
    {
        SetSynchronizationContext(this);
        string proxy = Environment.GetEnvironmentVariable("PHONE_PROXY");
        WebRequest.DefaultWebProxy = String.IsNullOrEmpty(proxy) ? null : new WebProxy(proxy);
        Application app = new IxraVo.App();
        XElement task = XDocument.Load(app.GetType().Assembly.GetManifestResourceStream("WMAppManifest.xml")).Descendants("DefaultTask").First();
        Frame = (PhoneApplicationFrame)app.RootVisual;
        Frame.Navigate(new Uri("/" + task.Attribute("NavigationPage").Value, UriKind.Relative));
        Pump();
    }

    /// <summary>tap X, doubletap X, type X TEXT, select X N, back, quit; X is a name or a shown text, X:N its N-th match.</summary>
    public void Do(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "tap": Find(rest).RaiseTap(); break;
            case "doubletap": Find(rest).RaiseDoubleTap(); break;
            case "type":
                string[] target = rest.Split(' ', 2);
                TextBox box = (TextBox)Find(target[0]);
                box.Text = target.Length > 1 ? target[1] : "";
                box.RaiseLostFocus();
                break;
            case "select":
                int space = rest.LastIndexOf(' ');
                ((ListBox)Find(rest.Substring(0, space))).SelectedIndex = int.Parse(rest.Substring(space + 1)) - 1;
                break;
            case "back": Frame.GoBack(); break;
            case "quit": Frame.Close(); break;
            default: Console.WriteLine("commands: tap X, doubletap X, type X TEXT, select X N, back, quit"); break;
        }
        Pump();
    }

    /// <summary>The current page's visible elements with their names and texts, indented by nesting.</summary>
    public string Screen()
    {
        StringBuilder screen = new StringBuilder("== " + (Frame.Content?.GetType().Name ?? "the app is closed") + " ==\n");
        foreach ((FrameworkElement element, int depth) in Visible(Frame, -1).Where(v => v.Element.Name != null || Text(v.Element) != null))
        {
            screen.Append(new string(' ', 2 * depth) + element.Name + (Text(element) != null ? " [" + Text(element) + "]" : "") + "\n");
        }
        return screen.ToString();
    }

    public FrameworkElement Find(string name)
    {
        int n = 1;
        int colon = name.LastIndexOf(':');
        if (colon > 0 && int.TryParse(name.Substring(colon + 1), out n))
        {
            name = name.Substring(0, colon);
        }
        return Visible(Frame, -1).Select(v => v.Element).Where(e => e.Name == name || Text(e) == name).ElementAtOrDefault(Math.Max(n, 1) - 1)
            ?? throw new ArgumentException("nothing on the screen is named or reads '" + name + "'");
    }

    private static string Text(FrameworkElement element)
    {
        return element switch
        {
            TextBlock block => block.Text,
            TextBox box => box.Text,
            ContentControl control => control.Content as string,
            _ => null,
        };
    }

    private static IEnumerable<(FrameworkElement Element, int Depth)> Visible(FrameworkElement element, int depth)
    {
        if (element.Visibility == Visibility.Collapsed)
        {
            return Enumerable.Empty<(FrameworkElement, int)>();
        }
        return element.Kids.SelectMany(kid => Visible(kid, depth + 1)).Prepend((element, depth));
    }

    private void Pump()
    {
        while (_Pending > 0 || _Queue.Count > 0)
        {
            if (_Queue.TryTake(out Action work, 50))
            {
                work();
            }
        }
    }
}
