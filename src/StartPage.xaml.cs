/*
 * Runs the app's start page: it builds a grid of paired tiles for expense, mileage, per diem and
 * settlement documents, reacts to property-change notifications from two shared info objects on
 * App.ExpensesFolder, and drives the login sequence at startup. Each tile handler follows the same
 * path: a single-press gate, a login check, a hand-off to the delayed-login check, metadata
 * validation, then an Expense with a timestamped file name pushed inside a DocumentPage or a
 * TemplateListPage. The startup chain is ShowLoginDialogAtStartup, then LoginConfirmation, then
 * either OpenPinLoginPage or ConfirmDemoMode, which either forces the LoginPage or offers to move
 * companyless expenses. The two PropertyChanged handlers marshal to the UI thread and switch on
 * the property name, so a new notification needs a new case there. Per-instance boolean flags hold
 * the state between these steps; only pinLoginIsActive is shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.Identity.Client;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Networking;

using ZennoRa.Custom_Controls;
using ZennoRa.Interface;
using ZennoRa.Models;
using ZennoRa.Pages;
using ZennoRa.PushNotification;
using CommunityToolkit.Maui.Core.Platform;
using CommunityToolkit.Maui.Core;
using ZennoRa.Resx;
using Microsoft.AppCenter.Analytics;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Maps;
using ZennoRa.Services;

namespace ZennoRa;

/// <summary>
/// Page shown at the root of the navigation stack; the checks in IsStartPageActivePage and in the
/// push-notification case expect it to be alone on the stack when idle.
/// </summary>
public class StartPage : ContentPage
{
    /// <summary>
    /// Template that becomes the page's Content; tiles, the busy overlay, document lists, tab
    /// selection and synchronization all go through it, so it must exist before any handler runs.
    /// </summary>
    private MainPageTemplate mainPage;

    /// <summary>
    /// Row ids returned by AddAction; UpdateHomepageGrid passes them to SetActionRowEnabled to
    /// switch whole rows on or off.
    /// </summary>
    private Guid ExpenseActionId { get; set; }
    private Guid MileageActionId { get; set; }
    private Guid SettlementActionId { get; set; }
    private Guid PushNotificationActionId { get; set; }
    private Guid PerDiemActionId { get; set; }

    /// <summary>
    /// Static, so it is shared by every StartPage instance; it keeps OpenPinLoginPage from pushing
    /// a second PinCodePage while one push is still settling.
    /// </summary>
    private static bool pinLoginIsActive;
    /// <summary>
    /// Guard for RecieveIncomingFile so one shared file is processed at a time; OnAppearing clears
    /// it whenever the page shows again.
    /// </summary>
    private bool incomingFileIsInProgress;
    /// <summary>
    /// Starts true so ConfirmDemoMode may push the LoginPage once; it is set false when that
    /// happens and set true again in OnAppearing when NavigateToLoginPage is requested.
    /// </summary>
    private bool allowForceLogin = true;
    /// <summary>
    /// Set while App.ExpensesFolder.ReadContacts runs on a background task, so ReadContacts does
    /// not start a second read.
    /// </summary>
    private bool readingContacts;
    /// <summary>
    /// Keeps the historic-data download question from being asked more than once; the
    /// StartPageTabPageNo case clears it.
    /// </summary>
    private bool historicDataDialogIsShown;
    /// <summary>
    /// Set when ConfirmDemoMode asks its question and cleared in OnDisappearing, so the demo
    /// question is asked at most once per time the page is shown.
    /// </summary>
    private bool demoDialogIsShown;
    /// <summary>
    /// Becomes true only after a successful currency lookup, so GetLocationForCurrency retries on
    /// later calls until one succeeds.
    /// </summary>
    private bool currentCurrencyReceived;
    /// <summary>
    /// Shared by all eight tile handlers; because they are async void, this flag stops a second tap
    /// from starting another flow while the first one is still awaiting.
    /// </summary>
    private bool allowActionPress = true;
    /// <summary>
    /// Set once the demo question has been answered; MoveCompanylessExpenses only runs in demo mode
    /// after this, unless forced.
    /// </summary>
    private bool demoModeConfirmed;
    /// <summary>
    /// Set when companyless expenses have been offered, so the offer is made once until
    /// ConfirmDemoMode resets it before forcing a login.
    /// </summary>
    private bool companylessAsked;
    /// <summary>
    /// Set on the first ClearSystemVariables call and never cleared, so that clearing runs at most
    /// once per instance.
    /// </summary>
    private bool clearingData;
    /// <summary>
    /// False while the synchronize prompt in ShowPushNotificationMessage is open, so a second
    /// notification arriving meanwhile does not open another prompt.
    /// </summary>
    private bool pushNotificationIsAccepted = true;

    /// <summary>
    /// Set by other code to ask for the login sequence again; OnAppearing consumes it and resets it
    /// to false.
    /// </summary>
    public bool NavigateToLoginPage { get; set; }

    /// <summary>
    /// Tiles are paired per row: action1 with action2 for expenses, action3 with action5 for
    /// mileage, action6 with action7 for per diem, action4 with action8 for settlement; the first
    /// of each pair is the size-2 main tile and the second the size-1 template tile.
    /// </summary>
    private StartPageAction action1;
    private StartPageAction action2;
    private StartPageAction action3;
    private StartPageAction action4;
    private StartPageAction action5;
    private StartPageAction action6;
    private StartPageAction action7;
    private StartPageAction action8;

    /// <summary>
    /// True when only settlement is used or exactly one of the four document types is enabled.
    /// Example: expense on and the other three off gives true; expense and mileage both on gives
    /// false; all four off gives false unless OnlyUseSettlement is set. UpdateHomepageGrid uses it
    /// to choose the single-tile layout.
    /// </summary>
    public bool OneActioPage
    {
        get
        {
            return DataStructure.OnlyUseSettlement ||
                (DataStructure.ExpenseEnabled && !DataStructure.MileageEnabled && !DataStructure.PerDiemEnabled && !DataStructure.SettlementEnabled) ||
                (!DataStructure.ExpenseEnabled && DataStructure.MileageEnabled && !DataStructure.PerDiemEnabled && !DataStructure.SettlementEnabled) ||
                (!DataStructure.ExpenseEnabled && !DataStructure.MileageEnabled && DataStructure.PerDiemEnabled && !DataStructure.SettlementEnabled) ||
                (!DataStructure.ExpenseEnabled && !DataStructure.MileageEnabled && !DataStructure.PerDiemEnabled && DataStructure.SettlementEnabled);
        }
    }

    /// <summary>
    /// Sets up styling, subscriptions and the four tile rows, then starts the login sequence unless
    /// ForcedPressStartup is set. Tiles are created hidden; the UpdateHomepageGrid notification
    /// decides which are shown.
    /// </summary>
    public StartPage()
    {
        // On Android the status bar is painted white with dark icons so it matches the white page
        // background set below.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            StatusBar.SetColor(Colors.White);
            StatusBar.SetStyle(StatusBarStyle.DarkContent);
        }

        this.BackgroundColor = Colors.White;

        // The Shell navigation bar is hidden; the template supplies the page's own header and
        // action bar.
        Shell.SetNavBarIsVisible(this, false);

        // Push-notification taps are routed to StartPage_ActionTriggered, which only copies the
        // payload into NotificationStructure.
        ServiceContainer.Resolve<IPushNotificationActionService>().ActionTriggered += StartPage_ActionTriggered;

        // Removing before adding means this instance ends up with exactly one subscription on each
        // shared info object; these two events feed the two large switch handlers below.
        App.ExpensesFolder.startPageMessageInfo.PropertyChanged -= StartPageMessageInfo_PropertyChanged;
        App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        App.ExpensesFolder.startPageMessageInfo.PropertyChanged += StartPageMessageInfo_PropertyChanged;
        App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;

        // Initial view state for the template: the active page value and the last history and open
        // list pages it falls back to.
        ActiveMainView.ActivePage = 2;
        ActiveMainView.LastActiveHistoryPage = (int)ListPage.History;
        ActiveMainView.LastActiveOpenPage = (int)ListPage.All;

        // Three rows of actions are laid out, even though four rows are added below; rows are
        // later enabled or disabled individually.
        mainPage = new MainPageTemplate(this, false)
        {
            NumberOfActionRows = 3
        };

        // Expense main tile; when it is the only tile shown, IsDobbeltActionIfOnlyOne makes it
        // also offer SecundaryAction, the template flow, using the large images.
        action1 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 2,
            ActionCaption = DalrodexResources.StartPage_NewExpenseLabel,
            ActionImageSourcePrimary = ImageSource.FromFile("credit_card_lightblue.png"),
            ActionImageSourcePrimaryLarge = ImageSource.FromFile("creditcard_white_large.png"),
            ActionImageSourceSecundaryLarge = ImageSource.FromFile("quickexpensetemplate_large_darkblue.png"),
            MainAction = NewExpenseAction,
            SecundaryAction = NewExpenseTemplateAction,
            IsDobbeltActionIfOnlyOne = true,
            _MainPageTemplate = mainPage
        };

        action2 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 1,
            ActionImageSourcePrimary = ImageSource.FromFile("quickexpensetemplate_white.png"),
            _MainPageTemplate = mainPage,
            MainAction = NewExpenseTemplateAction
        };
        // AddAction puts the main and template tile on one row and returns the row id used for
        // enabling it later.
        ExpenseActionId = mainPage.AddAction(action1, action2);


        action3 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 2,
            ActionCaption = DalrodexResources.StartPage_NewMileageLabel,
            ActionImageSourcePrimary = ImageSource.FromFile("car_lightblue.png"),
            MainAction = NewMileageAction,
            _MainPageTemplate = mainPage
        };

        // Mileage template tile; it opens the template list for mileage documents.
        action5 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 1,
            ActionCaption = DalrodexResources.StartPage_NewMileageLabel,
            MainAction = NewMileageTemplateAction,
            ActionImageSourcePrimary = ImageSource.FromFile("routetemplate_lightblue.png"),
            _MainPageTemplate = mainPage
        };
        MileageActionId = mainPage.AddAction(action3, action5);


        // Per-diem main tile; unlike the expense and settlement tiles it has no secondary action
        // for the single-tile layout.
        action6 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 2,
            ActionCaption = DalrodexResources.StartPage_NewPerDiemLabel,
            ActionImageSourcePrimary = ImageSource.FromFile("perdiemicon_white.png"),
            MainAction = NewPerDiemAction,
            _MainPageTemplate = mainPage
        };

        action7 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 1,
            ActionCaption = DalrodexResources.StartPage_NewPerDiemLabel,
            ActionImageSourcePrimary = ImageSource.FromFile("perdiemtemplate_white.png"),
            MainAction = NewPerDiemTemplateAction,
            _MainPageTemplate = mainPage
        };
        PerDiemActionId = mainPage.AddAction(action6, action7);


        // Settlement main tile, which like the expense tile also offers its template flow when
        // shown alone.
        action4 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 2,
            ActionCaption = DalrodexResources.StartPage_NewSettlementLabel,
            ActionImageSourcePrimary = ImageSource.FromFile("settlementicon_white.png"),
            ActionImageSourcePrimaryLarge = ImageSource.FromFile("settlementicon_large_white.png"),
            ActionImageSourceSecundaryLarge = ImageSource.FromFile("quicksettlementtemplate_large_darkblue.png"),
            SecundaryAction = NewSettlementTemplateAction,
            IsDobbeltActionIfOnlyOne = true,
            MainAction = NewSettlementAction,
            _MainPageTemplate = mainPage
        };

        // Settlement template tile; its action opens the template list without preparing a
        // document first.
        action8 = new StartPageAction(keepSelected: false, isStartPageAction: true)
        {
            ActionSize = 1,
            ActionImageSourcePrimary = ImageSource.FromFile("quicksettlementtemplate_white.png"),
            _MainPageTemplate = mainPage,
            MainAction = NewSettlementTemplateAction
        };
        SettlementActionId = mainPage.AddAction(action4, action8);

        // Tiles stay hidden until the UpdateHomepageGrid notification sets visibility from the
        // enabled document types.
        action1.IsVisible = false;
        action2.IsVisible = false;
        action3.IsVisible = false;
        action4.IsVisible = false;
        action5.IsVisible = false;
        action6.IsVisible = false;
        action7.IsVisible = false;

        this.Content = mainPage;

        // With ForcedPressStartup the login sequence is not started here; it is then driven from
        // elsewhere, for example from the tile handlers through LoginConfirmation.
        if (!App.ExpensesFolder.ForcedPressStartup)
        {
            ShowLoginDialogAtStartup();
        }
    }

    /// <summary>
    /// Creates a new expense document. When logged in, DelayedLoginStartupActive receives this
    /// tile's MainAction; a true result sends the press into LoginConfirmation instead of creating
    /// anything. Otherwise, if still logged in, the checks run in order (no selectable payment
    /// type, no metadata, duplicated field name) and the first failing one shows its alert; only
    /// when all pass is the document built and opened.
    /// </summary>
    private async void NewExpenseAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            // validLogin is reused: after this block it means "the login sequence must run first",
            // not "the user is logged in".
            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action1.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                // Login is checked again because the delayed-login call above may have run while
                // the state changed; when not logged in nothing is shown and the press just ends.
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (DataStructure.PaymentTypesAllNotSelectable(2))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.PaymentType_AllNotSelectable_Err, DalrodexResources.Message_OK);
                    }
                    else if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        // The busy overlay covers building the document, which awaits default
                        // values, and is removed after the push returns.
                        mainPage.IsBusy(true, true);
                        DateTime rightNow = DateTime.UtcNow;
                        string fileextension = ".expense";
                        // The name is "Exp_" followed by the UTC time as 17 digits (year, month,
                        // day, hour, minute, second, millisecond) and the ".expense" extension, so
                        // two documents created in the same millisecond would get the same name.
                        string expName = "Exp_" + rightNow.ToString("yyyyMMddHHmmssfff") + fileextension;
                        // The second argument is the document type code; the other handlers pass 1
                        // for mileage, 8 for per diem and 4 for settlement, the same codes used
                        // with HavePageFields and TemplateListPage.
                        Expense exp1 = new Expense(expName, 2);
                        // Defaults are loaded first so that lookups with a single allowed value
                        // can be filled in and the EXPENSE TYPE field can be cleared afterwards;
                        // the issues collected by ClearPendingField are discarded here.
                        await exp1.LoadDefaultValuesAsync();
                        exp1.InsertLookupValuesIfOnlyOne();
                        List<string> issues = new List<string>();
                        exp1.ClearPendingField("EXPENSE TYPE", issues);
                        issues.Clear();

                        await base.Navigation.PushAsync(new DocumentPage(exp1, true), true);
                        mainPage.IsBusy(false, true);
                    }
                }
            }

            // Reached on every path that does not throw, so the tiles become pressable again after
            // the alert is closed or the page push completes.
            allowActionPress = true;
        }
    }

    /// <summary>
    /// Opens the template list with a prepared quick expense. It shares the login and metadata
    /// checks of NewExpenseAction but skips the payment-type check, and it adds a camera-permission
    /// check when quick expenses use type 1.
    /// </summary>
    private async void NewExpenseTemplateAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action2.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        // validLogin is reused once more and now means "camera permission is
                        // missing": true only when QuickExpenseIsType is 1 and
                        // CameraPermissionAllowed returns false.
                        validLogin = (DataStructure.QuickExpenseIsType == 1);
                        if (validLogin) 
                        {
                            validLogin = !await FileHelper.CameraPermissionAllowed();
                        }
                        if (validLogin)
                        {
                            // Without permission, Android asks the platform code through a
                            // "Camera" message, iOS shows a permission alert, and other platforms
                            // do nothing; no document is created in any of these cases.
                            if (DeviceInfo.Platform == DevicePlatform.Android)
                            {
                                WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
                            }
                            else if (DeviceInfo.Platform == DevicePlatform.iOS)
                            {
                                string issue = String.Format(DalrodexResources.Permission_NotGranted_Err, DalrodexResources.Permission_Camera);
                                await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                            }
                        }
                        else
                        {
                            mainPage.IsBusy(true, true);
                            DateTime rightNowTemplate = DateTime.UtcNow;
                            string fileextension = ".expense";
                            string expName = "Exp_" + rightNowTemplate.ToString("yyyyMMddHHmmssfff") + fileextension;
                            Expense exp1 = new Expense(expName, 2);
                            await exp1.LoadDefaultValuesAsync();
                            exp1.InsertLookupValuesIfOnlyOne();
                            List<string> issues = new List<string>();
                            exp1.ClearPendingField("EXPENSE TYPE", issues);
                            issues.Clear();

                            // The document is built before the list so the chosen template can be
                            // applied to it; quickDocument marks it as the quick variant.
                            DocumentPage docPage = new DocumentPage(exp1, true, quickDocument: true);
                            TemplateListPage templateListPage = new TemplateListPage(docPage, true, 2);
                            await base.Navigation.PushAsync(templateListPage, true);
                            // The document page is slipped in under the template list after the
                            // push, so closing the list returns the user to the prepared document
                            // rather than to the start page.
                            base.Navigation.InsertPageBefore(docPage, templateListPage);
                            mainPage.IsBusy(false, true);
                        }
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Creates a mileage document with type code 1; same flow as NewExpenseAction but without the
    /// payment-type check.
    /// </summary>
    private async void NewMileageAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action3.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        mainPage.IsBusy(true, true);
                        DateTime rightNow = DateTime.UtcNow;
                        string fileextension = ".expense";
                        string expName = "Exp_" + rightNow.ToString("yyyyMMddHHmmssfff") + fileextension;
                        Expense exp1 = new Expense(expName, 1);
                        await exp1.LoadDefaultValuesAsync();
                        exp1.InsertLookupValuesIfOnlyOne();
                        List<string> issues = new List<string>();
                        exp1.ClearPendingField("EXPENSE TYPE", issues);
                        issues.Clear();

                        await base.Navigation.PushAsync(new DocumentPage(exp1, true), true);
                        mainPage.IsBusy(false, true);
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Mileage template flow: prepares a type 1 quick document and opens the template list above
    /// it; unlike the expense template flow, it needs no camera check.
    /// </summary>
    private async void NewMileageTemplateAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action5.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        mainPage.IsBusy(true, true);
                        DateTime rightNowTemplateMileage = DateTime.UtcNow;
                        string fileextension = ".expense";
                        string expName = "Exp_" + rightNowTemplateMileage.ToString("yyyyMMddHHmmssfff") + fileextension;
                        Expense exp1 = new Expense(expName, 1);
                        await exp1.LoadDefaultValuesAsync();
                        exp1.InsertLookupValuesIfOnlyOne();
                        List<string> issues = new List<string>();
                        exp1.ClearPendingField("EXPENSE TYPE", issues);
                        issues.Clear();

                        DocumentPage docPage = new DocumentPage(exp1, true, quickDocument: true);
                        TemplateListPage templateListPage = new TemplateListPage(docPage, true, 1);
                        await base.Navigation.PushAsync(templateListPage, true);
                        base.Navigation.InsertPageBefore(docPage, templateListPage);
                        mainPage.IsBusy(false, true);
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Creates a per-diem document with type code 8. Besides the shared checks it refuses when per
    /// diem is disabled and when HavePageFields(8) reports no page fields, each with its own alert.
    /// </summary>
    private async void NewPerDiemAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action6.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else if (!DataStructure.PerDiemEnabled)
                    {
                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.PerDiem_NotEnabled_Err, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        // HavePageFields is checked before any busy overlay is shown, so the "no
                        // fields defined" alert appears without a busy screen behind it.
                        if (DataStructure.HavePageFields(8))
                        {
                            mainPage.IsBusy(true, true);
                            DateTime rightNow = DateTime.UtcNow;
                            string fileextension = ".expense";
                            string expName = "Exp_" + rightNow.ToString("yyyyMMddHHmmssfff") + fileextension;
                            Expense exp1 = new Expense(expName, 8);
                            await exp1.LoadDefaultValuesAsync();
                            exp1.InsertLookupValuesIfOnlyOne();
                            List<string> issues = new List<string>();
                            exp1.ClearPendingField("EXPENSE TYPE", issues);
                            issues.Clear();

                            await base.Navigation.PushAsync(new DocumentPage(exp1, true));
                            mainPage.IsBusy(false, true);
                        }
                        else
                        {
                            await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
                        }
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Per-diem template flow: prepares a type 8 quick document and opens the template list above
    /// it; it has no enabled or page-field check.
    /// </summary>
    private async void NewPerDiemTemplateAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action7.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        mainPage.IsBusy(true, true);
                        DateTime rightNow = DateTime.UtcNow;
                        string fileextension = ".expense";
                        string expName = "Exp_" + rightNow.ToString("yyyyMMddHHmmssfff") + fileextension;
                        Expense exp1 = new Expense(expName, 8);
                        await exp1.LoadDefaultValuesAsync();
                        exp1.InsertLookupValuesIfOnlyOne();
                        List<string> issues = new List<string>();
                        exp1.ClearPendingField("EXPENSE TYPE", issues);
                        issues.Clear();

                        DocumentPage docPage = new DocumentPage(exp1, true, quickDocument: true);
                        TemplateListPage templateListPage = new TemplateListPage(docPage, true, 8);
                        await base.Navigation.PushAsync(templateListPage, true);
                        base.Navigation.InsertPageBefore(docPage, templateListPage);
                        mainPage.IsBusy(false, true);
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Creates a settlement document with type code 4; it refuses when settlement is disabled or
    /// HavePageFields(4) finds no fields.
    /// </summary>
    private async void NewSettlementAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action4.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else if (!DataStructure.SettlementEnabled)
                    {
                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.Settlement_NotEnabled_Err, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        if (DataStructure.HavePageFields(4))
                        {
                            mainPage.IsBusy(true, true);
                            DateTime rightNow = DateTime.UtcNow;
                            string fileextension = ".expense";
                            string expName = "Exp_" + rightNow.ToString("yyyyMMddHHmmssfff") + fileextension;
                            Expense exp1 = new Expense(expName, 4);
                            await exp1.LoadDefaultValuesAsync();
                            exp1.InsertLookupValuesIfOnlyOne();
                            List<string> issues = new List<string>();
                            exp1.ClearPendingField("EXPENSE TYPE", issues);
                            issues.Clear();

                            await base.Navigation.PushAsync(new DocumentPage(exp1, true));
                            mainPage.IsBusy(false, true);
                        }
                        else
                        {
                            await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
                        }
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Settlement template flow: opens the template list with no prepared document and type 0, so
    /// nothing is inserted under the list.
    /// </summary>
    private async void NewSettlementTemplateAction()
    {
        if (allowActionPress)
        {
            allowActionPress = false;

            bool validLogin = DataStructure.IsLoginToService(showBusyDialog: true);
            if (validLogin)
            {
                validLogin = await DataStructure.DelayedLoginStartupActive(action8.MainAction);
            }
            if (validLogin)
            {
                await LoginConfirmation();
            }
            else
            {
                if (DataStructure.IsLoginToService(showBusyDialog: true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string issue = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, issue, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        TemplateListPage templateListPage = new TemplateListPage(null, true, 0);
                        await base.Navigation.PushAsync(templateListPage, true);
                    }
                }
            }

            allowActionPress = true;
        }
    }

    /// <summary>
    /// Copies the notification payload into NotificationStructure. If SetPushNotificationData
    /// throws, the PushNotificationReceived value captured beforehand is restored so a failed copy
    /// does not change the pending-notification flag; the exception is swallowed.
    /// </summary>
    private void StartPage_ActionTriggered(object sender, PushNotificationModel e)
    {
        bool temp = NotificationStructure.PushNotificationReceived;
        try
        {
            NotificationStructure.SetPushNotificationData(e.NotificationReceivedWhenAppIsActive, e.CompanyGuid, e.DocumentId, e.HistoryStatusEnum, e.NotificationDocumentType, e.NotificationStatus, e.DocumentOwnderUserId);
        }
        catch
        {
            NotificationStructure.PushNotificationReceived = temp;
        }
    }

    /// <summary>
    /// Detaches this instance from both shared info objects.
    /// </summary>
    ~StartPage()
    {
        App.ExpensesFolder.startPageMessageInfo.PropertyChanged -= StartPageMessageInfo_PropertyChanged;
        App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
    }

    /// <summary>
    /// Invokes the stored delayed action once and clears it, so a second call does nothing until a
    /// new action is stored; ConfirmDemoMode calls this when the demo question is accepted.
    /// </summary>
    public async Task RunDelayedAction()
    {
        if (DataStructure.delayedAction != null)
        {
            DataStructure.delayedAction();
            DataStructure.delayedAction = null;
        }
    }

    /// <summary>
    /// Lets other pages select a bottom tab on the template; the true argument is passed through
    /// unchanged.
    /// </summary>
    public void SetStartPageActionButton(int actionButton)
    {
        mainPage.SetButtomActionIndex(actionButton, true);
    }

    /// <summary>
    /// Reacts to changes on App.ExpensesFolder.expenseInfoPart. The work is queued on the page's
    /// Dispatcher; if Dispatcher is null the notification is dropped, not queued. Each case reads
    /// the current property value at run time, not the value at the moment the event was raised.
    /// </summary>
    private void ExpenseInfoPart_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (Dispatcher != null)
        {
            Dispatcher.Dispatch(async () =>
            {
                switch (e.PropertyName)
                {
                    case "FinishCopyHistoricData":
                        // The progress counter is reset before the result is checked; on failure
                        // the copy dialog closes and the user is told the download will be retried
                        // later.
                        App.ExpensesFolder.expenseInfoPart.HistoricDataTransferCounter = 0;
                        if (App.ExpensesFolder.expenseInfoPart.FinishCopyHistoricData)
                        {
                            mainPage.DoneCopyingHistoryData();
                        }
                        else
                        {
                            mainPage.CloseCopyHistoryDataDialog();
                            await DisplayAlert(DalrodexResources.RestoreHistoric_TransferDataHeaderTitle, "Problem downloading historic data.\n\nThe download process will try again later", DalrodexResources.Message_OK);
                        }

                        break;
                    case "PushNotificationRegistationSuccessMsg":
                        // Only the exact value "Show Push Data" shows the stored push registration
                        // file, and only when it is not empty.
                        if (App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg == "Show Push Data")
                        {
                            string pushdata = await FileHelper.ReadTextAsync("PushStructure.xml");

                            if (!String.IsNullOrEmpty(pushdata))
                            {
                                await DisplayAlert("Push Data", pushdata, "OK");
                            }
                        }
                        break;
                    case "HistoricDataTransferCounter":
                        mainPage.SetHistoricProgressCount(App.ExpensesFolder.expenseInfoPart.HistoricDataTransferCounter);
                        break;
                    case "MetadataIsLoading":
                        // CheckIfShowInfoMessage runs on both the start and the end of loading;
                        // the rest of this case only runs once loading has finished.
                        App.ExpensesFolder.CheckIfShowInfoMessage();

                        if (!App.ExpensesFolder.expenseInfoPart.MetadataIsLoading)
                        {
                            UpdateDocumentDownloadCounters();
                            // The historic-data question is asked once per
                            // historicDataDialogIsShown cycle and never in demo mode. Accepting
                            // switches to the stored tab and starts a synchronization; declining
                            // sets the historic document count to 0.
                            if (App.ExpensesFolder.HistoricDataIsPresent && !historicDataDialogIsShown &&
                                !DataStructure.DemoMode)
                            {
                                historicDataDialogIsShown = true;
                                if (await DisplayAlert(DalrodexResources.RestoreHistoric_TransferDataHeaderTitle,
                                    DalrodexResources.RestoreHistoric_HistoryDataReadyForDownload_Confirm,
                                    DalrodexResources.ActionMenu_Start, DalrodexResources.ActionMenu_Later))
                                {
                                    mainPage.SetButtomActionIndex(App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo, false);
                                    mainPage.SetHistoricInitializingText();

                                    await mainPage.SynchronizeWithDalrodexOnline(true, false);
                                }
                                else
                                {
                                    App.ExpensesFolder.NumberOfHistoricDataDocuments = 0;
                                }
                            }

                        }
                        // The list spinner stays on while either metadata loading or the online
                        // history refresh is running, so each of the two cases recomputes it from
                        // both flags.
                        mainPage.ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading || App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments);
                        break;

                    case "UpgradeIsNeeded":
                        // With ClickLearnEnabled no upgrade prompt is shown. Otherwise the message
                        // names the store for the running platform, and accepting opens that store
                        // page; on platforms other than iOS and Android nothing is opened.
                        if (App.ExpensesFolder.expenseInfoPart.UpgradeIsNeeded && !DataStructure.ClickLearnEnabled) 
                        {
                            string upgradeMessage = string.Format(DalrodexResources.UpgradeIsNeeded_GoToStore_Msg,
                                Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS" ? "Apple App Store" : "Google Play");

                            if (await DisplayAlert(DalrodexResources.DiscontinueApp_UpgradeDoneTitle, upgradeMessage,
                                DalrodexResources.DiscontinueApp_FastUpgradeOption_Text, DalrodexResources.MessageConfirm_Cancel)) 
                            {
                                if (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS")
                                {
                                    Launcher.OpenAsync(new Uri("https://apps.apple.com/dk/app/dalrodex-expense-app/id1462728480"));
                                }
                                else if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
                                {
                                    Launcher.OpenAsync(new Uri("https://play.google.com/store/apps/details?id=zennora2.droid&hl=da"));
                                }
                            }
                        }
                        break;

                    case "RefreshingOnlineHistoryDocuments":
                        mainPage.ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading || App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments);
                        // A pending push notification is opened only after the history refresh has
                        // finished and only if its document type has page fields; the flag is
                        // cleared first so a later event does not open the same document again.
                        if (!App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments &&
                            NotificationStructure.PushNotificationReceived && HaveDocumentFields(NotificationStructure.NotificationDocumentType))
                        {
                            NotificationStructure.PushNotificationReceived = false;
                            OpenPushNotificationDocument(true);
                        }
                        break;

                    case "PushNotificationReceivedWhenAppIsActive":
                        if (App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive)
                        {
                            // The update prompt is shown only when logged in and the start page is
                            // the only page on the stack, so it never interrupts another open
                            // page.
                            int numberInStartPage = this.Navigation.NavigationStack.Count;
                            if (DataStructure.IsLoginToService(showBusyDialog: true) && numberInStartPage == 1)
                            {
                                await ShowPushNotificationMessage();
                            }
                        }
                        break;

                    case "PushNotificationReceived":
                        // Same as the refresh case but without waiting for the refresh; whichever
                        // case sees the flag first consumes it.
                        if (NotificationStructure.PushNotificationReceived && HaveDocumentFields(NotificationStructure.NotificationDocumentType))
                        {
                            NotificationStructure.PushNotificationReceived = false;
                            OpenPushNotificationDocument(true);
                        }
                        break;
                    case "SettlementAlreadySentDescriptionString":
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SubmitDocument_SettlementAlreadySent, DalrodexResources.Message_OK);
                        break;

                    case "UpdateNewDocumentAreDownloadedCounter":
                        mainPage.UpdateNewDocumentsNotification();
                        break;

                    // Raised when sending was blocked; it only shows the fixed message.
                    case "ThereAreDocumentsNotSend":
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err, DalrodexResources.Message_OK);
                        break;

                    case "NoOfCompanylessExpenses":
                        // forceAllow is false here, so in demo mode the offer waits until the demo
                        // question has been answered.
                        MoveCompanylessExpenses(forceAllow: false);
                        break;

                    case "UpdateHomepageGrid":
                        // In the single-tile layout the first enabled type, checked in the order
                        // settlement-only, expense, mileage, per diem, settlement, gets shape 2
                        // and is made visible, and its template tile is hidden. Example: only
                        // mileage enabled makes action3 visible with shape 2 and hides action5.
                        // Otherwise every tile is shown with shape 1.
                        if (OneActioPage)
                        {
                            if (DataStructure.OnlyUseSettlement)
                            {
                                action4.ActionShape = 2;
                                action4.IsVisible = true;
                                action8.IsVisible = false;
                            }
                            else if (DataStructure.ExpenseEnabled)
                            {
                                action1.ActionShape = 2;
                                action1.IsVisible = true;
                                action2.IsVisible = false;
                            }
                            else if (DataStructure.MileageEnabled)
                            {
                                action3.ActionShape = 2;
                                action3.IsVisible = true;
                                action5.IsVisible = false;
                            }
                            else if (DataStructure.PerDiemEnabled)
                            {
                                action6.ActionShape = 2;
                                action6.IsVisible = true;
                                action7.IsVisible = false;
                            }
                            else if (DataStructure.SettlementEnabled)
                            {
                                action4.ActionShape = 2;
                                action4.IsVisible = true;
                            }

                            mainPage.OneActionLayout = true;
                        }
                        else
                        {
                            action1.ActionShape = 1;
                            action3.ActionShape = 1;
                            action4.ActionShape = 1;
                            action6.ActionShape = 1;

                            action1.IsVisible = true;
                            action2.IsVisible = true;
                            action3.IsVisible = true;
                            action4.IsVisible = true;
                            action5.IsVisible = true;
                            action6.IsVisible = true;
                            action7.IsVisible = true;
                            action8.IsVisible = true;

                            mainPage.OneActionLayout = false;
                        }

                        // Rows are enabled from the flags independently of visibility;
                        // OnlyUseSettlement disables every row except settlement. Example: with
                        // OnlyUseSettlement and settlement enabled, only SettlementActionId stays
                        // enabled.
                        mainPage.SetActionRowEnabled(ExpenseActionId, DataStructure.ExpenseEnabled && !DataStructure.OnlyUseSettlement);
                        mainPage.SetActionRowEnabled(MileageActionId, DataStructure.MileageEnabled && !DataStructure.OnlyUseSettlement);
                        mainPage.SetActionRowEnabled(SettlementActionId, DataStructure.SettlementEnabled);
                        mainPage.SetActionRowEnabled(PerDiemActionId, DataStructure.PerDiemEnabled && !DataStructure.OnlyUseSettlement);

                        break;

                    case "IncomingFileRecieved":
                        RecieveIncomingFile();
                        break;

                    case "OpenPinCodeLoginPage":
                        // The request value is reset to 0 before opening the PIN page; the demo
                        // question follows after the PIN page has been pushed.
                        App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 0;
                        await OpenPinLoginPage(afterResume: true);
                        await ConfirmDemoMode();
                        break;
                }
            });
        }
    }

    /// <summary>
    /// After waiting 60 seconds it clears the stored map key and location coordinate and shows a
    /// notice; clearingData makes this happen only on the first call.
    /// </summary>
    private async Task ClearSystemVariables()
    {
        if (!clearingData)
        {
            clearingData = true;
            await Task.Delay(60000);
            DataStructure.GoogleApiKey = string.Empty;
            DataStructure.GeoLocationCoordinate = string.Empty;
            this.DisplayAlert("Clearing Data", "GoogleApiKey and GeoLocationCoordinate cleared", "OK");
        }
    }

    /// <summary>
    /// Reports startup timings. For two specific AppUserId values it shows a breakdown of the
    /// recorded login durations once; it then ensures a country code, and sends analytics events
    /// for login and field-setup durations once per login. Any exception is swallowed so reporting
    /// never disturbs the page.
    /// </summary>
    private async Task LogLogingStartUpDuration()
    {
        try
        {
            if (DataStructure.loginAuthDurationSeconds != 0)
            {
                if (DataStructure.AppUserId.Equals("dev1@company.example", StringComparison.OrdinalIgnoreCase) ||
                    DataStructure.AppUserId.Equals("dev2@company.example", StringComparison.OrdinalIgnoreCase))
                {
                    // Sum of the four recorded durations, rounded to one decimal for display.
                    // Example: 2.0 + 1.5 + 0 + 3.25 = 6.75, which Math.Round shows as 6.8;
                    // regional parts with a value of 0 are left out of the text.
                    double sumSeconds = DataStructure.loginAuthDurationSeconds +
                        DataStructure.loginCemDurationSecondsEun + DataStructure.loginCemDurationSecondsAue + DataStructure.getDocumentsDurationSeconds;

                    string sumEun = string.Empty;
                    string sumAue = string.Empty;

                    if (DataStructure.loginCemDurationSecondsEun != 0)
                    {
                        sumEun = "Login EUN Cem: " +
                            DataStructure.loginCemDurationSecondsEun.ToString() + " seconds\n";
                    }

                    if (DataStructure.loginCemDurationSecondsAue != 0)
                    {
                        sumAue = "Login AUE Cem: " +
                            DataStructure.loginCemDurationSecondsAue.ToString() + " seconds\n";
                    }

                    string message = "Login Auth: " +
                        DataStructure.loginAuthDurationSeconds.ToString() + " seconds\n" +
                        sumEun +
                        sumAue +
                        "GetField Setup: " +
                        DataStructure.getDocumentsDurationSeconds.ToString() + " seconds\n"
                        + "\nSum: " + Math.Round(sumSeconds, 1).ToString() + " seconds";

                    // Zeroing the auth duration makes the breakdown show only once, since the
                    // whole block is skipped while it is 0.
                    DataStructure.loginAuthDurationSeconds = 0;

                    await this.DisplayAlert("Time Startup Usage", message, "OK");
                }
            }

            if (string.IsNullOrEmpty(DataStructure.countryCodeFromLocation))
            {
                await GetLocationForCurrency();
                // GetLocationForCurrency may fill the country code later, so it is polled once a
                // second for up to about 10 seconds.
                for (int i = 0; i < 10; i++)
                {
                    if (!string.IsNullOrEmpty(DataStructure.countryCodeFromLocation))
                    {
                        break;
                    }
                    await Task.Delay(1000);
                }
            }

            if (DataStructure.companyList != null && DataStructure.startUpStartTime != DateTime.MinValue)
            {
                int noOfCompanies = DataStructure.companyList.Count;

                if (noOfCompanies > 0)
                {
                    // "XX" is sent when no country code is known.
                    string countryCode = String.IsNullOrEmpty(DataStructure.countryCodeFromLocation) ? "XX" : DataStructure.countryCodeFromLocation;
                    // Seconds and Milliseconds are TimeSpan components, not totals: 2.345 seconds
                    // gives 2 * 1000 + 345 = 2345, and whole minutes are not included.
                    int loginDurationMilliseconds = DataStructure.startUpDuration.Seconds * 1000 + DataStructure.startUpDuration.Milliseconds;

                    Analytics.TrackEvent("LoginDuration",
                        new Dictionary<string, string> { { "Country", countryCode }, { "TimeMs", loginDurationMilliseconds.ToString() }, { "Companies", noOfCompanies.ToString() }, });

                    DataStructure.startUpStartTime = DateTime.MinValue; // Log only one time every login
                }
            }

            if (DataStructure.getFieldSetupDataTime != DateTime.MinValue)
            {
                string countryCode = String.IsNullOrEmpty(DataStructure.countryCodeFromLocation) ? "XX" : DataStructure.countryCodeFromLocation;
                int downloadFieldSetupDurationMilliseconds = DataStructure.getFieldSetupDuration.Seconds * 1000 + DataStructure.getFieldSetupDuration.Milliseconds;
                Analytics.TrackEvent("DownloadFieldSetupDuration",
                    new Dictionary<string, string> { { "Country", countryCode }, { "TimeMs", downloadFieldSetupDurationMilliseconds.ToString() } });
                DataStructure.getFieldSetupDataTime = DateTime.MinValue; // Log only one time every login
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tells the user about a document update received while the app was open. Both pending flags
    /// are cleared first so the same notification is not handled twice. For the current company and
    /// user it offers to synchronize; for another company of the same user, or for another user, it
    /// only informs. Company GUIDs and user ids are compared case-insensitively through ToUpper.
    /// </summary>
    private async Task ShowPushNotificationMessage()
    {
        App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive = false;
        NotificationStructure.PushNotificationReceived = false;

        // Without an owner id, the notification is treated as belonging to the signed-in user.
        string pushOwner = String.IsNullOrEmpty(NotificationStructure.DocumentOwnderUserId) ? DataStructure.AppUserId :
            NotificationStructure.DocumentOwnderUserId;

        // While the synchronize prompt is open, a notification for the current company and user
        // falls through both branches below and shows nothing.
        if (pushNotificationIsAccepted)
        {
            if (NotificationStructure.CompanyGuid.ToString().ToUpper() == DataStructure.WebCompanyGuid.ToUpper() &&
                    pushOwner.ToUpper() == DataStructure.SessionAppId.ToUpper())
            {
                pushNotificationIsAccepted = false;
                bool synchronize = await DisplayAlert(DalrodexResources.PushNotification_Title,
                                       DalrodexResources.PushNotification_UpdateInCurrentCompany_Msg,
                                       DalrodexResources.Action_Synchronize,
                                       DalrodexResources.MessageConfirm_Cancel);
                pushNotificationIsAccepted = true;
                if (synchronize)
                {
                    await mainPage.SynchronizeWithDalrodexOnline(false, false);
                }
                return;
            }
        }
        // Here the company differs but the user matches, so the message names the other company.
        if (NotificationStructure.CompanyGuid.ToString().ToUpper() != DataStructure.WebCompanyGuid.ToUpper() &&
            pushOwner.ToUpper() == DataStructure.SessionAppId.ToUpper())
        {
            string companyName = DataStructure.GetCompanyNameFromGuid(NotificationStructure.CompanyGuid.ToString(),
                DataStructure.DelegateForId,
                out _);
            string message = string.Format(DalrodexResources.PushNotification_UpdateInCompany_Msg, companyName);
            await DisplayAlert(DalrodexResources.PushNotification_Title, message, DalrodexResources.Message_OK);
        }
        else if (pushOwner.ToUpper() != DataStructure.SessionAppId.ToUpper())
        {
            string companyName = DataStructure.GetCompanyNameFromGuid(NotificationStructure.CompanyGuid.ToString(),
                NotificationStructure.DocumentOwnderUserId,
                out string userName);
            string message = string.Format(DalrodexResources.PushNotification_UpdateInCompanyForUser_Msg, companyName, userName);
            await DisplayAlert(DalrodexResources.PushNotification_Title, message, DalrodexResources.Message_OK);
        }
    }

    /// <summary>
    /// Returns true when the start page is the only page and no modal page is open. If the only
    /// extra page is a CompanyListSelectionPage and no modal is open, that page is popped first and
    /// true is returned, so calling this can change navigation.
    /// </summary>
    private async Task<bool> IsStartPageActivePage()
    {
        if (this.Navigation.NavigationStack.Count == 1 &&
            this.Navigation.NavigationStack[0] is StartPage)
        {
            if (this.Navigation.ModalStack == null || !this.Navigation.ModalStack.Any())
            {
                return true;
            }
        }

        if (this.Navigation.NavigationStack.Count == 2 &&
            this.Navigation.NavigationStack[0] is StartPage &&
            this.Navigation.NavigationStack[1] is CompanyListSelectionPage)
        {
            if (this.Navigation.ModalStack == null || !this.Navigation.ModalStack.Any())
            {
                await Navigation.PopToRootAsync();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reacts to changes on App.ExpensesFolder.startPageMessageInfo on the main thread. Several
    /// cases reset the property to an empty or false value after handling it; an empty value
    /// matches no sub-case, so a repeated notification does nothing.
    /// </summary>
    private void StartPageMessageInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            switch (e.PropertyName)
            {
                case "DebugShowStatus":
                    await DisplayAlert("DEBUG Message", "Status: " + App.ExpensesFolder.startPageMessageInfo.DebugShowStatus.ToString(), "OK");
                    break;

                case "ShowBusyScreen":
                case "ShowBusyScreenNoProcessIndicator":
                    // The busy screen stays up while the flag is set, while a push notification is
                    // pending, or while field setup data is missing; only the "ShowBusyScreen"
                    // name shows the spinning indicator.
                    LoadingData(
                            App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen ||
                             NotificationStructure.PushNotificationReceived ||
                             !DataStructure.FieldSetupAndDataIsPresent(), e.PropertyName == "ShowBusyScreen");    // If not NoProcessIndicator in propertyname we show the process indicator.
                    break;

                case "LogoutFromOnline":
                    // Only logout code "4" together with the data-move server message, compared
                    // case-insensitively, shows the data-center notice; setting
                    // ForceNavigateToLoginPage then suppresses the generic authentication alert in
                    // that case below.
                    if (App.ExpensesFolder.startPageMessageInfo.LogoutFromOnline == "4" && DataStructure.signOutErrorMessage.ToUpper().Contains("This user has a client that is moving data".ToUpper()))
                    {

                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, "Document updates are currently unavailable due to the transition to a new data center.", DalrodexResources.Message_OK);
                        App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage = true;
                    }
                    DataStructure.signOutErrorMessage = string.Empty;
                    break;

                case "NotSignedInSyncMetadata":
                    // Each recognised value is cleared to an empty string after it is handled.
                    switch (App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata)
                    {
                        case "NoCompany":
                            await DisplayAlert(DalrodexResources.Attendee_CompanyLabel, DalrodexResources.CompanySelection_NotAvailable_Err, DalrodexResources.Message_OK);
                            App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = string.Empty;
                            // Besides the alert, the busy screen is removed because no company can
                            // be loaded.
                            LoadingData(false);
                            break;

                        case "NotLoggedIn":
                            // With Windows login the user is not told, but the value is still
                            // cleared.
                            if (!DataStructure.UseWindowsLogin)
                            {
                                await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.NotSignedInSyncMetadata_Err, DalrodexResources.Message_OK);
                            }
                            App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = string.Empty;
                            break;

                        case "NewLoginIsRequired":
                            string title = DalrodexResources.SignIn_SessionExpired_Title;
                            string label = DalrodexResources.SignIn_SessionExpired_Message;
                            string accept = DalrodexResources.SignIn_SessionExpiredAction_Title;
                            string cancel = DalrodexResources.MessageConfirm_Cancel;

                            // The user is logged out whatever the answer; only accepting continues
                            // into a Microsoft sign-in, reusing a LoginPage already on top or
                            // pushing a new one and waiting a second before signing in. Sign-in
                            // failures are sent to crash reporting with an area tag instead of
                            // being thrown.
                            bool microsoftSignInPressed = await DisplayAlert(title, label, accept, cancel);
                            await DataStructure.LogoutFromService(true, "");

                            await Task.Delay(1000);
                            if (microsoftSignInPressed)
                            {
                                LoginPage loginPage = GetLoginPageIfCurrentPage() as LoginPage;
                                if (loginPage == null)
                                {
                                    loginPage = new LoginPage(false);
                                    await this.Navigation.PushAsync(loginPage);
                                    await Task.Delay(1000);
                                    try
                                    {
                                        await loginPage.DoMicrosoftSignIn();
                                    }
                                    catch (Exception ex)
                                    {
                                        Crashes.TrackError(ex, new Dictionary<string, string> { { "Area", "SessionExpired1" }, });
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        await loginPage.DoMicrosoftSignIn();
                                    }
                                    catch (Exception ex)
                                    {
                                        Crashes.TrackError(ex, new Dictionary<string, string> { { "Area", "SessionExpired2" }, });
                                    }
                                }
                            }
                            App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = string.Empty;

                            break;
                    }
                    break;

                case "NotPossibleToDownloadMetadata":

                    // The message text comes from the property itself and is cleared after the
                    // alert is closed.
                    string notPossibleToDownloadMetadata = App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata;
                    await DisplayAlert(DalrodexResources.ErrorMessageTitle, notPossibleToDownloadMetadata, DalrodexResources.Message_OK);
                    App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata = string.Empty;
                    break;

                case "ConnectionNotAllowed":
                    DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ConnectionNotAllowed_Err, DalrodexResources.Message_OK);
                    break;

                case "StartPageTabPageNo":
                    // Switching the history tab re-arms the historic-data question and clears the
                    // presence flag, even if the tab is not switched.
                    historicDataDialogIsShown = false;
                    App.ExpensesFolder.HistoricDataIsPresent = false;

                    // The tab is only changed when the start page is active; IsStartPageActivePage
                    // may pop a company selection page to get there.
                    if (!await IsStartPageActivePage())
                    {
                        break;
                    }
                    int historyPageNo = App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo;

                    mainPage.SetButtomActionIndex(historyPageNo, true);
                    break;

                case "RefreshOpenDocumentList":
                    mainPage.LoadDocuments(ActiveMainView.LastActiveOpenPage);
                    break;

                case "ForceNavigateToLoginPage":
                    // Only acts when no longer logged in: it returns to the root unless a login
                    // page is already on top, ignoring navigation errors, shows a generic alert
                    // unless the data-center notice was shown, logs out, waits 1.5 seconds and
                    // pushes a LoginPage if none is on the stack.
                    if (!DataStructure.IsLoginToService(showBusyDialog: true))
                    {
                        try
                        {
                            if (!IsCurrentLoginPage())
                            {
                                await this.Navigation.PopToRootAsync();
                            }
                        }
                        catch { }

                        if (!App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage)
                        {
                            this.DisplayAlert("Authentication Error", "There are problem verifying your login credentials. Please try login again.", DalrodexResources.Message_OK);
                        }

                        await DataStructure.LogoutFromService(true, "");
                        await Task.Delay(1500);
                        if (!NavigationStackContainsLoginPage())
                        {
                            await this.Navigation.PushAsync(new LoginPage(false));
                        }
                    }
                    break;

                case "PoorInternetConnection":
                    // When set, the status indicator is given true and ForceConnectionOffline is
                    // set to false; a false value does nothing.
                    if (App.ExpensesFolder.startPageMessageInfo.PoorInternetConnection)
                    {
                        bool connectionAllowed = false;
                        mainPage.SetNetworkConnectionStatus(!connectionAllowed);
                        DataStructure.ForceConnectionOffline = connectionAllowed;
                    }
                    break;

                case "ForceOfflineConnectionState":
                    // The indicator receives the inverse of the forced-offline flag, so forcing
                    // offline shows the connection as unavailable.
                    mainPage.SetNetworkConnectionStatus(!DataStructure.ForceConnectionOffline);
                    break;

                case "QuickImageCaptured":
                    // The toast is shown by whatever code listens for the "ToastMessage" token.
                    if (App.ExpensesFolder.startPageMessageInfo.QuickImageCaptured)
                    {
                        WeakReferenceMessenger.Default.Send(new MessageContainer(DalrodexResources.QuickExpenseImageToast_SavedSuccess_Msg), "ToastMessage");
                    }
                    break;

                case "QuickImageDescriptionIsCaptured":
                    // The captured image is inserted into the receipt list; if that succeeds the
                    // user may open the image browser. The property is set back to null afterwards
                    // in every case, so the same image is not inserted twice.
                    if (App.ExpensesFolder.startPageMessageInfo.QuickImageDescriptionIsCaptured != null)
                    {
                        if (await App.ExpensesFolder.InsertQuickImageInReceiptList(App.ExpensesFolder.startPageMessageInfo.QuickImageDescriptionIsCaptured, this))
                        {
                            if (await this.DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title,
                                DalrodexResources.SharedImage_ReceiptInsertedInListNavigateTo_Confirm,
                                DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                            {
                                QuickImageHandling quickImageHandling = new QuickImageHandling();
                                await this.Navigation.PushAsync(new BrowseQuickImagePage(null, quickImageHandling, true), true);
                            }
                        }
                        App.ExpensesFolder.startPageMessageInfo.QuickImageDescriptionIsCaptured = null;
                    }
                    break;

                case "CameraDoneAfterQuickExpenseStart":
                    // The flag is reset first, then the login sequence continues where the camera
                    // step paused it.
                    App.ExpensesFolder.startPageMessageInfo.CameraDoneAfterQuickExpenseStart = false;
                    await LoginConfirmation();
                    break;
            }
        });
    }

    /// <summary>
    /// Loads contacts on a background task, only when no read is running and the contact list is
    /// still empty.
    /// </summary>
    private void ReadContacts()
    {
        Task.Run(async () =>
        {
            if (!readingContacts && !App.ExpensesFolder.contactList.Any())
            {
                readingContacts = true;
                await App.ExpensesFolder.ReadContacts();
                readingContacts = false;
            }
        });
    }

    /// <summary>
    /// Maps notification document types 0 to 3 onto expense, mileage, per diem and settlement and
    /// asks HavePageFields for that type. The switch reads
    /// NotificationStructure.NotificationDocumentType; both callers pass that same value. Any other
    /// type leaves -1 and returns false, so such notifications are never opened.
    /// </summary>
    private bool HaveDocumentFields(int notificationDocumentType)
    {
        int personalEnum = -1;
        switch (NotificationStructure.NotificationDocumentType)
        {
            case 0:
                personalEnum = (int)ExpenseType.EXPENSE;
                break;
            case 1:
                personalEnum = (int)ExpenseType.MILEAGE;
                break;
            case 2:
                personalEnum = (int)ExpenseType.PERDIEM;
                break;
            case 3:
                personalEnum = (int)ExpenseType.SETTLEMENT;
                break;
        }

        if (personalEnum != -1 && DataStructure.HavePageFields(personalEnum))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Setting this flag raises the UpdateNewDocumentAreDownloadedCounter case in
    /// ExpenseInfoPart_PropertyChanged, which refreshes the new-documents notification.
    /// </summary>
    private void UpdateDocumentDownloadCounters()
    {
        App.ExpensesFolder.expenseInfoPart.UpdateNewDocumentAreDownloadedCounter = true;
    }

    /// <summary>
    /// Shows or hides the template's busy overlay; showIndicator chooses whether the spinner is
    /// drawn.
    /// </summary>
    private void LoadingData(bool loading, bool showIndicator = true)
    {
        mainPage.IsBusy(loading, showIndicator);
    }

    protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // A new height makes the template recompute its layout before the base notification goes
        // out.
        if (propertyName == "Height")
        {
            mainPage.UpdateControlLayout();
        }

        base.OnPropertyChanged(propertyName);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Clearing the flag lets ConfirmDemoMode ask the demo question again the next time the
        // page is used.
        demoDialogIsShown = false;
        mainPage.AllowAnimateLeftButtonAction = false;
    }

    private async Task GetLocationForCurrency()
    {
        // First time we read location
        // Only do it one time to save time a start
        if (!currentCurrencyReceived && DataStructure.IsLoginToService(showBusyDialog: false))
        {
            currentCurrencyReceived = await DataStructure.GetCurrencyCodeFromLocation();
        }
    }

    /// <summary>
    /// Each time the page shows: a pending active-app push message is shown, the iOS background
    /// message is set, location and companyless checks start, the network indicator is refreshed,
    /// the incoming-file guard is cleared, platform permissions are checked by message, the login
    /// sequence reruns if NavigateToLoginPage was set, the busy screen returns if data is still
    /// loading, and contacts are read.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive)
        {
            ShowPushNotificationMessage();
        }

        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            mainPage.SetBackgroundInfoMessage();
        }

        GetLocationForCurrency();
        MoveCompanylessExpenses(forceAllow: false);
        mainPage.SetNetworkConnectionStatus(!DataStructure.ForceConnectionOffline);
        incomingFileIsInProgress = false;
        WeakReferenceMessenger.Default.Send(new MessageContainer("VerifyPermissions"), "VerifyPermissions");

        if (NavigateToLoginPage)
        {
            NavigateToLoginPage = false;
            // allowForceLogin is re-armed so ConfirmDemoMode can push the LoginPage again.
            allowForceLogin = true;
            ShowLoginDialogAtStartup();
        }
        if (App.ExpensesFolder.IsLoadingData)
        {
            LoadingData(true);
        }

        ReadContacts();
    }

    /// <summary>
    /// Opens the notified document from the template's document list, using the ids and status
    /// stored from the notification.
    /// </summary>
    private async Task OpenPushNotificationDocument(bool refreshData)
    {
        await mainPage.OpenPushNotificationDocumentFromDocumentList(refreshData,
            NotificationStructure.DocumentId, NotificationStructure.CompanyGuid, NotificationStructure.NotificationStatus, NotificationStructure.DocumentOwnderUserId);
    }

    /// <summary>
    /// A PIN is valid when its length equals PinCodeLength and Convert.ToInt32 can parse it.
    /// Examples with length 4: "0042" is valid, "12a4" is not, and "-123" also parses and counts as
    /// valid. Null or empty returns false without parsing.
    /// </summary>
    private bool HaveValidPinCode()
    {
        bool validPinCode;
        if (!String.IsNullOrEmpty(DataStructure.AppUserPinCode) && DataStructure.AppUserPinCode.Length == DataStructure.PinCodeLength)
        {
            try
            {
                int number = Convert.ToInt32(DataStructure.AppUserPinCode);
                validPinCode = true;
            }
            catch
            {
                validPinCode = false;
            }
        }
        else
        {
            return false;
        }
        return validPinCode;
    }

    /// <summary>
    /// Startup login sequence, by default after a 2 second delay. Settings are loaded first; if the
    /// user is not logged in and the PIN attempts are used up, the counter is reset, saved and the
    /// user told. Exceptions in this part are swallowed, and a pending incoming file is handled
    /// afterwards in every case.
    /// </summary>
    private async void ShowLoginDialogAtStartup(bool withDelay = true)
    {
        if (withDelay)
        {
            await Task.Delay(2000);
        }
        try
        {
            await DataStructure.LoadDalrodexRegSettings();
            if (!DataStructure.IsLoginToService(showBusyDialog: false) && DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
            {
                DataStructure.PinCodeAttemptCount = 0;
                await DataStructure.SaveDalrodexRegSettings();
                await this.DisplayAlert(DalrodexResources.ExpenseListPageTitle,
                                        DalrodexResources.PinCode_NoMoreAttemptsLeft_Msg,
                                        DalrodexResources.Message_OK);
            }

            await LoginConfirmation();
        }
        catch { }

        RecieveIncomingFile();
    }

    /// <summary>
    /// Asks whether to keep running in demo mode, then either forces the login page or offers
    /// companyless expenses. confirmDemoMode stays true when demo mode is off, the question was
    /// already asked, or ForcedPressStartup is set.
    /// </summary>
    public async Task ConfirmDemoMode()
    {
        bool confirmDemoMode = true;

        if (DataStructure.DemoMode &&
            !App.ExpensesFolder.ForcedPressStartup && !demoDialogIsShown)
        {
            demoDialogIsShown = true;
            // With ClickLearnEnabled demo mode is accepted without asking.
            confirmDemoMode = DataStructure.ClickLearnEnabled ? true :
                await DisplayAlert(DalrodexResources.ExpenseListPageTitle,
                    DalrodexResources.DemoMode_CurrentlyRunningDemoMode_Confirm,
                    DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
            demoModeConfirmed = true;

            // Declining ends demo mode: the incoming file is dropped, the user is logged out, all
            // expense lists are cleared and the settings are saved.
            if (!confirmDemoMode)
            {
                DataStructure.DemoMode = false;
                App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = false;
                await DataStructure.LogoutFromService(false, "12");
                await App.ExpensesFolder.ClearAllExpenseLists(true);
                await DataStructure.SaveDalrodexRegSettings();
            }
            else
            {
                // Accepting runs any tile action stored while the login sequence was pending.
                RunDelayedAction();
            }
        }

        // The login page is forced once per page instance, and again after a PIN lock-out
        // (NavigateToLoginPage). It happens when demo mode was declined, the password is not
        // remembered, or the user is not logged in. Otherwise companyless expenses are offered
        // for moving.
        if (allowForceLogin &&
            (!confirmDemoMode || !DataStructure.RememberPassword || !DataStructure.IsLoginToService(showBusyDialog: false)))
        {
            // State tied to the previous session is reset and the stored password cleared before
            // the login page is shown; companylessAsked is cleared so the offer can be made again
            // after logging in.
            allowForceLogin = false;
            demoModeConfirmed = false;
            companylessAsked = false;
            App.ExpensesFolder.expenseInfoPart.NoOfCompanylessExpenses = 0;
            App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = false;
            DataStructure.AppUserPassword = string.Empty;
            if (!NavigationStackContainsLoginPage())
            {
                await this.Navigation.PushAsync(new LoginPage(false));
                // The one-second pause gives the pushed page time to settle before the caller
                // continues.
                await Task.Delay(1000);
            }
        }
        else
        {
            // forceAllow lets the companyless offer run even in demo mode before the demo question
            // was answered.
            await MoveCompanylessExpenses(forceAllow: true);
        }
    }

    /// <summary>
    /// True when any page on the stack is a DocumentPage; RecieveIncomingFile then shows a toast
    /// instead of asking to open the image browser.
    /// </summary>
    public bool NavigationStackContainsDocumentPage()
    {
        foreach (Page page in this.Navigation.NavigationStack)
        {
            if (page is DocumentPage)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the top page when it is a LoginPage above at least one other page, otherwise null;
    /// navigation exceptions also give null.
    /// </summary>
    private Page GetLoginPageIfCurrentPage()
    {
        try
        {
            int numberInPageStack = this.Navigation.NavigationStack.Count;
            if (numberInPageStack >= 2)
            {
                Page page = this.Navigation.NavigationStack[numberInPageStack - 1];
                if (page is LoginPage)
                {
                    return page;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Same check as GetLoginPageIfCurrentPage but returns a bool; used to avoid popping away a
    /// login page that is already on top.
    /// </summary>
    private bool IsCurrentLoginPage()
    {
        try
        {
            int numberInPageStack = this.Navigation.NavigationStack.Count;
            if (numberInPageStack >= 2)
                return (this.Navigation.NavigationStack[numberInPageStack - 1] is LoginPage);
        }
        catch { return false; }
        return false;
    }

    /// <summary>
    /// Checks the whole stack, not just the top, so a second LoginPage is not pushed under another
    /// page.
    /// </summary>
    private bool NavigationStackContainsLoginPage()
    {
        foreach (Page page in this.Navigation.NavigationStack)
        {
            if (page is LoginPage)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Goes to the PIN page when the password is remembered, the user is logged in, the PIN is
    /// valid, and either startup was not forced or the start page is not the active page; otherwise
    /// it goes to ConfirmDemoMode. IsStartPageActivePage is only evaluated when ForcedPressStartup
    /// is set, and it may pop a company selection page.
    /// </summary>
    public async Task LoginConfirmation()
    {
        if (DataStructure.RememberPassword && DataStructure.IsLoginToService(showBusyDialog: false) && HaveValidPinCode() && (!App.ExpensesFolder.ForcedPressStartup || !await IsStartPageActivePage()))
        {
            await OpenPinLoginPage();
        }
        else
        {
            await ConfirmDemoMode();
        }
    }

    /// <summary>
    /// Shows the PIN page when the PIN login is configured, the PIN is valid and no PIN page push
    /// is already in progress.
    /// </summary>
    public async Task OpenPinLoginPage(bool afterResume = false)
    {
        if (DataStructure.ShowPinCodeLogin() && HaveValidPinCode() && !pinLoginIsActive)
        {
            pinLoginIsActive = true;
            bool modalPage = false;
            // If a modal page is open the PIN page is pushed modally too, so it appears above that
            // modal rather than hidden beneath it.
            if (this.Navigation.ModalStack.Any())
            {
                modalPage = true;
            }

            // The PIN page receives this start page so it can call back into it.
            PinCodePage pinCodePage = new PinCodePage("Authentication", DataStructure.TouchIdEnabled)
            {
                IsModalPage = modalPage,
                StartPage = this
            };
            if (modalPage)
            {
                await this.Navigation.PushModalAsync(pinCodePage, true);

            }
            else
            {
                await this.Navigation.PushAsync(pinCodePage, true);
            }
            // pinLoginIsActive is held for one more second after the push returns, so quick
            // repeated triggers are ignored.
            await Task.Delay(1000);
            pinLoginIsActive = false;
        }
    }

    /// <summary>
    /// True when the top of the navigation stack is a StartPage; an empty stack makes Last throw,
    /// which is caught and gives false.
    /// </summary>
    private bool IsActivePage()
    {
        try
        {
            Page firstPage = this.Navigation.NavigationStack.Last();
            if (firstPage != null)
                return (firstPage is StartPage);
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Publishes the page's allocated size to App.PageWidth and App.PageHeight for other pages to
    /// read.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        double oldwidth = App.PageWidth;
        double oldheight = App.PageHeight;
        App.PageWidth = width;
        App.PageHeight = height;
    }

    /// <summary>
    /// Offers to assign expenses that have no company. With a single company they are moved to the
    /// current company without asking; with more, a Yes opens the MoveCompanylessExpenseListPage.
    /// companylessAsked is set before the move or question, so it happens once until reset. Unless
    /// forced, it waits until no download count is reported. Example: demo mode on, question not
    /// yet answered, forceAllow false: nothing happens.
    /// </summary>
    private async Task MoveCompanylessExpenses(bool forceAllow = false)
    {
        if ((!DataStructure.DemoMode || demoModeConfirmed) || forceAllow)    // onlyShowAsked if already demomode checked
        {
            if (!companylessAsked && (String.IsNullOrEmpty(App.ExpensesFolder.expenseInfoPart.NoOfExpensesDownloaded) || forceAllow))
            {
                if (App.ExpensesFolder.expenseInfoPart.NoOfCompanylessExpenses > 0)
                {
                    companylessAsked = true;
                    if (DataStructure.companyList.Count == 1)
                    {
                        await App.ExpensesFolder.MoveAllCompanylessToCompany(DataStructure.WebCompanyGuid);
                    }
                    else if (await DisplayAlert(DalrodexResources.ExpenseListPageTitle,
                        DalrodexResources.CompanylessExpense_AssignToCompany_Confirm,
                        DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                    {
                        await this.Navigation.PushAsync(new MoveCompanylessExpenseListPage(this));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts non-empty names that are either allowed document files or image files.
    /// </summary>
    private bool AllowedFileForSavedReceipts(string filename)
    {
        return (!string.IsNullOrEmpty(filename) && (DataStructure.IsAllowedDocumentFile(filename) || DataStructure.IsImageFile(filename)));
    }

    /// <summary>
    /// Handles a file shared into the app. When not logged in, the file is deleted and the user
    /// told to sign in. Otherwise, with the guard free, the pending flag is cleared, the file goes
    /// into the quick-image list, and the user gets either a toast or an offer to browse the
    /// images. The guard and busy screen are released at the end.
    /// </summary>
    private async Task RecieveIncomingFile()
    {
        if (!incomingFileIsInProgress && App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved && !DataStructure.IsLoginToService(showBusyDialog: true))
        {
            IncomingFileHandler.DeleteIncomingFilepath();
            await this.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SharedReceipt_MustSignIn_Err, DalrodexResources.Message_OK);
        }
        else if (!incomingFileIsInProgress && App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved)
        {
            incomingFileIsInProgress = true;
            mainPage.IsBusy(true, true);

            if (DataStructure.companyList.Count() == 1)
            {
                // With a single company the company choice is preset to 2 so no company has to be
                // selected for the file.
                App.ExpensesFolder.expenseInfoPart.CompanySelectedForIncomingFile = 2;
            }

            App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = false;
            // Spaces become underscores before the type check, so "my receipt.pdf" is checked and
            // reported as "my_receipt.pdf".
            string filename = IncomingFileHandler.IncomingFilename.Replace(' ', '_');
            if (AllowedFileForSavedReceipts(filename))
            {
                // Before we insert new quick image we make sure that we read reminders from online
                await App.ExpensesFolder.LoadRemindersFromOnlineAsync(false);
                mainPage.IsBusy(true, true);

                QuickImageDescription quickImageDescription = await App.ExpensesFolder.MoveIncomingFileToQuickImageList();
                if (await App.ExpensesFolder.InsertQuickImageInReceiptList(quickImageDescription, this))
                {
                    Page currentPage = (this.Navigation.NavigationStack != null && this.Navigation.NavigationStack.Any() ?
                        this.Navigation.NavigationStack.Last() : null);

                    // When the image browser is on top or a document is open, only a toast is
                    // shown so the current page is not interrupted; otherwise the user is asked
                    // and, on Yes, the browser opens with the new image highlighted.
                    if (((currentPage != null && currentPage is BrowseQuickImagePage) || NavigationStackContainsDocumentPage()))
                    {
                        WeakReferenceMessenger.Default.Send(new MessageContainer(DalrodexResources.IncomiingFile_SuccessfullyAddedToList_Msg), "ToastMessage");
                    }

                    else if (await this.DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title,
                        DalrodexResources.SharedImage_ReceiptInsertedInListNavigateTo_Confirm,
                        DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                    {
                        QuickImageHandling quickImageHandling = new QuickImageHandling();
                        await this.Navigation.PushAsync(
                            new BrowseQuickImagePage(null, quickImageHandling, true) { HighlightQuickImage = quickImageDescription },
                            true);
                    }
                }
                // These flags tell the image list code that loading has ended and the list should
                // be refreshed.
                App.ExpensesFolder.expenseInfoPart.SharedImageStorageIsLoading = false;
                App.ExpensesFolder.expenseInfoPart.SharedImageFileUpdateQuickImageList = true;
            } 
            else
            {
                // Disallowed types are reported with the adjusted file name and the file is not
                // imported.
                string issue = String.Format(DalrodexResources.SharedImage_NotAllowedReceiptType_Err, filename);
                await DisplayAlert(DalrodexResources.ImageListPageTitle, issue, DalrodexResources.Message_OK);
            }
            incomingFileIsInProgress = false;
            mainPage.IsBusy(false, true);
        }
    }

    /// <summary>
    /// Asks before closing; on Yes the platform code listening for "CloseApp" closes the app.
    /// </summary>
    private async Task ConfirmClosingApp()
    {
        bool confirm = await DisplayAlert(DalrodexResources.ExpenseListPageTitle,
                                    DalrodexResources.StartPage_CloseApp_Confirm,
                                    DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
        if (confirm)
        {
            WeakReferenceMessenger.Default.Send(new MessageContainer("CloseApp"), "CloseApp");
        }
    }

    /// <summary>
    /// On Android the back button is consumed by returning true, and a close confirmation is shown
    /// instead of leaving the page; other platforms keep the default behaviour.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
        {
            base.OnBackButtonPressed();
            ConfirmClosingApp();
            return true;
        }
        else
        {
            return base.OnBackButtonPressed();
        }
    }
}
