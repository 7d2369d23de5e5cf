/*
 * Builds a tappable list from the companies in DataStructure.companyList and switches the app to
 * the company the user taps. The constructor records the parent page, creates the ListView and
 * starts UpdateCompanyList. That method waits for the shared list to fill, turns each entry into a
 * CompanyDescription and inserts at most one delegate header row. A tap either hands the row to a
 * document page, or rewrites the global company settings from the row's XML, saves them and
 * reloads the expense pages. Afterwards the main page hides its list, or the page is popped
 * through the one-shot ClosePage guard.
 */
using Android.Content;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;

namespace ZennoRa.Custom_Controls
{
    public class CompanyListView : StackLayout
    {
        private ListView companyListView;
        private ObservableCollection<CompanyDescription> companyList = new ObservableCollection<CompanyDescription>();
        /// <summary>
        /// When set, rows never show the current-company highlight, a tap moves
        /// CompanySelectedForIncomingFile from 1 to 2, and on Android the page stays open after the
        /// tap.
        /// </summary>
        private bool isIncomingFile;
        /// <summary>
        /// Lets ClosePage pop the page at most once; nothing in this class sets it back to true.
        /// </summary>
        private bool allowClosePage = true;

        #region Constructor
        public CompanyListView(Object parentPage)
        {
            IsCompanylessList = false;

            if (parentPage is MainPageTemplate)
            {
                MainPageParent = (parentPage as MainPageTemplate);
            }
            else if (parentPage is ZennoRa.Pages.DocumentPage)
            {
                DocumentPageParent = (parentPage as ZennoRa.Pages.DocumentPage);
                
                // Only a document page whose expense is companyless turns on IsCompanylessList,
                // which suppresses the current-company highlight on every row.
                if(DocumentPageParent.DocumentExpense.Companyless)
                    IsCompanylessList = DocumentPageParent.DocumentExpense.Companyless;
            }

            InitializeCompanyList();
            SetupCompanyList();

            // UpdateCompanyList is async void and not awaited. If the shared list already has
            // entries it runs to the end here, otherwise rows appear after the wait. A
            // CompanylessSelection value set after construction only applies on a later call.
            UpdateCompanyList();
        }

        ~CompanyListView()
        {
            // Detaches the tap handler that InitializeCompanyList attached.
            if (companyListView != null)
            {
                companyListView.ItemTapped -= listView_ItemTapped;
            }
        }
        #endregion

        #region Properties
        public bool CompanylessSelection { get; set; }

        private MainPageTemplate MainPageParent { get; set; }

        private ZennoRa.Pages.DocumentPage DocumentPageParent { get; set; }

        private bool IsCompanylessList { get; set; }

        public bool IsModalPage { get; set; }

        #endregion

        #region Private functions
        private void InitializeCompanyList()
        {
            companyListView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    return new ZennoRa.Pages.CompanyCell();
                }),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };

            companyListView.ItemTapped += listView_ItemTapped;

            BackgroundColor = HelperConstants.ColorBackgroundColor;
        }

        private void SetupCompanyList()
        {
            this.Children.Add(companyListView);
        }

        async Task WaitForCompanyListIsUpdated()
        {
            int counter = 0;

            // Polls once a second until the shared list has an entry and gives up after 21 delays
            // (counter 0 through 20), about 21 seconds. The caller continues either way and may
            // then build an empty list.
            while (!DataStructure.companyList.Any() && counter <= 20)
            {
                counter++;
                await Task.Delay(1000);
            }
        }

        public async void UpdateCompanyList()
        {
            await WaitForCompanyListIsUpdated();

            // A fresh collection is filled and assigned as ItemsSource at the end, so the ListView
            // receives the complete set in one swap instead of row by row.
            companyList = new ObservableCollection<CompanyDescription>();

            bool addedHeader = false;

            string companyName;
            string delegateId;
            string delegateName;
            string delegateGuid;
            string contNo;

            foreach (var company in DataStructure.companyList)
            {
                bool validCompany = true;

                // Splits the stored XML value into company name, delegate name, delegate id,
                // delegate GUID and company number.
                DataStructure.ParseCompanyValueXML(company.Value, out companyName, out delegateName, out delegateId, out delegateGuid, out contNo);

                int len = contNo.Length;

                // In companyless selection the first three characters of the company number
                // decide. "150..." gives 150, which is below 201, so the row is dropped; "201..."
                // is kept; a non-numeric prefix throws and is dropped. Numbers shorter than three
                // characters are kept without a check.
                if (CompanylessSelection && len  >= 3)
                {
                    // The company should only be selectable if it is not a subsidiary company. This is defined as the company No being greater than 200
                    try
                    {
                        if (Convert.ToInt32(contNo.Substring(0, 3)) < 201)
                            validCompany = false;
                        else
                            validCompany = true;
                    }
                    catch
                    { 
                        validCompany = false;
                    }
                }

                if (validCompany)
                {
                    // Shows the delegate's name when present, otherwise its id; an empty result
                    // means the row has no delegate.
                    string delegateText = string.IsNullOrEmpty(delegateName) ? delegateId : delegateName;

                // The single header row goes just before the first company that has delegate text.
                // It carries an empty GUID and no data, and the tap handler ignores it.
                if (!addedHeader && !string.IsNullOrEmpty(delegateText))
                {
                    addedHeader = true;
                    CompanyDescription c = new CompanyDescription(Guid.Empty.ToString(), string.Empty, string.Empty, false, false, string.Empty, true);
                    companyList.Add(c);
                }

                var guid = DataStructure.GetCompanyGuidFromCompanyListElement(company.Key);
                // A row is current only if both the company GUID and the delegate id match the
                // active ones. The same company listed under two delegates therefore highlights
                // only the active pairing.
                bool current = guid == DataStructure.WebCompanyGuid && delegateId == DataStructure.DelegateForId;
                // The full XML value travels with the row so a tap can reload every company
                // setting from it.
                CompanyDescription cd = new CompanyDescription(guid, companyName, delegateText, current && !IsCompanylessList, isIncomingFile || CompanylessSelection, company.Value, false);
                companyList.Add(cd);
            }
            }

            companyListView.ItemsSource = companyList;
        }

        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                // Header rows reach this point, but only the clearing of the selection at the end
                // applies to them.
                CompanyDescription companyData = (CompanyDescription)e.Item;

                if (isIncomingFile && App.ExpensesFolder.expenseInfoPart.CompanySelectedForIncomingFile == 1)
                {
                    App.ExpensesFolder.expenseInfoPart.CompanySelectedForIncomingFile = 2;
                }

                // On a document page the tap only records the row on that page; the global company
                // settings are left as they are.
                if (DocumentPageParent != null && !companyData.IsDelegateForHeader)
                {
                    DocumentPageParent.SetCompanylessDescription(companyData);
                    ClosePage();
                }
                else if (!companyData.IsDelegateForHeader)
                {
                    // Nothing is reloaded when name, GUID and delegate id all equal the active
                    // values, so tapping the current company only closes the list.
                    if (companyData.CompanyName != DataStructure.CurrentCompanyName || companyData.CompanyGuid != DataStructure.WebCompanyGuid || companyData.DelegateId != DataStructure.DelegateForId)
                    {
                        // Read registration for this company
                        XElement readCompanyElement = null;

                        // A parse failure is swallowed and leaves the element null, which takes
                        // the reduced branch that changes only name and GUID.
                        try
                        {
                            if (!string.IsNullOrEmpty(companyData.CompanyDataXml))
                                readCompanyElement = XElement.Parse(companyData.CompanyDataXml);
                        }
                        catch
                        { }

                        if (readCompanyElement != null)
                        {
                            // Save Current setup
                            DataStructure.CurrentCompanyName = companyData.CompanyName;
                            DataStructure.WebCompanyGuid = companyData.CompanyGuid;
                            DataStructure.CompanyInfoUrl = DataStructure.ReadRegAttributeString(readCompanyElement, "CompanyInfoURL");
                            // Where a third argument is given it is passed as the default, for
                            // example Version "10000", PictureSize 1000, PictureQuality 100 and
                            // MileageAttachmentExpectation -1.
                            DataStructure.NavisionVersion = DataStructure.ReadRegAttributeString(readCompanyElement, "Version", "10000");
                            DataStructure.ExpenseEnabled = DataStructure.ReadRegAttributeBool(readCompanyElement, "ExpenseEnabled", true);
                            DataStructure.MileageEnabled = DataStructure.ReadRegAttributeBool(readCompanyElement, "MileageEnabled", false);
                            DataStructure.CompanyUserType = DataStructure.ReadRegAttributeInt(readCompanyElement, "UserType", 0);
                            DataStructure.SettlementEnabled = DataStructure.ReadRegAttributeBool(readCompanyElement, "SettlementEnabled", false);
                            DataStructure.PerDiemEnabled = DataStructure.ReadRegAttributeBool(readCompanyElement, "PerDiemEnabled", false);
                            DataStructure.OnlyUseSettlement = DataStructure.ReadRegAttributeBool(readCompanyElement, "OnlyUseSettlement", false);
                            DataStructure.PictureSize = DataStructure.ReadRegAttributeInt(readCompanyElement, "PictureSize", 1000);
                            DataStructure.PictureQuality = DataStructure.ReadRegAttributeInt(readCompanyElement, "PictureQuality", 100);
                            DataStructure.DelegateForId = DataStructure.ReadRegAttributeString(readCompanyElement, "DelegateForID");
                            DataStructure.DelegateForName = DataStructure.ReadRegAttributeString(readCompanyElement, "DelegateForName");
                            DataStructure.DelegateForGuid = DataStructure.ReadRegAttributeString(readCompanyElement, "DelegateForGUID");
                            DataStructure.CompanyLogoUrl = DataStructure.ReadRegAttributeString(readCompanyElement, "CompanyLogoUrl");
                            DataStructure.AddressManagementEnabled = DataStructure.ReadRegAttributeBool(readCompanyElement, "AddressManagementEnabled");
                            DataStructure.CorporateCreditCard = DataStructure.ReadRegAttributeBool(readCompanyElement, "CorporateCreditCard", true);
                            DataStructure.DefaultCurrency = DataStructure.ReadRegAttributeString(readCompanyElement, "DefaultCurrency");
                            DataStructure.PreApprovalEnabled = (DataStructure.PreApprovalEnabledEnum)DataStructure.ReadRegAttributeInt(readCompanyElement, "SettlementPreApprovalEnabled");
                            DataStructure.UseOnlyDefaultCurrency = DataStructure.ReadRegAttributeBool(readCompanyElement, "OnlyUseDefaultCurrency");
                            DataStructure.AllowMileageAttachment = DataStructure.ReadRegAttributeBool(readCompanyElement, "AllowMileageAttachment");
                            DataStructure.MileageAttachmentExpectation = DataStructure.ReadRegAttributeInt(readCompanyElement, "MileageAttachmentExpectation", -1);
                            DataStructure.HistoryLengthInMonths = DataStructure.ReadRegAttributeInt(readCompanyElement, "HistoryLengthInMonths");
                            DataStructure.CemUrlPrefix = DataStructure.ReadRegAttributeString(readCompanyElement, "DataCenterPrefix");
                            // Company-specific state is reset: the OCR key is blanked, pinned
                            // values are deleted and the home page action index is set to -1.
                            DataStructure.OcrKey = string.Empty;
                            DataStructure.DeleteAllPinnedValues();
                            DataStructure.HomePageActionIndex = -1;
                            // The online version is derived from the NavisionVersion read just
                            // above, so this call has to stay after the Version read.
                            DataStructure.SetOnlineVersionFromNavVersion(DataStructure.NavisionVersion);
                        }
                        else
                        {
                            // Save Current setup
                            DataStructure.CurrentCompanyName = companyData.CompanyName;
                            DataStructure.WebCompanyGuid = companyData.CompanyGuid;
                            DataStructure.DeleteAllPinnedValues();
                            DataStructure.HomePageActionIndex = -1;
                            DataStructure.SetOnlineVersionFromNavVersion(DataStructure.NavisionVersion);
                        }
                        // Reset in both branches so the previous company's logo image and per-diem
                        // multi-destination setting are not carried over.
                        DataStructure.CompanyLogoImageSource = null;
                        DataStructure.AllowMultiDestinationForPerDiem = -1;

                        DataStructure.HaveSeenHistoryChanges = true;

                        DownloadDocumentsDetails.ClearAllCounters();

                        // The save is awaited, so it finishes before filters and field setup are
                        // cleared and the page definition is reloaded.
                        await DataStructure.SaveDalrodexRegSettings();

                        App.ExpensesFolder.ClearAllFilter();
                        DataStructure.ClearAllFieldSetup();

                        App.ExpensesFolder.LoadExpensePageDefinition(false, true, true, true);

                        // The start page is set to open tab 2 and to show the new company and the
                        // user's full name, or the app user id when no full name is set.
                        App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo = 2;
                        App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;
                        App.ExpensesFolder.startPageInfoPart.UserNameSelected = string.IsNullOrEmpty(DataStructure.FullUserName) ? DataStructure.AppUserId : DataStructure.FullUserName;

                        // Now also update homepage grid
                        App.ExpensesFolder.expenseInfoPart.UpdateHomepageGrid = true;
                    }
                }

                // The main page collapses its embedded list, an Android incoming-file import stays
                // open, and any other host pops the page for non-header rows. The document-page
                // branch has already called ClosePage, so this second call is stopped by
                // allowClosePage.
                if (MainPageParent != null && !companyData.IsDelegateForHeader)
                {
                    MainPageParent.ToggleCompanyList(false);
                }
                else if (isIncomingFile && Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
                {
                    // The page is not closed here when importing files on Android
                }
                else
                {
                    if (!companyData.IsDelegateForHeader)
                    {
                        // Go back
                        ClosePage();
                    }
                }

                // Clears the selection so no row stays highlighted after the tap.
                companyListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Callers do not await this; it only starts the navigation and blocks further closes.
        /// </summary>
        private async Task ClosePage()
        {
            if (allowClosePage)
            {
                allowClosePage = false;

                // IsModalPage chooses PopModalAsync or PopAsync, so it has to match how the page
                // was pushed.
                if(IsModalPage)
                {
                    Navigation.PopModalAsync();
                }
                else
                {
                    Navigation.PopAsync();
                }
            }
        }

        #endregion

        #region Events
        #endregion
    }
}
