/*
 * Holds one registration record, whose kind (expense, mileage, per diem, per diem detail or
 * settlement) comes from RegistrationType through FieldBelongsTo, together with the display state
 * a list cell binds to. The copy constructor and CopyExpenseData carry values from another record,
 * keyed by that kind. The constructor leaves imageList and allocationList empty, so callers use
 * CopyRouteImageFiles and CopyAllocationLines for those. Most icon properties work out their image
 * in the getter from status, kind and imageList, and their setters ignore the value and only raise
 * PropertyChanged, so assigning anything to them makes the view read them again. Route images in
 * imageList carry a marker in the file name and are left out of the attachment checks.
 */
using System;
using System.ComponentModel;
using ExifLib;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.IO;

namespace ZennoRa
{
	public partial class Expense : INotifyPropertyChanged
	{
		/// <summary>
		/// Fixed id compared with ExpenseId in FavoriteImage and ElementTypeImage: a template whose
		/// ExpenseId equals it gets the saved-route icon instead of its kind's icon.
		/// </summary>
		Guid currentLocationId = Guid.Parse ("64D05DBE-3019-461A-8C8D-BA6DE74C814F");

		bool isFavoriteImageVisible;
		private String mileagePolylineData = string.Empty;
		public Boolean mileageAddressIsChanged;
		public bool cellIsHighlighted;

        private int documentNeedToFinishSyncWithOnline;

		private int numberOfSendAttempt;
		private Int32 expenseStatus;

		private ImageSource attachmentImage;
		private ImageSource documentWarningImage;
		private ImageSource limitExceededWarningImage;

        private int noOfExpensesBelongingToSettlement;
        private int noOfMileagesBelongingToSettlement;
        private int noOfPerDiemsBelongingToSettlement;

		private bool expenseSelected;
		private bool listSectionBoxExpanded;

		private Color lineTextColor;
		private bool haveAllocation;

		public event PropertyChangedEventHandler PropertyChanged;

		private String currencyCode = String.Empty;
		private String amount = String.Empty;
		private String expenseType = String.Empty;
		private String countryRegion = String.Empty;
		/// <summary>
		/// Created here so the copy constructor can fill them in place with CopyFrom rather than
		/// replacing them.
		/// </summary>
		private MileageAddress addressFrom = new MileageAddress(string.Empty, string.Empty, false, Guid.Empty, false, 0);
		private MileageAddress addressTo = new MileageAddress(string.Empty, string.Empty, false, Guid.Empty, false, 0);
		private MileageDistance distance = new MileageDistance(string.Empty, string.Empty);
		private String description = String.Empty;
		private String description2 = String.Empty;

		/// <summary>
		/// MaxValue marks "no date yet"; CopyExpenseData copies the source date only while the
		/// target still holds this value.
		/// </summary>
		private DateTime documentDate = DateTime.MaxValue;
		private DateTime perDiemDepartureDateTime = DateTime.MaxValue;
		private DateTime perDiemReturnDateTime = DateTime.MaxValue;

		private String attentionLog = String.Empty;
		private String routeName = String.Empty;

		private Guid expenseId = Guid.Empty;

		private String expenseLineDescription = String.Empty;
		private String expenseCellDataline2 = String.Empty;
		private String expenseCellDataline1 = String.Empty;
		private String expenseCellDataline3 = String.Empty;
		private String expenseCellDataline4 = String.Empty;
		private String expenseLineType = string.Empty;
		private String expenseLineGroupTitle = String.Empty;

		private String numberOfGroupElements = String.Empty;

		/// <summary>
		/// Keyed by field code string; the copy constructor and CopyExpenseData merge entries from
		/// another record into it.
		/// </summary>
		public Dictionary<string, string> dynFieldValues = new Dictionary<string, string> ();
		public Dictionary<Guid, string> fieldControlIdentifier = new Dictionary<Guid, string> ();
		/// <summary>
		/// Attachment paths; a mileage route image is one whose file name contains the route image
		/// marker (see IsMileageRouteImage), and attachment counts skip those.
		/// </summary>
		public List<string> imageList = new List<string> ();

        public List<RouteDetail> routeDetailList = new List<RouteDetail>();

		public List<AttendeeDetail> attendeeList = new List<AttendeeDetail> ();

		public List<Expense> allocationList = new List<Expense> ();

		public List<Expense> detailList = new List<Expense> ();

		public Dictionary<TimeSpan, string> perDiemDetailLocationList = new Dictionary<TimeSpan, string>();

		/// <summary>
		/// Starts unchecked to match expenseSelected being false; ExpenseSelected swaps it between
		/// the checked and unchecked images.
		/// </summary>
		ImageSource selectedImage = ImageSource.FromFile ("checkbox_unchecked.png");

		/// <summary>
		/// The kind defaults to 2 unless the caller passes one. Employee number and company come
		/// from the current session in DataStructure, with the employee number upper-cased.
		/// Distance and travel time units also come from DataStructure.
		/// AlternativeRoutesNeedValidate starts at 1 and AttachmentsIsChanged starts true.
		/// </summary>
		public Expense (string filename, int belongsToType = 2)
		{
            RegistrationType = belongsToType;
			Filename = filename;
            EmployeeNo = DataStructure.SessionAppId.ToUpper();
			CompanyGuid = DataStructure.WebCompanyGuid;

			attachmentImage = ImageSource.FromFile("empty.png");
			documentWarningImage = ImageSource.FromFile ("empty.png");
			SelectedForReminder = false;

			MileageTravelTimeUnit = DataStructure.TravelTimeUnit;
            MileageDistanceUnit = DataStructure.DistanceUnit;

			AlternativeRoutesNeedValidate = 1;

			SettlementGuid = Guid.Empty;
			AttachmentsIsChanged = true;
		}

		/// <summary>
		/// Only the file name part is tested, with a case-sensitive match, so a marker in a folder
		/// name doesn't count; for example "maps/x#marker/a.jpg" is not a route image.
		/// </summary>
		internal bool IsMileageRouteImage(string imagePath)
		{
			string imageFilename = Path.GetFileName(imagePath);
			return imageFilename.Contains("#DalrodexRouteImage");
		}

		/// <summary>
		/// Builds a new record under the given filename. RegistrationType is copied first, so the
		/// IsExpense, IsPerDiemDetail and IsPerDiem blocks below test the source's kind. Images and
		/// allocation lines are not copied here.
		/// </summary>
		public Expense (Expense copyFrom, string filename, bool returnMileage = false, bool copyDescription = true)
		{
            Filename = filename;

			RegistrationType = copyFrom.RegistrationType;
			EmployeeNo = copyFrom.EmployeeNo;
			CompanyGuid = copyFrom.CompanyGuid;

			attachmentImage = ImageSource.FromFile ("empty.png");
			documentWarningImage = ImageSource.FromFile ("empty.png");
			SelectedForReminder = false;

			MileageTravelTimeUnit = copyFrom.MileageTravelTimeUnit; 
			MileageDistanceUnit = copyFrom.MileageDistanceUnit;
			DocumentDate = copyFrom.DocumentDate;
			HaveSubmitError = copyFrom.HaveSubmitError;

			// With copyDescription false, both descriptions stay at their empty defaults.
			if (copyDescription) {
				Description = copyFrom.Description;
				Description2 = copyFrom.Description2;
			}
			if (IsExpense) {
				Amount = copyFrom.Amount;
				CountryRegion = copyFrom.CountryRegion;
				CurrencyCode = copyFrom.CurrencyCode;
				ExpenseType = copyFrom.ExpenseType;
				PaymentType = copyFrom.PaymentType;
				TaxAmount1 = copyFrom.TaxAmount1;
				TaxAmount2 = copyFrom.TaxAmount2;
			}
			if (IsPerDiemDetail) {
				PerDiemDetailAccommodation = copyFrom.PerDiemDetailAccommodation;
				PerDiemDetailBreakfast = copyFrom.PerDiemDetailBreakfast;
				PerDiemDetailDescription = copyFrom.PerDiemDetailDescription;
				PerDiemDetailDinner = copyFrom.PerDiemDetailDinner;
				PerDiemDetailDrinks = copyFrom.PerDiemDetailDrinks;
				PerDiemDetailEntertainment = copyFrom.PerDiemDetailEntertainment;
				PerDiemDetailLunch = copyFrom.PerDiemDetailLunch;
				PerDiemDetailTransport = copyFrom.PerDiemDetailTransport;
				PerDiemDetailAmount = copyFrom.PerDiemDetailAmount;
				PerDiemDetailCurrencyCode = copyFrom.PerDiemDetailCurrencyCode;
			}
			if (IsPerDiem) {
				PerDiemGroup = copyFrom.PerDiemGroup;
				PerDiemDescription = copyFrom.PerDiemDescription;
				PerDiemDescription2 = copyFrom.PerDiemDescription2;
				PerDiemCountryRegion = copyFrom.PerDiemCountryRegion;
				PerDiemDepartureCountryRegion = copyFrom.PerDiemDepartureCountryRegion;
			}

			AlternativeRoutesNeedValidate = 1;
			SettlementGuid = copyFrom.SettlementGuid;
			AttachmentsIsChanged = true;


			// A return trip swaps the addresses: the source's destination becomes this origin, and
			// the source's route validation state is taken over. A plain copy keeps
			// AlternativeRoutesNeedValidate at 1.
			if (returnMileage) {
				AddressFrom.CopyFrom(copyFrom.AddressTo);
				AddressTo.CopyFrom(copyFrom.AddressFrom);
                AlternativeRoutesNeedValidate = copyFrom.AlternativeRoutesNeedValidate;
				FromHome = AddressFrom.HomeAddress;
				ToHome = AddressTo.HomeAddress;
			} else {
				AddressFrom.CopyFrom(copyFrom.AddressFrom);
				AddressTo.CopyFrom(copyFrom.AddressTo);
				FromHome = AddressFrom.HomeAddress;
				ToHome = AddressTo.HomeAddress;
			}

			Distance.CopyFrom(copyFrom.Distance);
		
			// The target dictionary is still empty here and the source's keys are unique, so Add
			// cannot hit a duplicate key.
			foreach (KeyValuePair<string,string> tmp in copyFrom.dynFieldValues) {
				dynFieldValues.Add(tmp.Key, tmp.Value);
			}

            foreach (RouteDetail tmp in copyFrom.routeDetailList)
            {
                routeDetailList.Add(tmp);
            }

			foreach (AttendeeDetail tmp in copyFrom.attendeeList) {
				attendeeList.Add(tmp);
			}
		}

		/// <summary>
		/// Two records match only by Filename. If either side is null, the result is false, even
		/// when both are null.
		/// </summary>
		public static bool AreEqual(Expense expense1, Expense expense2)
		{
			if (expense1 == null || expense2 == null)
        	{
            	return false;
        	}

		    return expense1.Filename == expense2.Filename;
		}

		/// <summary>
		/// Merges another record into this one without overwriting user input. For an expense
		/// source, each value is copied only while this record's value is still empty, or MaxValue
		/// for the date. When the source is not an expense and this record is a per diem detail,
		/// every detail value is overwritten.
		/// </summary>
		public void CopyExpenseData(Expense copyFrom)
		{
			if (copyFrom.IsExpense)
			{
				if (DocumentDate == DateTime.MaxValue)
				{
					DocumentDate = copyFrom.DocumentDate;
				}
				if (string.IsNullOrEmpty(Description))
				{
					Description = copyFrom.Description;
				}
				if (string.IsNullOrEmpty(Description2))
				{
					Description2 = copyFrom.Description2;
				}
	
				if (string.IsNullOrEmpty(Amount))
				{
					Amount = copyFrom.Amount;
				}
				if (string.IsNullOrEmpty(CountryRegion))
				{
					CountryRegion = copyFrom.CountryRegion;
				}
				if (string.IsNullOrEmpty(CurrencyCode))
				{
					CurrencyCode = copyFrom.CurrencyCode;
				}
				if (string.IsNullOrEmpty(ExpenseType))
				{
					ExpenseType = copyFrom.ExpenseType;
				}
			}
			else if (IsPerDiemDetail)
			{
				// Unlike the expense branch above, this copies unconditionally, so existing detail
				// values are replaced.
				PerDiemDetailAccommodation = copyFrom.PerDiemDetailAccommodation;
				PerDiemDetailBreakfast = copyFrom.PerDiemDetailBreakfast;
				PerDiemDetailDescription = copyFrom.PerDiemDetailDescription;
				PerDiemDetailDinner = copyFrom.PerDiemDetailDinner;
				PerDiemDetailDrinks = copyFrom.PerDiemDetailDrinks;
				PerDiemDetailEntertainment = copyFrom.PerDiemDetailEntertainment;
				PerDiemDetailLunch = copyFrom.PerDiemDetailLunch;
				PerDiemDetailTransport = copyFrom.PerDiemDetailTransport;
				PerDiemDetailAmount = copyFrom.PerDiemDetailAmount;
				PerDiemDetailCurrencyCode = copyFrom.PerDiemDetailCurrencyCode;
			}


			// Missing keys are added and empty values are filled; non-empty values are kept.
			// Example: target {"A":"", "C":"z"} and source {"A":"x","B":"y","C":"w"} give
			// {"A":"x","C":"z","B":"y"}.
			foreach (KeyValuePair<string,string> tmp in copyFrom.dynFieldValues) {
				// CASH/PRIVATE CARD field should not be overwrited for bank transaction.
				if (!BankTransaction || tmp.Key != "CASH/PRIVATE CARD") {
					if (!dynFieldValues.ContainsKey (tmp.Key)) {
						dynFieldValues.Add (tmp.Key, tmp.Value);
					}
					else if (dynFieldValues.ContainsKey (tmp.Key) && string.IsNullOrEmpty(dynFieldValues [tmp.Key])) {
						dynFieldValues [tmp.Key] = tmp.Value;
					}
				}

			}
		}

		/// <summary>
		/// Removes the route image marker from anywhere in the path, e.g. "abc#DalrodexRouteImage"
		/// gives "abc". A path without the marker is returned unchanged.
		/// </summary>
		public string GetOrgRouteImageFilename(string imagePath)
		{
			string result = imagePath;
			if (imagePath.Contains("#DalrodexRouteImage"))
			{
				result = imagePath.Replace("#DalrodexRouteImage", string.Empty);
			}
			return result;
		}

		/// <summary>
		/// For each route image in a mileage source, copies its thumbnail and its picture to a
		/// freshly generated route filename and adds the picture through SetImage as a map
		/// attachment. Nothing happens for other kinds of source.
		/// </summary>
		public async Task CopyRouteImageFiles(Expense copyFrom, bool onlyPrimaryImage = false)
		{
			if (copyFrom.IsMileage)
			{
				foreach (string image in copyFrom.imageList) {
					if (IsMileageRouteImage(image))
					{
						// The thumbnail path is the new route filename with every ".jpg" replaced
						// by ".thm".
						var fileExtension = ".jpg";
						string routeFilename = GenerateMileageRouteFilename(false);
						var thumbfullPath = routeFilename.Replace(fileExtension, ".thm");

						// Source names are the marker-stripped file name plus an extension:
						// "dir/abc#marker" gives "abc.thm" and "abc.jpg". The thumbnail is copied
						// before the picture.
						await FileHelper.CopyFileAsync(Path.GetFileName(GetOrgRouteImageFilename(image)) + ".thm", thumbfullPath);
						SetImage(await FileHelper.CopyFileAsync(Path.GetFileName(GetOrgRouteImageFilename(image)) + fileExtension, routeFilename), "MapAttachment", true, -1);
						// With onlyPrimaryImage, the loop stops after the first route image in
						// list order.
						if (onlyPrimaryImage) {
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Appends the source's allocation Expense objects themselves, so both records' lists refer
		/// to the same instances; existing entries are kept.
		/// </summary>
		public async Task CopyAllocationLines(Expense copyFrom)
		{
			foreach (var alloc in copyFrom.allocationList)
			{
				allocationList.Add(alloc);
			}
		}
			

		public string OcrProviderId { get; set; }
		public string OcrProviderIdFileName { get; set; }
		public bool PerDiemDetailIsModified { get; set; }
		public bool IsSeparator {get; set;}
		public bool Companyless {get; set;}

		public bool AllowReOpen { get; set; }
		public bool NavIsLastActor {get; set; }
		public string ExpenseAttentionLog { get { return attentionLog; } }

        public string PerDiemDetailCurrentLocationCode { get; set; }

        public int NumberOfSendAttempt { 
			get { return numberOfSendAttempt; } 
			set { numberOfSendAttempt = value; } 
		}
		public bool AttachmentsIsChanged { get; set; }
		public Int32 HaveSubmitError {get; set;}

		public bool IsReconciled {get; set;}
		public DateTime LastModified { get; set; }
		public DateTime PeriodStartDate { get; set; }
		public DateTime PeriodEndDate { get; set; }
		public bool ReminderIsValid {get; set;}
		public Guid WaitingForId{ get; set; }
		public string CodeFieldHaveChanged { get; set; }
		public int RegistrationType { get; private set; }
		public string Filename { get; private set; }
		public string EmployeeNo { get; set; }
		public string CompanyGuid { get; set; }
		public bool ExpenseJustAdded { get; set; }
		public bool ImageListIsModified { get; set; }
		public Guid ExpenseId {
			get { return expenseId; }
			set { expenseId = value; }
		}
		public int IsListSectionBox {get; set; }
		public bool ListSectionBoxExpanded {
			get {
				return listSectionBoxExpanded;
			} 
			set {
				listSectionBoxExpanded = value;
				// The value is ignored; assigning it only raises PropertyChanged so the arrow
				// image is read again.
				GroupExpandCollapseImage = null;
			}
		}
		public int NoOfElementsInSection {get; set;}
		public int AlternativeRoutesNeedValidate { get; set; }

		public bool SelectedForReminder { get; set; }
		public int NoOfExpensesBelongingToSettlement
        {
            get { return noOfExpensesBelongingToSettlement; }
            set
            {
                noOfExpensesBelongingToSettlement = value;
                ExpenseCellDataline1 = string.Format(DalrodexResources.SettlementList_Expenses, value);
            }
        }
        public int NoOfMileagesBelongingToSettlement
        {
            get { return noOfMileagesBelongingToSettlement; }
            set
            {
                noOfMileagesBelongingToSettlement = value;
                ExpenseCellDataline2 = string.Format(DalrodexResources.SettlementList_Mileage, value);
            }
        }
        public int NoOfPerDiemsBelongingToSettlement
        {
            get { return noOfPerDiemsBelongingToSettlement; }
            set
            {
                noOfPerDiemsBelongingToSettlement = value;
                ExpenseCellDataline3 = string.Format(DalrodexResources.SettlementList_PerDiems, value);
            }
        }

		/// <summary>
		/// The getter picks the arrow from ListSectionBoxExpanded: up when expanded, down when
		/// collapsed.
		/// </summary>
		public ImageSource GroupExpandCollapseImage { 
			get {
				if (ListSectionBoxExpanded) {
					return ImageSource.FromFile ("arrowup_white.png");
				} else {
					return ImageSource.FromFile ("arrowdown_white.png");
				}
			}
			set {
				if (PropertyChanged != null)
				{
					PropertyChanged (this, new PropertyChangedEventArgs ("GroupExpandCollapseImage"));
				}
			}
		}
		public ImageSource SelectedImage { 
			get { 
				return selectedImage; 
			}
			set 
			{
				selectedImage = value;
				if (PropertyChanged != null) {
					PropertyChanged (this, new PropertyChangedEventArgs ("SelectedImage"));
				}
			}
		}
		/// <summary>
		/// Setting this also swaps SelectedImage, which raises its own PropertyChanged.
		/// </summary>
		public bool ExpenseSelected
		{
			get
			{
				return expenseSelected;
			} 
			set
			{
				expenseSelected = value;
				if (expenseSelected) {
					SelectedImage = ImageSource.FromFile ("checkbox_checked.png");
				} else {
					SelectedImage = ImageSource.FromFile ("checkbox_unchecked.png");
				}
			}
		}
		public string RouteName
        {
            get { return routeName; }
            set
            {
                routeName = value;
                if ( PropertyChanged != null )
                {
                    PropertyChanged( this, new PropertyChangedEventArgs( "RouteName" ) );
                }
            }
        }

		public int AttachmentDownloadErrorCode { get; set; }
		public string AttachmentLinkForMissingStorageInOnline { get; set; }
		/// <summary>
		/// Mileage with no attachment other than route images shows the empty image. An expense
		/// shows the empty image or the attachment icon depending on whether imageList has entries.
		/// Any other case returns the stored image.
		/// </summary>
		public ImageSource AttachmentImage
		{
			get {
				if (IsMileage) {
					bool calculatedRouteExist = imageList.Any (x => !IsMileageRouteImage (x));
					if (!calculatedRouteExist) {
						return ImageSource.FromFile ("empty.png");
					}
				}
				if (IsExpense && imageList.Any() == false) {
					return ImageSource.FromFile("empty.png");
				} else if (IsExpense) {
					return ImageSource.FromFile("attachment_darkblue.png");
				}
				return attachmentImage;
		    }
			set
			{
				// For mileage without a real attachment the stored image becomes empty whatever is
				// assigned. The last step only raises ShowAttachmentIcon's notification, because
				// its setter ignores the value.
				if (IsMileage) {
					bool calculatedRouteExist = imageList.Any (x => !IsMileageRouteImage (x));
					if (!calculatedRouteExist) {
						attachmentImage = ImageSource.FromFile ("empty.png");
					} else {
						attachmentImage = value;
					}
				} else {
					attachmentImage = value;
				}
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("AttachmentImage"));
				}
				ShowAttachmentIcon = true;
			}
		}

		/// <summary>
		/// False for mileage whose only images are route images, and for an expense with no images;
		/// otherwise true.
		/// </summary>
		public bool ShowAttachmentIcon
		{
			get
			{
				if (IsMileage) {
					bool calculatedRouteExist = imageList.Any (x => !IsMileageRouteImage (x));
					if (!calculatedRouteExist) {
						return false;
					}
				}
				if (IsExpense)
				{ 
					return imageList.Any();
				}
				return true;
			}
			set
			{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("ShowAttachmentIcon"));
				}
			}
		}
			
		/// <summary>
		/// The saved-route icon appears only for a template (route, expense or per diem) whose
		/// ExpenseId equals currentLocationId; everything else gets the empty image.
		/// </summary>
		public ImageSource FavoriteImage
		{
			get
			{
				if (ExpenseId == currentLocationId && 
					(IsRouteTemplate || IsExpenseTemplate || IsPerDiemTemplate))
				{
					return ImageSource.FromFile ("saveroute_lightblue.png");
				} 
				return ImageSource.FromFile ("empty.png");
			}
			set
			{
				if (PropertyChanged != null)
				{
					PropertyChanged (this, new PropertyChangedEventArgs ("FavoriteImage"));
				}
			}
		}

		/// <summary>
		/// True as soon as the attention log has any text.
		/// </summary>
		public bool IsErrorDocument {
			get {
				return !String.IsNullOrEmpty (ExpenseAttentionLog);
			}
		}

		public bool IsFavoriteImageVisible
		{
			get
			{ 
				return isFavoriteImageVisible; 
			}
			set
			{
				isFavoriteImageVisible = value;
				if (PropertyChanged != null) {
					PropertyChanged (this, new PropertyChangedEventArgs ("IsFavoriteImageVisible"));
				}		
			}
		}

		public bool IsRouteTemplate {get; set; }
		public bool IsExpenseTemplate {get; set; }
		public bool IsPerDiemTemplate {get; set; }


		public bool IsExpense{ 
			get{ 
				return FieldBelongsTo.BelongsToExpense (RegistrationType);
			} 
		}
		/// <summary>
		/// For an expense, exactly one of this and IsExpenseCompanyCard is true, because the second
		/// condition is the negation of the first. A bank transaction always counts as company
		/// card.
		/// </summary>
		public bool IsExpenseCashPrivate{ 
			get{ 
				return FieldBelongsTo.BelongsToExpense (RegistrationType) && !BankTransaction && CashPrivateCardValue;
			} 
		}
		public bool IsExpenseCompanyCard{ 
			get{ 
				return FieldBelongsTo.BelongsToExpense (RegistrationType) && (BankTransaction || !CashPrivateCardValue);
			} 
		}
		public bool IsMileage{
			get{ 
				return FieldBelongsTo.BelongsToMileage(RegistrationType);
			} 
		}
		public bool IsPerDiem{
			get{ 
				return FieldBelongsTo.BelongsToPerDiem(RegistrationType);
			} 
		}
		public bool IsPerDiemDetail{
			get {
				return FieldBelongsTo.BelongsToPerDiemDetail(RegistrationType);
			}
		}

		public bool IsAllocation { get; set; }
		/// <summary>
		/// Covers four of the statuses: completed, rejected, error and submitted.
		/// </summary>
		public bool IsHistoryDocument {
			get {
				return (ExpenseStatus == (int)Severity.Completed || 
						ExpenseStatus == (int)Severity.Rejected ||
						ExpenseStatus == (int)Severity.Error || 
						ExpenseStatus == (int)Severity.Submitted);
			}
		}
		public bool HaveDetailLines {
			get {
				return detailList.Any();
			}
		}
		public bool HaveAllocations{
			get {
				return allocationList.Any ();
			}
			set {
				haveAllocation = value;
			}
		}
		/// <summary>
		/// Example: a mileage with "a.jpg" and a route image counts 1; as an expense the same list
		/// counts 2. Kinds other than expense and mileage count 0, and HaveAttachments follows the
		/// same rules.
		/// </summary>
		public int NumberOfAttachments {
			get {
				if (IsExpense) { 
					return imageList.Count;
				}
				else if (IsMileage) {
					return imageList.Count (x => !IsMileageRouteImage (x));
				}
				return 0;
			}
		}
		public bool HaveAttachments {
			get {
				if (IsExpense) { 
					return imageList.Any ();
				}
				else if (IsMileage) {
					return imageList.Any (x => !IsMileageRouteImage (x));
				}
				return false;
			}
		}
		public int MileageDistanceUnit { 
			get; 
			set; 
		}
		public int MileageTravelTimeUnit {
			get; 
			set;
		}
		public bool CompanyLessAskCashPrivate {
			get;
			set;
		}
		public int AllocationId {
			get;
			set;
		}
		public Guid SettlementGuid {
			get;
			set;
		}
		public bool IsSettlement
		{
			get
			{ 
				return FieldBelongsTo.BelongsToSettlement(RegistrationType);
			}
		}
		public Guid DocumentVersionNo { set; get;}

		/// <summary>
		/// A reconciled record shows the checkmark even if it was just added. The setter also
		/// assigns LineFontAttribute, which only notifies, so the bold state refreshes with the
		/// dot.
		/// </summary>
		public ImageSource DocumentJustAddedDot { 
			get{ 
				if (IsReconciled) {
					return ImageSource.FromFile ("checkmark.png");
				}
				else if (ExpenseJustAdded) {
					return ImageSource.FromFile ("circlefill_darkblue.png");
				} else {
					return ImageSource.FromFile ("empty.png");
				}
			} 
			set{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("DocumentJustAddedDot"));
				}
				LineFontAttribute = Microsoft.Maui.Controls.FontAttributes.None;
			}
		}

		public bool DocumentIsReconciled { 
			get{ 
				return IsReconciled;
			} 
			set{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("DocumentIsReconciled"));
				}
			}
		}
		public ImageSource DocumentIsReconciledImageSource { 
			get{ 
				if (DataStructure.EMVersionFrom650) {
					return ImageSource.FromFile ("checkmark_white.png");
				}
				return ImageSource.FromFile ("checkmark_lightblue.png");
			} 
			set{
				// This assignment only raises DocumentIsReconciled's notification, so both
				// bindings refresh together.
				DocumentIsReconciled = IsReconciled;
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("DocumentIsReconciledImageSource"));
				}
			}
		}

		public Microsoft.Maui.Controls.FontAttributes LineFontAttribute
		{ 
			get{ 
				if (ExpenseJustAdded) {
					return Microsoft.Maui.Controls.FontAttributes.Bold;
				} else {
					return Microsoft.Maui.Controls.FontAttributes.None;
				}
			} 
			set
			{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("LineFontAttribute"));
				}
			}
		}

		/// <summary>
		/// The getter returns black for a just-added record and the list text color otherwise; the
		/// stored value is not what it reads.
		/// </summary>
		public Color LineTextColor { 
			get{ 
				if (ExpenseJustAdded) {
					return Colors.Black;
				} else {
					return HelperConstants.ColorMainTextList;
				}
			} 
			set
			{
				lineTextColor = value;
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("LineTextColor"));
				}
			}
		}
		/// <summary>
		/// Each read recomputes the image from IsLimitValueExceeded, so an assigned image is
		/// replaced on the next read.
		/// </summary>
		public ImageSource LimitExceededWarningImage {
			get {
				if (IsLimitValueExceeded) {
					limitExceededWarningImage = ImageSource.FromFile ("warning.png");
				} else {
					limitExceededWarningImage = ImageSource.FromFile ("empty.png");
				}
				return limitExceededWarningImage;
			}
			set {
				limitExceededWarningImage = value;
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("LimitExceededWarningImage"));
				}
			}
		}
        public ImageSource DocumentWarningImage { 
			          
			get { 
				// && binds tighter than ||, so the warning shows when the status is Error with a
				// non-empty attention log, or when the sync flag equals FinishSyncing, whatever
				// the status.
				if (ExpenseStatus == (Int32)Severity.Error && !String.IsNullOrEmpty (ExpenseAttentionLog) || DocumentNeedToFinishSyncWithOnline == (int)DocumentNeedToFinishSync.FinishSyncing) {
					documentWarningImage = ImageSource.FromFile ("warning.png");
				} else {
					documentWarningImage = ImageSource.FromFile ("empty.png");
				}

				return documentWarningImage; 
			} 

			set {
				documentWarningImage = value;
				if (PropertyChanged != null) {
					PropertyChanged (this, new PropertyChangedEventArgs ("DocumentWarningImage"));
				}
			} 
		}

		/// <summary>
		/// Checks in order: template with the fixed id, mileage, expense, settlement, per diem,
		/// then the empty image.
		/// </summary>
		public ImageSource ElementTypeImage
		{
			get
			{
				ImageSource tmpImage;

				if (ExpenseId == currentLocationId && (IsRouteTemplate || IsExpenseTemplate || IsPerDiemTemplate))
				{
					tmpImage = ImageSource.FromFile("saveroute_lightblue.png");
				}
				else if (IsMileage)
				{
					tmpImage = ImageSource.FromFile("car_darkblue.png");
				}
				else if (IsExpense)
				{
					// With this flag set, an allocation line takes its icon from the lookup for
					// its expense type, and other expenses take it from their payment type.
					if (DataStructure.EMVersionFrom900) 
					{
						if (IsAllocation) 
						{
							string filename = DataStructure.GetLookupIconFilename(DataStructure.GetLookupIconId(RegistrationType, "EXPENSE TYPE", ExpenseType));

							tmpImage = ImageSource.FromFile(filename);
						}
						else
						{
							bool lookupValueNotFound = false;

							// Only history documents check the payment type against the lookup
							// list, so lookupValueNotFound can be true only for them.
							if (IsHistoryDocument)
							{
								string paymentTypeCodeFieldForExpense = PrimaryFieldCodeValue("PAYMENT TYPE");
								lookupValueNotFound = !DataStructure.ValidateValueInLookupList(PaymentType, "PAYMENT TYPE", paymentTypeCodeFieldForExpense, GetReferenceValues("PaymentType"));
							}

							// With no payment type, the icon depends on the payment source: card
							// for a bank transaction or non-cash/private value, coin stack
							// otherwise.
							if ((IsHistoryDocument || Companyless) && string.IsNullOrEmpty(PaymentType))
							{
								if (BankTransaction || !CashPrivateCardValue)
								{
									tmpImage = ImageSource.FromFile("lookupicon_money_card.png");   
								}
								else
								{
									tmpImage = ImageSource.FromFile("lookupicon_coins_stack.png");
								}
							}
							else
							{
								string paymentTypeCode = DataStructure.GetLookupIconId(RegistrationType, "PAYMENT TYPE", PaymentType);

								// A history document whose payment type is not in the lookup falls
								// back to the generic card icon instead of the lookup icon.
								tmpImage = lookupValueNotFound ? ImageSource.FromFile("credit_card_darkblue.png") : ImageSource.FromFile(DataStructure.GetLookupIconFilename(paymentTypeCode));
							}
						}
					}
                    else if (BankTransaction || !CashPrivateCardValue)
					{
						tmpImage = ImageSource.FromFile("credit_card_darkblue.png");
					}
					else 
					{
						tmpImage = ImageSource.FromFile("lookupicon_coins_stack.png");
					}
				}
				else if (IsSettlement)
				{
					tmpImage = ImageSource.FromFile("settlementicon_darkblue.png");
				}
				else if (IsPerDiem)
				{
					tmpImage = ImageSource.FromFile("perdiemicon_darkblue.png");
				}
				else
				{
					tmpImage = ImageSource.FromFile("empty.png");
				}

				return tmpImage;
			} 
			set
			{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("ElementTypeImage"));
				}
			}
		}
		/// <summary>
		/// Order matters: approved and rejected icons apply only while the 650 flag is off; a
		/// submit error shows only for open or confirm-pending records; the split icon shows for
		/// any record with allocations that matched none of these.
		/// </summary>
		public ImageSource CompletedTypeImage
		{	
			get
			{
				ImageSource tmpImage;
				if (ExpenseStatus == (int)Severity.Completed && !DataStructure.EMVersionFrom650)
				{
					tmpImage = ImageSource.FromFile("approved_item.png");
				}
				else if (ExpenseStatus == (int)Severity.Rejected && !DataStructure.EMVersionFrom650)
				{
					tmpImage = ImageSource.FromFile("rejected_item.png");
				}
				else if (((ExpenseStatus == (int)Severity.Open) || (ExpenseStatus == (int)Severity.ConfirmPending)) 
						     && HaveSubmitError != 0)
				{
					tmpImage = ImageSource.FromFile("havesubmiterror.png");
				}
				else if (allocationList.Any())
				{
					tmpImage = ImageSource.FromFile("spliticon.png");
				}
				else
				{
					tmpImage = ImageSource.FromFile("empty.png");
				}
				return tmpImage;
			}
			set
			{
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("CompletedTypeImage"));
				}
			}
		}

		/// <summary>
		/// Confirm-pending and error records both show the draft icon; every other status shows the
		/// empty image.
		/// </summary>
		public ImageSource ElementStatusImage
		{
			get
			{
				ImageSource tmpImage;

				if (ExpenseStatus == (int)Severity.ConfirmPending)
				{
					tmpImage = ImageSource.FromFile("DraftIcon.png");
				}
				else if (ExpenseStatus == (int)Severity.Error)
				{
					tmpImage = ImageSource.FromFile("DraftIcon.png");
				}
				else
				{
					tmpImage = ImageSource.FromFile("empty.png");
				}

				return tmpImage;
			} 
			set
			{
				documentWarningImage = value;
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("ElementStatusImage"));
				}
			}
		}

        public bool DocumentCompleted { get; set; }

		public bool BankTransaction { get; set; }
		public bool NewMergingExpense { get; set; }
	}
}
