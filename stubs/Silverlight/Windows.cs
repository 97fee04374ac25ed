// Silverlight stand-in: the runtime's application model, its one UI thread and the plug-in host,
// with only the members that the control and its XAML use. Message boxes, file dialogs and calls
// into the page read standard input and write standard output.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs { }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher => Dispatcher.UI;
    }

    public static class MessageBox
    {
        /// <summary>
        /// Unlike Silverlight's MessageBox.Show, which blocks on a modal box until the user closes
        /// it, this stub shows no box and does not wait; the text only becomes a "message: " line.
        /// </summary>
        public static void Show(string messageBoxText) => SilverlightHost.Say("message: " + messageBoxText);
    }

    public class FrameworkElement
    {
        internal readonly List<FrameworkElement> Children = new List<FrameworkElement>();
        internal Dictionary<string, object> Names = new Dictionary<string, object>();
        public Dispatcher Dispatcher => Dispatcher.UI;
        public Visibility Visibility { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Handlers can attach to this event, but nothing in this stub raises it, whereas
        /// Silverlight raises it when the right mouse button is pressed.
        /// </summary>
        public event EventHandler<Input.MouseButtonEventArgs> MouseRightButtonDown;
        public object FindName(string name) => Names.GetValueOrDefault(name);
    }

    public class Application
    {
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        public Application() => Current = this;
        public static Application Current { get; private set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public FrameworkElement RootVisual { get; set; }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void Start(IDictionary<string, string> initParams)
        {
            Host.InitParams = initParams;
            Startup?.Invoke(this, new StartupEventArgs { InitParams = initParams });
        }

        internal void Close() => Exit?.Invoke(this, EventArgs.Empty);

        internal bool Report(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = e };
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        // What the SDK's generated InitializeComponent calls: builds the component from its XAML,
        // embedded in the component's assembly under the path that follows "component/".
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var path = resourceLocator.OriginalString;
            using var xaml = component.GetType().Assembly.GetManifestResourceStream(path.Substring(path.IndexOf("component/") + 10));
            var names = new Dictionary<string, object>();
            Build(component, XElement.Load(xaml), component, names);
            if (component is FrameworkElement root) root.Names = names;
        }

        static void Build(object target, XElement xaml, object component, Dictionary<string, object> names)
        {
            var type = target.GetType();
            foreach (var a in xaml.Attributes())
            {
                if (a.Name == Xaml + "Name") names[a.Value] = target;
                else if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None) continue;
                else if (type.GetEvent(a.Name.LocalName) is EventInfo e)
                    e.AddEventHandler(target, Delegate.CreateDelegate(e.EventHandlerType, component, a.Value));
                else
                {
                    var p = type.GetProperty(a.Name.LocalName);
                    p.SetValue(target, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, a.Value)
                        : Convert.ChangeType(a.Value, p.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            foreach (var x in xaml.Elements())
            {
                var child = (FrameworkElement)Activator.CreateInstance(typeof(Grid).Assembly.GetType("System.Windows.Controls." + x.Name.LocalName));
                ((FrameworkElement)target).Children.Add(child);
                Build(child, x, component, names);
            }
        }
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Threading
{
    // The one UI thread: runs what is begun on it in order, and is its SynchronizationContext.
    public sealed class Dispatcher : SynchronizationContext
    {
        internal static readonly Dispatcher UI = new Dispatcher();
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        Dispatcher() => new Thread(Run) { IsBackground = true, Name = "UI" }.Start();

        /// <summary>
        /// Unlike Silverlight's BeginInvoke, which returns a DispatcherOperation, this returns
        /// nothing; the action is only queued, and the single UI thread runs it in order.
        /// </summary>
        public void BeginInvoke(Action a) => queue.Add(a);

        public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var a in queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e) when (Application.Current?.Report(e) == true) { }
            }
        }
    }
}

namespace System.Windows.Interop
{
    // The plug-in: its init params for the application, and the host's side, which the example and the tests use.
    public class SilverlightHost
    {
        public IDictionary<string, string> InitParams { get; internal set; }

        // Each message box and call into the page, as written to standard output.
        public static readonly BlockingCollection<string> Said = new BlockingCollection<string>();

        internal static void Say(string line)
        {
            Console.WriteLine(line);
            Said.Add(line);
        }

        public static T Run<T>(Func<T> f)
        {
            T result = default;
            using var done = new ManualResetEventSlim();
            Dispatcher.UI.BeginInvoke(() => { try { result = f(); } finally { done.Set(); } });
            done.Wait();
            return result;
        }

        public static void Load<T>(string address, IDictionary<string, string> initParams) where T : Application, new()
        {
            while (Said.TryTake(out _)) { }
            Browser.HtmlPage.Document = new Browser.HtmlDocument { DocumentUri = new Uri(address) };
            Run(() => { new T().Start(initParams); return 0; });
        }

        public static void Close() => Run(() => { Application.Current.Close(); return 0; });

        public static bool Click(string caption) => Run(() =>
        {
            var button = Visible(Application.Current.RootVisual).OfType<Button>().FirstOrDefault(b => Equals(b.Content, caption));
            button?.OnClick();
            return button != null;
        });

        public static object Call(string scriptKey, string member, params object[] args) => Run(() =>
        {
            var o = Browser.HtmlPage.Scriptable[scriptKey];
            var m = o.GetType().GetMethod(member);
            if (m?.GetCustomAttribute<Browser.ScriptableMemberAttribute>() == null) throw new MissingMethodException(scriptKey, member);
            return m.Invoke(o, args);
        });

        // Each visible button's caption in brackets, then the visible text.
        public static string Shown() => Run(() => string.Join(" ", Visible(Application.Current.RootVisual)
            .Select(e => e is Button b ? "[" + b.Content + "]" : (e as TextBlock)?.Text).Where(s => s != null)));

        static IEnumerable<FrameworkElement> Visible(FrameworkElement e) =>
            e.Visibility == Visibility.Visible ? e.Children.SelectMany(Visible).Prepend(e) : Enumerable.Empty<FrameworkElement>();

        internal static string AskFile()
        {
            Console.Write("file: ");
            var path = Console.ReadLine();
            return string.IsNullOrEmpty(path) ? null : path;
        }
    }
}
