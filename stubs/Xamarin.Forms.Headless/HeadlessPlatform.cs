// Stand-in for the Android head of Xamarin.Forms (renderers and device), without drawing: a UI loop, the
// platform services, pages marked platform-enabled with Appearing/Disappearing on navigation, alerts, action
// sheets and prompts kept for the driver, and Rg popups shown on top of the page.
// Init() before `new App()`; Launch() runs the lifecycle; UiLoop is the single UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace Xamarin.Forms.Headless
{
    /// <summary>The UI thread: a FIFO of actions plus Device.StartTimer timers on a clock the driver can advance.</summary>
    public sealed class UiLoop : SynchronizationContext
    {
        readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        readonly AutoResetEvent _wake = new AutoResetEvent(false);
        readonly List<(TimeSpan due, TimeSpan every, Func<bool> cb)> _timers = new List<(TimeSpan, TimeSpan, Func<bool>)>();
        readonly System.Diagnostics.Stopwatch _wall = System.Diagnostics.Stopwatch.StartNew();
        TimeSpan _skipped;                                   // time added by Advance()
        public readonly Thread Thread = Thread.CurrentThread;
        public readonly List<Exception> Errors = new List<Exception>();
        public bool RealTime = true;                         // false: timers move only with Advance()
        public TimeSpan Now => _skipped + (RealTime ? _wall.Elapsed : TimeSpan.Zero);

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Enqueue(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;
        public void Enqueue(Action a) { _queue.Enqueue(a); _wake.Set(); }
        public void AddTimer(TimeSpan every, Func<bool> cb)
        {
            if (every < TimeSpan.FromMilliseconds(1)) every = TimeSpan.FromMilliseconds(1);   // a 0 ms timer must not spin RunPending
            lock (_timers) _timers.Add((Now + every, every, cb));
            _wake.Set();
        }

        /// <summary>Runs queued actions and the timers due now until none is left; returns how many ran.</summary>
        public int RunPending()
        {
            int n = 0;
            var now = Now;
            while (true)
            {
                if (++n > 100000) throw new InvalidOperationException("UI loop does not settle (an action keeps re-posting itself)");
                if (_queue.TryDequeue(out var a)) { Run(a); continue; }
                (TimeSpan due, TimeSpan every, Func<bool> cb) t;
                lock (_timers)
                {
                    int i = _timers.FindIndex(x => x.due <= now);
                    if (i < 0) return n - 1;
                    t = _timers[i]; _timers.RemoveAt(i);
                }
                Run(() => { if (t.cb()) AddTimer(t.every, t.cb); });
            }
        }

        /// <summary>Moves the clock forward, firing timers in due order (virtual time).</summary>
        public void Advance(TimeSpan by)
        {
            var end = Now + by;
            while (true)
            {
                RunPending();
                TimeSpan next;
                lock (_timers) next = _timers.Count == 0 ? TimeSpan.MaxValue : _timers.Min(x => x.due);
                if (next > end) break;
                if (next > Now) _skipped += next - Now;
            }
            if (end > Now) _skipped += end - Now;
            RunPending();
        }

        /// <summary>Pumps (waiting on real time for background threads) until cond() or timeout.</summary>
        public bool RunUntil(Func<bool> cond, int timeoutMs = 5000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                RunPending();
                if (cond()) return true;
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                _wake.WaitOne(10);
            }
        }

        void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Errors.Add(e); Console.Error.WriteLine("[ui] unhandled: " + e); }
        }
    }

    sealed class HeadlessServices : IPlatformServices
    {
        readonly UiLoop _loop;
        public HeadlessServices(UiLoop loop, string platform) { _loop = loop; RuntimePlatform = platform; }
        public readonly List<Uri> OpenedUris = new List<Uri>();
        public bool QuitRequested;
        public bool IsInvokeRequired => Thread.CurrentThread != _loop.Thread;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform { get; }
        public void BeginInvokeOnMainThread(Action action) => _loop.Enqueue(action);
        public Ticker CreateTicker() => new InstantTicker(_loop);
        public Assembly[] GetAssemblies()   // scanned once by DependencyService for [assembly: Dependency]
        {
            foreach (var n in Assembly.GetEntryAssembly()?.GetReferencedAssemblies() ?? new AssemblyName[0])
                try { Assembly.Load(n); } catch (Exception) { }
            return AppDomain.CurrentDomain.GetAssemblies();
        }
        public string GetHash(string input) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => GetHash(input);
        public double GetNamedSize(NamedSize size, Type t, bool old) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 16, NamedSize.Large => 20,
            NamedSize.Header => 24, NamedSize.Title => 22, NamedSize.Subtitle => 18, NamedSize.Caption => 12, _ => 14,
        };
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken ct) => Task.FromResult<Stream>(new MemoryStream());
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("headless: no image cache");
        public void OpenUriAction(Uri uri) => OpenedUris.Add(uri);
        public void StartTimer(TimeSpan interval, Func<bool> callback) => _loop.AddTimer(interval, callback);
        public void QuitApplication() => QuitRequested = true;
        public SizeRequest GetNativeSize(VisualElement view, double w, double h) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>SystemEnabled=false: Tweener/FadeTo/TranslateTo finish at once.</summary>
    sealed class InstantTicker : Ticker
    {
        readonly UiLoop _loop;
        public InstantTicker(UiLoop loop) => _loop = loop;
        public override bool SystemEnabled => false;
        protected override void EnableTimer() => _loop.Enqueue(SendFinish);
        protected override void DisableTimer() { }
    }

    sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    public sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties store; static so it survives a second `new App()` in the same process.</summary>
    public sealed class MemoryDeserializer : IDeserializer
    {
        public static Dictionary<string, object> Saved = new Dictionary<string, object>();
        public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(Saved));
        public Task SerializePropertiesAsync(IDictionary<string, object> p) { Saved = new Dictionary<string, object>(p); return Task.CompletedTask; }
    }

    public static class HeadlessForms
    {
        public static UiLoop Loop { get; private set; }
        internal static HeadlessServices Services;
        public static readonly List<AlertArguments> Alerts = new List<AlertArguments>();         // pending: call SetResult
        public static readonly List<ActionSheetArguments> Sheets = new List<ActionSheetArguments>();
        public static readonly List<PromptArguments> Prompts = new List<PromptArguments>();
        public static bool Busy;
        public static readonly List<string> Notices = new List<string>();     // local notifications shown by the device
        public static readonly List<string> Warnings = new List<string>();     // Forms' own Log.Warning (binding errors...)
        static readonly object Subscriber = new object();
        static readonly LogListener Logger = new DelegateLogListener((cat, msg) => Warnings.Add(cat + ": " + msg));

        /// <summary>Call on the thread that will be the UI thread, before `new App()`. May be called again (next test).</summary>
        public static UiLoop Init(string runtimePlatform = Device.Android)
        {
            Loop = new UiLoop();
            SynchronizationContext.SetSynchronizationContext(Loop);          // await resumes on the UI thread
            Device.PlatformServices = Services = new HeadlessServices(Loop, runtimePlatform);
            Ticker.SetDefault(null);                                          // drop a ticker bound to an older loop
            Device.Info = new HeadlessDeviceInfo();                           // ListView/AbsoluteLayout measure, orientation
            Device.SetIdiom(TargetIdiom.Phone);                               // else FlyoutPage.OnAppearing reads Device.Info
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();   // Application() needs it
            DependencyService.Register<IDeserializer, MemoryDeserializer>();           // SavePropertiesAsync needs it
            Alerts.Clear(); Sheets.Clear(); Prompts.Clear(); Warnings.Clear(); Notices.Clear();
            if (!Log.Listeners.Contains(Logger)) Log.Listeners.Add(Logger);
            // What the Android PopupManager subscribes to; answer with args.SetResult(...).
            Listen<AlertArguments>(Page.AlertSignalName, Alerts.Add);
            Listen<ActionSheetArguments>(Page.ActionSheetSignalName, Sheets.Add);
            Listen<PromptArguments>(Page.PromptSignalName, Prompts.Add);
            Listen<bool>(Page.BusySetSignalName, b => Busy = b);
            return Loop;
        }

        static void Listen<TArgs>(string signal, Action<TArgs> onSignal)
        {
            MessagingCenter.Unsubscribe<Page, TArgs>(Subscriber, signal);
            MessagingCenter.Subscribe<Page, TArgs>(Subscriber, signal, (page, args) => onSignal(args));
        }

        /// <summary>What a device does after LoadApplication: pages become "rendered", OnStart, first Appearing.</summary>
        public static T Launch<T>(Func<T> create) where T : Application
        {
            var app = create();                                   // Application ctor sets Application.Current
            app.DescendantAdded += (s, e) => Attach(e.Element);
            app.PropertyChanging += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Hide(app.MainPage); };
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) { AttachTree(app.MainPage); Show(app.MainPage); } };
            app.ModalPushing += (s, e) => AttachTree(e.Modal);
            app.ModalPushed += (s, e) => { Hide(Below(app, e.Modal)); Show(e.Modal); };
            app.ModalPopped += (s, e) => { Hide(e.Modal); Show(app.NavigationProxy.ModalStack.LastOrDefault() ?? app.MainPage); };
            var popups = PopupNavigation.Instance;
            popups.Pushing -= OnPopupPushing; popups.Pushing += OnPopupPushing;
            popups.Pushed -= OnPopupPushed; popups.Pushed += OnPopupPushed;
            popups.Popped -= OnPopupPopped; popups.Popped += OnPopupPopped;
            AttachTree(app.MainPage);
            app.SendStart();
            Show(app.MainPage);
            Loop.RunPending();
            return app;
        }

        // Rg popups lie over the current page: the page stays visible underneath, so it gets no Disappearing.
        static void OnPopupPushing(object sender, Rg.Plugins.Popup.Events.PopupNavigationEventArgs e) => AttachTree(e.Page);
        static void OnPopupPushed(object sender, Rg.Plugins.Popup.Events.PopupNavigationEventArgs e) => e.Page.SendAppearing();
        static void OnPopupPopped(object sender, Rg.Plugins.Popup.Events.PopupNavigationEventArgs e) => e.Page.SendDisappearing();

        static Page Below(Application app, Page modal)
        {
            var stack = app.NavigationProxy.ModalStack;
            int i = stack.ToList().IndexOf(modal);
            return i > 0 ? stack[i - 1] : app.MainPage;
        }

        static void AttachTree(Element e)
        {
            if (e == null) return;
            Attach(e);
            foreach (var c in ((IElementController)e).LogicalChildren.ToList()) AttachTree(c);
        }

        // A renderer would exist now: mark pages platform-enabled (flushes queued DisplayAlert) and wire appearing.
        static void Attach(Element e)
        {
            if (!(e is Page p) || p.IsPlatformEnabled) return;
            p.IsPlatformEnabled = true;
            if (p is NavigationPage nav)
            {
                // Android order: push = new Appearing then old Disappearing; pop = old Disappearing then new Appearing.
                nav.Pushed += (s, a) => { var st = nav.Pages.ToList(); a.Page.SendAppearing(); if (st.Count > 1) st[st.Count - 2].SendDisappearing(); };
                nav.Popped += (s, a) => { a.Page.SendDisappearing(); nav.CurrentPage.SendAppearing(); };
                nav.PoppedToRoot += (s, a) => { foreach (var x in ((PoppedToRootEventArgs)a).PoppedPages) x.SendDisappearing(); nav.CurrentPage.SendAppearing(); };
            }
            if (p is FlyoutPage fp)
            {
                fp.PropertyChanging += (s, a) => { if (a.PropertyName == nameof(FlyoutPage.Detail)) fp.Detail?.SendDisappearing(); };
                fp.PropertyChanged += (s, a) => { if (a.PropertyName == nameof(FlyoutPage.Detail)) fp.Detail.SendAppearing(); };
            }
        }

        // Page.SendAppearing cascades into NavigationPage/TabbedPage.CurrentPage, but not into FlyoutPage children.
        static void Show(Page p)
        {
            p?.SendAppearing();
            if (p is FlyoutPage f) { f.Flyout?.SendAppearing(); f.Detail?.SendAppearing(); }
        }

        static void Hide(Page p)
        {
            if (p is FlyoutPage f) { f.Flyout?.SendDisappearing(); f.Detail?.SendDisappearing(); }
            p?.SendDisappearing();
        }
    }
}
