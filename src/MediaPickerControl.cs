/*
 * Gets a photo, either picked from the gallery (GetPicture, which returns bytes plus the EXIF GPS
 * position and capture time in an ImageStructure) or taken with the camera (CapturePicture, which
 * returns bytes and passes the EXIF data to DataStructure). SaveMediaFile then stores a resized
 * .jpg and a 300 size .thm thumbnail. All three methods share
 * App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing. It is raised after one second of
 * waiting or while the photo stream is empty, and cleared on cancel, on error, or once
 * SaveMediaFile finishes. Errors are swallowed and reported as null or an empty string.
 */
using ZennoRa.Interface;
using ExifLib;

namespace ZennoRa
{
    class MediaPickerControl
    {
        public MediaPickerControl()
        {
        }

        /// <summary>
        /// Returns null on cancel, on any exception including a denied permission, or when the
        /// stream stays empty. A failed EXIF read does not abort: the image still comes back with
        /// zero coordinates and a default dateTime.
        /// </summary>
        public async Task<ImageStructure> GetPicture()
        {
            try
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    // Set only on Android here, whereas CapturePicture sets it on every platform.
                    App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
                }

                // Fire-and-forget task that sets the processing flag after one second, unless the
                // picker was cancelled before then.
                var pickCts = new CancellationTokenSource();
                // The token is cancelled only on the null-photo path, so after a successful pick
                // the flag is still raised. SaveMediaFile clears it later.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000, pickCts.Token);
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                });

                var photo = await MediaPicker.Default.PickPhotoAsync();
                if (photo == null)
                {
                    // The one-second task above is cancelled before the flag is cleared.
                    pickCts.Cancel();
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                    return null;
                }

                var mediaStruct = new ImageStructure(photo.FullPath);

                try
                {
                    using var img_stream = await photo.OpenReadAsync();
                    var exifInfo = ExifReader.ReadJpeg(img_stream);
                    var latitude = exifInfo.GpsLatitude;
                    var longitude = exifInfo.GpsLongitude;
                    // Needs non-null arrays of exactly three parts (degrees, minutes, seconds);
                    // otherwise Latitude and Longitude stay 0.
                    if (latitude is { Length: 3 } && longitude is { Length: 3 })
                    {
                        // Degrees, minutes and seconds become decimal degrees. Example: 48, 8, 24
                        // gives 48 + 0.1333 + 0.0067 = 48.14.
                        var v = latitude[1] / 60.0;
                        var x = latitude[2] / 3600.0;
                        mediaStruct.Latitude = latitude[0] + v + x;

                        v = longitude[1] / 60.0;
                        x = longitude[2] / 3600.0;
                        mediaStruct.Longitude = longitude[0] + v + x;
                    }

                    // EXIF writes its timestamps as "yyyy:MM:dd HH:mm:ss"; parsing uses the
                    // invariant culture so the device locale cannot change the result.
                    if (DateTime.TryParseExact(exifInfo.DateTime, "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var imageDateTime))
                    {
                        mediaStruct.dateTime = imageDateTime;
                    }
                    else
                    {
                        // A missing or malformed timestamp gives DateTime.MaxValue, which differs
                        // from the default value left when the EXIF read throws.
                        mediaStruct.dateTime = DateTime.MaxValue;
                    }
                }
                catch (Exception ex)
                {
                }

                // A second stream is needed because the EXIF read consumed the first, and its
                // using scope has already disposed it.
                using var stream = await photo.OpenReadAsync();
                stream.Position = 0;

                // Polls the stream length once a second, up to 15 times (about 15 s), and raises
                // the processing flag on the first empty check.
                int counter = 0;
                bool mediaValid = false;
                while (counter < 15)
                {
                    if (stream.Length > 0)
                    {
                        mediaValid = true;
                        break;
                    }

                    if (counter == 0)
                    {
                        App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                    }

                    counter++;
                    await Task.Delay(1000);
                }

                if (!mediaValid)
                {
                    return null;
                }

                // Copies the whole photo into a byte array that travels with the structure.
                using var memStream = new MemoryStream();
                await stream.CopyToAsync(memStream);
                mediaStruct.ImageArray = memStream.ToArray();

                stream.Dispose();

                return mediaStruct;
            }
            catch (PermissionException pEx)
            {
                // Cleared only if set, so an idle flag is not written.
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                // Permissions not granted
            }
            catch (Exception ex)
            {
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                // Unable to get photo
            }

            return null;
        }

        /// <summary>
        /// Returns the raw captured bytes, or null when the device has no camera capture, the user
        /// cancels, the stream stays empty for 15 checks, or anything throws.
        /// </summary>
        public async Task<byte[]> CapturePicture(string imageFileName)
        {
            try
            {
                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    return null;
                }

                var captureCts = new CancellationTokenSource();
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000, captureCts.Token);
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                });

                App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;

                var photo = await MediaPicker.Default.CapturePhotoAsync();

                if (photo == null)
                {
                    captureCts.Cancel();
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                    return null;
                }

                var stream = await photo.OpenReadAsync();
                try
                {
                    // The GPS data goes to DataStructure instead of being returned; a parse
                    // failure is ignored.
                    DataStructure.SetGpsLocationfromImageInfo(ExifReader.ReadJpeg(stream));
                }
                catch (Exception ex)
                {
                }

                // Rewinds after the EXIF read moved the position, so the copy below starts at the
                // first byte of the image.
                stream.Position = 0;

                int counter = 0;
                bool mediaValid = false;
                while (counter < 15)
                {
                    if (stream.Length > 0)
                    {
                        mediaValid = true;
                        break;
                    }

                    if (counter == 0)
                    {
                        App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                    }

                    counter++;
                    await Task.Delay(1000);
                }

                if (!mediaValid)
                {
                    return null;
                }
                byte[] imageData;

                using (var memStream = new MemoryStream())
                {
                    stream.CopyTo(memStream);
                    imageData = memStream.ToArray();
                }

                stream.Dispose();

                return imageData;
            }
            catch (Exception ex)
            {
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                // Unable to get photo
            }

            return null;
        }


        /// <summary>
        /// Returns the thumbnail path, or an empty string when imageFileData is null or any step
        /// throws.
        /// </summary>
        public async Task<string> SaveMediaFile(byte[] imageFileData, string imageFileName, bool fromCameraRoll = false, bool isQuickImage = false, bool resizeImage = true)
        {
            if (imageFileData == null)
                return string.Empty;

            try
            {
                var pictureSize = DataStructure.PictureSize;
                var pictureQuality = DataStructure.PictureQuality;

                byte[] fullImageData;

                // Resizes with DataStructure.PictureSize and PictureQuality unless resizeImage is
                // false. A null resize result falls back to the original bytes.
                if (!resizeImage)
                    fullImageData = imageFileData;
                else
                    fullImageData = await FileHelper.ResizeImage(imageFileData, pictureSize, pictureQuality, false);


				
                if (fullImageData == null)
                    fullImageData = imageFileData; // could not resize

                // Deletes any existing .jpg first, and writes only if the file is then gone, so a
                // new image replaces the old one.
                var exists = FileHelper.ExistsAsync(imageFileName + ".jpg");
                // Check for the image file already exisitng
                if (exists)
                {
                    await FileHelper.DeleteFileAsync(imageFileName + ".jpg");
                }
                var check = FileHelper.ExistsAsync(imageFileName + ".jpg");

                if (check)
                {
                    FileHelper.GetFullFilePath(imageFileName + ".jpg");
                }
                else
                {
                    await FileHelper.WriteImagefileAsync(imageFileName + ".jpg", fullImageData, false, isQuickImage, DataStructure.DelegateForId);
                }
                // Save thumbnails
                var thumbnailData = await FileHelper.ResizeImage(imageFileData, 300, DataStructure.PictureQuality, true);
                var thumbfilePath = await FileHelper.WriteImagefileAsync(imageFileName + ".thm", thumbnailData, false, isQuickImage, DataStructure.DelegateForId);

                thumbnailData = null;

                // Clears the flag that GetPicture or CapturePicture left raised after a successful
                // photo.
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }

                return thumbfilePath;
            }
            catch (Exception ex)
            {
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                return string.Empty;
            }
        }

    }

    /// <summary>
    /// Carries the photo bytes, decimal GPS coordinates, capture time and whether OCR may scan it.
    /// </summary>
    public class ImageStructure
    {
        /// <summary>
        /// AllowOcrScan starts true and turns false only when ClickLearnEnabled and the path holds
        /// one of six listed GUIDs. The match is upper-cased first, so case does not matter. A path
        /// without a GUID yields an empty string and matches none of them.
        /// </summary>
        public ImageStructure(string orgImagePath = null)
        {
            AllowOcrScan = true;

            if (DataStructure.ClickLearnEnabled)
            {
                if (!string.IsNullOrEmpty(orgImagePath))
                {
                    var Guid = GetGuidFromString(orgImagePath).ToUpper();

                    if (Guid == "ED7AC36B-A150-4C38-BB8C-B6D696F4F2ED" ||
                        Guid == "CC95F08C-88C3-4012-9D6D-64A413D254B3" ||
                        Guid == "99D53A1F-FEEF-40E1-8BB3-7DD55A43C8B7" ||
                        Guid == "9F983DBA-EC35-42B8-8773-B597CF782EDD" ||
                        Guid == "106E99A1-4F6A-45A2-B320-B0AD4A8E8473" ||
                        Guid == "B84E8479-475C-4727-A4A4-B77AA9980897")
                        AllowOcrScan = false;
                }
            }
        }

        /// <summary>
        /// Returns the first 8-4-4-4-12 hex substring in its original case. The Guid constructor
        /// acts as a format check, and any exception or a miss returns an empty string.
        /// </summary>
        string GetGuidFromString(string source)
        {
            try
            {
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("[a-fA-F0-9]{8}-(?:[a-fA-F0-9]{4}-){3}[a-fA-F0-9]{12}");

                System.Text.RegularExpressions.Match m = r.Match(source);
                if (m.Success)
                {
                    string g = m.Value;
                    Guid NewGuid = new Guid(g);
                    return g;
                }
            }
            catch { }

            return string.Empty;
        }

        public byte[] ImageArray { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public DateTime dateTime { get; set; }
        public bool AllowOcrScan { get; set; }
    }
}
