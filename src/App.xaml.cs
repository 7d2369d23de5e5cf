using CommunityToolkit.Mvvm.Messaging;
using ZennoRa.AADLogin;
using ZennoRa.Interface;
using ZennoRa.PushNotification;
using ZennoRa.Services;
using Microsoft.AppCenter.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using Plugin.Fingerprint;
using Shiny.Hosting;
using Shiny.Push;
using System.Globalization;
using AndroidApp = Android.App.Application;
using AndroidOS = Android.OS;
namespace ZennoRa;

public partial class App : Application
{
    public static double AppVersionValue { get; set; }

    private IncomingFile incomingFile;
    public static TabbedPage tabPages;
    public static bool IsOnResume { get; set; }
    public static bool IsNotchPhone { get; set; }

    public static bool IsWideScreenIos { get; set; }

    public static bool LocationPermissionGranted
    {
        get { return (Device.RuntimePlatform == "iOS" ? true : locationPermissionGranted); }
        set { locationPermissionGranted = value; }
    }
    public static bool CameraPermissionGranted
    {
        get { return (Device.RuntimePlatform == "iOS" ? true : cameraPermissionGranted); }
        set { cameraPermissionGranted = value; }
    }
    public static bool ContactPermissionGranted
    {
        get { return contactPermissionGranted; }
        set { contactPermissionGranted = value; }
    }
    public static string MSUserName { get; set; }
    public static string MSUserEmail { get; set; }
    public IncomingFile IncomingFile
    {
        get { return incomingFile; }
        set { incomingFile = value; }
    }
    public static double StatusBarHeight
    {
        get { return statusBarHeight; }
        set { statusBarHeight = value; }
    }
    public static double PageWidth
    {
        get { return pageWidth; }
        set { pageWidth = value; }
    }

    public static bool IsDarkMode { get; set; }

    public static double PageHeight
    {
        get { return pageHeight; }
        set { pageHeight = value; }
    }
    public static double PageDensity
    {
        get { return density; }
        set { density = value; }
    }
    public static double RelatedDensity
    {
        get { return relatedDensity; }
        set { relatedDensity = value; }
    }
    public static string AppLoginParameterString
    {
        get { return appLoginParameterString; }
        set { appLoginParameterString = value; }
    }

    public static string AppPasswordParameterString
    {
        get { return appPasswordParameterString; }
        set { appPasswordParameterString = value; }
    }
    public static string AppGeoLocationParameterString
    {
        get { return appGeoLocationParameterString; }
        set { appGeoLocationParameterString = value; }
    }
    public static int AppLCID
    {
        get { return appLCID; }
        set { appLCID = value; }
    }
    public static string AppFormatLocal
    {
        get { return appFormatLocal; }
        set { appFormatLocal = value; }
    }
    public static string AppVersionNumber { get; set; }
    public static string AppDecimalSeparator { get; set; }
    public static string AppThousandSeparator { get; set; }
    public static CultureInfo AppLocalCultureInfo { get; set; }

    public static CultureInfo AppUICultureInfo { get; set; }

    public static CultureInfo AppNumberCultureInfo { get; set; }

    public static bool AppIsInForground { get; set; } = false;
    public static object AuthUIParent = null;

    private IDeviceInstallationService _deviceInstallationService;
    public static bool SortOrderDateLatestFirst = true;
    public static bool SortOrderHistoryStatusLatestFirst = true;
    private static ExpensesFolder expensesFolder = new();
    public static ExpensesFolder ExpensesFolder => expensesFolder;

    /// <summary>
    /// The running app; busy indicators bind to its IsBusy.
    /// </summary>
    public static App CurrentApp => Current as App;

    public bool IsBusy { get; set; }

    private static double statusBarHeight = 0;
    private static double pageWidth = 0;
    private static double pageHeight = 0;
    private static double density = 1;
    private static double relatedDensity = 0;
    private static int appLCID = 1033;
    private static string appFormatLocal = string.Empty;
    private static string appLoginParameterString = string.Empty;
    private static string appPasswordParameterString = string.Empty;
    private static string appGeoLocationParameterString = string.Empty;
    private static bool locationPermissionGranted = false;
    private static bool contactPermissionGranted = false;
    private static bool cameraPermissionGranted = false;
    public static string iOSKeychainSecurityGroup = null;

    private IDeviceInstallationService DeviceInstallationService
    {
        get => _deviceInstallationService ?? (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());
    }

    private static bool isSignedIn;
    private string userName;
    private string userEmail;
    private ImageSource userPhoto;
    public static bool IsSignedIn
    {
        get { return isSignedIn; }
        set
        {
            isSignedIn = value;
        }
    }

    public static bool IsSignedOut
    {
        get { return isSignedIn == false; }
    }

    public static Microsoft.Identity.Client.IPublicClientApplication PCA;

    private static string[] Scopes = AADSettings.Scopes.Split(' ');

    public static Microsoft.Graph.GraphServiceClient GraphClient;

    public string UserName
    {
        get
        {
            return userName;
        }
        set
        {
            userName = value;
        }
    }
    public string UserEmail
    {
        get
        {
            return userEmail;
        }
        set
        {
            userEmail = value;
            OnPropertyChanged("UserEmail");
        }
    }
    public ImageSource UserPhoto
    {
        get
        {
            return userPhoto;
        }
        set
        {
            userPhoto = value;
            OnPropertyChanged("UserPhoto");
        }
    }

    /// <summary>
    /// Reads locale, separators and screen metrics once at start-up, builds the MSAL client, then
    /// loads resources and sets the shell, so static values are filled before any page reads them.
    /// </summary>
    public App(ILocalize localizeService)
	{
        IsOnResume = false;
        // The theme is forced to light, yet IsDarkMode still records what the system asked for.
        UserAppTheme = AppTheme.Light;
        IsDarkMode = RequestedTheme == AppTheme.Dark;
        AppLCID = localizeService.GetLCID();
        AppFormatLocal = localizeService.GetLocalFormatLCIDName();
        AppLocalCultureInfo = new CultureInfo(AppFormatLocal);
        AppDecimalSeparator = localizeService.GetDecimalSeperator();
        AppThousandSeparator = localizeService.GetThousandSeparator();
        // Must follow the separator assignments above, since the number culture is chosen from
        // them.
        SetNumberCultureInfo();
        localizeService.SetLocale();

        // Not awaited, so the constructor goes on while push access is requested and the token may
        // arrive after start-up.
        CheckPushPermissionAsync();
        AppVersionNumber = GetAppVersionNumber();
        AppVersionValue = GetAppVersionNumberValue(AppVersionNumber);

        double extraHeight = 0;
        extraHeight = GetExtraHeight();

        int resourceId = AndroidApp.Context.Resources.GetIdentifier("status_bar_height", "dimen", "android");
        if (resourceId > 0)
        {
            // The 24 is taken off the raw pixel size before the dp conversion, so on a denser
            // screen it removes fewer dp than the 24 dp used in GetExtraHeight.
            statusBarHeight = ConvertPixelsToDp(AndroidApp.Context.Resources.GetDimensionPixelSize(resourceId) - 24); 
        }
        // A zero extra height counts as the bottom-cut case, and then the status bar height is
        // taken off the page height below.
        bool isSamsungBottomCut = (extraHeight == 0) ? true : false;

        // Trims 10 from a non-zero extra height, never going below zero; for example 14 becomes 4
        // and 6 becomes 0.
        if ((resourceId > 0) && (extraHeight > 0)) 
            extraHeight = Math.Max(extraHeight - 10, 0);
        var displayMetrics = AndroidApp.Context.Resources.DisplayMetrics;
        PageWidth = ConvertPixelsToDp(displayMetrics.WidthPixels);
        // The extra height is added to the pixel height before the dp conversion.
        PageHeight = ConvertPixelsToDp(displayMetrics.HeightPixels + extraHeight) - (isSamsungBottomCut ? statusBarHeight : 0); 

        try
        {
            // Stored as the parent for interactive sign-in; SignIn tries the current activity
            // again if this is still null.
#if ANDROID
            App.AuthUIParent =   Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
#endif

            if (DeviceInstallationService.NotificationsSupported)
            {
                Android.Gms.Tasks.IOnSuccessListener onSuccessListener = new OnTokenSuccessListener();
                Firebase.Messaging.FirebaseMessaging.Instance.GetToken().AddOnSuccessListener(onSuccessListener);
            }

            var authority = string.Format(CultureInfo.InvariantCulture, "https://login.microsoftonline.com/{0}/v2.0", "common");
            PublicClientApplicationBuilder iPCA;
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            {
                iPCA = Microsoft.Identity.Client.PublicClientApplicationBuilder.Create(ZennoRa.AADLogin.AADSettings.ApplicationId)
                        .WithAuthority(authority, true)
                            .WithRedirectUri("msauth://com.dalrodex.icloudcem");
            }
            else
            {
                iPCA = PublicClientApplicationBuilder.Create(ZennoRa.AADLogin.AADSettings.ApplicationId)
                        .WithAuthority(authority, true)
                            .WithDefaultRedirectUri();
            }

            if (!String.IsNullOrEmpty(iOSKeychainSecurityGroup))
            {
                iPCA = iPCA.WithIosKeychainSecurityGroup(iOSKeychainSecurityGroup);
            }
            // Any failure while building the client is swallowed, which leaves PCA null; the
            // sign-in methods rebuild it through UpdateMSPublicApplication.
            App.PCA = iPCA.Build();
        }
        catch (Exception)
        {

        }
        InitializeComponent();
        SubscripeToMessageEvents();
        MainPage = new AppShell();
    }

    private void SubscripeToMessageEvents()
    {
        // Shows the text of any "ToastMessage" message as a short toast in the centre of the
        // screen.
        WeakReferenceMessenger.Default.Register<MessageContainer, string>(this, "ToastMessage", (sender, msg) =>
        {
            var toast = Android.Widget.Toast.MakeText(AndroidApp.Context, msg.messageStr, Android.Widget.ToastLength.Short);
            toast.SetGravity(Android.Views.GravityFlags.Center, 0, 0);
            toast.Show();
        });

        // FinishAffinity closes this activity and the ones below it in the task, which ends the
        // app's visible UI.
        WeakReferenceMessenger.Default.Register<MessageContainer, string>(this, "CloseApp", (sender, msg) =>
        {
#if ANDROID
            Android.App.Activity UIActiviyty = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (UIActiviyty != null)
                UIActiviyty.FinishAffinity();
#endif
        });

    }


    /// <summary>
    /// The token is kept only when push access comes back as Available; in every other case the
    /// installation service token stays as it was.
    /// </summary>
    private async Task CheckPushPermissionAsync()
    {
        var manager = Host.Current.Services.GetService<IPushManager>();

        if (!(manager is null))
        {
            var access = await manager.RequestAccess().ConfigureAwait(false);

            if (access.Status == Shiny.AccessState.Available)
            {
                var token = access.RegistrationToken;
                DeviceInstallationService.Token = token;
            }
        }
    }

    /// <summary>
    /// Extra height in dp beyond a standard 24 dp status bar, used only above SDK 26. OnePlus
    /// products whose name holds a "7" always get zero. The result is never negative.
    /// </summary>
    private float GetExtraHeight()
    {
        int extraHeight = 0;
        if ((int)AndroidOS.Build.VERSION.SdkInt > 26)
        {
            var manufacturer = AndroidOS.Build.Manufacturer.ToUpper();
            var device = AndroidOS.Build.Product.ToUpper();
            if (manufacturer.Contains("ONEPLUS") && device.Contains("7"))
            {
                extraHeight = 0;
            }
            else
            {
                int resourceId = AndroidApp.Context.Resources.GetIdentifier("status_bar_height", "dimen", "android");
                if (resourceId > 0)
                {
                    extraHeight = AndroidApp.Context.Resources.GetDimensionPixelSize(resourceId);
                    // Example: 96 px at density 3 gives 32 dp, which leaves 8 dp of extra height.
                    int extraHeightDp = (int)(extraHeight / AndroidApp.Context.Resources.DisplayMetrics.Density);
                    int statusBarHeightDp = 24;
                    extraHeight = extraHeightDp - statusBarHeightDp;
                    if (extraHeight < 0)
                        extraHeight = 0;
                }
            }
        }
        return extraHeight;
    }
    private double ConvertPixelsToDp(double pixelValue)
    {
        // Get the screen's density scale
        var density = AndroidApp.Context.Resources.DisplayMetrics.Density;
        // Convert the pixels to dps, based on density scale
        return pixelValue / density;
    }
    private double GetAppVersionNumberValue(string versionStr)
    {
        try
        {
            string actualVersionStr = versionStr;
            string main = versionStr[..versionStr.IndexOf('.')];
            actualVersionStr = actualVersionStr[(actualVersionStr.IndexOf('.') + 1)..];
            string minor = actualVersionStr[..actualVersionStr.IndexOf('.')];
            actualVersionStr = actualVersionStr[(actualVersionStr.IndexOf('.') + 1)..];
            string patch = actualVersionStr[..actualVersionStr.IndexOf('.')];
            string num = actualVersionStr[(actualVersionStr.IndexOf('.') + 1)..];
            return Convert.ToDouble(main) * 10000000 +
                    Convert.ToDouble(minor) * 100000 +
                    Convert.ToDouble(patch) * 10000 +
                    Convert.ToDouble(num);
        }
        catch
        {
            return 999999999;
        }
    }

    private string GetAppVersionNumber()
    {
        try
        {
            Android.Content.Context context = AndroidApp.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Sets the start-up and delayed-login flags on the expenses folder before starting a quick
    /// image capture.
    /// </summary>
    public static void ForcedPressCaptureImage()
    {
        if (ExpensesFolder != null)
        {
            ExpensesFolder.ForcedPressStartup = true;
            ExpensesFolder.DelayedLoginState = true;
            ExpensesFolder.QuickCaptureImage(true, true);
        }
    }

    /// <summary>
    /// The action is dispatched to the UI thread, and only the "quickimage" id does anything.
    /// </summary>
    public static void HandleAppActions(AppAction appAction)
    {
        Application.Current.Dispatcher.Dispatch(async () =>
        {
            if (appAction.Id == "quickimage")
            {
                ForcedPressCaptureImage();
            }
        });
    }

    /// <summary>
    /// The file names are always stored, but the incoming-file event is raised only when both the
    /// name and the path are non-empty.
    /// </summary>
    public static void SetOpenUrl(string filename, string localFilepath)
    {
        IncomingFileHandler.IncomingFilename = filename;
        IncomingFileHandler.IncomingFilepath = localFilepath;
        if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(localFilepath))
            IncomingFileHandler.SetIncomingFileEvent();
        
    }

    /// <summary>
    /// Returns 0 on success and 1 when MSAL needs UI. It returns 2 when the message reports no
    /// account or login, and also on any other error.
    /// </summary>
    public static async Task<int> SilentSignIn()
    {
        UpdateMSPublicApplication();

        try
        {
            var accounts = await App.PCA.GetAccountsAsync();
            // With no cached account, FirstOrDefault passes null and the silent call throws
            // MsalUiRequiredException.
            var msAuthResult = await App.PCA.AcquireTokenSilent(Scopes, accounts.FirstOrDefault()).ExecuteAsync();
            DataStructure.windowsAccessToken = msAuthResult.AccessToken;
            DataStructure.AppUserId = msAuthResult.Account.Username;
        }
        catch (Microsoft.Identity.Client.MsalUiRequiredException ex)
        {
            Analytics.TrackEvent("MS365SilentSignIn_1", new Dictionary<string, string> { { "Error", ex.Message } });
            return ex.Message.Contains("No account or login", StringComparison.OrdinalIgnoreCase) == true ? 2 : 1;
        }
        catch (Exception ex)
        {
            Analytics.TrackEvent("MS365SilentSignIn_2", new Dictionary<string, string> { { "Error", ex.Message } });
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// Rebuilds PCA and re-reads the scopes on every call, so changes to AADSettings take effect at
    /// the next sign-in.
    /// </summary>
    public static void UpdateMSPublicApplication()
    {
        try
        {
            App.Scopes = AADSettings.Scopes.Split(' ');
            var authority = string.Format(CultureInfo.InvariantCulture, "https://login.microsoftonline.com/{0}/v2.0", "common");

            PublicClientApplicationBuilder iPCA;
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            {
                iPCA = Microsoft.Identity.Client.PublicClientApplicationBuilder.Create(ZennoRa.AADLogin.AADSettings.ApplicationId)
                        .WithAuthority(authority, true)
                            .WithRedirectUri("msauth://com.dalrodex.icloudcem");
            }
            else
            {
                iPCA = PublicClientApplicationBuilder.Create(ZennoRa.AADLogin.AADSettings.ApplicationId)
                        .WithAuthority(authority, true)
                            .WithDefaultRedirectUri();
            }

            if (!String.IsNullOrEmpty(iOSKeychainSecurityGroup))
            {
                iPCA = iPCA.WithIosKeychainSecurityGroup(iOSKeychainSecurityGroup);
            }
            App.PCA = iPCA.Build();
        }
        catch (Exception ex)
        {
            Analytics.TrackEvent("MS365UpdateMSPublicApplication", new Dictionary<string, string> { { "Error", ex.Message } });
        }
    }

    /// <summary>
    /// Tries silent sign-in first and falls back to interactive sign-in when MSAL needs UI. If the
    /// interactive step fails, the token and user id are set to empty. Any other error signs the
    /// user out.
    /// </summary>
    public static async Task SignIn()
    {
        UpdateMSPublicApplication();

        try
        {
            var accounts = await App.PCA.GetAccountsAsync();
            var msAuthResult = await App.PCA.AcquireTokenSilent(Scopes, accounts.FirstOrDefault()).ExecuteAsync();
            DataStructure.windowsAccessToken = msAuthResult.AccessToken;
            DataStructure.AppUserId = msAuthResult.Account.Username;
        }
        catch (Microsoft.Identity.Client.MsalUiRequiredException)
        { //try and handle it by getting the access token interactively 
            var interactiveRequest = App.PCA.AcquireTokenInteractive(Scopes);
#if ANDROID
            if (AuthUIParent == null)
                AuthUIParent = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
#endif

            if (AuthUIParent != null)
                interactiveRequest = interactiveRequest.WithParentActivityOrWindow(AuthUIParent);

            // Sets the PIN page flag to 2 before the interactive prompt; LoadAfterResume sets it
            // to 1.
            App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
            Microsoft.Identity.Client.AuthenticationResult interactiveAuthResult = null;
            try
            {
                interactiveAuthResult = await interactiveRequest.ExecuteAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            DataStructure.windowsAccessToken = interactiveAuthResult != null ? interactiveAuthResult.AccessToken : string.Empty;
            DataStructure.AppUserId = interactiveAuthResult != null ? interactiveAuthResult.Account.Username : string.Empty;
        }
        catch (Exception)
        {

            DataStructure.windowsAccessToken = string.Empty;
            await App.SignOut();
        }

    }


    /// <summary>
    /// The event is raised even when SetOpenDocument stored nothing, for example on empty input or
    /// an unknown type.
    /// </summary>
    public static async Task SetIncomingFile(byte[] fileStream, string fileType)
    {
        await SetOpenDocument(fileStream, fileType);
        IncomingFileHandler.SetIncomingFileEvent();
    }
    protected override void OnResume()
    {
        IsOnResume = true;
        AppIsInForground = true;
        bool haveNotifications = WebServiceHelper.HaveNotifications();
        // These steps run before the resume reload and before base.OnResume.
        DataStructure.DeleteNotificationDocumentInfoFile();
        DataStructure.ClearLoginValidationIsNeeded();
        // The culture is refreshed and expenses are reloaded only on iOS, and only when
        // notifications are pending.
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS && haveNotifications && ExpensesFolder != null)
        {
            ExpensesFolder.BackFromResume = true;
            AppLCID = DependencyService.Get<ILocalize>().GetLCID();
            AppFormatLocal = DependencyService.Get<ILocalize>().GetLocalFormatLCIDName();
            AppLocalCultureInfo = new CultureInfo(AppFormatLocal);
            ExpensesFolder.LoadExpensePageDefinition(false, true, true, true);
            ExpensesFolder.DeleteSentExpensesToOld();
        }
        LoadAfterResume();

        base.OnResume();
    }

    protected override void OnSleep()
    {
        // The time the app leaves the foreground: on resume the PIN is asked once more than a
        // minute has passed (DataStructure.ShowPinCodeLogin). Leaving for the camera is not stamped.
        if (DataStructure.allowSetLastEnteredPinTime)
            DataStructure.lastEnteredPinTime = DateTime.Now;
        base.OnSleep();
    }


    /// <summary>
    /// This is async void, so OnResume does not wait for it and any exception it throws is not seen
    /// by the caller.
    /// </summary>
    public async void LoadAfterResume()
    {
        await App.SilentSignIn();
        await Task.Delay(1000);
        await DataStructure.LoadDalrodexRegSettings();
        ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 1;
        NotificationStructure.PushNotificationRegistrationCode = NotificationStructure.NotificationWebRegistrationResponseEnum.NotCalled;
        if (DataStructure.DoSyncAfterResume())
        {
            ExpensesFolder.expenseInfoPart.RefreshDocumentList = true;
        }
        WeakReferenceMessenger.Default.Send<MessageContainer, string>(new MessageContainer("ClearNotificationCounter"), "ClearNotificationCounter");
    }

    /// <summary>
    /// Does nothing for a null or empty array. Only the types PDF, DOC, DOCX, XLS, XLSX, JPG and
    /// PNG are written, matched without regard to case. A null fileType or a write failure is
    /// swallowed.
    /// </summary>
    public static async Task SetOpenDocument(byte[] fileStream, String fileType)
    {
        if (fileStream == null)
            return;
        if (fileStream.Length == 0)
            return;

        try
        {
            if (fileType.ToUpper() == "PDF")
            {
                IncomingFileHandler.IncomingFilename = "IncomingFile" + Guid.NewGuid().ToString() + ".pdf";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteDocumentfileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
            }
            else
            if (fileType.ToUpper() == "DOC")
            {
                IncomingFileHandler.IncomingFilename = "IncomingFile" + Guid.NewGuid().ToString() + ".doc";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteDocumentfileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
            }
            else
            if (fileType.ToUpper() == "DOCX")
            {
                IncomingFileHandler.IncomingFilename = "IncomingFile" + Guid.NewGuid().ToString() + ".docx";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteDocumentfileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
            }
            else
            if (fileType.ToUpper() == "XLS")
            {
                IncomingFileHandler.IncomingFilename = "IncomingFile" + Guid.NewGuid().ToString() + ".xls";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteDocumentfileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
            }
            else
            if (fileType.ToUpper() == "XLSX")
            {
                IncomingFileHandler.IncomingFilename = "IncomingFile" + Guid.NewGuid().ToString() + ".xlsx";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteDocumentfileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
            }
            else
            if (fileType.ToUpper() == "JPG")
            {
                var filenameWithoutExtension = "IncomingFile" + Guid.NewGuid().ToString();
                IncomingFileHandler.IncomingFilename = filenameWithoutExtension + ".jpg";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteImagefileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
                // Images also get a ".thm" thumbnail with the same GUID-based name, made at size
                // 300 with the app's picture quality.
                byte[] thumpnailImage = await FileHelper.ResizeImage(fileStream, 300, DataStructure.PictureQuality, true);
                await FileHelper.WriteImagefileAsync(filenameWithoutExtension + ".thm", thumpnailImage, false);
            }
            else
            if (fileType.ToUpper() == "PNG")
            {
                var filenameWithoutExtension = "IncomingFile" + Guid.NewGuid().ToString();
                IncomingFileHandler.IncomingFilename = filenameWithoutExtension + ".png";
                IncomingFileHandler.IncomingFilepath = await FileHelper.WriteImagefileAsync(IncomingFileHandler.IncomingFilename, fileStream, false);
                byte[] thumpnailImage = await FileHelper.ResizeImage(fileStream, 300, DataStructure.PictureQuality, true);
                await FileHelper.WriteImagefileAsync(filenameWithoutExtension + ".thm", thumpnailImage, false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes accounts one at a time and lists them again after each removal, until MSAL reports
    /// none left.
    /// </summary>
    public static async Task SignOut()
    {
        var accounts = await App.PCA.GetAccountsAsync();
        while (accounts.Any())
        {
            await App.PCA.RemoveAsync(accounts.First());
            accounts = await App.PCA.GetAccountsAsync();
        }
        try
        {
            // A ConnectionNotAllowedException from the server logout is ignored, so the local
            // state below is still cleared.
            await WebServiceHelper.WebWindowsLogoutAsync();
        }
        catch (ConnectionNotAllowedException)
        {
        }
        App.MSUserName = string.Empty;
        App.MSUserEmail = string.Empty;
        DataStructure.windowsAccessToken = string.Empty;
        App.IsSignedIn = false;
    }

    /// <summary>
    /// Maps the separator pair to a culture; for example "," with "." gives da-DK. A "." with no
    /// thousands separator starts from fr-FR with "." as decimal and a space as group. Any other
    /// pair uses the local culture, or the current UI culture when that is null.
    /// </summary>
    void SetNumberCultureInfo()
    {
        if (AppDecimalSeparator == "," && AppThousandSeparator == ".")
        {
            AppNumberCultureInfo = new CultureInfo("da-DK");
            return;
        }
        if (AppDecimalSeparator == "." && AppThousandSeparator == ",")
        {
            AppNumberCultureInfo = new CultureInfo("en-US");
            return;
        }
        if (AppDecimalSeparator == "," && string.IsNullOrWhiteSpace(AppThousandSeparator))
        {
            AppNumberCultureInfo = new CultureInfo("fr-FR");
            return;
        }
        if (AppDecimalSeparator == "." && string.IsNullOrWhiteSpace(AppThousandSeparator))
        {
            AppNumberCultureInfo = new CultureInfo("fr-FR");
            AppNumberCultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            AppNumberCultureInfo.NumberFormat.NumberGroupSeparator = " ";
            return;
        }
        if (App.AppLocalCultureInfo != null)
            App.AppNumberCultureInfo = App.AppLocalCultureInfo;
        else
            App.AppNumberCultureInfo = CultureInfo.CurrentUICulture;
    }
}
