/*
 * Shows one stored attachment image full screen with pinch-to-zoom and, depending on how the page
 * was opened, lets the user share it, delete it from an expense, or attach a quick image to a new
 * or existing expense or mileage. ImagePage resolves the real image file from a thumbnail path.
 * AddNewDocument either builds a new Expense and opens DocumentPage, or puts the file name and
 * path in IncomingFileHandler's static fields and opens IncomingFileSelectExistingExpense. That
 * page lists open documents with per-settlement counts, highlights a matching expense, and
 * attaches the incoming file to whichever listed document the folder reports as selected.
 * ImageCellContent picks the list cell picture for an attachment path, and AttachmentHandler
 * raises a change notification for the cell chosen for deletion.
 */
using ZennoRa.Interface;
using ZennoRa.Models;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace ZennoRa.Pages;

/// <summary>
/// Page built fully in code: a custom top bar above a padded grid that holds the zoomable image,
/// placed in an AbsoluteLayout.
/// </summary>
class ImagePage : ContentPage
{
    DocumentPageTopBar pageTopBar;

    /// <summary>
    /// Set only after the user confirms deletion. The finalizer reads it, so the image file is
    /// removed when the page is collected, not when the user deletes.
    /// </summary>
    bool deleteImage;
    /// <summary>
    /// Chooses which store SetFilePath checks for the file and which caption the right button gets.
    /// </summary>
    bool isQuickImageFile;
    bool isCreateMode;
    /// <summary>
    /// Full image path worked out from the thumbnail path by SetFilePath. Sharing, deleting and the
    /// incoming-file handoff all use it.
    /// </summary>
    string filePath;
    string filename;
    /// <summary>
    /// Original thumbnail path, kept so OnAppearing can resolve the image again after
    /// OnDisappearing has cleared it.
    /// </summary>
    string fileThmFilePath;
    /// <summary>
    /// Re-entrancy guard for the right button, so a second tap during an awaited action returns at
    /// once.
    /// </summary>
    bool actionIsActive;

    Image imageBox;
    PinchToZoom pinchToZoom;

    /// <summary>
    /// The constructor already loads the image, so the first OnAppearing skips loading it again.
    /// </summary>
    bool firstStartup = true;

    /// <summary>
    /// expense, imageList and imageElement are used only by the delete action, which is added only
    /// when isImageEditable is true. QuickImageDetails and _BrowseQuickImagePage must be set after
    /// construction for the right button to do anything.
    /// </summary>
    public ImagePage(Expense expense, string imagePath, ObservableCollection<ImageCellContent> imageList, ImageCellContent imageElement, bool isImageEditable, bool isQuickImageFile = false, bool isCreateMode = false)
    {
        // The shell navigation bar is hidden because pageTopBar supplies the back button and the
        // right action.
        Shell.SetNavBarIsVisible(this, false);

        this.isCreateMode = isCreateMode;

        this.isQuickImageFile = isQuickImageFile;

        bool isEditable = isImageEditable;
        fileThmFilePath = imagePath;

        pageTopBar = new DocumentPageTopBar(DalrodexResources.ImagePageTitle)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
        };

        pageTopBar.LeftButtonAction = async () =>
        {
            await this.Navigation.PopAsync(true);
        };

        if (isEditable)
        {
            // The right button is wired when any clause holds. Because the last clause is
            // isCreateMode == false, it is always wired outside create mode. In create mode it
            // needs open expenses, open mileage with attachments allowed, or settlement-only mode
            // switched off.
            if ((App.ExpensesFolder.AnyOpenMileage == true && DataStructure.AllowMileageAttachment == true) || App.ExpensesFolder.AnyOpenExpenses || DataStructure.OnlyUseSettlement == false || this.isCreateMode == false)
            {
                // Quick image in create mode shows the Add caption, quick image otherwise shows
                // Select, and a non-quick image gets empty text.
                pageTopBar.RightButtonActionText = this.isQuickImageFile == true ? this.isCreateMode == true ? DalrodexResources.HeaderAction_Add_Title : DalrodexResources.HeaderAction_Select_Title : string.Empty;

                pageTopBar.RightButtonAction = async () =>
                {
                    if (actionIsActive == true)
                    {
                        return;
                    }

                    actionIsActive = true;

                    // If either property is still null, the tap does nothing except reset the
                    // guard.
                    if (this._BrowseQuickImagePage != null && this.QuickImageDetails != null)
                    {
                        if (this.isCreateMode == true)
                        {
                            await this.AddNewDocument();
                        }
                        else if (await this._BrowseQuickImagePage.QuickImageMatchExpenseSelectionOk(this.QuickImageDetails) == true)
                        {
                            await this._BrowseQuickImagePage.SetQuickImage(this.QuickImageDetails, false, true);

                            // Removes every BrowseQuickImagePage from the stack. i moves on only
                            // when a page is kept, because a removal shifts later pages down.
                            // Example with [Main, Browse, Image]: l=0 keeps Main (i=1), l=1
                            // removes Browse, l=2 keeps Image. The loop runs j times, the stack
                            // size before any removal.
                            int i = 0;
                            int j = this.Navigation.NavigationStack.Count;
                            
                            for (int l = 0; l < j; l++)
                            {
                                var page = this.Navigation.NavigationStack[i];

                                if (page is BrowseQuickImagePage)
                                {
                                    this.Navigation.RemovePage(page);
                                }
                                else
                                {
                                    i++;
                                }
                            }

                            // After the browse pages are removed, popping this page returns to
                            // whatever page was below them.
                            await this.Navigation.PopAsync(true);
                        }
                    }

                    actionIsActive = false;
                };
            }
        }
        else
        {
            // A read-only image offers only sharing, of the file SetFilePath resolved.
            pageTopBar.RightButtonActionText = DalrodexResources.ImagePage_Share_Caption;
            pageTopBar.RightButtonAction = async () =>
            {
                var st = new ShareFileRequest
                {
                    Title = DalrodexResources.ImagePage_Share_Caption,
                    File = new ShareFile(filePath)
                };

                await Share.Default.RequestAsync(st);
            };
        }

        // Height leaves room for the action bar. Width is the full page width.
        double imageHeight = (App.PageHeight - HelperConstants.ActionBarHeight);
        double imageWidth = (App.PageWidth);

        imageBox = new Image
        {
            HeightRequest = imageHeight,
            WidthRequest = imageWidth
        };

        // Must run after imageBox exists, because SetFilePath assigns imageBox.Source.
        SetFilePath(imagePath);

        if (isEditable)
        {
            // The toolbar icon file name depends on the platform. Only editable images get this
            // action.
            ToolbarItem deleteImageToolbarItem = new ToolbarItem
            {
                Text = DalrodexResources.ToolbarButton_DeleteImage,
                IconImageSource = Microsoft.Maui.Controls.ImageSource.FromFile(Device.RuntimePlatform == Device.iOS ? "discard.png" : "ic_action_discard.png"),
                Order = ToolbarItemOrder.Primary,
            };

            deleteImageToolbarItem.Clicked += async (sender, args) =>
            {
                // Nothing changes unless the user answers yes.
                if (await DisplayAlert(DalrodexResources.ImagePageTitle, DalrodexResources.DeleteImage_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                {
                    deleteImage = true;

                    // Clears the displayed image before the expense drops its reference to the
                    // file.
                    this.imageBox.Source = new FileImageSource
                    {
                        File = ""
                    };

                    // Strips the extension from the first place its text occurs. Example:
                    // "/x/r1.jpg" gives index 5 and "/x/r1". If the index is 0 or -1 (no
                    // extension), the full path is used.
                    int eksensionIndex = this.filePath.IndexOf(Path.GetExtension(this.filePath));
                    string imagePath = eksensionIndex > 0 ? this.filePath.Remove(eksensionIndex) : this.filePath;

                    // ClearImage gets the path without its extension.
                    expense.ClearImage(imagePath);

                    // Steps run in order: remove the cell from the caller's collection, save the
                    // expense locally, then leave the page.
                    imageList.Remove(imageElement);

                    await expense.SaveLocalAsync();

                    await this.Navigation.PopAsync();
                }
            };

            this.ToolbarItems.Add(deleteImageToolbarItem);
        }

        // The top bar fills the strip from y = 0 to the bar height. The grid starts one unit below
        // the bar and takes the rest of the page height.
        var contentView = new AbsoluteLayout();

        this.pinchToZoom = new PinchToZoom
        {
            Content = this.imageBox
        };

        var grid = new Grid
        {
            Padding = new Thickness(20, 0, 20, 20),
            Children =
                {
                    this.pinchToZoom
                }
        };

        AbsoluteLayout.SetLayoutBounds(grid, new Rect(0, HelperConstants.DocumentPageTopBarHeight + 1, App.PageWidth, App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 1));

        AbsoluteLayout.SetLayoutBounds(pageTopBar, new Rect(0, 0, App.PageWidth, HelperConstants.DocumentPageTopBarHeight));

        contentView.Children.Add(this.pageTopBar);
        contentView.Children.Add(grid);

        Content = contentView;
    }

    #region Public properties

    /// <summary>
    /// Write-only. Setting false hides the right button whatever its role. Setting true does
    /// nothing, so a hidden button is never shown again through this property.
    /// </summary>
    public bool ShowShareButton
    {
        set
        {
            if (!value)
            {
                this.pageTopBar.RightButtonIsVisible = false;
            }
        }
    }

    /// <summary>
    /// Quick image being viewed. It is needed by both right button paths and by AddNewDocument.
    /// </summary>
    public QuickImageDescription QuickImageDetails { get; set; }

    /// <summary>
    /// Browse page that opened this one. It checks the quick image match and sets the quick image
    /// in select mode.
    /// </summary>
    public BrowseQuickImagePage _BrowseQuickImagePage { get; set; }

    public ThumpnailAttachment _ThumpnailAttachment { get; set; }
    #endregion

    #region Private methods

    /// <summary>
    /// This function is used when a document created from an incoming anonymous document (for e.g Quick Image) is supposed to be added either as 
    /// a new Expense or as part of an existing Expense
    /// </summary>
    async Task AddNewDocument()
    {
        // Only create mode builds a document. Otherwise the method returns without doing anything.
        if (this.isCreateMode == true)
        {
            // The local filename, built from UTC time down to milliseconds plus ".expense", names
            // the new Expense. It hides the field of the same name, which is still read as
            // this.filename for the handoff.
            DateTime tempFileName = DateTime.UtcNow;

            string fileExtension = ".expense";

            string filename = tempFileName.ToString("Exp_yyyyMMddHHmmssfff") + fileExtension;

            List<string> actionList = new List<string>();

            // The choices offered depend on settings. New expense and new mileage are left out in
            // settlement-only mode. Mileage also needs mileage enabled and attachments allowed.
            if (!DataStructure.OnlyUseSettlement)
            {
                actionList.Add(DalrodexResources.IncomingFile_AddToNewExpense_Caption);
            }

            if (DataStructure.MileageEnabled && DataStructure.AllowMileageAttachment && !DataStructure.OnlyUseSettlement)
            {
                actionList.Add(DalrodexResources.IncomingFile_AddToNewMileage_Caption);
            }

            string existingCaption = string.Empty;

            // The existing-document caption is worded for documents when mileage attachments are
            // allowed, and for expenses otherwise. It is kept in existingCaption so it can be
            // matched later.
            if (App.ExpensesFolder.AnyOpenExpenses || (DataStructure.MileageEnabled && DataStructure.AllowMileageAttachment && App.ExpensesFolder.AnyOpenMileage))
            {
                existingCaption = DataStructure.AllowMileageAttachment ? DalrodexResources.IncomingFile_AddToExistingDocument_Caption : DalrodexResources.IncomingFile_AddToExistingExpense_Caption;
                actionList.Add(existingCaption);
            }

            string docCaption;

            // With exactly one choice the user is not asked. With zero or several, an action sheet
            // is shown, and a cancelled sheet matches no branch, so docType stays -1.
            if (actionList.Count == 1)
            {
                docCaption = actionList[0];
            }
            else
            {
                docCaption = await DisplayActionSheet(DalrodexResources.HeaderAction_AddTo_Title, DalrodexResources.MileageSubmitAction_Cancel, null, actionList.ToArray());
            }

            // -1 means do nothing and 100 means open the existing-document picker. Any other value
            // is passed to the Expense constructor.
            int docType = -1;
            // A matching expense changes the confirmation prompt and is later highlighted on the
            // picker page.
            var matchingExpense = App.ExpensesFolder.FindExpenseFromQuickImageDescription(this.QuickImageDetails);

            if (docCaption == DalrodexResources.IncomingFile_AddToNewExpense_Caption)
            {
                // The checks run in order. The first one that fails shows its alert and leaves
                // docType at -1.
                if (DataStructure.PaymentTypesAllNotSelectable(2))
                {
                    await DisplayAlert(DalrodexResources.ImagePageTitle, DalrodexResources.PaymentType_AllNotSelectable_Err, DalrodexResources.Message_OK);
                }
                else if (DataStructure.ReadXmlMetadataFromService() == false && DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid) == false)
                {
                    await DisplayAlert(DalrodexResources.ImagePageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                }
                else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                {
                    string message = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                    await DisplayAlert(DalrodexResources.ImagePageTitle, message, DalrodexResources.Message_OK);
                }
                else
                {
                    List<string> confirmCaptionList = new List<string>
                    {
                        DalrodexResources.Action_CreateNewExpense_Title
                    };

                    // The prompt wording differs when the matching receipt is a history document.
                    string confirmDoc = matchingExpense != null && matchingExpense.IsHistoryDocument == true ? DalrodexResources.SharedImage_MatchingReceiptExistInHistory_Confirm : DalrodexResources.SharedImage_MatchingReceiptExist_Confirm;

                    if (App.ExpensesFolder.AnyOpenExpenses || (App.ExpensesFolder.AnyOpenMileage == true && DataStructure.AllowMileageAttachment == true))
                    {
                        confirmCaptionList.Add(DalrodexResources.Action_SelectExistingExpense_Title);
                    }

                    string confirmCaption;

                    // With no matching expense the user is not asked, and a new expense is
                    // created.
                    if (matchingExpense == null)
                    {
                        confirmCaption = DalrodexResources.Action_CreateNewExpense_Title;
                    }
                    else
                    {
                        confirmCaption = await DisplayActionSheet(confirmDoc, DalrodexResources.MessageConfirm_Cancel, null, confirmCaptionList.ToArray());
                    }

                    // The chosen caption maps to 2 (new expense), 100 (pick existing) or -1
                    // (cancelled).
                    if (confirmCaption == DalrodexResources.Action_CreateNewExpense_Title)
                    {
                        docType = 2;
                    }
                    else if (confirmCaption == DalrodexResources.Action_SelectExistingExpense_Title)
                    {
                        docType = 100;
                    }
                    else
                    {
                        docType = -1;
                    }
                }
            }
            else if (docCaption == DalrodexResources.IncomingFile_AddToNewMileage_Caption)
            {

                // Mileage runs the same metadata and duplicate-field checks but skips the payment
                // type check.
                if (DataStructure.ReadXmlMetadataFromService() == false && DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid) == false)
                {
                    await DisplayAlert(DalrodexResources.ImagePageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                }
                else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                {
                    string message = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                    await DisplayAlert(DalrodexResources.ImagePageTitle, message, DalrodexResources.Message_OK);
                }
                else
                {
                    docType = 1;
                }
            }
            else if (docCaption == existingCaption)
            {
                docType = 100;
            }

            // The file name and path go to the handler's static fields for the next step. The
            // picker page's back button clears them.
            if (docType == 100)
            {
                IncomingFileHandler.IncomingFilename = this.filename;
                IncomingFileHandler.IncomingFilepath = this.filePath;

                // The selection type is QuickImage for quick images and AddToExistingDocument
                // otherwise. It decides how the picker later calls SetIncomingFile.
                await Navigation.PushAsync(new IncomingFileSelectExistingExpense(this.isQuickImageFile == true ? DataStructure.DocumentSelectionType.QuickImage : DataStructure.DocumentSelectionType.AddToExistingDocument)
                {
                    ExpenseToHighlight = matchingExpense,
                    QuickImage = QuickImageDetails
                });
            }
            else if (docType != -1)
            {
                this.QuickImageDetails.ItemBackgroundColor = Colors.White;

                Expense newExpense = new Expense(filename, docType);

                string documentType = newExpense.IsExpense ? "Expense" : "Mileage";

                // Analytics records whether the new document is an expense or a mileage.
                Analytics.TrackEvent("DocumentReceipt", new Dictionary<string, string> {{"Added From", "SavedReceipts" }, { "DocumentType", documentType } });

                IncomingFileHandler.IncomingFilename = this.filename;
                IncomingFileHandler.IncomingFilepath = this.filePath;

                // SetIncomingFile runs only after the handler fields are set. An empty result
                // leaves the new expense with no attachment.
                string imageOrDocFilepath = await App.ExpensesFolder.SetIncomingFile(this.isQuickImageFile);

                if (!string.IsNullOrEmpty(imageOrDocFilepath))
                {
                    // Image files become an "OtherAttachment" image. Any other file is attached as
                    // a document.
                    if (DataStructure.IsImageFile(imageOrDocFilepath))
                    {
                        newExpense.SetImage(imageOrDocFilepath, "OtherAttachment", true, -1);
                    }
                    else
                    {
                        newExpense.SetDocument(imageOrDocFilepath);
                    }
                }

                // Defaults are loaded before single-choice lookups are filled in, and both happen
                // before DocumentPage opens with the new document.
                await newExpense.LoadDefaultValuesAsync();
                newExpense.InsertLookupValuesIfOnlyOne();

                await Navigation.PushAsync(new DocumentPage(newExpense, true)
                {
                    IsFromIncomingFile = true,
                    IncomingFilename = Path.GetFileName(this.filename)
                });
            }
        }
    }

    /// <summary>
    /// async void with no awaits, so it finishes before it returns. It tries each allowed extension
    /// in place of ".thm" (every occurrence) and loads the first file that exists. Example:
    /// "r1.thm" with [".jpg", ".png"] tries r1.jpg and then r1.png. If none exists, filePath keeps
    /// the last candidate and the image source is not changed.
    /// </summary>
    private async void SetFilePath(string imagePath)
    {
        foreach (string s in DataStructure.AllowedImageExtensionList)
        {
            this.filePath = imagePath.Replace(".thm", s);
            this.filename = Path.GetFileName(this.filePath);
            string quickImageFileName = Path.GetFileName(this.filePath);

            // Quick images are looked up in the delegate's quick image store. Other images are
            // looked up by file name only.
            if ((this.isQuickImageFile == true && FileHelper.ExistsQuickImage(quickImageFileName, DataStructure.DelegateForId) == true) ||
                (this.isQuickImageFile == false && FileHelper.ExistsAsync(quickImageFileName) == true))
            {
                this.imageBox.Source = ImageSource.FromFile(filePath);

                break;
            }
        }
    }
    #endregion

    #region Methods inherited from ContentPage

    /// <summary>
    /// Reloads the image when the page appears again, because OnDisappearing empties the source.
    /// </summary>
    protected override void OnAppearing()
    {
        if (!this.firstStartup)
        {
            this.SetFilePath(this.fileThmFilePath);
        }

        this.firstStartup = false;

        base.OnAppearing();
    }

    /// <summary>
    /// Clears the image source so the file is released while the page is hidden.
    /// </summary>
    protected override void OnDisappearing()
    {
        this.imageBox.Source = new FileImageSource
        {
            File = ""
        };
    }
    #endregion

    /// <summary>
    /// Deletion waits for garbage collection and passes only the file name. The returned task is
    /// not awaited.
    /// </summary>
    ~ImagePage()
    {
        if (this.deleteImage == true)
        {
            FileHelper.DeleteFileAsync(Path.GetFileName(this.filePath));
        }
    }
}

/// <summary>
/// Chooses the picture shown in an attachment cell from the file extension, compared
/// case-insensitively through ToLower. For ".thm" the thumbnail itself is shown and PDFDocumentPath
/// is empty. For other types a bundled icon is shown and the original path goes to PDFDocumentPath.
/// Example: "a.PDF" shows "pdf_doc_white.png".
/// </summary>
public class ImageCellContent
{
    public ImageCellContent(string imagePath)
    {
        if (System.IO.Path.GetExtension(imagePath).ToLower() == ".thm")
        {
            this.PDFDocumentPath = string.Empty;

            this.ImageCellPath = imagePath;
        }
        else if (System.IO.Path.GetExtension(imagePath).ToLower() == ".pdf")
        {
            this.ImageCellPath = "pdf_doc_white.png";
            this.PDFDocumentPath = imagePath;
        }
        else if (System.IO.Path.GetExtension(imagePath).ToLower() == ".doc")
        {
            this.ImageCellPath = "doc_doc_white.png";
            this.PDFDocumentPath = imagePath;
        }
        else if (System.IO.Path.GetExtension(imagePath).ToLower() == ".docx")
        {
            this.ImageCellPath = "doc_doc_white.png";
            this.PDFDocumentPath = imagePath;
        }
        else if (System.IO.Path.GetExtension(imagePath).ToLower() == ".xls")
        {
            this.ImageCellPath = "xls_doc_white.png";
            this.PDFDocumentPath = imagePath;
        }
        else if (System.IO.Path.GetExtension(imagePath).ToLower() == ".xlsx")
        {
            this.ImageCellPath = "xls_doc_white.png";
            this.PDFDocumentPath = imagePath;
        }
        else
        {
            // Every other extension, or none, gets the generic document icon.
            this.ImageCellPath = "other_doc.png";
            this.PDFDocumentPath = imagePath;
        }
    }

    public bool MarkForDelete { get; set; }

    public string ImageCellPath { get; set; }

    public string PDFDocumentPath { get; set; }
}

/// <summary>
/// Notifies listeners whenever DeleteImageCell is assigned, even when the new value equals the old
/// one.
/// </summary>
public class AttachmentHandler : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    ImageCellContent deleteImageCell;

    public ImageCellContent DeleteImageCell
    {
        get { return deleteImageCell; }
        set
        {
            deleteImageCell = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("DeleteImageCell"));
            }
        }
    }
}

/// <summary>
/// Picker page that lists open documents so an incoming file can be attached to the one the user
/// selects.
/// </summary>
class IncomingFileSelectExistingExpense : ContentPage
{
    #region Private fields

    DocumentPageTopBar pageTopBar;

    DocumentPageTemplate documentPageContent;
    ActionListPageBar actionListBar;
    OpenElementsList listView;
    /// <summary>
    /// Item source of the list view. UpdateSelectionList clears and refills it in place, so the
    /// binding stays valid.
    /// </summary>
    ObservableCollection<Expense> openExpenses = new ObservableCollection<Expense>();

    int lastOpenListview;

    /// <summary>
    /// Despite its name, holds the selection type. Only QuickImage makes SetIncomingFile get true
    /// and marks the file as not external.
    /// </summary>
    DataStructure.DocumentSelectionType isQuickImage;

    #endregion

    #region Constructors and destructors

    /// <summary>
    /// Order matters. Selections are reset, the top bar and list are built, the template wraps
    /// them, the list is filled, and then the template becomes the page content.
    /// </summary>
    public IncomingFileSelectExistingExpense(DataStructure.DocumentSelectionType isQuickImage)
    {
        this.isQuickImage = isQuickImage;

        this.lastOpenListview = ActiveMainView.ActivePage;

        // Clears earlier selections so that a stale selection cannot decide which document gets
        // the attachment.
        App.ExpensesFolder.ResetSelectedExpenseList();

        Shell.SetNavBarIsVisible(this, false);

        this.InitializeIncomingFileSelectExistingExpense();
        this.CreateIncomingFileSelectExistingExpense();

        // API version 1 lists drafts. Otherwise the team expenses view is listed.
        if (DataStructure.IsApiVersion1)
        {
            this.UpdateSelectionList((int)ActiveMainView.Draft);
        }
        else
        {
            this.UpdateSelectionList((int)ActiveMainView.TeamExpenses);
        }

        Content = this.documentPageContent;
    }

    /// <summary>
    /// Initializes the page for selecting an existing document and its content
    /// </summary>
    void InitializeIncomingFileSelectExistingExpense()
    {
        this.actionListBar = new ActionListPageBar(false)
        {
            ForIncomingFile = true
        };

        this.listView = new OpenElementsList(this, true, false)
        {
            _IncomingFileSelectedPage = this
        };

        this.listView.DocumentListView.ItemsSource = this.openExpenses;

        this.BackgroundColor = Colors.White;

        this.pageTopBar = new DocumentPageTopBar(DalrodexResources.SelectDocument_PageTitle)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
        };

        // Going back cancels the handoff by clearing the file name and path that ImagePage stored.
        this.pageTopBar.LeftButtonAction = async () =>
        {
            IncomingFileHandler.IncomingFilepath = string.Empty;
            IncomingFileHandler.IncomingFilename = string.Empty;

            await Navigation.PopAsync(true);
        };
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Copies the folder's selection state, looked up by file name, onto each listed document.
    /// </summary>
    public async Task UpdateSelection()
    {
        foreach (var exp in this.openExpenses)
        {
            exp.ExpenseSelected = App.ExpensesFolder.IsExpenseSelected(exp.Filename);
        }
    }

    /// <summary>
    /// Shows progress only while the attachment is being set.
    /// </summary>
    public async Task SetAttachment()
    {
        this.documentPageContent.IsProgressing = true;

        await this.SetAttachmentforExpense();
        
        this.documentPageContent.IsProgressing = false;
    }

    public async Task SetExpenseAttachment()
    {
        await this.SetAttachment();
    }

    /// <summary>
    /// Returns true unless the expense is a bank transaction, the quick image amount is not zero,
    /// and the date, amount or currency differ. In that case the user decides. Example: bank
    /// transaction, amount 25, currencies EUR and USD gives a prompt, and "No" returns false. A
    /// null expense or quick image returns true.
    /// </summary>
    public async Task<bool> QuickImageAndExpenseMatch(Expense expense)
    {
        bool b = true;

        if (expense != null && this.QuickImage != null)
        {
            double expenseAmount = DataStructure.GetDoubleValueFromString(expense.Amount);
            double qiAmount = this.QuickImage.Amount;

            string expenseCurrencyCode = expense.CurrencyCode;
            string qiCurrencyCode = this.QuickImage.Currency;

            if (expense.BankTransaction == true && qiAmount != 0)
            {
                if (App.ExpensesFolder.ExpenseDateMatchQuickImageDate(expense, this.QuickImage) == false ||
                 App.ExpensesFolder.ExpenseAmountMatchQuickImageAmount(expense, this.QuickImage) == false ||
                 expenseCurrencyCode != qiCurrencyCode)
                {
                    b = await DisplayAlert(DalrodexResources.ImagePageTitle, DalrodexResources.SharedImage_SelectionDoNotMatch_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                }
            }
        }

        return b;
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Searches reminderList, not the displayed list. If several documents are selected, the last
    /// one in list order gets the attachment. If none is selected, nothing happens.
    /// </summary>
    async Task SetAttachmentforExpense()
    {
        // The expense to attach to is the one with field ExpenseSelected set to true
        Expense expenseForAttachment = null;

        foreach (var expense in App.ExpensesFolder.reminderList)
        {
            if (expense.IsExpense || (DataStructure.AllowMileageAttachment == true && expense.IsMileage))
            {
                if (App.ExpensesFolder.IsExpenseSelected(expense.Filename))
                {
                    expenseForAttachment = expense;
                }
            }
        }

        if (expenseForAttachment != null)
        {
            // An empty path means no file was produced, so the selection and the page stay as they
            // are.
            string imageFilePath = await App.ExpensesFolder.SetIncomingFile(this.isQuickImage == DataStructure.DocumentSelectionType.QuickImage);

            if (!string.IsNullOrEmpty(imageFilePath))
            {
                // The selection flag is cleared before DocumentPage opens for the existing
                // document, which is not marked as new.
                expenseForAttachment.ExpenseSelected = false;

                if (DataStructure.IsImageFile(imageFilePath))
                {
                    expenseForAttachment.SetImage(imageFilePath, "OtherAttachment", true, -1);
                }
                else
                {
                    expenseForAttachment.SetDocument(imageFilePath);
                }

                await Navigation.PushAsync(new DocumentPage(expenseForAttachment, false)
                {
                    IsFromIncomingFile = true,
                    IncomingFilename = Path.GetFileName(imageFilePath),
                    IncomingFileFromExternal = !(this.isQuickImage == DataStructure.DocumentSelectionType.QuickImage)
                },
                true);
            }
        }
    }

    /// <summary>
    /// Creates the page layout
    /// </summary>
    void CreateIncomingFileSelectExistingExpense()
    {
        // Needs pageTopBar and listView, so InitializeIncomingFileSelectExistingExpense must run
        // first.
        this.documentPageContent = new DocumentPageTemplate(
            this.pageTopBar,
            this.listView,
            false,
            true);
    }

    /// <summary>
    /// Draft lists expenses, plus mileages when attachments are allowed. TeamExpenses lists
    /// settlements first, counts their members, then adds expenses and mileages outside any
    /// settlement. TeamSubmitted lists settlements only. Any other value leaves the list empty.
    /// Contains stops the same document being added twice.
    /// </summary>
    async void UpdateSelectionList(int documentToRead)
    {
        this.openExpenses.Clear();

        switch (documentToRead)
        {
            case (int)ActiveMainView.Draft:
                foreach (Expense expense in App.ExpensesFolder.draftList)
                {
                    if (expense.IsExpense || (DataStructure.AllowMileageAttachment && expense.IsMileage))
                    {
                        expense.cellIsHighlighted = false;
                        openExpenses.Add(expense);
                    }
                }
                break;
            case (int)ActiveMainView.TeamExpenses:
                foreach (Expense expense in App.ExpensesFolder.reminderList)
                {
                    if (expense.IsSettlement == true)
                    {
                        expense.cellIsHighlighted = false;

                        if (openExpenses.Contains(expense) == false)
                        {
                            openExpenses.Add(expense);
                        }
                    }
                }
                
                // Counting runs while the list holds only settlements, which are the keys it
                // needs. It has no await, so it completes before this call returns.
                this.UpdateNoOfDocumentsForSettlement();

                foreach (Expense expense in App.ExpensesFolder.reminderList)
                {
                    if (expense.IsExpense || (DataStructure.AllowMileageAttachment == true && expense.IsMileage))
                    {
                        if (expense.BelongsToSettlement == false)
                        {
                            expense.cellIsHighlighted = false;

                            if (openExpenses.Contains(expense) == false)
                            {
                                openExpenses.Add(expense);
                            }
                        }
                    }
                }                
                break;
            case (int)ActiveMainView.TeamSubmitted:
                foreach (Expense expense in App.ExpensesFolder.reminderList)
                {
                    if (expense.IsSettlement == true)
                    {
                        expense.cellIsHighlighted = false;

                        if (openExpenses.Contains(expense) == false)
                        {
                            openExpenses.Add(expense);
                        }
                    }
                }

                this.UpdateNoOfDocumentsForSettlement();
                break;
        }

        // Selection flags are synced after the list is rebuilt.
        UpdateSelection();
    }

    #endregion

    /// <summary>
    /// The first pass keys a dictionary by each listed settlement's id. The second pass counts
    /// non-settlement documents in reminderList by settlement. The third pass writes the counts
    /// back. Example: two expenses and one mileage in settlement S give S 2 expenses and 1 mileage.
    /// Any exception, such as a repeated settlement id in Add, ends the method with no message.
    /// </summary>
    public async Task UpdateNoOfDocumentsForSettlement()
    {
        try
        {
            var dicSettlement = new Dictionary<Guid, int[]>();        // int[] ind array, index 0: no of mileages, index 1: no of expenses 

            // Create dictionary for number of expenses and miles belonging to the settlements in the display list
            foreach (var expense in this.openExpenses)
            {
                if (expense.IsSettlement == true)
                {
                    dicSettlement.Add(expense.ExpenseId, new int[2]);
                }
            }

            // Loop through all the expenses/miles that can be selected for the settlement and find those that are in a settlement
            foreach (var expense in App.ExpensesFolder.reminderList)
            {
                if (expense.IsSettlement == false)

                {

                    Guid settlementGuid = expense.GetSettlementGuid();

                    // Documents outside any settlement, or in a settlement not on screen, are not
                    // counted.
                    if (settlementGuid != Guid.Empty && dicSettlement.ContainsKey(settlementGuid))
                    {
                        // We have found it

                        if (expense.IsExpense == true)
                        {
                            int[] recordCount = dicSettlement[settlementGuid];
                            recordCount[1]++;
                            dicSettlement[settlementGuid] = recordCount;
                        }
                        else if (expense.IsMileage == true)
                        {
                            int[] recordCount = dicSettlement[settlementGuid];
                            recordCount[0]++;
                            dicSettlement[settlementGuid] = recordCount;
                        }
                    }
                }
            }

            // Update the number of miles and expenses for the settlements in the visible list
            foreach (var expense in this.openExpenses)
            {
                if (expense.IsSettlement)
                {
                    Guid expenseGuid = expense.ExpenseId;

                    if (expenseGuid != Guid.Empty && dicSettlement.ContainsKey(expenseGuid))
                    {
                        // We have found it
                        int[] recordCount = dicSettlement[expenseGuid];
                        expense.NoOfExpensesBelongingToSettlement = recordCount[1];
                        expense.NoOfMileagesBelongingToSettlement = recordCount[0];
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Highlights the expense whose id matches, and also the listed settlement whose id equals that
    /// expense's non-empty SettlementGuid.
    /// </summary>
    private void SetHighlightingExpense()
    {
        if (this.ExpenseToHighlight != null)
        {
            foreach (Expense expense in this.openExpenses)
            {
                if (expense.ExpenseId == this.ExpenseToHighlight.ExpenseId ||
                    (expense.IsSettlement == true && this.ExpenseToHighlight.SettlementGuid == expense.ExpenseId && this.ExpenseToHighlight.SettlementGuid != Guid.Empty))
                {
                    expense.cellIsHighlighted = true;
                    expense.BackgroundCellColor = Colors.White;
                }
            }
        }
    }

    public QuickImageDescription QuickImage { get; set; }
    public Expense ExpenseToHighlight { get; set; }

    #region Methods inherited from ContentPage

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Runs on appearing because ExpenseToHighlight is set in the object initializer after the
        // constructor has already filled the list.
        this.SetHighlightingExpense();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }
    #endregion
}
