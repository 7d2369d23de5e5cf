using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Maui.Devices;
using Android.Content;
using Android.Graphics;
using Android.Provider;
using Android.Widget;
using AndroidX.Core.Content;
using System.Linq;
using AndroidX.Core.Hardware.Fingerprint;
using Android.App;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using static Android.Graphics.Bitmap;
using Microsoft.Maui.ApplicationModel;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Path = System.IO.Path;



namespace ZennoRa.Interface;

/// <summary>
/// Maui interface subscriber class
/// </summary>
internal static class FileHelper
{
	/// <summary>
	/// XElement that contains the address book
	/// </summary>
	private static XElement contactsElem;

	/// <summary>
	/// boolean to signal whether the contacts list is ready or not
	/// </summary>
	private static bool contactsDone;

    /// <summary>
    /// check if the .txt file exists in the application folder
    /// </summary>
    /// <param name="filename">txt file full path filename</param>
    /// <returns>true or false</returns>
    public static bool ExistsAsync(string filename)
    {
        // Runs synchronously. File.Exists returns false rather than throwing on a bad path.
        return File.Exists(GetFilePath(filename));
    }

    /// <summary>
    /// check if the .txt file exists in the application folder
    /// </summary>
    /// <param name="filename">txt file full path filename</param>
    /// <returns>true or false</returns>
    public static bool ExistsQuickImage(string filename, string delegateId)
    {
        // The folder lookup creates the QuickImage folder even when only checking existence.
        return File.Exists(GetQuickImageFilePath(filename, delegateId));
    }

    /// <summary>
    /// Write a .txt file to the application folder
    /// </summary>
    /// <param name="filename">the filename for the .txt file</param>
    /// <param name="text">the text to be written to the file</param>
    /// <returns>does not return anything</returns>
    public static async Task WriteTextAsync(string filename, string text)
    {
        try
        {
            string filepath = GetFilePath(filename);
            // CreateText replaces existing content. Errors are only logged, so callers cannot tell
            // the write failed.
            using (var writer = File.CreateText(filepath))
            {
                await writer.WriteAsync(text);
            }
        }
        catch (System.Exception exrr)
        {
            System.Console.WriteLine("Error Wrinting Text file: " + exrr.Message);
        }
    }

    /// <summary>
    /// Write a .txt file to the application QuickImageFiles folder
    /// </summary>
    /// <param name="filename">the filename for the .txt file</param>
    /// <param name="text">the text to be written to the file</param>
    /// <returns>does not return anything</returns>
    public static async Task WriteQuickImageTextAsync(string filename, string text, string delegateId)
    {
        try
        {
            string filepath = GetQuickImageFilePath(filename, delegateId);
            // Replaces existing content. Errors are only logged.
            using var writer = File.CreateText(filepath);
            await writer.WriteAsync(text);
        }
        catch (System.Exception exrr)
        {
            System.Console.WriteLine("Error Wrinting Text file: " + exrr.Message);
        }
    }

    /// <summary>
    /// Read a .txt file from the application folder
    /// </summary>
    /// <param name="filename">the filename for the .txt file</param>
    /// <returns>does not return anything</returns>
    public static async Task<string> ReadTextAsync(string filename)
    {
        try
        {
            string filepath = GetFilePath(filename);
            // A missing or unreadable file gives an empty string, the same as an empty file.
            using (var reader = File.OpenText(filepath))
            {
                return await reader.ReadToEndAsync();
            }
        }
        catch (System.Exception exrr)
        {
            System.Console.WriteLine("Error Reading Text file: " + exrr.Message);
            return string.Empty;
        }
    }
    /// <summary>
    /// Read a .txt file from the application folder
    /// </summary>
    /// <param name="filename">the filename for the .txt file</param>
    /// <returns>does not return anything</returns>
    public static async Task<string> ReadQuickImageTextAsync(string filename, string delegateId)
    {
        try
        {
            string filepath = GetQuickImageFilePath(filename, delegateId);
            // A missing or unreadable file gives an empty string, the same as an empty file.
            using (var reader = File.OpenText(filepath))
            {
                return await reader.ReadToEndAsync();
            }
        }
        catch (System.Exception exrr)
        {
            System.Console.WriteLine("Error Reading Text file: " + exrr.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Add some text to the end of a .txt file in the application folder
    /// </summary>
    /// <param name="filename">the filename for the .txt file</param>
    /// <param name="text">the text to be added to the file</param>
    /// <returns>does not return anything</returns>
    public static async Task<bool> AddTextAsync(string filename, string text)
    {
        // When the file is missing it is created instead, and true is returned even if that write
        // failed, since WriteTextAsync only logs errors.
        if (ExistsAsync(filename))
        {
            try
            {
                string filepath = GetFilePath(filename);
                using (var writer = File.AppendText(filepath))
                {
                    await writer.WriteAsync(text);
                }
                return true;
            }
            catch (System.Exception exrr)
            {
                System.Console.WriteLine("Error Writing Text file (3): " + exrr.Message);
                return false;
            }
        }
        else
        {
            await WriteTextAsync(filename, text);
            return true;
        }
    }


    /// <summary>
    /// Find all the filenames in the application folder
    /// </summary>
    /// <returns>A list of filenames in the application folder</returns>
    public static Task<IEnumerable<string>> GetFilesAsync()
    {
        // Only top-level files are listed, so the QuickImageFiles subfolders and their contents
        // are excluded. The listing is read as the caller iterates.
        var filepaths = Directory.EnumerateFiles(GetDocsFolder());
        var filenames = filepaths.Select(filepath => Path.GetFileName(filepath));
        return Task.FromResult(filenames);
    }

    /// <summary>
    /// Find all the filenames in the application QuickImageFiles folder
    /// </summary>
    /// <returns>A list of filenames in the application QuickImageFiles folder</returns>
    public static Task<IEnumerable<string>> GetQuickImageFilesAsync(string delegateId)
    {
        // The folder lookup creates the folder if missing, so enumeration does not fail on first
        // use.
        var filepaths = Directory.EnumerateFiles(GetQuickImageDocsFolder(delegateId));
        var filenames = filepaths.Select(filepath => Path.GetFileName(filepath));
        return Task.FromResult(filenames);
    }

    /// <summary>
    /// Delete a text file from the application folder
    /// </summary>
    /// <param name="filePath">the file path to the text file</param>
    /// <returns>does not return anything</returns>
    public static void DeleteFilepath(string filePath)
    {
        try
        {
            // File.Delete does nothing for a missing file. Other errors are swallowed.
            File.Delete(filePath);
        }
        catch { }
    }

    /// <summary>
    /// Delete a text file from the application folder
    /// </summary>
    /// <param name="filename">the filename for the text file</param>
    /// <returns>does not return anything</returns>
    public static Task DeleteFileAsync(string filename)
    {
        try
        {
            File.Delete(GetFilePath(filename));
        }
        catch { }
        // All work is synchronous. The returned task is already complete.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Delete a text file from the application folder
    /// </summary>
    /// <param name="filename">the filename for the text file</param>
    /// <returns>does not return anything</returns>
    public static Task DeleteQuickImageFileAsync(string filename, string delegateId)
    {
        try
        {
            File.Delete(GetQuickImageFilePath(filename, delegateId));
        }
        catch { }
        return Task.FromResult(true);
    }

    /// <summary>
    /// copy the file from the shared File Explorer folder location to the Activity's work folder
    /// </summary>
    /// <param name="srcFilename">the source filepath</param>
    /// <param name="dstFilename">the destination filepath</param>
    /// <returns>a string of the destination file path</returns>
    public static Task<string> CopyQuickImageToAppFolder(string srcFilename, string dstFilename, string delegateId)
    {
        // If File.Copy throws, the destination path has already been set and is still returned, so
        // a non-empty result here does not prove the copy happened.
        string fileUri = string.Empty;
        try
        {
            string srcFilepath = GetQuickImageFilePath(srcFilename, delegateId);
            fileUri = GetFilePath(dstFilename);
            File.Copy(srcFilepath, fileUri, true);
        }
        catch { }
        return Task.FromResult(fileUri);
    }

    /// <summary>
    /// copy the file from the shared File Explorer folder location to the Activity's work folder
    /// </summary>
    /// <param name="srcFilename">the source filepath</param>
    /// <param name="dstFilename">the destination filepath</param>
    /// <returns>a string of the destination file path</returns>
    public static Task<string> CopyFileAsync(string srcFilename, string dstFilename)
    {
        try
        {
            // An empty string signals failure. The destination is overwritten when it already
            // exists.
            File.Copy(GetFilePath (srcFilename), GetFilePath(dstFilename), true);
            return Task.FromResult(GetFilePath(dstFilename));
        }
        catch { }
        return Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Copy from the source path to the destination filename
    /// </summary>
    /// <param name="srcFilePath">the Incoming source file source path</param>
    /// <param name="dstFilename">The destination target filename</param>
    /// <returns>the full destination file path</returns>
    public static Task<string> CopyIncomingFileAsync(string srcFilePath, string dstFilename, bool isDstQuickImageList = false)
    {
        try
        {
            // An empty delegateId selects the shared QuickImageFiles folder.
            string dstFilepath = isDstQuickImageList ? GetQuickImageFilePath(dstFilename, string.Empty) : GetFilePath(dstFilename);
            File.Copy(srcFilePath, dstFilepath, true);
            return Task.FromResult(dstFilepath);
        }
        catch (System.Exception) { }
        return Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Create a .pdf file to the application folder
    /// </summary>
    /// <param name="filename">the filename for the .pdf file</param>
    /// <param name="documentStream">the stream of bytes to be written to the file</param>
    /// <returns>the filepath to the file</returns>
    public static async Task<string> WriteDocumentfileAsync(string filename, byte[] documentStream, bool isQuickImage = false)
    {
        // There is no try, so write errors reach the caller. FileMode.Create truncates an existing
        // file.
        string filepath = isQuickImage ? GetQuickImageFilePath(filename, string.Empty) : GetFilePath(filename);
        using (var streamIn = new MemoryStream(documentStream))
        {
            using (var fileStream = new FileStream(filepath, FileMode.Create, FileAccess.Write))
            {
                await streamIn.CopyToAsync(fileStream);
            }
        }
        return filepath;
    }

    /// <summary>
    /// Invoke the touchiD utility
    /// </summary>
    /// <param name="message">the message shown in the authentication dialog</param>
    /// <returns>true if the user was authenticated</returns>
    public static async Task<bool> InvokeTouchId(string message)
    {
        try
        {
            AuthenticationRequestConfiguration authRequestConfig =
                new AuthenticationRequestConfiguration(
                    "fingerprint",
                    message);

            // A null result, a refusal or any exception all give false.
            var authResult = await CrossFingerprint.Current.AuthenticateAsync(authRequestConfig, CancellationToken.None);
            if (authResult != null && authResult.Authenticated)
            {
                return true;
            }
        }
        catch {  }
        return false;
    }

    /// <summary>
    /// Get the quickimage docs folder for the delegate id
    /// </summary>
    /// <param name="delegateId"></param>
    /// <returns></returns>
    public static string GetQuickImageDocsFolder(string delegateId)
    {
        // Replace runs before the empty check, so delegateId must not be null; pass string.Empty
        // for the shared folder. Example: "x@y" gives "QuickImageFilesx_y".
        string domainId = delegateId.Replace('@', '_');
        string quickImageFolder = string.IsNullOrEmpty(delegateId) ? "QuickImageFiles" : "QuickImageFiles" + domainId;
        string docsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), quickImageFolder);
        // Every QuickImage path lookup goes through here, so even existence checks and reads
        // create the folder.
        if (!Directory.Exists(docsPath))
            Directory.CreateDirectory(docsPath);
        return docsPath;
    }


    /// <summary>
    /// Get the documents folder
    /// </summary>
    /// <returns>the documents folder</returns>
    private static string GetDocsFolder()
    {
        return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Get the quickImage file path
    /// </summary>
    /// <param name="filename">the filename of the file</param>
    /// <returns>the full source and file name of the file</returns>
    public static string GetQuickImageFilePath(string filename, string delegateId)
    {
        var quickImageFolder = GetQuickImageDocsFolder(delegateId);
        return Path.Combine(quickImageFolder, filename);
    }

    /// <summary>
    /// Get the full directory and file name of the file
    /// </summary>
    /// <param name="filename">the filename of the file</param>
    /// <returns>the full directory and file name of the file</returns>
    public static string GetFilePath(string filename)
    {
        // If filename is rooted, Path.Combine returns it unchanged and the documents folder is
        // ignored.
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), filename);
    }

    /// <summary>
    /// Get the quickimage fileinfo create date
    /// </summary>
    /// <param name="filename">the filename of the file</param>
    /// <param name="delegateId">the delegate id</param>
    /// <returns>the date that the file is created</returns>
    public static DateTime GetQuickImageFileInfoCreateDate(string filename, string delegateId)
    {
        string docsPath = GetQuickImageFilePath(filename, delegateId);
        // GetCreationTime does not throw for a missing file. It returns a fixed default time
        // instead.
        return File.GetCreationTime(docsPath);
    }

    /// <summary>
    /// Get the fileinfo create date
    /// </summary>
    /// <param name="filename">the filename of the file</param>
    /// <returns>the date that the file is created</returns>
    public static DateTime GetFileInfoCreateDate(string filename)
    {
        string docsPath = GetFilePath(filename);
        return File.GetCreationTime(docsPath);
    }

    /// <summary>
    /// Determine whether Fingerprint/Touchid can be invoked on the device
    /// </summary>
    /// <param name="errorCode">the error code</param>
    /// <returns>1 if the authentication can be invoked, 0 otherwise</returns>
    public static long CanInvokeTouchId(out long errorCode)
    {
        // errorCode 0 is ready, 1 is no hardware, 10 is no secure lock screen, 2 is no enrolled
        // fingerprint. The return value is 0 only for missing hardware.
        errorCode = 0;
        FingerprintManagerCompat fingerprintManager = FingerprintManagerCompat.From(Android.App.Application.Context);
        if (!fingerprintManager.IsHardwareDetected)
        {
            errorCode = 1;
            return 0;
        }
        var fprintManager = (Android.App.KeyguardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.KeyguardService);
        // The lock screen is checked before enrollment, so a device lacking both reports 10.
        if (!fprintManager.IsKeyguardSecure)
        {
            errorCode = 10;
            return 1;
        }
        if (!fingerprintManager.HasEnrolledFingerprints)
        {
            errorCode = 2;
            return 1;
        }
        return 1;
    }

    /// <summary>
    /// Encrypt a plain text string using the password
    /// </summary>
    /// <param name="value">the plain text to be encrypted</param>
    /// <param name="password">the password used to encrypt the text</param>
    /// <param name="useOldVersion">set to true to use the old version</param>
    /// <returns>an encrypted string</returns>
    public static string EncryptString(string value, string password, bool useOldVersion = false)
    {
        // Old and new formats use different keys and IVs, so useOldVersion must match the one used
        // to encrypt.
        if (useOldVersion)
            return Encrypt.EncryptStringOld(value, password);
        return Encrypt.EncryptString(value, password);
    }

    /// <summary>
    /// Decrypt an encrypted text string using a password
    /// </summary>
    /// <param name="value">the encrypted text string</param>
    /// <param name="password">the password used to decode the text string</param>
    /// <param name="useOldVersion">set to true to use the old version</param>
    /// <returns>a plain text string</returns>
    public static string DecryptString(string value, string password, bool useOldVersion = false)
    {
        // New-version decryption throws on failure. Catching here makes both versions return an
        // empty string.
        try
        {
            if (useOldVersion)
                return Encrypt.DecryptStringOld(value, password);
            return Encrypt.DecryptString(value, password);
        }
        catch (System.Exception) { }
        return string.Empty;
    }

    /// <summary>
    /// Get the actual width of the given text string
    /// </summary>
    /// <param name="text">the text string to measure</param>
    /// <returns>the actual width of the text string</returns>
    public static double GetTextLength(string text)
    {
        Android.Graphics.Rect bounds = new Android.Graphics.Rect();
        // A fresh TextView supplies the default text paint. Its pixel width is divided by
        // ScaledDensity, so 150 px at 3.0 gives 50.
        Android.Graphics.Paint paint = new TextView(Android.App.Application.Context).Paint;
        paint.GetTextBounds(text, 0, text.Length, bounds);
        return bounds.Width() / Android.Content.Res.Resources.System.DisplayMetrics.ScaledDensity;
    }

    /// <summary>
    /// Get the physical pixel density
    /// </summary>
    /// <returns>the physical pixel density of the device</returns>
    public static double GetAndroidScaledDensity()
    {
        try
        {
            // Falls back to 1 when display info cannot be read.
            DisplayInfo displayInfo = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo;
            var density = displayInfo.Density;
            return density;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Determine whether the device has a camera
    /// </summary>
    /// <returns>true if a camera is present</returns>
    public static bool CameraPresent() { return true; }

    /// <summary>
    /// Create an .png/.jpg file to the application folder
    /// </summary>
    /// <param name="filename">the filename for the image file</param>
    /// <param name="imageStream">the stream of bytes to be written to the file</param>
    /// <param name="forceRotate">set to true to force writing the landscape image</param>
    /// <param name="isQuickImage">set to true to write the image to the quickImage folder</param>
    /// <returns>the filepath to the file</returns>
    public static async Task<string> WriteImagefileAsync(string filename, byte[] imageStream, bool forceRotate = false, bool isQuickImage = false, string delegateId = "")
    {
        string filepath = isQuickImage ? GetQuickImageFilePath(filename, delegateId) : GetFilePath(filename);
        // Any decode or write failure returns an empty string instead of the path.
        try
        {
            Bitmap bitmap = await BitmapFactory.DecodeByteArrayAsync(imageStream, 0, imageStream.Length);
            // Only landscape images, or forced ones, are rotated and re-encoded. Portrait or
            // undecodable data is written byte for byte.
            if (bitmap != null && (forceRotate || bitmap.Width > bitmap.Height))
            {
                // When the manufacturer is reported as "HTC" the angle is 0, so the image is only
                // re-encoded, not turned.
                int angle = Android.OS.Build.Manufacturer == "HTC" ? 0 : 90;
                Matrix matrix = new Matrix();
                matrix.PreRotate(angle);
                // A 90-degree turn swaps width and height. The filter flag smooths the resampling.
                var adjustedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
                using (MemoryStream adjustedImageStream = new MemoryStream())
                {
                    // Always JPEG at quality 100, whatever extension the filename carries.
                    await adjustedBitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, adjustedImageStream);
                    byte[] newPhotoBytes = adjustedImageStream.ToArray();
                    using (var fileStream = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.Write(newPhotoBytes, 0, newPhotoBytes.Length);
                    }
                }
            }
            else
            {
                using (var fileStream = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    fileStream.Write(imageStream, 0, imageStream.Length);
                }
            }
        }
        catch (System.Exception) { return string.Empty; }
        return filepath;
    }

    /// <summary>
    /// Get the image bytes from a given filepath
    /// </summary>
    /// <param name="filepath">the full source and file name of the file</param>
    /// <returns>a byte[] representing the image</returns>
    public static async Task<byte[]> ReadImagefilepathAsync(string filepath)
    {
        try
        {
            // Null is returned on any failure. An empty file gives an empty array instead.
            byte[] imageData = null;
            using (Stream fileStream = File.OpenRead(filepath))
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    await fileStream.CopyToAsync(memStream);
                    imageData = memStream.ToArray();
                }
            }
            return imageData;
        }
        catch(System.Exception) { }
        return null;
    }

    /// <summary>
    /// Get the image bytes of a given filename
    /// </summary>
    /// <param name="filename">the file name for the image file</param>
    /// <param name="isQuickImage">set to true to read the image to the quickImage folder</param>
    /// <returns>a byte[] representing the image</returns>
    public static async Task<byte[]> ReadImagefileAsync(string filename, bool isQuickImage = false)
    {
        byte[] imageData = null;
        // Unlike ReadImagefilepathAsync, a missing file throws to the caller. QuickImage reads use
        // the shared folder.
        var filepath = isQuickImage ? GetQuickImageFilePath(filename, string.Empty) : GetFilePath(filename);
        using (Stream fileStream = File.OpenRead(filepath))
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                await fileStream.CopyToAsync(memStream);
                imageData = memStream.ToArray();
            }
        }
        return imageData;
    }

    /// <summary>
    /// Get the full pathname of a file in the work folder and file navigation path
    /// </summary>
    /// <param name="filename">the name of the file</param>
    /// <param name="isQuickImage">set to true if the file exists in the quickImage folder</param>
    /// <returns>The full pathname of the file</returns>
    public static string GetFullFilePath(string filename, bool isQuickImage = false, string delegateId = "")
    {
        if (!isQuickImage)
            return GetFilePath(filename);
        return GetQuickImageFilePath(filename, delegateId);
    }

    /// <summary>
    /// Rotates an image
    /// </summary>
    /// <param name="imageData">the image bytes of the image to be rotated</param>
    /// <param name="rotateClockwise">set to true to rotate clockwise</param>
    /// <returns>the rotated image bytes</returns>
    public static byte[] RotateImage(byte[] imageData, bool rotateClockwise)
    {
        return imageData;
    }

    /// <summary>
    /// Determine if the device has granted camera permissions
    /// </summary>
    /// <returns>true camera permitted, false otherwise</returns>
    public static async Task<bool> CameraPermissionAllowed()
    {
        // The || short-circuits, so the request prompt appears only when the check did not report
        // Granted.
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status == PermissionStatus.Granted ||
            await Permissions.RequestAsync<Permissions.Camera>() == PermissionStatus.Granted)
            return true;
        return false;
    }

    /// <summary>
    /// Determine if the device has granted photo permissions (iOS only)
    /// and READ_EXTERNAL_STORAGE or READ_MEDIA_IMAGES permissions (Android only)
    /// </summary>
    /// <returns>true photo permissions are granted, false otherwise</returns>
    public static async Task<bool> PhotosPermissionAllowed()
    {
        PermissionStatus status;
        // On iOS a Limited grant counts as allowed. The prompt is shown again only for Denied or
        // Unknown.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            status = await Permissions.CheckStatusAsync<Permissions.Photos>();
            if (status == PermissionStatus.Denied || status == PermissionStatus.Unknown)
                status = await Permissions.RequestAsync<Permissions.Photos>();
            return (status == PermissionStatus.Granted || status == PermissionStatus.Limited);
        }
        PermissionStatus readStatus = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
        PermissionStatus writeStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        PermissionStatus readImagesStatus = PermissionStatus.Denied;
        // Either both storage permissions or the media-images permission is enough.
        // readImagesStatus starts as Denied, so when both storage permissions are already granted
        // nothing is requested.
        if (readStatus != PermissionStatus.Granted || writeStatus != PermissionStatus.Granted)
        {
            readStatus = await Permissions.RequestAsync<Permissions.StorageRead>();
            writeStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
            readImagesStatus = await Permissions.RequestAsync<MyPermissions.ReadMediaImages>();
        }
        return (readStatus == PermissionStatus.Granted && writeStatus == PermissionStatus.Granted) ||
            readImagesStatus == PermissionStatus.Granted;
    }

    /// <summary>
    /// Determine if the device has granted contact permissions
    /// </summary>
    /// <returns>true if contact permissions granted</returns>
    public static async Task<bool> ContactsPermissionAllowed()
    {
        var contactState = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();
        if (contactState == PermissionStatus.Granted ||
            await Permissions.RequestAsync<Permissions.ContactsRead>() == PermissionStatus.Granted)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Determine if the device has granted contact permissions
    /// </summary>
    /// <returns>true if contact permissions granted</returns>
    public static async Task<bool> IsContactsPermissionAllowed()
    {
        // Checks only and never prompts, unlike ContactsPermissionAllowed.
        var contactState = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();
        if (contactState == PermissionStatus.Granted)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resize an image to a maximum pixel dimension and a given jpeg picture quality
    /// </summary>
    /// <param name="imageData">the image bytes of the input image</param>
    /// <param name="pixelDimension">the maximum pixel dimension</param>
    /// <param name="pictureQuality">the jpeg option picture quality (0-100)</param>
    /// <returns>an array of bytes containing the resized image</returns>
    public static async Task<byte[]> ResizeImage(byte[] imageData, float pixelDimension, float pictureQuality, bool alwaysReturnData)
    {
        // Load the bitmap
        if (imageData == null || imageData.Length == 0)
            return null;
        // Negative quality falls back to 80 and anything above 100 is capped, keeping the value
        // within 0 to 100.
        pictureQuality = pictureQuality < 0f ? 80f : pictureQuality;
        pictureQuality = pictureQuality > 100f ? 100f : pictureQuality;

        Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
        if (originalImage == null)
            return null;
        // Calculate the scaling factor to resize the image
        int width = originalImage.Width;
        int height = originalImage.Height;
        float resizeFactor = 1;
        // Only the longer side is compared with pixelDimension, and Min never lets the factor
        // exceed 1, so images are never enlarged. Example: 4000x3000 with 1000 gives 0.25 and a
        // 1000x750 result.
        if (width > height)
        {
            var scalingRatio = System.Math.Min((float)width, pixelDimension);
            resizeFactor = scalingRatio == width ? 1 : (float)(scalingRatio / (float)width);
        }
        else
        {
            var scalingRatio = System.Math.Min((float)height, pixelDimension);
            resizeFactor = scalingRatio == height ? 1 : (float)(scalingRatio / (float)height);
        }
        // Null means no resize is needed and the caller keeps its original bytes. With
        // alwaysReturnData an unchanged size is still re-encoded as JPEG.
        if (resizeFactor == 1f && !alwaysReturnData)
        {
            return null;
        }
        else
        {
            // The int casts truncate, so a side can come out one pixel short.
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)(width * resizeFactor), (int)(height * resizeFactor), false);
            using (var ms = new MemoryStream())
            {
                // Output is JPEG whatever the input format was.
                resizedImage.Compress(CompressFormat.Jpeg, Convert.ToInt32(pictureQuality), ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Open the document file on the device in a local application
    /// </summary>
    /// <param name="filePath">the full pathname to the file</param>
    /// <returns>a boolean of whether file can be opened successfully</returns>
    public static async Task<bool> OpenDocument(string filePath)
    {
        try
        {
            string ext = Path.GetFileName(filePath);

            var status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.StorageRead>();
            string state = Android.OS.Environment.ExternalStorageState;
            // The file is opened when read permission is granted or external storage is mounted.
            if (status == PermissionStatus.Granted || (!string.IsNullOrEmpty(state) && state.ToLower() == Android.OS.Environment.MediaMounted))
            {
                Context context = Android.App.Application.Context;
                Java.IO.File file = new Java.IO.File(filePath);
                // The authority must equal the FileProvider authority the app declares, package
                // name plus ".fileprovider", and the file must lie under a path that provider
                // covers. Otherwise this throws and false is returned.
                Android.Net.Uri uri = AndroidX.Core.Content.FileProvider.GetUriForFile(
                    context.ApplicationContext,
                    context.ApplicationContext.PackageName + ".fileprovider",
                    file);
                Intent intent = new Intent(Intent.ActionView);
                string fileExt = System.IO.Path.GetExtension(filePath).ToUpper();
                // Unknown extensions fall back to the PDF type. The .docx, .xlsx and .pptx cases
                // share the older MIME types.
                switch (fileExt)
                {
                    case ".PDF":
                        intent.SetDataAndType(uri, "application/pdf");
                        break;
                    case ".DOC":
                    case ".DOCX":
                        intent.SetDataAndType(uri, "application/msword");
                        break;
                    case ".XLS":
                    case ".XLSX":
                        intent.SetDataAndType(uri, "application/vnd.ms-excel");
                        break;
                    case ".PPT":
                    case ".PPTX":
                        intent.SetDataAndType(uri, "application/vnd.ms-powerpoint");
                        break;
                    default:
                        intent.SetDataAndType(uri, "application/pdf");
                        break;
                }
                intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                // NewTask is needed because the activity is started from the application context,
                // not an Activity.
                intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.NoHistory);
                IList<Android.Content.PM.ResolveInfo> resolvedIntentActivities = context.ApplicationContext.PackageManager.QueryIntentActivities(intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);

                // Each app that can handle the intent gets an explicit URI grant on top of the
                // intent flags.
                foreach (Android.Content.PM.ResolveInfo resolvedIntentInfo in resolvedIntentActivities)
                {
                    var packageName = resolvedIntentInfo.ActivityInfo.PackageName;
                    context.ApplicationContext.GrantUriPermission(packageName, uri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantPrefixUriPermission);
                }
                context.ApplicationContext.StartActivity(intent);
            }
        }
        catch (System.Exception exrr)
        {
            System.Console.WriteLine(exrr.Message);
            return false;
        }

        // True is also returned when the permission and storage condition failed and nothing was
        // opened.
        return true;
    }

    /// <summary>
    /// Get the height of the status bard
    /// </summary>
    /// <returns>the height of the status bard</returns>
    public static double StatusBarHeight()
    {
        return 0;
    } 

    /// <summary>
    /// Read the contacts from the device
    /// </summary>
    public static void ReadContactsAsync()
    {
        try
        {
            // Contacts are read once. Later calls do nothing unless a failure reset the flag.
            if (!contactsDone)
            {
                var convUri = ContactsContract.Contacts.ContentUri;
                // Lines below read columns by position ([1] and [3]), so reordering this array
                // changes which columns they read.
                string[] projection = new string[]
                {
                    ContactsContract.Contacts.InterfaceConsts.Id,
                    ContactsContract.Contacts.InterfaceConsts.DisplayName,
                    ContactsContract.Contacts.InterfaceConsts.DisplayName,
                    ContactsContract.Contacts.InterfaceConsts.DisplayNameAlternative,
                    ContactsContract.Contacts.InterfaceConsts.DisplayNameSource,
                    ContactsContract.Contacts.InterfaceConsts.HasPhoneNumber
                };
                var contactsCursor = Android.App.Application.Context.ContentResolver.Query(convUri, projection, null, null, null);
                // The element is replaced before the loop. After a failure it may be half filled,
                // but GetContactList hides it because contactsDone stays false.
                contactsElem = new XElement("Contacts");
                if (contactsCursor.MoveToFirst())
                {
                    do
                    {
                        string displayName = contactsCursor.GetString(contactsCursor.GetColumnIndex(projection[1]));
                        // The alternative name is split on a comma as 'LastName,FirstName'.
                        // Example: "Doe, Ann" gives LastName "Doe" and FirstName " Ann", keeping
                        // the space.
                        string displayNm = contactsCursor.GetString(contactsCursor.GetColumnIndex(projection[3]));
                        // Each contact costs two further queries, one for its raw contact and one
                        // for its organisation.
                        string companyName = GetCompanyName(GetRawContactId(contactsCursor.GetString(contactsCursor.GetColumnIndex("_id"))));
                        XElement contactElem = new XElement("Contact");
                        contactElem.SetAttributeValue("FirstName", GetFirstName(displayNm));
                        contactElem.SetAttributeValue("MiddleName", string.Empty);
                        contactElem.SetAttributeValue("LastName", GetLastName(displayNm));
                        contactElem.SetAttributeValue("DisplayName", displayName);
                        XElement elemAddresses = new XElement("Addresses");
                        contactElem.Add(elemAddresses);
                        XElement elemCompanies = new XElement("Companies");
                        XElement elemCompany = new XElement("Company");
                        elemCompany.SetAttributeValue("CompanyName", companyName);
                        elemCompanies.Add(elemCompany);
                        contactElem.Add(elemCompanies);
                        XElement elemEmails = new XElement("Emails");
                        contactElem.Add(elemEmails);
                        XElement elemPhones = new XElement("Phones");
                        contactElem.Add(elemPhones);
                        contactsElem.Add(contactElem);
                    }
                    while (contactsCursor.MoveToNext());
                }
                // Set only after every row has been added.
                contactsDone = true;
            }
        }
        catch (System.Exception) { contactsDone = false; }
    }

    /// <summary>
    /// Open the app settings
    /// </summary>
    public static void OpenGeneralAppSettings()
    {
        try
        {
            // Failures to open the settings screen are ignored.
            AppInfo.Current.ShowSettingsUI();
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Get the contactlist XML
    /// </summary>
    /// <returns>the name of the XML with contacts</returns>
    public static string GetContactList()
    {
        // Null until ReadContactsAsync has finished without error.
        if (contactsDone)
        {
            return contactsElem.ToString();
        }
        return null;
    }

    /// <summary>
    /// Get the first name from the name string, format 'LastName,FirstName'
    /// </summary>
    /// <param name="nameSource">'LastName,FirstName'</param>
    /// <returns>the first name from the name string</returns>
    private static string GetFirstName(string nameSource)
    {
        var array = nameSource.Split(',');
        // Exactly two parts are required. "A,B,C" or a name without a comma gives an empty first
        // name.
        if (array != null && array.Count() == 2)
            return array[1];
        return string.Empty;
    }

    /// <summary>
    /// Get the last name from the name string, format 'LastName,FirstName'
    /// </summary>
    /// <param name="nameSource">'LastName,FirstName'</param>
    /// <returns>the last name from the name string</returns>
    private static string GetLastName(string nameSource)
    {
        var array = nameSource.Split(',');
        // Split always returns at least one element, so with no comma the whole string becomes the
        // last name.
        if (array != null && array.Count() >= 1)
            return array[0];
        return string.Empty;
    }

    /// <summary>
    /// Get the rawcontact id from the contact id
    /// </summary>
    /// <param name="contactId">the contact id</param>
    /// <returns></returns>
    private static string GetRawContactId(string contactId)
    {
        string[] projection = new string[] { ContactsContract.RawContacts.InterfaceConsts.Id };
        string selection = ContactsContract.RawContactsColumns.ContactId + "=?";
        string[] selectionArgs = new string[] { contactId };
        var cursor = Android.App.Application.Context.ContentResolver.Query(ContactsContract.RawContacts.ContentUri, projection, selection, selectionArgs, null);
        if (cursor == null)
        {
            return null;
        }
        // With no raw contact "-1" is returned. It matches no row, so the company comes back null.
        int contactIdIndex = -1;
        if (cursor.MoveToFirst())
        {
            // Only the first raw contact of the contact is used.
            contactIdIndex = cursor.GetInt(cursor.GetColumnIndex("_id"));
        }
        cursor.Close();
        return contactIdIndex.ToString();
    }

    /// <summary>
    /// Get the company name of the contact
    /// </summary>
    /// <param name="rawContactId">rawcontact id of the contact</param>
    /// <returns>the company name of the contact</returns>
    private static string GetCompanyName(string rawContactId)
    {
        // where clause to get organisation from raw contacts table
        try
        {
            // Values are bound through the ? placeholders rather than concatenated into the query.
            string where =
                ContactsContract.Data.InterfaceConsts.RawContactId + " = ? AND " +
                ContactsContract.Data.InterfaceConsts.Mimetype + " = ?";

            string[] whereParameters = new string[] { rawContactId, ContactsContract.CommonDataKinds.Organization.ContentItemType };

            // Make query for the contact's information
            Android.Database.ICursor cursor = Android.App.Application.Context.ContentResolver.Query(ContactsContract.Data.ContentUri, null, where, whereParameters, null);
            if (cursor == null)
            {
                return null;
            }
            string company = null;
            // Extract the company from the query
            if (cursor.MoveToFirst())
            {
                // For the Organization mime type, Data1 holds the company name.
                company = cursor.GetString(cursor.GetColumnIndex(ContactsContract.Data.InterfaceConsts.Data1));
            }
            cursor.Close();
            return company;
        }
        catch (System.Exception) { }
        // Any query failure gives a null company.
        return null;
    }
}
