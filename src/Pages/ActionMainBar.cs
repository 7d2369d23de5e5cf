/*
 * Provides the bottom action bar for two kinds of page, chosen by the isBurgerPage flag.
 * Burger-menu pages get two actions, metadata sync and login/logout. Other pages get three: open
 * list, create (camera) and history. The constructor first builds the grid and actions, then
 * places them in an absolute layout. Each action's MainAction either navigates or switches content
 * through MainPageTemplate.ShowPageContent and HighlightActionSelected.
 * UpdateNewDocumentsNotification reads the DownloadDocumentsDetails counters to show badges on the
 * open and history actions, and clears those counters when the matching page is already active.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using ZennoRa.Custom_Controls;
using ZennoRa.Interface;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
  public class ActionMainBar : AbsoluteLayout
  {
    private MainPageTemplate mainPageTemplate;
    private double circleDiameter;

    private MainBarAction LeftAction, MiddleAction, RightAction;
    /// <summary>
    /// Set before an awaited action starts and reset after it, so repeated taps on guarded actions
    /// are ignored while one is still running.
    /// </summary>
    private bool actionIsActive;
    private QuickImageHandling quickImageHandler;
    private Grid actionGrid;
    private readonly bool IsBurgerMenuPage;

    public ActionMainBar(MainPageTemplate mainPage, bool isBurgerPage)
    {
      IsBurgerMenuPage = isBurgerPage;
      quickImageHandler = new QuickImageHandling();
      mainPageTemplate = mainPage;

      InitializeActionMainBar();
      SetupActionMainBar();
    }

    private void InitializeActionMainBar()
    {
      actionGrid = new();

      if(IsBurgerMenuPage)
      {
        // The burger layout is narrower: with PageWidth 400 it is 270 wide, against 360 for the
        // three-column layout.
        actionGrid.WidthRequest = App.PageWidth - 130;
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
      }
      else
      {
        actionGrid.WidthRequest = App.PageWidth - 40;
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
      }

      circleDiameter = (App.PageHeight) / 18;

      BackgroundColor = Colors.Transparent;

      if(IsBurgerMenuPage)
      {
        LeftAction = new(ImageSource.FromFile("synchronize_darkblue.png"), ImageSource.FromFile("synchronize_darkblue.png"), true, true)
        {
          ActionCaption = DalrodexResources.ToolbarButton_SyncMetadata
        };
        // Synchronization is started without being awaited; the bar then pops back to the root
        // page at once.
        LeftAction.MainAction = async () =>
        {
          if(!actionIsActive)
          {
            actionIsActive = true;
            mainPageTemplate.SynchronizeWithDalrodexOnline(false, true);

            await Navigation.PopToRootAsync();
            actionIsActive = false;
          }
        };

        // Login state is read once, when the bar is built. The right action's caption, icon and
        // behaviour stay fixed to that state for the lifetime of this bar.
        var isLogin = DataStructure.IsLoginToService(false);
        var caption = isLogin ? DalrodexResources.Button_Logout : DalrodexResources.Button_Login;
        var image = isLogin ? ImageSource.FromFile("logout_darkblue.png") : ImageSource.FromFile("login_darkblue.png");
        RightAction = new(image, image, true, true)
        {
          ActionCaption = caption,
          MainActionColor = Colors.White
        };

        RightAction.MainAction = async () =>
        {
          if(!actionIsActive)
          {
            actionIsActive = true;
            // Both branches end on a new LoginPage. When logged in, the logout cleanup runs first.
            if(isLogin)
            {
              await LogoutRequest();
              await Navigation.PushAsync(new LoginPage(false), true);
            }
            else
            {
              await Navigation.PushAsync(new LoginPage(false), true);
            }
            actionIsActive = false;
          }
        };

      }
      else
      {
        LeftAction = new(ImageSource.FromFile("openlistactionicon.png"), ImageSource.FromFile("openlistactionicon_selected.png"), true, true)
        {
          ActionCaption = DalrodexResources.StartPage_OpenLabel.ToUpper()
        };

        LeftAction.MainAction = async () =>
        {
          if(!actionIsActive)
          {
            actionIsActive = true;
            // A tap while ActivePage is 0 pushes the quick-image browser instead of switching
            // views.
            if(ActiveMainView.ActivePage == 0)
            {
              await Navigation.PushAsync(new BrowseQuickImagePage(null, quickImageHandler, true), true);
            }
            else if(await DataStructure.DelayedLoginStartupActive(LeftAction.MainAction))
            {
              mainPageTemplate?.OpenPinCodePage();
            }
            else
            {
              HighlightActionSelected(0);
              mainPageTemplate.ShowPageContent(0, true);

              if(!IsBurgerMenuPage)
              {
                //Clear new document indicator
                DownloadDocumentsDetails.ClearCounter(2, false, false);
                DownloadDocumentsDetails.ClearCounter(2, true, false);
                LeftAction.NotificationVisible = false;
              }
            }
            actionIsActive = false;
          }
        };

        MiddleAction = new(ImageSource.FromFile("plus_white.png"), ImageSource.FromFile("plus_darkblue.png"), true, true)
        {
          ActionCaption = DalrodexResources.StartPage_CreatLabel.ToUpper(),
          Selected = true
        };

        // There are three outcomes. When ActivePage is not 2, the create view is shown. When
        // ActivePage is 2 under click-learn or on a virtual device, an alert is shown. Otherwise
        // the camera capture runs after a permission check, guarded by actionIsActive.
        MiddleAction.MainAction = async () =>
        {

          //Is listview active or is ipad then block for simulator (no main actions are allowed))
          if(ActiveMainView.ActivePage != 2)
          {
            HighlightActionSelected(1);
            mainPageTemplate.ShowPageContent(1, true);
          }
          else if(DataStructure.ClickLearnEnabled || (DeviceInfo.DeviceType == DeviceType.Virtual))
          {
            //Simulator and ipad
            if(mainPageTemplate.startPage is not null)
            {
              await mainPageTemplate.startPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle,
                DalrodexResources.Simulator_CameraAndCamerarollNotSupported_Err,
                DalrodexResources.Message_OK);
            }
          }
          else if(DeviceInfo.DeviceType != DeviceType.Virtual && !actionIsActive)
          {
            actionIsActive = true;
            bool permissionAccepted = await Interface.FileHelper.CameraPermissionAllowed();
            if(!permissionAccepted)
            {
              // On Android a "Camera" message is sent through the weak-reference messenger. On iOS
              // an alert is shown only when the start page exists to display it.
              if((DeviceInfo.Platform == DevicePlatform.Android))
              {
                WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
              }
              else if(Device.RuntimePlatform == "iOS" && (mainPageTemplate.startPage is not null))
              {
                string msgText = string.Format(DalrodexResources.Permission_NotGranted_Err, DalrodexResources.Permission_Camera);
                await mainPageTemplate.startPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, msgText, DalrodexResources.Message_OK);
              }
            }
            else
            {
              await App.ExpensesFolder.QuickCaptureImage(false, true, mainPageTemplate.startPage);
            }
            actionIsActive = false;
          }
        };

        RightAction = new(ImageSource.FromFile("history_lightblue.png"), ImageSource.FromFile("history_darkblue.png"), true, true)
        {
          ActionCaption = DalrodexResources.StartPage_HistoryLabel.ToUpper()
        };
        // Showing history also sets HaveSeenHistoryChanges, which stops that flag from keeping the
        // history badge visible in UpdateNewDocumentsNotification.
        RightAction.MainAction = async () =>
        {
          if(await DataStructure.DelayedLoginStartupActive(RightAction.MainAction))
          {
            mainPageTemplate?.OpenPinCodePage();
          }
          else
          {
            HighlightActionSelected(2);
            mainPageTemplate.ShowPageContent(2, true);
            if(!IsBurgerMenuPage)
            {
              //Clear new document indicator
              DownloadDocumentsDetails.ClearCounter(2, false, true);
              DownloadDocumentsDetails.ClearCounter(2, true, true);
              RightAction.NotificationVisible = false;
              DataStructure.HaveSeenHistoryChanges = true;
            }
          }
        };
      }
    }

    /// <summary>
    /// Logs out first, then empties the cached address, company and expense lists. It saves
    /// settings before resetting the selected company name on the start page.
    /// </summary>
    private async Task LogoutRequest()
    {
      await DataStructure.LogoutFromService(true, "5");

      DataStructure.mileageAddressList.Clear();
      DataStructure.companyList.Clear();
      await App.ExpensesFolder.ClearAllExpenseLists(true);

      await DataStructure.SaveDalrodexRegSettings();
      App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = string.Empty;
    }

    private void SetupActionMainBar()
    {
      //Add actions to the three default

      if(IsBurgerMenuPage)
      {
        // Actions are added only if they were created. In burger mode the middle action is never
        // created, so only two columns are filled.
        if(LeftAction is not null)
          actionGrid.Add(LeftAction, 0, 0);
        if(RightAction is not null)
          actionGrid.Add(RightAction, 1, 0);

        actionGrid.Margin = new Thickness(35, 0, 35, 0);
      }
      else
      {
        if(LeftAction is not null)
          actionGrid.Add(LeftAction, 0, 0);
        if(MiddleAction is not null)
          actionGrid.Add(MiddleAction, 1, 0);
        if(RightAction is not null)
          actionGrid.Add(RightAction, 2, 0);

        actionGrid.Margin = new Thickness(15, 0, 15, 0);
      }

      StackLayout resultLayout = new()
      {
        WidthRequest = App.PageWidth,
        Margin = new Thickness(0, 0, 0, 0),
        HorizontalOptions = LayoutOptions.Center,
        Children = { actionGrid },
      };

      // The bar is placed 10 below the top of this absolute layout and sized to its content.
      AbsoluteLayout.SetLayoutBounds(resultLayout, new Rect(0, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

      //Add Grid to absolute
      Children.Add(resultLayout);

      if(!IsBurgerMenuPage)
      {
        // The middle action starts as Selected, so its icon is switched to the camera image as
        // soon as the bar is built.
        FlipCreateActionButton();
      }
    }

    /// <summary>
    /// async void, so the image animation runs without the constructor waiting for it.
    /// </summary>
    private async void FlipCreateActionButton()
    {
      await MiddleAction.ScaleImageDownAndUp(ImageSource.FromFile("camera_lightblue.png"));
    }

    public async void UpdateNewDocumentsNotification()
    {
      // Counts from both documents and settlements are added together. For example, 2 new reminder
      // documents and 1 in settlements give 3, which shows the open badge unless that page is
      // active.
      int noNewReminderDocument = DownloadDocumentsDetails.NoOfNewReminderDocuments + DownloadDocumentsDetails.NoOfNewReminderDocumentsInSettlements;
      int noNewApprovedDocument = DownloadDocumentsDetails.NoOfNewApprovedDocuments + DownloadDocumentsDetails.NoOfNewApprovedDocumentsInSettlements;

      LeftAction.NotificationVisible = (ActiveMainView.ActivePage != ActiveMainView.LastActiveOpenPage) && (noNewReminderDocument > 0);
      // The history badge also shows whenever HaveSeenHistoryChanges is false, whatever the counts
      // are.
      RightAction.NotificationVisible = ((ActiveMainView.ActivePage != ActiveMainView.LastActiveHistoryPage) && (noNewApprovedDocument > 0)) || !DataStructure.HaveSeenHistoryChanges;

      //if we are on open/history page, then clear counters
      if((ActiveMainView.ActivePage == ActiveMainView.LastActiveOpenPage) && (noNewReminderDocument > 0))
      {
        //Clear new document indicator on both settlement and document list
        DownloadDocumentsDetails.ClearCounter(2, false, false);
        DownloadDocumentsDetails.ClearCounter(2, true, false);
      }
      else if((ActiveMainView.ActivePage == ActiveMainView.LastActiveHistoryPage) && (noNewApprovedDocument > 0))
      {
        //Clear new document indicator on both settlement and document list
        DownloadDocumentsDetails.ClearCounter(2, false, true);
        DownloadDocumentsDetails.ClearCounter(2, true, true);
      }
    }

    public async Task AnimateLeftActionButton()
    {
      if(LeftAction is not null)
        await LeftAction.AnimateActionImage();
    }

    /// <summary>
    /// Index 0, 1 and 2 select the left, middle and right action, and each case leaves exactly one
    /// Selected; other values change nothing. The action handlers call this before ShowPageContent,
    /// so ActivePage here still reflects the page that was shown before the tap.
    /// </summary>
    public async void HighlightActionSelected(int index, bool force = false)
    {
      switch(index)
      {
        case 0:
          MiddleAction.SetNotActivatedActionImage();

          LeftAction.Selected = true;
          MiddleAction.Selected = false;
          RightAction.Selected = false;
          if(!IsBurgerMenuPage)
          {
            // The list icon animation, a one-second pause and the template's left-button animation
            // run only when moving to the open page from another page.
            // AllowAnimateLeftButtonAction is turned off afterwards.
            if(ActiveMainView.ActivePage != 0)
            {
              await LeftAction.ScaleImageDownAndUp(ImageSource.FromFile("quickimagelist_white.png"));
              await Task.Delay(1000);

              await mainPageTemplate.AnimateLeftActionButton();
              mainPageTemplate.AllowAnimateLeftButtonAction = false;
            }
          }
          break;
        case 1:
          LeftAction.SetNotActivatedActionImage();

          MiddleAction.Selected = true;
          LeftAction.Selected = false;
          RightAction.Selected = false;
          // force makes the camera icon appear even when ActivePage is already 2.
          if(force || (ActiveMainView.ActivePage != 2))
          {
            await MiddleAction.ScaleImageDownAndUp(ImageSource.FromFile("camera_lightblue.png"));
          }
          break;
        case 2:
          MiddleAction.SetNotActivatedActionImage();
          LeftAction.SetNotActivatedActionImage();

          RightAction.Selected = true;
          LeftAction.Selected = false;
          MiddleAction.Selected = false;
          break;
      }
    }
  }
}
