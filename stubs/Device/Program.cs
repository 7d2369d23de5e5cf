// The start of ZennoRa on this machine: a console program that plays the Android phone. It starts
// the app as Android does, shows the screen as text and takes touches as typed commands, from a
// terminal or piped in. `help` lists the commands.
using System.Globalization;
using System.Text;
using Microsoft.Maui.Networking;

namespace ZennoRa.Phone;

public static class Program
{
    public const string Help = @"Commands (TEXT is what the screen shows; quote texts with spaces; TEXT#2 is the third match):
  show                      the screen: page, texts, [buttons], {fields}: ""values"", <switches>, list rows, * = tappable
  tap TEXT                  tap a button, label, image, tap area, toolbar item or list row
  type FIELD TEXT           type into the field with that placeholder, or the one field in the same element as that label
  enter FIELD               the keyboard's Enter/Done key on a field
  pick FIELD VALUE          choose in a picker; dates as 2026-12-01, times as 14:30, date and time as ""2026-12-01 14:30""
  toggle TEXT               flip the switch/check box after TEXT (or TEXT itself)
  swipe TEXT ACTION         run a row's swipe action (e.g. swipe ""Taxi"" Delete)
  drag TEXT ONTO            drag an item and drop it onto another
  slide TEXT                slide a slider (slide to submit) all the way
  pan LAT LNG               drag the map on the page until that place is at its centre
  refresh                   pull the list on the page down to refresh it
  back                      the phone's back button
  home [SECONDS]            the home button, then back to the app (it stops and resumes) after SECONDS away
  answer BUTTON             answer the dialog on top (for a prompt: the text typed, or its OK button)
  photo FILE                the picture the camera (or gallery) gives next
  file FILE                 the file the file picker gives next
  share FILE                share a file into the app (an Android SEND intent)
  shortcut ID               pick one of the app's launcher shortcuts (e.g. quickimage)
  intent ACTION             an Android intent with that action to the running app (e.g. ACTION_XE_APP_ACTION)
  push KEY=VALUE ...        a push message to the app's Firebase service
  notification KEY=VALUE .. a push that came while the app was in the background, tapped in the tray
  contact NAME EMAIL PHONE  add a contact to the phone's address book (kept; the app reads it at its next start)
  location LAT LNG | gps on|off | network wifi|cellular|none | fingerprint yes|no|none | permissions granted|denied
  wait SECONDS | log | help | quit";

    public static int Main(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--home" && i + 1 < args.Length)
                Environment.SetEnvironmentVariable("HOME", Path.GetFullPath(args[++i]));
            else if (args[i] == "--server" && i + 1 < args.Length)
                Environment.SetEnvironmentVariable("ZENNORA_SERVER_URL", args[++i]);
        }
        Console.OutputEncoding = Encoding.UTF8;
        var phone = new Phone();
        phone.Start();
        var device = new Device(phone, Console.Out);
        device.Execute("show");
        var echo = Console.IsInputRedirected;
        string line;
        while (!device.Quit && (line = Console.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            if (echo) Console.WriteLine("> " + line);
            device.Execute(line);
        }
        return 0;
    }
}

/// <summary>Carries out the typed commands on the phone.</summary>
public sealed class Device
{
    private readonly Phone phone;
    private readonly TextWriter output;
    private int toastsSeen;

    public Device(Phone phone, TextWriter output)
    {
        this.phone = phone;
        this.output = output;
    }

    public bool Quit { get; private set; }

    public Phone Phone => phone;

    /// <summary>Runs one command; returns false when it could not be done.</summary>
    public bool Execute(string line)
    {
        var words = Split(line);
        if (words.Count == 0) return true;
        var command = words[0].ToLowerInvariant();
        string Arg(int i) => i < words.Count ? words[i] : throw new ArgumentException($"{command}: missing argument");
        bool ok;
        try
        {
            ok = command switch
            {
                "show" => Say(Screen()),
                "tap" => OnScreen(items => Find(items, Arg(1)) is { } item && ZennoRa.Phone.Screen.Tap(item)),
                "type" => OnScreen(items => Field(items, Arg(1)) is { } field && Do(() => ZennoRa.Phone.Screen.Type(field, string.Join(" ", words.Skip(2))))),
                "enter" => OnScreen(items => Field(items, Arg(1)) is { } field && Do(() => ZennoRa.Phone.Screen.Enter(field))),
                "pick" => OnScreen(items => ZennoRa.Phone.Screen.Pick(items, Arg(1), Arg(2))),
                "toggle" => OnScreen(items => Toggle(items, Arg(1))),
                "swipe" => OnScreen(items => Find(items, Arg(1)) is { } item && ZennoRa.Phone.Screen.Swipe(item, Arg(2))),
                "drag" => OnScreen(items => Find(items, Arg(1)) is { } from && Find(items, Arg(2)) is { } onto && ZennoRa.Phone.Screen.Drag(from, onto)),
                "refresh" => phone.Ui.Invoke(() => ZennoRa.Phone.Screen.Refresh(Phone.TopPage(phone.Window?.Page))),
                "pan" => phone.Ui.Invoke(() => ZennoRa.Phone.Screen.Pan(Phone.TopPage(phone.Window?.Page), double.Parse(Arg(1), CultureInfo.InvariantCulture), double.Parse(Arg(2), CultureInfo.InvariantCulture))),
                "slide" => OnScreen(items => Find(items, Arg(1)) is { } item && ZennoRa.Phone.Screen.Slide(item)),
                "back" => Do(() => phone.Ui.Invoke(() => phone.Activity.OnBackPressed())),
                "home" => Do(() => phone.LeaveAndReturn(words.Count > 1 ? double.Parse(Arg(1), CultureInfo.InvariantCulture) : 0)),
                "answer" => Answer(string.Join(" ", words.Skip(1))),
                "photo" => Do(() => PhoneState.NextPhotos.Enqueue(Existing(Arg(1)))),
                "file" => Do(() => PhoneState.NextFiles.Enqueue(Existing(Arg(1)))),
                "share" => Share(Existing(Arg(1))),
                "shortcut" => phone.Ui.Invoke(() => Essentials.AppActions.Activate(Arg(1))),
                "intent" => Do(() => phone.NewIntent(new Android.Content.Intent(Arg(1)))),
                "push" => Do(() => phone.Push(words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""))),
                "notification" => Do(() => phone.TapNotification(words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : ""))),
                "contact" => Do(() => PhoneState.AddContact(Arg(1), words.Count > 2 ? Arg(2) : null, words.Count > 3 ? Arg(3) : null)),
                "location" => Do(() => PhoneState.Location = new Microsoft.Maui.Devices.Sensors.Location(
                    double.Parse(Arg(1), CultureInfo.InvariantCulture), double.Parse(Arg(2), CultureInfo.InvariantCulture)) { Timestamp = DateTimeOffset.UtcNow }),
                "gps" => Do(() => PhoneState.GpsOn = Arg(1) == "on"),
                "network" => Do(() => SetNetwork(Arg(1))),
                "fingerprint" => Do(() =>
                {
                    Plugin.Fingerprint.FingerprintSensor.IsAvailable = Arg(1) != "none";
                    // On Android, FingerprintManagerCompat answers whether fingerprints are
                    // enrolled through an instance got from From(context), which asks the device;
                    // this stub offers it as a static value that the fingerprint command sets
                    // directly.
                    AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat.DeviceHasEnrolledFingerprints = Arg(1) != "none";
                    Plugin.Fingerprint.FingerprintSensor.Authenticates = Arg(1) == "yes";
                }),
                "permissions" => Do(() => Phone.PermissionAnswer = Arg(1) == "denied" ? PermissionStatus.Denied : PermissionStatus.Granted),
                "wait" => Do(() => Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), CultureInfo.InvariantCulture)))),
                "log" => Say(string.Join(Environment.NewLine, phone.Log)),
                "help" => Say(Program.Help),
                "quit" or "exit" => Do(() => Quit = true),
                _ => Say("?? unknown command: " + command + " (help lists them)") && false,
            };
        }
        catch (Exception e)
        {
            output.WriteLine($"?? {command}: {e.GetBaseException().Message}");
            ok = false;
        }
        if (!ok && command != "show") output.WriteLine($"?? could not {line}");
        if (command is not ("show" or "wait" or "help" or "log" or "quit" or "exit")) phone.Settle();
        Events();
        return ok;
    }

    /// <summary>The screen as text, with the dialog on top if one is shown.</summary>
    public string Screen()
    {
        var text = phone.Ui.Invoke(() => ZennoRa.Phone.Screen.Show(Phone.TopPage(phone.Window?.Page)));
        lock (phone.Dialogs)
            foreach (var dialog in phone.Dialogs) text += Environment.NewLine + ">> " + dialog;
        return text;
    }

    private bool OnScreen(Func<List<Screen.Item>, bool> action) =>
        phone.Ui.Invoke(() => action(ZennoRa.Phone.Screen.Read(Phone.TopPage(phone.Window?.Page))));

    private static Screen.Item Find(List<Screen.Item> items, string text) => ZennoRa.Phone.Screen.Find(items, text);

    private static Screen.Item Field(List<Screen.Item> items, string text) => ZennoRa.Phone.Screen.FindField(items, text);

    private static bool Toggle(List<Screen.Item> items, string text)
    {
        var label = Find(items, text);
        if (label == null) return false;
        var control = label.Element is Switch or CheckBox ? label
            : items.Skip(items.IndexOf(label) + 1).FirstOrDefault(i => i.Element is Switch or CheckBox);
        return control != null && ZennoRa.Phone.Screen.Tap(control);
    }

    /// <summary>Answers the dialog on top; dialogs shown together can come in either order, so one below that has the button is answered when the top one has not.</summary>
    private bool Answer(string button)
    {
        List<Dialog> dialogs;
        lock (phone.Dialogs) dialogs = Enumerable.Reverse(phone.Dialogs).ToList();
        if (dialogs.Count == 0) return false;
        foreach (var dialog in dialogs)
        {
            var choice = dialog.Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase))
                ?? dialog.Buttons.FirstOrDefault(b => b != null && b.Contains(button, StringComparison.OrdinalIgnoreCase));
            if (choice == null && dialog.Kind == "prompt" && dialog == dialogs[0]) choice = button;
            if (choice == null) continue;
            phone.Ui.Invoke(() => dialog.Answer(choice));
            return true;
        }
        return false;
    }

    private bool Share(string path)
    {
        var intent = new Android.Content.Intent(Android.Content.Intent.ActionSend) { Type = MimeType(path) };
        intent.PutExtra(Android.Content.Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(path)));
        phone.NewIntent(intent);
        return true;
    }

    private static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpg",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };

    private static void SetNetwork(string kind)
    {
        PhoneState.Network = kind == "none" ? NetworkAccess.None : NetworkAccess.Internet;
        PhoneState.Profile = kind == "cellular" ? ConnectionProfile.Cellular : ConnectionProfile.WiFi;
        (Connectivity.Current as PhoneConnectivity)?.Changed();
    }

    private static string Existing(string path) =>
        File.Exists(path) ? Path.GetFullPath(path) : throw new FileNotFoundException("no such file: " + path);

    /// <summary>Toasts shown since the last command.</summary>
    private void Events()
    {
        // Toast.Shown is this stub's record of every toast the app has shown; Android's Toast
        // keeps no such list, since a shown toast is only drawn on screen for a moment, so only
        // this stub lets the program read toasts back and print the new ones after each command.
        lock (Android.Widget.Toast.Shown)
        {
            foreach (var toast in Android.Widget.Toast.Shown.Skip(toastsSeen)) output.WriteLine("[toast] " + toast);
            toastsSeen = Android.Widget.Toast.Shown.Count;
        }
    }

    private bool Say(string text)
    {
        output.WriteLine(text);
        return true;
    }

    private static bool Do(Action action)
    {
        action();
        return true;
    }

    /// <summary>Splits a command line into words; double quotes keep spaces.</summary>
    public static List<string> Split(string line)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        var any = false;
        foreach (var c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) words.Add(current.ToString());
                current.Clear();
                any = false;
                continue;
            }
            current.Append(c);
            any = true;
        }
        if (any) words.Add(current.ToString());
        return words;
    }
}
