namespace ZennoRa.Pages {
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Devices;


    /// <summary>
    /// Representation of the application's company list selection page.
    /// </summary>
    public class CompanyListSelectionPage : ContentPage {

        private DocumentPageTopBar pageTopBar;

        private Custom_Controls.CompanyListView companyListView;

        private bool isModalPage;
        private bool isCompanylessSelection;


#region Construction & Initialization
        /// <summary>
        /// Initializes a new Company List Selection page instance.
        /// </summary>
        /// <param name="isCompanylessSelection">Whether the page offers a cancel action for a companyless selection - default is false.</param>
        /// <param name="parentPage">A possible parent page.</param>
        public CompanyListSelectionPage(bool isCompanylessSelection = false, object parentPage = null) {
            Shell.SetNavBarIsVisible(this, false);

            this.isCompanylessSelection = isCompanylessSelection;

            InitializeCompanyListSelectionPage(parentPage);
            SetupCompanyListSelectionPage();
        }

        /// <summary>
        /// Initializes the page controls.
        /// </summary>
        private void InitializeCompanyListSelectionPage(object parentPage) {
            // Initialize all pages controls.
            companyListView = new Custom_Controls.CompanyListView(parentPage) {
                IsModalPage = IsModalPage
            };
            // On notched iPhones the list height is fixed, 85 units shorter than the page, to keep
            // rows clear of the top bar and notch.
            if (DeviceInfo.Platform == DevicePlatform.iOS && App.IsNotchPhone) {
                companyListView.VerticalOptions = LayoutOptions.Start;
                companyListView.HeightRequest = App.PageHeight - 85;
            }

            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.SelectCompany_PageTitle);
            // Only a companyless selection offers Cancel; otherwise the top bar keeps its default
            // left action.
            if (isCompanylessSelection) {
                pageTopBar.LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Cancel_Title;
                pageTopBar.LeftButtonAction = () => {
                    // Cancelling restores the start page's selected name to the current company,
                    // undoing any selection shown while this page was open.
                    App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;
                    ClosePage();
                };
            }
        }
#endregion

        /// <summary>
        /// Setup the company list selection page with the required controls.
        /// </summary>
        private void SetupCompanyListSelectionPage() {
            // Setup document UI template framework including if page is a modal pop-up page or not.
            Content = new Custom_Controls.DocumentPageTemplate(pageTopBar, companyListView, false, true);
        }

        /// <summary>
        /// Close (pop) application page (navigates back to previous page).
        /// </summary>
        private void ClosePage() {
            // Pops the same way the page was shown; IsModalPage must match how it was pushed, or
            // the wrong stack is popped.
            if (this.IsModalPage) {
                base.Navigation.PopModalAsync(true);
            }
            else
            {
                base.Navigation.PopAsync(true);
            }
        }


        /// <summary>
        /// The setter keeps the list view's flag in step with the page's.
        /// </summary>
        public bool IsModalPage { get { return isModalPage; } set { isModalPage = value; companyListView.IsModalPage = value; } }
    }
}
