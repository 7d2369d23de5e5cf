/*
 * Shows a tappable blue bar on a document page that counts the expense, mileage and per-diem
 * documents linked to the page's expense, and opens a settlement list when tapped. The constructor
 * first builds the caption label and arrow image, sets the bar's height and colour, fills in the
 * caption and wires the tap, and only then places the two views. UpdateControlLabel is public so
 * callers can refresh the counts later. It always ends by calling ToggleControlVisibility, which
 * animates the bar's height open or shut depending on whether any documents are linked.
 */
using ZennoRa.Pages;
using Microsoft.Maui.Controls.Xaml;
using ZennoRa.Resx;
using Microsoft.Maui.Graphics;
using Application = Microsoft.Maui.Controls.Application;
using Colors = Microsoft.Maui.Graphics.Colors;
using Point = Microsoft.Maui.Graphics.Point;

namespace ZennoRa.Custom_Controls;

public class SettlementElementsControl : AbsoluteLayout
{
    #region Construct the Attchments Control element

    TapGestureRecognizer clickFieldRecognizer;
    LabelDocumentCaption controlLabel;
    DocumentPage documentPage;
    Image assistImage;
    Label settlementDocumentsLabel;

    /// <summary>
    /// Both setup calls need documentPage, because UpdateControlLabel reads the expense through it.
    /// Initialization must come before CreateSettlementsControl, which positions views that are
    /// only created during initialization.
    /// </summary>
    public SettlementElementsControl(DocumentPage documentPage)
    {
        this.documentPage = documentPage;

        InitializeAttachmentsControl();
        CreateSettlementsControl();

        App.ExpensesFolder.expenseInfoPart.PropertyChanged += (sender, args) =>
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (args.PropertyName == "MetadataIsLoading")
                    return;
            });
        };
    }

    private void InitializeAttachmentsControl()
    {
        assistImage = new Image
        {
            HeightRequest = 15,
            WidthRequest = 15,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 0, 0, 0),
            Source = ImageSource.FromFile("arrowright_lightblue.png"),
        };

        settlementDocumentsLabel = new Label();

        HeightRequest = HelperConstants.DocumentElementHeight;
        BackgroundColor = HelperConstants.ColorForegroundBlue;

        controlLabel = new LabelDocumentCaption(DalrodexResources.OpenList_Documents)
        {
            CaptionSize = "Large",
            LabelHeight = 60,
            TextColor = Colors.White,
        };

        // This runs after controlLabel is created, because UpdateControlLabel writes to it and may
        // already collapse the bar when there are no documents.
        UpdateControlLabel();

        SetupTabGesture();
    }

    private void CreateSettlementsControl()
    {
        AbsoluteLayout.SetLayoutBounds(controlLabel, new Rect(20, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The arrow sits 40 units in from the right edge of the page and 23 down from the top of
        // the bar.
        AbsoluteLayout.SetLayoutBounds(assistImage, new Rect(App.PageWidth - 40, 23, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        Children.Add(controlLabel);
        Children.Add(assistImage);
    }

    /// <summary>
    /// Gets all three counts in one call, then picks the most specific format string. The three-way
    /// combination is checked first, then the pairs, then single types in the order per diem,
    /// expense, mileage. For example, 2 expenses, 0 mileages and 1 per diem uses the
    /// expense-and-per-diem text with arguments (2, 1). If all counts are zero, the caption is left
    /// empty and the bar collapses.
    /// </summary>
    public void UpdateControlLabel()
    {
        int expenseCount = 0;
        int mileageCount = 0;
        int perDiemCount = 0;
        string caption = String.Empty;

        App.ExpensesFolder.NoOfSettlementDocuments(DocumentExpense.ExpenseId, DocumentExpense.ExpenseStatus, out expenseCount, out mileageCount, out perDiemCount);

        string settlementMessageBoxText = String.Empty;

        if (expenseCount != 0 && mileageCount != 0 && perDiemCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_ExpenseAndMileageAndPerDiem_FieldString, 
                expenseCount, mileageCount, perDiemCount);
        }
        else if (expenseCount != 0 && mileageCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_ExpensesAndMileages_FieldString, 
                expenseCount, mileageCount);
        }
        else if (expenseCount != 0 && perDiemCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_ExpenseAndPerDiem_FieldString,
                expenseCount, perDiemCount);
        }
        else if (mileageCount != 0 && perDiemCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_MileageAndPerDiem_FieldString,  
                mileageCount, perDiemCount);
        }
        else if (perDiemCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_PerDiems_FieldString, perDiemCount);
        }
        else if (expenseCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_Expenses_FieldString, expenseCount);
        }
        else if (mileageCount != 0)
        {
            settlementMessageBoxText = String.Format(DalrodexResources.Settlement_Mileages_FieldString, mileageCount);
        }

        controlLabel.Text = settlementMessageBoxText;

        bool documentsAssigned = expenseCount > 0 || mileageCount > 0 || perDiemCount > 0;

        ToggleControlVisibility(documentsAssigned);
    }

    /// <summary>
    /// Acts only when the requested state differs from the current one, so repeated calls with the
    /// same value do nothing. Each animation runs for 300 ms and updates every 16 ms.
    /// </summary>
    public async void ToggleControlVisibility(bool isVisible)
    {
        if (!IsVisible && isVisible)
        {
            // The bar is made visible before the height grows from 0, so the expansion can be
            // seen.
            IsVisible = true;

            var animation = new Animation(d => HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear);
            animation.Commit(this, "ExpandElement", 16, 300);
        }

        else if (IsVisible && !isVisible)
        {
            var animation = new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear);
            animation.Commit(this, "CollapseElement", 16, 300);

            // The wait of 350 ms is longer than the 300 ms collapse, so the bar is hidden only
            // after its height has reached 0.
            await Task.Delay(350);
            IsVisible = false;
        }
    }

    private void SetupTabGesture()
    {
        clickFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

        clickFieldRecognizer.Command = new Command(async () =>
        {
            // The list page gets the expense's description, the expense itself, and the page's
            // incoming-file and edit flags. It is also given the owning page.
            await Navigation.PushAsync(new SettlementListPage(this.SettlementDescription, documentPage.DocumentExpense, documentPage.IsFromIncomingFile, documentPage.AllowEdit)
            {
                _DocumentPage = documentPage,
            });
        });

        GestureRecognizers.Add(clickFieldRecognizer);
    }

    private Expense DocumentExpense { get { return documentPage.DocumentExpense; } }

    private string SettlementDescription { get { return DocumentExpense.Description; } }

    #endregion
}
