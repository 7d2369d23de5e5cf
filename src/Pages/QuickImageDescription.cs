/*
 * Holds one captured receipt or document file together with its OCR results (amount, currency,
 * merchant, dates, VAT lines and confidence values) and exposes them as bindable display
 * properties for a list item. The constructor fixes the file names, extension and geolocation and
 * may look up the creation date; OCR data arrives later through plain setters. Many display
 * properties are computed from a few shared fields (amountInfo, merchantName, imageAddress,
 * createDateTime), and their setters ignore the value and only raise PropertyChanged so that
 * bindings re-read the getter. QuickImageCompare orders items by CreateDateTime, newest or oldest
 * first depending on App.SortOrderDateLatestFirst.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZennoRa.Resx;
using ZennoRa.OCR;

namespace ZennoRa.Pages
{
    public class QuickImageDescription : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with literal property-name strings, so each string must match the bound property
        /// name exactly or the view will not refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        string quickImageFilename;
        string thumbnailFilename;
        /// <summary>
        /// Raw "latitude,longitude" text; SetLongitudeAndLatitude splits it into the latitude and
        /// longitude fields.
        /// </summary>
        string imageGeoLocation;
        string longitude;
        string latitude;
        string imageName;
        /// <summary>
        /// Formatted amount text, written only by the Amount setter; while it is null or empty, the
        /// amount-related getters show the "no amount" caption, dim-gray colour and italic font.
        /// </summary>
        string amountInfo;
        string currencyInfo;
        string countryInfo;
        string merchantName;
        string creditCardId;

        DateTime createDateTime;
        DateTime arrivalDateTime;
        DateTime departureDateTime;

        double amountValue;
        int numberOfDecimalsForAmount;

        bool isSelected;

        ImageSource selectedImage;

        /// <summary>
        /// Starts as LightGray for a just-added item and White otherwise; can be changed later
        /// through ItemBackgroundColor.
        /// </summary>
        Color itemBackgroundColor;

        /// <summary>
        /// Backing value for both ImageInformation and AddressLocationInfo; either setter
        /// overwrites the same address that GetImageAddress, Address and HaveAddressInfo read.
        /// </summary>
        string imageAddress;
        Guid imageGuid;

        string imageUrl;

        bool activityIsRunning;

        /// <summary>
        /// Created once and never replaced, so the VatLines setter only ever adds to this list.
        /// </summary>
        List<VatDataDescription> vatDataDescriptions = new List<VatDataDescription>();

        string ocrProvíderId;
        string fileExtension;

        double fuelLitre;
        double distanceKm;
        bool distanceIsFromDalrodex;
        double electricityKwh;

        /// <summary>
        /// Passing DateTime.MaxValue as createDateTime means "unknown"; the constructor then asks
        /// FileHelper for the stored file's creation date instead.
        /// </summary>
        public QuickImageDescription(string thumbnailFilename, string quickImageFilename, string fileExtension, 
            string imageGeoLocation, bool isSelected, string imageName, DateTime createDateTime, bool markJustAdded = false)
        {
            this.quickImageFilename = quickImageFilename;
            this.thumbnailFilename = thumbnailFilename;
            this.isSelected = isSelected;
            this.imageGeoLocation = imageGeoLocation;
            // Must run after imageGeoLocation is assigned, because it parses that field.
            SetLongitudeAndLatitude();
            this.imageName = imageName;
            // markJustAdded highlights a new item in light gray; all others start white.
            this.itemBackgroundColor = markJustAdded ? Colors.LightGray : Colors.White;
            this.imageGuid = Guid.Empty;
            this.imageUrl = string.Empty;
            this.fileExtension = fileExtension;
            // MaxValue is a marker value rather than a real date. Any other value, including
            // DateTime.MinValue, is kept as given.
            this.createDateTime = createDateTime == DateTime.MaxValue ? Interface.FileHelper.GetQuickImageFileInfoCreateDate(quickImageFilename, DataStructure.DelegateForId) : createDateTime;
        }

        public bool IsImageFile
        {
            get { return DataStructure.IsImageFile(quickImageFilename); }
        }

        public bool ActivityIsRunning
        {
            get { return activityIsRunning; }

            // Turning the flag off triggers refreshes of the date, vendor and amount display
            // properties. Their setters ignore the assigned values and only raise PropertyChanged,
            // so the bound views swap the "    " or in-progress placeholders for the real text.
            // Setting the flag to true raises only ActivityIsRunning itself.
            set
            {
                activityIsRunning = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActivityIsRunning"));

                if (value == false)
                {
                    DateInfo = string.Empty;

                    VendorInfoListName = string.Empty;
                    VendorFontAttribute = FontAttributes.None;
                    VendorTextColor = Colors.Black;

                    AmountInfo = string.Empty;
                    AmountFontAttribute = FontAttributes.None;
                    AmountTextColor = Colors.Black;
                }
            }
        }

        /// <summary>
        /// For "59.33,18.06", latitude becomes "59.33" and longitude "18.06". Any text that splits
        /// into a number of parts other than two, such as "1,2,3", leaves both empty. A null or
        /// empty imageGeoLocation skips the block entirely and leaves both fields null.
        /// </summary>
        void SetLongitudeAndLatitude()
        {
            if (!string.IsNullOrEmpty(imageGeoLocation))
            {
                string[] tmp = imageGeoLocation.Split(',');
                latitude = string.Empty;
                longitude = string.Empty;

                if (tmp != null && tmp.Length == 2)
                {
                    latitude = tmp[0];
                    longitude = tmp[1];
                }
            }
        }

        /// <summary>
        /// The getter hands out the live internal list, so changes made by callers affect this
        /// object. Assigning appends a new copy of each incoming line (five fields each) after any
        /// lines already present. Assigning null changes nothing.
        /// </summary>
        public IList<VatDataDescription> VatLines 
        {
            get { return vatDataDescriptions; }
            set
            {
                if (value != null)
                {
                    foreach (VatDataDescription vatDataDescription in value)
                    {
                        vatDataDescriptions.Add( new VatDataDescription()
                        {
                            VatAmount = vatDataDescription.VatAmount,
                            AmountInclVat = vatDataDescription.AmountInclVat,
                            AmountExclVat = vatDataDescription.AmountExclVat,
                            Percentage = vatDataDescription.Percentage,
                            Code = vatDataDescription.Code
                        });
                    }
                }
            }
        }

        public string GetImageAddress()
        {
            return imageAddress;
        }

        public string GetVendorName()
        {
            return merchantName;
        }

        public string GetCurrency()
        {
            return currencyInfo;
        }

        public string GetGpsLocation()
        {
            return imageGeoLocation;
        }

        /// <summary>
        /// Uses the default numeric format of the given culture, not the two-decimal text in
        /// amountInfo. Any name other than the four listed returns an empty string.
        /// </summary>
        public string GetDoubleFormat(string propertyName, CultureInfo cultureFormat)
        {
            switch (propertyName)
            {
                case "Amount":
                    return Amount.ToString(cultureFormat);
                case "DistanceKm":
                    return DistanceKm.ToString(cultureFormat);
                case "FuelLitre":
                    return FuelLitre.ToString(cultureFormat);
                case "ElectricityKwh":
                    return ElectricityKwh.ToString(cultureFormat);
            }
            return string.Empty;
        }

        public string Longitude
        {
            get { return longitude; }
        }

        public string Latitude
        {
            get { return latitude; }
        }

        /// <summary>
        /// Unknown property names return an empty string. Unset dates format as DateTime.MinValue.
        /// </summary>
        public string GetDateTimeString(string propertyName, CultureInfo cultureFormat)
        {
            switch (propertyName)
            {
                case "CreateDateTime":
                    return createDateTime.ToString(cultureFormat);
                case "ArrivalDateTime":
                    return arrivalDateTime.ToString(cultureFormat);
                case "DepartureDateTime":
                    return departureDateTime.ToString(cultureFormat);
            }
            return string.Empty;
        }

        public bool Deleted { get; set; }

        public string ImageUrl {
            get { return imageUrl; }
            set { imageUrl = value; }
        }

        public Guid ImageGuid {
            get { return imageGuid; }
            set { imageGuid = value; }
        }

        public string Currency {
            get { return currencyInfo; }
            set { currencyInfo = value; }
        }

        public string CreditCardId
        {
            get { return creditCardId; }
            set { creditCardId = value; }
        }

        public string Country {
            get { return countryInfo; }
            set { countryInfo = value; }
        }

        public double DistanceKm
        {
            get { return distanceKm; }
            set { distanceKm = value; }
        }

        public bool DistanceIsFromDalrodex
        {
            get { return distanceIsFromDalrodex; }
            set { distanceIsFromDalrodex = value; }
        }

        public double FuelLitre
        {
            get { return fuelLitre; }
            set { fuelLitre = value; }
        }

        public double ElectricityKwh
        {
            get { return electricityKwh; }
            set { electricityKwh = value; }
        }

        /// <summary>
        /// amountInfo is refreshed only for positive values. Setting zero or a negative amount
        /// updates amountValue but leaves any earlier amountInfo text in place. No PropertyChanged
        /// is raised here.
        /// </summary>
        public double Amount
        {
            get { return amountValue; }
            set
            {
                amountValue = value;

                if (value > 0)
                {
                    amountInfo = DataStructure.FormatDouble(amountValue, 2, true, App.AppNumberCultureInfo);
                }
            }
        }

        public int NumberOfDecimals
        {
            get { return numberOfDecimalsForAmount; }
            set { numberOfDecimalsForAmount = value; }
        }

        public DateTime CreateDateTime
        {
            get { return createDateTime; }
            set { createDateTime = value; }
        }

        public DateTime ArrivalDateTime
        {
            get { return arrivalDateTime; }
            set { arrivalDateTime = value; }
        }

        public DateTime DepartureDateTime
        {
            get { return departureDateTime; }
            set { departureDateTime = value; }
        }

        public string ThmbnailFilename
        {
            get { return thumbnailFilename; }
        }

        public string QuickImageFilename
        {
            get { return quickImageFilename; }
        }

        public string FileExtension
        {
            get { return fileExtension; }
        }

        /// <summary>
        /// Real images use their stored thumbnail file. Other files get a fixed icon chosen by
        /// upper-cased extension, so ".Xlsx" and ".xls" both map to xls_Doc.png, and any unlisted
        /// extension gets other_doc.png.
        /// </summary>
        public ImageSource QuickThumbnailImageSource
        {
            get
            {
                if (IsImageFile)
                {
                    return ImageSource.FromFile(
                        Interface.FileHelper.GetQuickImageFilePath(thumbnailFilename, DataStructure.DelegateForId));
                }

                if (fileExtension.ToUpper() == ".PDF")
                {
                    return ImageSource.FromFile("pdf_doc.png");
                }

                if (fileExtension.ToUpper() == ".DOCX" || fileExtension.ToUpper() == ".DOC")
                {
                    return ImageSource.FromFile("doc_doc.png");
                }

                if (fileExtension.ToUpper() == ".XLSX" || fileExtension.ToUpper() == ".XLS")
                {
                    return ImageSource.FromFile("xls_Doc.png");
                }

                if (fileExtension.ToUpper() == ".PPTX" || fileExtension.ToUpper() == ".PPT")
                {
                    return ImageSource.FromFile("ppt_Doc.png");
                }

                return ImageSource.FromFile("other_doc.png");
            }
        }

        public bool IsMatchingQuickImage { get; set; }

        public Color ItemBackgroundColor
        {
            get { return itemBackgroundColor; }

            set
            {
                itemBackgroundColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ItemBackgroundColor"));
            }
        }
        
        /// <summary>
        /// Both branches build the same day-name date without seconds. With ClickLearnEnabled the
        /// second line is the merchant name. Otherwise it is the address, falling back to the
        /// no-location caption, or the no-details caption when both date and address are missing.
        /// </summary>
        public string ImageInformation
        {
            get
            {
                if (DataStructure.ClickLearnEnabled)
                {
                    // For example, the en-US pattern "dddd, MMMM d, yyyy h:mm:ss tt" becomes
                    // "dddd, MMMM d, yyyy h:mm tt". The ":ss " case is tried first so that the
                    // space before an AM/PM designator survives.
                    string shortFullDateTime = App.AppLocalCultureInfo.DateTimeFormat.FullDateTimePattern;

                    if (shortFullDateTime.Contains(":ss "))
                    {
                        shortFullDateTime = shortFullDateTime.Replace(":ss ", " ");
                    }
                    else if (shortFullDateTime.Contains(":ss"))
                    {
                        shortFullDateTime = shortFullDateTime.Replace(":ss", "");
                    }

                    // Patterns without a weekday get one prepended, so the caption always starts
                    // with the day name.
                    if (!shortFullDateTime.Contains("dddd"))
                    {
                        shortFullDateTime = "dddd, " + shortFullDateTime;
                    }

                    string receiptDateTime = string.Empty;

                    if (DataStructure.DateTimeDatatypeContainData(createDateTime))
                    {
                        receiptDateTime = createDateTime.ToString(shortFullDateTime, App.AppLocalCultureInfo);

                        // Upper-cases only the first character, because some cultures write
                        // weekday names in lower case.
                        if (receiptDateTime.Length > 1)
                        {
                            char firstChar = char.ToUpper(receiptDateTime[0]);
                            receiptDateTime = firstChar + receiptDateTime.Substring(1);
                        }
                    }

                    // The merchant name can be null, which leaves only the date and a trailing
                    // newline.
                    return receiptDateTime + "\n" + merchantName;
                }
                else
                {
                    string shortFullDateTime = App.AppLocalCultureInfo.DateTimeFormat.FullDateTimePattern;

                    if (shortFullDateTime.Contains(":ss "))
                    {
                        shortFullDateTime = shortFullDateTime.Replace(":ss ", " ");
                    }
                    else if (shortFullDateTime.Contains(":ss"))
                    {
                        shortFullDateTime = shortFullDateTime.Replace(":ss", "");
                    }

                    if (!shortFullDateTime.Contains("dddd"))
                    {
                        shortFullDateTime = "dddd, " + shortFullDateTime;
                    }

                    string receiptDateTime = string.Empty;

                    if (DataStructure.DateTimeDatatypeContainData(createDateTime))
                    {
                        receiptDateTime = createDateTime.ToString(shortFullDateTime, App.AppLocalCultureInfo);

                        if (receiptDateTime.Length > 1)
                        {
                            char firstChar = char.ToUpper(receiptDateTime[0]);
                            receiptDateTime = firstChar + receiptDateTime.Substring(1);
                        }
                    }

                    if (string.IsNullOrEmpty(receiptDateTime) && string.IsNullOrEmpty(imageAddress))
                    {
                        return DalrodexResources.QuickExpenseImage_NoImageDetails_Text;
                    }

                    // A missing address shows the no-location caption. imageAddress itself is
                    // left empty, so HaveAddressInfo and Address still report no address.
                    if (string.IsNullOrEmpty(imageAddress))
                    {
                        return receiptDateTime + "\n" + DalrodexResources.QuickExpenseImage_NoLocationData_Text;
                    }

                    return receiptDateTime + "\n" + imageAddress;
                }
            }
            // The assigned text becomes the address shared with AddressLocationInfo. Only
            // ImageInformation is announced as changed, not Address, HaveAddressInfo or
            // AddressLocationInfo.
            set
            {
                imageAddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ImageInformation"));
            }
        }

        /// <summary>
        /// Takes its pattern from AppLocalCultureInfo but formats with
        /// CultureInfo.CurrentUICulture, so day and month names follow the UI culture. While OCR is
        /// running it returns four spaces, keeping the label's height without showing text.
        /// </summary>
        public string DateInfo
        {
            get
            {
                string shortFullDateTime = App.AppLocalCultureInfo.DateTimeFormat.FullDateTimePattern;

                if (shortFullDateTime.Contains(":ss "))
                {
                    shortFullDateTime = shortFullDateTime.Replace(":ss ", " ");
                }
                else if (shortFullDateTime.Contains(":ss"))
                {
                    shortFullDateTime = shortFullDateTime.Replace(":ss", "");
                }

                if (!shortFullDateTime.Contains("dddd"))
                {
                    shortFullDateTime = "dddd, " + shortFullDateTime;
                }

                string receiptDateTime = string.Empty;

                if (DataStructure.DateTimeDatatypeContainData(createDateTime))
                {
                    receiptDateTime = createDateTime.ToString(shortFullDateTime, CultureInfo.CurrentUICulture);

                    if (receiptDateTime.Length > 1)
                    {
                        char firstChar = char.ToUpper(receiptDateTime[0]);
                        receiptDateTime = firstChar + receiptDateTime.Substring(1);
                    }
                }

                if (ActivityIsRunning)
                {
                    return "    ";
                }

                return receiptDateTime;
            }
            // The value is discarded; assigning anything only asks bindings to re-read the getter.
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DateInfo"));
            }
        }

        /// <summary>
        /// The getter depends only on createDateTime; the setter is just a refresh trigger.
        /// </summary>
        public bool DateInfoVisible
        {
            get { return DataStructure.DateTimeDatatypeContainData(createDateTime); }
            set { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DateInfoVisible")); }
        }

        public bool HaveAddressInfo
        {
            get { return !string.IsNullOrEmpty(imageAddress); }
        }

        public string Address
        {
            get
            {
                if (string.IsNullOrEmpty(imageAddress))
                {
                    return string.Empty;
                }

                return imageAddress;
            }
        }

        /// <summary>
        /// Returns the no-details caption only when date, address, amount text and merchant are all
        /// absent. Otherwise it returns the address, or the no-location caption when the address is
        /// missing.
        /// </summary>
        public string AddressLocationInfo
        {
            get
            {
                if (!DataStructure.DateTimeDatatypeContainData(createDateTime) && string.IsNullOrEmpty(imageAddress) &&
                    string.IsNullOrEmpty(amountInfo) && string.IsNullOrEmpty(merchantName))
                {
                    return DalrodexResources.QuickExpenseImage_NoImageDetails_Text;
                }

                if (string.IsNullOrEmpty(imageAddress))
                {
                    return DalrodexResources.QuickExpenseImage_NoLocationData_Text;
                }

                return imageAddress;
            }
            set
            {
                imageAddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AddressLocationInfo"));
            }
        }

        /// <summary>
        /// Always visible; the setter only raises a refresh.
        /// </summary>
        public bool AddressLocationInfoVisible
        {
            get { return true; }
            set { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AddressLocationInfoVisible")); }
        }

        /// <summary>
        /// Checked in order: running placeholder, the no-amount caption, the amount alone, then
        /// currency and amount, for example "EUR" and "12.50" giving "EUR 12.50".
        /// </summary>
        public string AmountInfo
        {
            get
            {
                if (ActivityIsRunning)
                {
                    return "    ";
                }
                if (string.IsNullOrEmpty(amountInfo))
                {
                    return DalrodexResources.SharedImage_NoAmountDetected_Caption;
                }

                if (string.IsNullOrEmpty(currencyInfo))
                {
                    return amountInfo;
                }

                return currencyInfo + " " + amountInfo;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AmountInfo"));
            }
        }

        /// <summary>
        /// False only while OCR is running and no amount text exists yet.
        /// </summary>
        public bool AmountInfoVisible
        {
            get { return !string.IsNullOrEmpty(amountInfo) || !ActivityIsRunning; }
            set { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AmountInfoVisible")); }
        }

        public Color AmountTextColor
        {
            get
            {
                if (!string.IsNullOrEmpty(amountInfo))
                {
                    return Colors.Black;
                }

                return Colors.DimGray;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AmountTextColor"));
            }
        }

        public FontAttributes AmountFontAttribute
        {
            get
            {
                if (!string.IsNullOrEmpty(amountInfo))
                {
                    return FontAttributes.None;
                }

                return FontAttributes.Italic;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AmountFontAttribute"));
            }
        }

        /// <summary>
        /// Stores the name and raises a change notification under the name "VendorInfo". The vendor
        /// display properties below are refreshed through their own setters, for example from
        /// ActivityIsRunning.
        /// </summary>
        public string MerchantName
        {
            get { return merchantName; }
            set
            {
                merchantName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VendorInfo"));
            }
        }

        public string MerchantLegalName { get; set; }

        public string OcrDocumentType { get; set; }

        /// <summary>
        /// An empty merchant shows the scan-in-progress caption while OCR runs and the no-merchant
        /// caption afterwards.
        /// </summary>
        public string VendorInfoListName
        {
            get
            {
                if (string.IsNullOrEmpty(merchantName) && ActivityIsRunning)
                {
                    return DalrodexResources.SmarScan_OcrScanInProgress_Caption;
                }

                if (string.IsNullOrEmpty(merchantName))
                {
                    return DalrodexResources.SharedImage_NoMerchantDetected_Caption;
                }

                return merchantName;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VendorInfoListName"));
            }
        }

        public bool VendorInfoVisible
        {
            get { return !string.IsNullOrEmpty(merchantName); }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VendorInfoVisible"));
            }
        }

        public Color VendorTextColor
        {
            get
            {
                if (!string.IsNullOrEmpty(merchantName))
                {
                    return Colors.Black;
                }

                return Colors.DimGray;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VendorTextColor"));
            }
        }

        public FontAttributes VendorFontAttribute
        {
            get
            {
                if (!string.IsNullOrEmpty(merchantName))
                {
                    return FontAttributes.None;
                }

                return FontAttributes.Italic;
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VendorFontAttribute"));
            }
        }

        /// <summary>
        /// Counts missing amount text, merchant and date, then pads more as fewer lines are shown.
        /// With zero to three missing the padding is 10, 20, 25 or 40 top and bottom; for example,
        /// missing amount and merchant with a known date gives 25.
        /// </summary>
        public Thickness StackPadding
        {
            get
            {
                int cnt = 0;
                if (string.IsNullOrEmpty(amountInfo))
                {
                    cnt++;
                }
                if (string.IsNullOrEmpty(merchantName))
                {
                    cnt++;
                }
                if (!DataStructure.DateTimeDatatypeContainData(createDateTime))
                {
                    cnt++;
                }
                if (cnt == 0)
                {
                    return new Thickness(0, 10, 0, 10);
                }
                else if (cnt == 1)
                {
                    return new Thickness(0, 20, 0, 20);
                }
                else if (cnt == 2)
                {
                    return new Thickness(0, 25, 0, 25);
                }
                else
                {
                    return new Thickness(0, 40, 0, 40);
                }
            }
            set
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StackPadding"));
            }
        }

        public string ImageGeoLocation
        {
            get { return imageGeoLocation; }
        }

        /// <summary>
        /// The getter derives the checkbox icon from isSelected and ignores the stored
        /// selectedImage. The setter is mainly a way to raise the SelectedImage change
        /// notification.
        /// </summary>
        public ImageSource SelectedImage
        {
            get
            {
                if (!isSelected)
                {
                    return ImageSource.FromFile("checkbox_unchecked.png");
                }

                return ImageSource.FromFile("checkbox_checked.png");
            }
            set
            {
                selectedImage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedImage"));
            }
        }

        /// <summary>
        /// Stores the flag first, then assigns SelectedImage only to raise its change notification,
        /// so the checkbox icon refreshes from the new isSelected value.
        /// </summary>
        public bool ImageSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                if (isSelected)
                {
                    SelectedImage = ImageSource.FromFile("checkbox_checked.png");
                }
                else
                {
                    SelectedImage = ImageSource.FromFile("checkbox_unchecked.png");
                }
            }
        }

        public int OcrProcessTime { get; set; }

        public string OcrVatNumber { get; set; }

        public string OcrInvoiceNumber { get; set; }

        public string OcrPaymentCardNumber { get; set; }

        public string OcrProviderId
        {
            get
            {
                return ocrProvíderId;
            }
            set
            {
                ocrProvíderId = value;
            }
        }

        public Guid OcrGuid { get; set; }

        /// <summary>
        /// The confidence values are stored exactly as given; nothing in this class reads them.
        /// </summary>
        public int AmountConfidenceValue { get; set; }

        public int CurrencyConfidenceValue { get; set; }

        public int DateConfidenceValue { get; set; }

        public int MerchantConfidenceValue { get; set; }

        public int CountryConfidenceValue { get; set; }
    }

    /// <summary>
    /// IComparer used to sort items by their creation date.
    /// </summary>
    public class QuickImageCompare : IComparer<QuickImageDescription>
    {
        /// <summary>
        /// A null sorts before any item, and two nulls compare equal. This holds for both sort
        /// directions, because the null checks run before the direction is chosen.
        /// </summary>
        public int Compare(QuickImageDescription expense1, QuickImageDescription expense2)
        {
            // Handle null cases
            if (expense1 is null)
            {
                if (expense2 is null) return 0;
                return -1;
            }
            if (expense2 is null) return 1;

            // Swapping the operands reverses the order, so the latest CreateDateTime comes first.
            // Items with equal dates compare as 0.
            if (App.SortOrderDateLatestFirst)
            {
                return expense2.CreateDateTime.CompareTo(expense1.CreateDateTime);
            }

            return expense1.CreateDateTime.CompareTo(expense2.CreateDateTime);
        }
    }
}
