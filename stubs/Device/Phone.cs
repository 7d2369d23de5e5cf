// Stands in for Android and the phone: starts the app as Android does (MainApplication.OnCreate,
// then MainActivity with its intent), gives its window a plain handler, shows alerts and action
// sheets as the phone's dialogs (answered by typed commands), answers the permission dialogs as
// the device is set, and hands intents and pushes to the app's own Android classes.
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace ZennoRa.Phone;

/// <summary>A dialog the app shows and waits on.</summary>
public sealed class Dialog
{
    public string Kind;
    public string Title;
    public string Message;
    public List<string> Buttons = new();
    public Action<string> Answer;

    public override string ToString() =>
        $"{Kind}: {Title}{(string.IsNullOrEmpty(Message) ? "" : " - " + Message)} [{string.Join(" | ", Buttons.Where(b => b != null))}]";
}

public sealed class Phone
{
    public readonly UiThread Ui = new();
    public readonly List<Dialog> Dialogs = new();
    public readonly List<string> Log = new();
    public Window Window;
    public MainActivity Activity;
    public static PermissionStatus PermissionAnswer = PermissionStatus.Granted;
    private static int httpInFlight;

    /// <summary>Starts the app as Android does and waits until its first screen has settled.</summary>
    public void Start()
    {
        Ui.Error += e => Note("app error: " + e);
        TaskScheduler.UnobservedTaskException += (_, e) => { Note("task error: " + e.Exception.InnerException); e.SetObserved(); };
        // The app's own documents folder exists on a phone; .NET gives no path for a missing one.
        Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", "Documents"));
        TrackHttp();
        PatchPermissions();
        MicrosoftSignIn.Install(this);
        Essentials.Install();
        DispatcherProvider.SetCurrent(Ui);
        Ui.Invoke(() =>
        {
            var application = new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            Activity = new MainActivity { Intent = new Android.Content.Intent("android.intent.action.MAIN") };
            Activity.PerformCreate(null);
            var services = new PhoneServices(application.Services, this);
            var context = new MauiContext(services);
            // As on a phone, the application has a handler: elements not yet on a page find their animations through it.
            var appHandler = new PlainApplicationHandler();
            appHandler.SetMauiContext(context);
            application.Application.Handler = appHandler;
            Window = (Window)application.Application.CreateWindow(new ActivationState(context));
            var handler = new PlainWindowHandler();
            handler.SetMauiContext(context);
            Window.Handler = handler;
            var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window);
            alerts.GetType().GetMethod("Subscribe", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(alerts, null);
            Activity.PerformResume();
        });
        Settle();
        // The start page waits two seconds before it asks for the login.
        Thread.Sleep(2500);
        Settle();
    }

    /// <summary>Waits until the app is idle: no UI work, no request under way, no camera or gallery open and no busy indicator (but for one under a dialog).</summary>
    public void Settle(int maxMs = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(maxMs);
        do
        {
            Ui.Settle(300, Math.Max(100, (int)(end - DateTime.UtcNow).TotalMilliseconds));
            Ui.Invoke(() =>
            {
                Realize(Window?.Page);
                EnableAll(Window?.Page);
                ShowTopPage();
                ConnectMaps(TopPage(Window?.Page));
                Screen.Appear(TopPage(Window?.Page));
            });
        }
        while ((Volatile.Read(ref httpInFlight) > 0 || Volatile.Read(ref PhoneState.ScreensOpen) > 0 || Ui.Invoke(Busy)) && DateTime.UtcNow < end && SleepTrue(100));
        Ui.Settle(300, 3000);
    }

    /// <summary>The page shows a running busy indicator, and no dialog over it waits on the user.</summary>
    private bool Busy()
    {
        lock (Dialogs)
            if (Dialogs.Count > 0) return false;
        return Screen.Read(TopPage(Window?.Page)).Any(i => i.Element is ActivityIndicator);
    }

    private static bool SleepTrue(int ms)
    {
        Thread.Sleep(ms);
        return true;
    }

    /// <summary>Hands an intent to the running activity, as Android does for SEND/VIEW or a tile.</summary>
    public void NewIntent(Android.Content.Intent intent)
    {
        Ui.Invoke(() => Activity.PerformNewIntent(intent));
        Settle();
    }

    /// <summary>
    /// The home button and back to the app, as Android runs it: the activity pauses and stops
    /// (the window is stopped), then, after the time away, restarts (the window is resumed) and
    /// resumes.
    /// </summary>
    public void LeaveAndReturn(double secondsAway = 0)
    {
        IWindow window = Window;
        Ui.Invoke(() =>
        {
            Activity.PerformPause();
            window.Stopped();
        });
        Thread.Sleep(TimeSpan.FromSeconds(secondsAway));
        Ui.Invoke(() =>
        {
            window.Resumed();
            Activity.PerformResume();
        });
        Settle();
    }

    /// <summary>
    /// A push that came while the app was in the background: Firebase put it in the tray, and the
    /// user taps it, so Android brings the app back with the push's data as the intent's extras.
    /// </summary>
    public void TapNotification(IDictionary<string, string> data)
    {
        var intent = new Android.Content.Intent("android.intent.action.MAIN");
        foreach (var pair in data) intent.PutExtra(pair.Key, pair.Value);
        Ui.Invoke(() =>
        {
            IWindow window = Window;
            Activity.PerformPause();
            window.Stopped();
            Activity.PerformNewIntent(intent);
            window.Resumed();
            Activity.PerformResume();
        });
        Settle();
    }

    /// <summary>Hands a push message to the app's Firebase service, as Firebase does.</summary>
    public void Push(IDictionary<string, string> data)
    {
        Ui.Invoke(() =>
        {
            var bundle = new Android.OS.Bundle();
            foreach (var pair in data) bundle.PutString(pair.Key, pair.Value);
            new PushNotificationFirebaseMessagingService().OnMessageReceived(new Firebase.Messaging.RemoteMessage(bundle));
        });
        Settle();
    }

    /// <summary>The page the user sees: a modal on top, else the shell's or navigation page's current one.</summary>
    public Page CurrentPage => Ui.Invoke(() => TopPage(Window?.Page));

    internal static Page TopPage(Page page)
    {
        if (page == null) return null;
        var modals = page.Navigation.ModalStack;
        if (modals.Count > 0) return TopPage(modals[^1]);
        return page switch
        {
            Shell shell => TopPage(shell.CurrentPage),
            NavigationPage navigation => navigation.CurrentPage == navigation ? navigation : TopPage(navigation.CurrentPage),
            FlyoutPage flyout => TopPage(flyout.IsPresented ? flyout.Flyout : flyout.Detail),
            TabbedPage tabs => TopPage(tabs.CurrentPage),
            _ => page,
        };
    }

    public void Note(string line)
    {
        lock (Log) Log.Add(line);
        Console.WriteLine("[phone] " + line);
    }

    internal Task<T> ShowDialog<T>(Dialog dialog, Func<string, T> result)
    {
        var done = new TaskCompletionSource<T>();
        dialog.Answer = answer =>
        {
            lock (Dialogs) Dialogs.Remove(dialog);
            done.TrySetResult(result(answer));
        };
        lock (Dialogs) Dialogs.Add(dialog);
        Console.WriteLine("[phone] shows " + dialog);
        return done.Task;
    }

    /// <summary>A page queues its alerts until the platform has enabled it; the phone enables every shown element.</summary>
    private static readonly PropertyInfo IsPlatformEnabled =
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    private Page shownPage;

    /// <summary>The platform lays out the page that comes on top and tells it it appears (and the one before that it went away).</summary>
    private void ShowTopPage()
    {
        var top = TopPage(Window?.Page);
        if (top == shownPage) return;
        var before = shownPage;
        shownPage = top;
        before?.SendDisappearing();
        if (top == null) return;
        if (top.Width <= 0) top.Layout(new Rect(0, 0, ScreenWidth, ScreenHeight));
        top.SendAppearing();
    }

    /// <summary>The phone's screen in device-independent units (1080 x 2400 pixels at 2.625).</summary>
    public const double ScreenWidth = 411, ScreenHeight = 914;

    /// <summary>The shell shows its current content: the platform creates that page from its template.</summary>
    private static void Realize(Page page)
    {
        if (page is Shell shell && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
    }

    /// <summary>As the platform does for a shown map, gives each map on the page its handler and native map, and lays it out.</summary>
    private void ConnectMaps(Page page)
    {
        if (page == null) return;
        foreach (var map in ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Maps.Map>().Where(m => m.Handler == null).ToList())
        {
            var handler = new Microsoft.Maui.Maps.Handlers.MapHandler();
            handler.SetMauiContext(Window.Handler.MauiContext);
            map.Handler = handler;
            ((IView)map).Arrange(new Rect(0, 0, map.WidthRequest, map.HeightRequest));
        }
    }

    internal static void EnableAll(Element element)
    {
        if (element == null) return;
        if (element is VisualElement visual && !(bool)IsPlatformEnabled.GetValue(visual))
            IsPlatformEnabled.SetValue(visual, true);
        if (element is Page page)
            foreach (var modal in page.Navigation.ModalStack) EnableAll(modal);
        foreach (var child in ((IElementController)element).LogicalChildren.ToList()) EnableAll(child);
    }

    private static void TrackHttp()
    {
        DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name != "HttpHandlerDiagnosticListener") return;
            listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
            {
                if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref httpInFlight);
                else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref httpInFlight);
            }), (name, _, _) => name.StartsWith("System.Net.Http.HttpRequestOut"));
        }));
    }

    /// <summary>The permission dialog is the phone's: it answers as the device is set.</summary>
    private static void PatchPermissions()
    {
        var harmony = new Harmony("zennora.phone");
        var prefix = new HarmonyMethod(typeof(Phone).GetMethod(nameof(PermissionPrefix), BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var name in new[] { "CheckStatusAsync", "RequestAsync" })
            harmony.Patch(typeof(Permissions.BasePlatformPermission).GetMethod(name), prefix: prefix);
        // A picked or captured file opens from the phone's storage (the reference build throws).
        harmony.Patch(typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic),
            prefix: new HarmonyMethod(typeof(Phone).GetMethod(nameof(OpenReadPrefix), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    private static bool OpenReadPrefix(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    private static bool PermissionPrefix(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionAnswer);
        return false;
    }

    private sealed class Observer<T> : IObserver<T>
    {
        private readonly Action<T> next;

        public Observer(Action<T> next) => this.next = next;

        public void OnCompleted() { }

        public void OnError(Exception error) { }

        public void OnNext(T value) => next(value);
    }

    /// <summary>An application handler with no native application behind it.</summary>
    private sealed class PlainApplicationHandler : ApplicationHandler
    {
        protected override object CreatePlatformElement() => new object();
    }

    /// <summary>A window handler with no native window behind it.</summary>
    private sealed class PlainWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new object();
    }

    /// <summary>The app's services, plus the phone's dialogs under the keys MAUI asks for.</summary>
    private sealed class PhoneServices : IServiceProvider, IKeyedServiceProvider
    {
        private readonly IServiceProvider inner;
        private readonly Dictionary<string, object> dialogs;

        public PhoneServices(IServiceProvider inner, Phone phone)
        {
            this.inner = inner;
            dialogs = new Dictionary<string, object>
            {
                ["Microsoft.Maui.Controls.DisplayAlert"] = new Func<Page, AlertArguments, Task<bool>>(async (_, a) =>
                {
                    var answer = await phone.ShowDialog(new Dialog { Kind = "alert", Title = a.Title, Message = a.Message, Buttons = { a.Accept, a.Cancel } }, s => s);
                    var accepted = a.Accept != null && answer == a.Accept;
                    return accepted;
                }),
                ["Microsoft.Maui.Controls.DisplayActionSheet"] = new Func<Page, ActionSheetArguments, Task<string>>(async (_, a) =>
                {
                    var dialog = new Dialog { Kind = "choose", Title = a.Title };
                    dialog.Buttons.AddRange(a.Buttons ?? Enumerable.Empty<string>());
                    if (a.Destruction != null) dialog.Buttons.Add(a.Destruction);
                    if (a.Cancel != null) dialog.Buttons.Add(a.Cancel);
                    var answer = await phone.ShowDialog(dialog, s => s);
                    return answer;
                }),
                ["Microsoft.Maui.Controls.DisplayPrompt"] = new Func<Page, PromptArguments, Task<string>>(async (_, a) =>
                {
                    var answer = await phone.ShowDialog(new Dialog { Kind = "prompt", Title = a.Title, Message = a.Message, Buttons = { a.Accept, a.Cancel } }, s => s);
                    var text = answer == a.Cancel ? null : answer == a.Accept ? a.InitialValue : answer;
                    return text;
                }),
            };
        }

        public object GetService(Type serviceType) => inner.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) =>
            serviceKey is string key && dialogs.TryGetValue(key, out var dialog) ? dialog
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceKey);
    }
}
