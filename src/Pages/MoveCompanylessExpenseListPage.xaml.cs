using System;
using System.Collections.ObjectModel;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

#if IOS
using Microsoft.Maui.Platform;
#endif
#if ANDROID
using Microsoft.Maui.Platform;
#endif

namespace ZennoRa.Pages
{
    /// <summary>
    /// Page with the list of expenses that are not assigned to a company
    /// </summary>
    public partial class MoveCompanylessExpenseListPage : ContentPage
    {
        private ListView listView;
        private DocumentPageTopBar pageTopBar;
        private DocumentPageTemplate documentPageContent;
        private ObservableCollection<Expense> elements = new ObservableCollection<Expense>();
        private StartPage startPage;

        /// <summary>
        /// Initialization of the page
        /// </summary>
        public MoveCompanylessExpenseListPage(StartPage parentStartPage)
        {
            Shell.SetNavBarIsVisible(this, false);

            startPage = parentStartPage;

            InitializeMoveCompanylessExpenseListPage();

            this.Content = documentPageContent;
        }

        /// <summary>
        /// Deconstructor
        /// </summary>
        ~MoveCompanylessExpenseListPage()
        {
            listView.ItemTapped -= ListView_ItemTapped;
        }

        private void InitializeMoveCompanylessExpenseListPage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.CompanylessExpenseMove_ListTitle);
            pageTopBar.LeftButtonAction = delegate
            {
                Navigation.PopAsync(true);
            };
            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;

            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    return DataStructure.EMVersionFrom650 ? new ElementCell2(false, false, false, false, false) : new ElementCell(false, false);
                }),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };
            listView.ItemTapped += new EventHandler<ItemTappedEventArgs>(ListView_ItemTapped);

            StackLayout listStack = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 0,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                Children =
                {
                    listView
                }
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, listStack, false, true);
        }

        private async void UpdateList()
        {
            elements = new ObservableCollection<Expense>();
            listView.ItemsSource = elements;
            foreach (Expense e in App.ExpensesFolder.companylessList)
            {
                elements.Add(e);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateList();

        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (!App.ExpensesFolder.expenseInfoPart.MetadataIsLoading && e.Item != null)
            {
                Expense item = (Expense)e.Item;
                if (DataStructure.IsConnected)
                {
                    await Navigation.PushAsync(new DocumentPage(item, false, false, true, false, null) { CompanylessListPage = this }, true);
                }
            }
        }

        public bool SetOpenListStartPage { set { if (value) startPage.SetStartPageActionButton(0); } }
    }
}
