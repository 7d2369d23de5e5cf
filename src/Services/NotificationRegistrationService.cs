using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using ZennoRa.Interface;
using ZennoRa.Models;
using ZennoRa.PushNotification;

namespace ZennoRa.Services;

/// <summary>
/// Registers this device's installation (id, platform, push token, tags) with the back-end's
/// notification endpoint and removes it again. What was registered is kept in
/// PushRegistration.json under the documents folder, so a new push token can be sent again with
/// the same tags, and a logout knows whether there is anything to remove.
/// </summary>
public class NotificationRegistrationService : INotificationRegistrationService
{
    private const string RequestPath = "notifications/installations";
    private const string CacheFilename = "PushRegistration.json";

    private readonly string baseApiUrl;
    private readonly string apiKey;
    private IDeviceInstallationService deviceInstallationService;

    /// <summary>
    /// The record kept of the last registration.
    /// </summary>
    private sealed class CachedRegistration
    {
        public string Token { get; set; }

        public string[] Tags { get; set; }
    }

    public NotificationRegistrationService(string baseApiUri, string apiKey)
    {
        baseApiUrl = baseApiUri.EndsWith("/") ? baseApiUri : baseApiUri + "/";
        this.apiKey = apiKey;
    }

    private IDeviceInstallationService DeviceInstallationService =>
        deviceInstallationService ??= ServiceContainer.Resolve<IDeviceInstallationService>();

    /// <summary>
    /// DELETE {endpoint}notifications/installations/{installationId}; nothing is sent when this
    /// device registered nothing.
    /// </summary>
    public async Task DeregisterDeviceAsync()
    {
        if (ReadCache() == null)
        {
            return;
        }

        var deviceId = DeviceInstallationService?.GetDeviceId();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new Exception("Unable to resolve an ID for the device.");
        }

        await SendAsync(HttpMethod.Delete, RequestPath + "/" + Uri.EscapeDataString(deviceId), null);
        File.Delete(FileHelper.GetFilePath(CacheFilename));
    }

    /// <summary>
    /// PUT {endpoint}notifications/installations with the DeviceInstallation as JSON.
    /// </summary>
    public async Task RegisterDeviceAsync(params string[] tags)
    {
        var deviceInstallation = DeviceInstallationService?.GetDeviceInstallation(tags);
        if (deviceInstallation == null)
        {
            throw new Exception("Unable to resolve the device installation.");
        }

        await SendAsync(HttpMethod.Put, RequestPath, JsonConvert.SerializeObject(deviceInstallation));
        await FileHelper.WriteTextAsync(CacheFilename, JsonConvert.SerializeObject(new CachedRegistration { Token = deviceInstallation.PushChannel, Tags = tags }));
    }

    /// <summary>
    /// Registers again with the stored tags when the push token changed since the last
    /// registration; otherwise sends nothing.
    /// </summary>
    public async Task RefreshRegistrationAsync()
    {
        var cached = ReadCache();
        string token = DeviceInstallationService?.Token;

        if (cached == null || string.IsNullOrWhiteSpace(cached.Token) || cached.Tags == null ||
            string.IsNullOrWhiteSpace(token) || cached.Token == token)
        {
            return;
        }

        await RegisterDeviceAsync(cached.Tags);
    }

    private CachedRegistration ReadCache()
    {
        try
        {
            string path = FileHelper.GetFilePath(CacheFilename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<CachedRegistration>(File.ReadAllText(path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends with the API key in the "apikey" header; any failure throws. A 404 to a
    /// registration marks the notification service as missing (NotificationStructure then stops
    /// trying); a 404 to a removal means there was nothing left to remove.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, string jsonBody)
    {
        using var request = new HttpRequestMessage(method, WebServiceHelper.ResolveUri(baseApiUrl + path));
        request.Headers.Add("apikey", apiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (jsonBody != null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(100));
        using var response = await WebServiceHelper.Client.SendAsync(request, cts.Token);

        if (response.StatusCode == HttpStatusCode.NotFound && method == HttpMethod.Delete)
        {
            return;
        }
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            NotificationStructure.PushNotificationRegistrationCode = NotificationStructure.NotificationWebRegistrationResponseEnum.NotFound;
        }
        response.EnsureSuccessStatusCode();
        if (method == HttpMethod.Put)
        {
            NotificationStructure.PushNotificationRegistrationCode = NotificationStructure.NotificationWebRegistrationResponseEnum.RegisteredOk;
        }
    }
}
