// Stands in for the phone's side of MAUI Essentials (what Android gives a MAUI app): device info
// of an Android phone, network state, camera and file pickers, launcher, clipboard, location,
// geocoder, preferences, app info and screen. The device's state (next photo, location,
// network, launched links) is kept in PhoneState and set by the typed commands.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace ZennoRa.Phone;

/// <summary>What the phone holds and what it was asked to do.</summary>
public static class PhoneState
{
    public static readonly Queue<string> NextPhotos = new();
    public static readonly Queue<string> NextFiles = new();
    public static readonly List<string> Launched = new();
    public static readonly List<string> Shared = new();
    public static NetworkAccess Network = NetworkAccess.Internet;
    public static ConnectionProfile Profile = ConnectionProfile.WiFi;
    public static Location Location = new(48.19638, 16.34478) { Timestamp = DateTimeOffset.UtcNow };
    public static bool GpsOn = true;
    public static string ClipboardText;
    public static readonly List<Contact> Contacts = new();

    /// <summary>The phone's own screens now open over the app (camera, gallery).</summary>
    public static int ScreensOpen;

    /// <summary>The address book outlives the app, as on a phone: one line per contact (name, mail, phone).</summary>
    private static string ContactsFile => Path.Combine(DataFolder, "contacts.txt");

    /// <summary>Adds a contact to the phone's address book ("First Last", mail and phone may be null).</summary>
    public static void AddContact(string name, string email, string phone, bool keep = true)
    {
        Contacts.Add(new Contact(Guid.NewGuid().ToString(), null, name.Split(' ')[0], null, name.Contains(' ') ? name[(name.IndexOf(' ') + 1)..] : null, null,
            string.IsNullOrEmpty(phone) ? Array.Empty<ContactPhone>() : new[] { new ContactPhone(phone) },
            string.IsNullOrEmpty(email) ? Array.Empty<ContactEmail>() : new[] { new ContactEmail(email) }, name));
        if (!keep) return;
        Directory.CreateDirectory(DataFolder);
        File.AppendAllLines(ContactsFile, new[] { string.Join('\t', name, email, phone) });
    }

    /// <summary>The contacts the phone held before the app started.</summary>
    public static void LoadContacts()
    {
        if (!File.Exists(ContactsFile)) return;
        foreach (var fields in File.ReadAllLines(ContactsFile).Select(l => l.Split('\t')).Where(f => f.Length == 3))
            AddContact(fields[0], fields[1], fields[2], false);
    }

    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".phone");
}

public static class Essentials
{
    /// <summary>Sets each implementation through the internal setter that a platform uses.</summary>
    public static void Install()
    {
        Set(typeof(DeviceInfo), new PhoneDeviceInfo());
        Set(typeof(Connectivity), new PhoneConnectivity());
        Set(typeof(MediaPicker), new PhoneMediaPicker());
        Set(typeof(FilePicker), new PhoneFilePicker());
        Set(typeof(Launcher), new PhoneLauncher());
        Set(typeof(Browser), new PhoneBrowser());
        Set(typeof(Clipboard), new PhoneClipboard());
        Set(typeof(AppInfo), new PhoneAppInfo());
        Set(typeof(DeviceDisplay), new PhoneDisplay());
        Set(typeof(Geolocation), new PhoneGeolocation());
        Set(typeof(Geocoding), new PhoneGeocoding());
        Set(typeof(Share), new PhoneShare());
        Set(typeof(Preferences), new PhonePreferences());
        Set(typeof(SecureStorage), new PhoneSecureStorage());
        Set(typeof(FileSystem), new PhoneFileSystem());
        Set(typeof(Contacts), new PhoneContacts());
        PhoneState.LoadContacts();
        Set(typeof(AppActions), AppActions);
    }

    public static readonly PhoneAppActions AppActions = new();

    private static void Set(Type facade, object implementation)
    {
        var setter = facade.GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? facade.GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        setter.Invoke(null, new[] { implementation });
    }
}

/// <summary>
/// Every property is fixed to one Pixel 7 on Android 14, whereas MAUI reports the device it runs
/// on.
/// </summary>
internal sealed class PhoneDeviceInfo : IDeviceInfo
{
    public string Model => "Pixel 7";
    public string Manufacturer => "Google";
    public string Name => "Pixel 7";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class PhoneConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        PhoneState.Network == NetworkAccess.None ? Array.Empty<ConnectionProfile>() : new[] { PhoneState.Profile };

    public NetworkAccess NetworkAccess => PhoneState.Network;

    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    public void Changed() =>
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
}

internal sealed class PhoneMediaPicker : IMediaPicker
{
    public bool IsCaptureSupported => true;

    /// <summary>
    /// No camera opens: after a two-second wait, the next queued path from PhoneState.NextPhotos is
    /// returned, or null if the queue is empty, which the app reads as a cancel.
    /// </summary>
    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Open(() => Next(PhoneState.NextPhotos));

    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Open(() => Next(PhoneState.NextPhotos));

    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) =>
        Open(() => Next(PhoneState.NextPhotos) is { } f ? new List<FileResult> { f } : new List<FileResult>());

    /// <summary>
    /// The video calls always give null or an empty list at once, with no camera or gallery shown,
    /// unlike MAUI on Android.
    /// </summary>
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());

    /// <summary>
    /// The camera or gallery is open over the app until the user has taken or chosen the picture,
    /// a short while (longer than the second after which the app shows its attachments busy); the
    /// phone counts it open meanwhile, so that a command settles only once it has answered.
    /// </summary>
    private static async Task<T> Open<T>(Func<T> answer)
    {
        Interlocked.Increment(ref PhoneState.ScreensOpen);
        try
        {
            await Task.Delay(2000);
            return answer();
        }
        finally
        {
            Interlocked.Decrement(ref PhoneState.ScreensOpen);
        }
    }

    /// <summary>The next file the user gives; none means the user cancelled.</summary>
    internal static FileResult Next(Queue<string> files) =>
        files.Count == 0 ? null : new FileResult(Path.GetFullPath(files.Dequeue()));
}

internal sealed class PhoneFilePicker : IFilePicker
{
    /// <summary>
    /// No picker appears: the next path queued in PhoneState.NextFiles is returned at once, and an
    /// empty queue gives null.
    /// </summary>
    public Task<FileResult> PickAsync(PickOptions options = null) => Task.FromResult(PhoneMediaPicker.Next(PhoneState.NextFiles));

    public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null) =>
        Task.FromResult<IEnumerable<FileResult>>(PhoneMediaPicker.Next(PhoneState.NextFiles) is { } f ? new[] { f } : Array.Empty<FileResult>());
}

internal sealed class PhoneLauncher : ILauncher
{
    /// <summary>
    /// This is always true here, while MAUI asks Android whether any app can handle the link.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    /// <summary>
    /// Nothing is opened; the link is only added to PhoneState.Launched and written to the console,
    /// and true is returned.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());

    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File.FullPath);

    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());

    internal static Task<bool> Open(string what)
    {
        PhoneState.Launched.Add(what);
        Console.WriteLine($"[phone] opened {what}");
        return Task.FromResult(true);
    }
}

internal sealed class PhoneBrowser : IBrowser
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => PhoneLauncher.Open(uri.ToString());
}

internal sealed class PhoneClipboard : IClipboard
{
    public bool HasText => !string.IsNullOrEmpty(PhoneState.ClipboardText);

    public event EventHandler<EventArgs> ClipboardContentChanged;

    public Task<string> GetTextAsync() => Task.FromResult(PhoneState.ClipboardText);

    public Task SetTextAsync(string text)
    {
        PhoneState.ClipboardText = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

internal sealed class PhoneAppInfo : IAppInfo
{
    public string PackageName => "com.zennora.expense";
    public string Name => "ZennoRa";
    public string VersionString => "3.0.0";
    public Version Version => new(3, 0, 0);
    public string BuildString => "300";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    public void ShowSettingsUI() => PhoneLauncher.Open("app settings");
}

internal sealed class PhoneDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }

    /// <summary>
    /// This is a fixed portrait screen of 1080 by 2400 at density 2.625 and 60 Hz;
    /// MainDisplayInfoChanged is never raised.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);

    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
}

internal sealed class PhoneGeolocation : IGeolocation
{
    public bool IsListeningForeground { get; private set; }

    public bool IsEnabled => PhoneState.GpsOn;

    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;

    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(PhoneState.GpsOn ? PhoneState.Location : null);

    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) =>
        PhoneState.GpsOn ? Task.FromResult(PhoneState.Location) : throw new FeatureNotEnabledException("Location is off");

    /// <summary>
    /// Listening only sets the flag; LocationChanged is never raised, unlike MAUI, which reports
    /// each new fix.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;
}

/// <summary>The phone's geocoder asks the maps service (the server stand-in) for the address.</summary>
internal sealed class PhoneGeocoding : IGeocoding
{
    /// <summary>
    /// MAUI uses Android's Geocoder here. This stub instead queries the server named by
    /// ZENNORA_SERVER_URL and reads placemarks from its XML reply.
    /// </summary>
    public async Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
    {
        var reply = await Ask($"/maps/api/geocode/xml?latlng={latitude.ToString(CultureInfo.InvariantCulture)},{longitude.ToString(CultureInfo.InvariantCulture)}");
        return reply.Descendants("result").Select(r =>
        {
            string Part(string type) => r.Elements("address_component")
                .FirstOrDefault(c => c.Elements("type").Any(t => t.Value == type))?.Element("long_name")?.Value;
            string Short(string type) => r.Elements("address_component")
                .FirstOrDefault(c => c.Elements("type").Any(t => t.Value == type))?.Element("short_name")?.Value;
            return new Placemark
            {
                Location = new Location(latitude, longitude),
                CountryCode = Short("country"),
                CountryName = Part("country"),
                Locality = Part("locality") ?? Part("postal_town"),
                PostalCode = Part("postal_code"),
                Thoroughfare = Part("route"),
                SubThoroughfare = Part("street_number"),
                FeatureName = r.Element("formatted_address")?.Value,
            };
        }).ToList();
    }

    public async Task<IEnumerable<Location>> GetLocationsAsync(string address)
    {
        var reply = await Ask("/maps/api/geocode/xml?address=" + Uri.EscapeDataString(address));
        return reply.Descendants("location").Select(l => new Location(
            double.Parse(l.Element("lat").Value, CultureInfo.InvariantCulture),
            double.Parse(l.Element("lng").Value, CultureInfo.InvariantCulture))).ToList();
    }

    private static async Task<XElement> Ask(string pathAndQuery)
    {
        var server = Environment.GetEnvironmentVariable("ZENNORA_SERVER_URL");
        // With no server set, or on any failure in the request or parsing, an empty element is
        // returned. Both lookups then give an empty list instead of throwing.
        if (string.IsNullOrEmpty(server)) return new XElement("none");
        try
        {
            using var http = new HttpClient();
            return XElement.Parse(await http.GetStringAsync(server.TrimEnd('/') + pathAndQuery));
        }
        catch (Exception)
        {
            return new XElement("none");
        }
    }
}

internal sealed class PhoneShare : IShare
{
    public Task RequestAsync(ShareTextRequest request) => Shared(request.Text ?? request.Uri);

    public Task RequestAsync(ShareFileRequest request) => Shared(request.File.FullPath);

    public Task RequestAsync(ShareMultipleFilesRequest request) => Shared(string.Join(", ", request.Files.Select(f => f.FullPath)));

    private static Task Shared(string what)
    {
        PhoneState.Shared.Add(what);
        Console.WriteLine($"[phone] share sheet: {what}");
        return Task.CompletedTask;
    }
}

/// <summary>Android's shared preferences: one file a name, kept under the phone's data folder.</summary>
internal sealed class PhonePreferences : IPreferences
{
    private readonly object gate = new();

    public bool ContainsKey(string key, string sharedName = null) => Load(sharedName).ContainsKey(key);

    public void Remove(string key, string sharedName = null) => Change(sharedName, d => d.Remove(key));

    public void Clear(string sharedName = null) => Change(sharedName, d => d.Clear());

    public void Set<T>(string key, T value, string sharedName = null) =>
        Change(sharedName, d => d[key] = Convert.ToString(value, CultureInfo.InvariantCulture));

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        if (!Load(sharedName).TryGetValue(key, out var text)) return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type == typeof(DateTime)) return (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture);
        return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private string FileOf(string sharedName) => Path.Combine(PhoneState.DataFolder, (sharedName ?? "preferences") + ".xml");

    private Dictionary<string, string> Load(string sharedName)
    {
        lock (gate)
        {
            var file = FileOf(sharedName);
            if (!File.Exists(file)) return new Dictionary<string, string>();
            return XElement.Load(file).Elements("v").ToDictionary(e => (string)e.Attribute("k"), e => e.Value);
        }
    }

    private void Change(string sharedName, Action<Dictionary<string, string>> change)
    {
        lock (gate)
        {
            var values = Load(sharedName);
            change(values);
            Directory.CreateDirectory(PhoneState.DataFolder);
            new XElement("map", values.Select(kv => new XElement("v", new XAttribute("k", kv.Key), kv.Value))).Save(FileOf(sharedName));
        }
    }
}

/// <summary>
/// Values go into a plain preferences file named "secure" under the phone's data folder, not into
/// Android's keystore-backed encrypted storage as in MAUI.
/// </summary>
internal sealed class PhoneSecureStorage : ISecureStorage
{
    private readonly PhonePreferences store = new();

    public Task<string> GetAsync(string key) => Task.FromResult(store.Get<string>(key, null, "secure"));

    public Task SetAsync(string key, string value)
    {
        store.Set(key, value, "secure");
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var had = store.ContainsKey(key, "secure");
        store.Remove(key, "secure");
        return had;
    }

    public void RemoveAll() => store.Clear("secure");
}

internal sealed class PhoneFileSystem : IFileSystem
{
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(PhoneState.DataFolder, "cache")).FullName;

    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(PhoneState.DataFolder, "files")).FullName;

    /// <summary>
    /// There are no packaged assets here: the check is always false and opening always throws,
    /// while MAUI reads the app's bundled files.
    /// </summary>
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);

    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
}

/// <summary>The phone's address book.</summary>
internal sealed class PhoneContacts : IContacts
{
    /// <summary>
    /// No contact picker is shown: the first contact in the address book is returned, or null if
    /// the book is empty.
    /// </summary>
    public Task<Contact> PickContactAsync() => Task.FromResult(PhoneState.Contacts.FirstOrDefault());

    public Task<IEnumerable<Contact>> GetAllAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IEnumerable<Contact>>(PhoneState.Contacts.ToList());
}

/// <summary>The launcher's shortcuts of the app (a long press on its icon).</summary>
public sealed class PhoneAppActions : IAppActions
{
    private List<AppAction> actions = new();

    public bool IsSupported => true;

    public event EventHandler<AppActionEventArgs> AppActionActivated;

    public Task<IEnumerable<AppAction>> GetAsync() => Task.FromResult<IEnumerable<AppAction>>(actions);

    public Task SetAsync(IEnumerable<AppAction> appActions)
    {
        actions = appActions.ToList();
        return Task.CompletedTask;
    }

    /// <summary>The user picks a shortcut; false when the app has none with that id or title.</summary>
    public bool Activate(string idOrTitle)
    {
        var action = actions.FirstOrDefault(a => string.Equals(a.Id, idOrTitle, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.Title, idOrTitle, StringComparison.OrdinalIgnoreCase));
        if (action == null) return false;
        AppActionActivated?.Invoke(this, new AppActionEventArgs(action));
        return true;
    }
}
