/*
 * Shows a white row on a document page that displays the settlement assigned to the expense. The
 * caption is large when the row is empty and small, moved up above the value, once a settlement is
 * shown. When settlements are mandatory and none is assigned, a mark appears beside the caption.
 * Tapping the row builds a lookup list and pushes a SettlementSearchPage, which receives this
 * control. SetControlValue and UpdateField then re-lay out the caption, value and mark from the
 * chosen settlement or from the current label text. Selecting a settlement also switches the
 * document page's submit control off, and clearing it switches the control back on.
 */
using ZennoRa.Pages;
using System;
using System.Collections.Generic;
using Colors = Microsoft.Maui.Graphics.Colors;
using ZennoRa.Resx;
using Point = Microsoft.Maui.Graphics.Point;
using Debug = System.Diagnostics.Debug;
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Grid = Microsoft.Maui.Controls.Grid;
using Image = Microsoft.Maui.Controls.Image;

namespace ZennoRa.Custom_Controls;

public class SettlementSelectControl : AbsoluteLayout
{
    #region Construct the Control

    TapGestureRecognizer focusFieldRecognizer;
    DocumentPage documentPage;
    LabelDocumentCaption elementcaptionLabel;
    LabelDocumenValue elementValueLabel;
    AbsoluteLayout elementStack;
    StackLayout captionStack;
    string elementCaption;
    string elementValue;
    Image checkmarkImage;
    Image mandatoryMarkImage;
    private bool isAssigned;
    double valueStackXCoordinate;

    public SettlementSelectControl(DocumentPage documentPage, string value)
    {
        // This is the shared x offset for the caption and value stack in most layouts.
        valueStackXCoordinate = 33;

        this.documentPage = documentPage;

        elementCaption = String.IsNullOrEmpty(value) ? DalrodexResources.Settlement_AddToSettlement_FieldCaption : DalrodexResources.ExpenseState_Settlement;
        elementValue = value;

        // This runs before any views exist, which is why the IsAssigned setter checks
        // checkmarkImage for null.
        IsAssigned = !string.IsNullOrEmpty(elementValue);

        InitializeSettlementSelectControl();
        CreateSettlementSelectControl();
        CreateCheckmark();
        UpdateMandatoryMark(IsAssigned);

        // When the page does not allow edits, the row is disabled, and that state is also passed
        // to the search page as AllowEdit.
        IsEnabled = this.documentPage.AllowEdit;
    }

    public bool IsAssigned
    {
        get
        {
            return isAssigned;
        }
        private set
        {
            isAssigned = value;

            if (checkmarkImage != null)
                checkmarkImage.Source = ImageSource.FromFile("arrowright_lightblue.png");
        }
    }

    /// <summary>
    /// Handles three cases. Guid.Empty clears the row. A guid whose description lookup returns
    /// empty is treated the same as unassigned. Otherwise the description is shown, the page is
    /// flagged for settlement range validation, and the submit control is hidden. In the two
    /// cleared paths the stack is placed at x 20, not at valueStackXCoordinate.
    /// </summary>
    public void SetControlValue(Guid settlementGuid)
    {
        if (settlementGuid == Guid.Empty)
        {
            IsAssigned = false;
            elementcaptionLabel.CaptionSize = "Large";
            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 15, 100, 15));
            elementValueLabel.Text = String.Empty;

            documentPage.SetSubmitControlVisibility(true);
        }
        else
        {
            var settlementDescription = DataStructure.GetSettlementDescription(settlementGuid);

            elementValueLabel.Text = settlementDescription;

            if (String.IsNullOrEmpty(settlementDescription))
            {
                documentPage.SetSubmitControlVisibility(true);
                IsAssigned = false;
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 15, 100, 15));
            }
            else
            {
                documentPage.SettlementRangeNeedValidation = true;
                documentPage.SetSubmitControlVisibility(false);
                IsAssigned = true;
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 5, 100, 35));
            }
        }

        // The caption is chosen again from the text actually shown, so a failed lookup also falls
        // back to the add-to-settlement caption.
        elementCaption = String.IsNullOrEmpty(elementValueLabel.Text) ? DalrodexResources.Settlement_AddToSettlement_FieldCaption : DalrodexResources.ExpenseState_Settlement;
        elementcaptionLabel.Text = elementCaption;
    }

    private Expense DocumentExpense { get { return documentPage.DocumentExpense; } }

    private void InitializeSettlementSelectControl()
    {
        HeightRequest = HelperConstants.DocumentElementHeight;
        BackgroundColor = Colors.White;

        elementStack = new AbsoluteLayout();

        elementcaptionLabel = new LabelDocumentCaption(elementCaption);
        elementcaptionLabel.LabelHeight = 30;
        // Starts small when a value already exists. CreateSettlementSelectControl sets the same
        // size again when it lays out the stack.
        elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

        elementValueLabel = new LabelDocumenValue(elementValue, false);
        // Leaves 50 units of the page width for the left offset and the arrow on the right.
        elementValueLabel.WidthRequest = App.PageWidth - 50;
        elementValueLabel.HeightRequest = 25;

        checkmarkImage = new Image
        {
            Source = ImageSource.FromFile("arrowright_lightblue.png"),
            WidthRequest = 25,
            HeightRequest = 25,
            Scale = 0.9
        };

        mandatoryMarkImage = new Image
        {
            Source = ImageSource.FromFile("mandatorymark.png"),
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Opacity = 0.7
        };

        captionStack = new StackLayout
        {
            Spacing = 0,
            Orientation = StackOrientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 25
        };
    }

    private void CreateSettlementSelectControl()
    {
        captionStack.Children.Add(elementcaptionLabel);
        captionStack.Children.Add(mandatoryMarkImage);

        AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        elementStack.Children.Add(elementValueLabel);
        elementStack.Children.Add(captionStack);

        if (IsAssigned)
        {
            elementcaptionLabel.CaptionSize = "Small";
            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(elementStack);
        }
        else
        {
            elementcaptionLabel.CaptionSize = "Large";
            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(elementStack);
        }

        DalrodexUnderline underline = new(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
        // The underline is placed one unit above the bottom edge. This depends on HeightRequest
        // already being set during initialization.
        AbsoluteLayout.SetLayoutBounds(underline, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        Children.Add(underline);

        SetupTabGesture(new Action(() => 
        { 
            TabGestureActivateControl(false, false);
        }));
    }

    /// <summary>
    /// Each row in the list holds three strings, and the search page receives the list. Unless a
    /// selection is forced, a first row for "none" with Guid.Empty is added, so a forced selection
    /// cannot pick none. Only the first three entries of each lookup item are copied. With a forced
    /// selection and no lookup values, the list is empty and nothing happens.
    /// </summary>
    private void TabGestureActivateControl(bool forceMessage = false, bool forceSelection = false)
    {
        List<string[]> selectionList = new();

        if (!forceSelection)
        {
            selectionList.Add(
                new string[]
                {
                    String.Empty,
                    DalrodexResources.NoneValue,
                    Guid.Empty.ToString()
                });
        }

        foreach (var item in DataStructure.GetSettlementLookupValues())
        {
            selectionList.Add(new string[] { item[0], item[1], item[2]});
        }

        if (selectionList.Count > 0)
        {
            // The caption shrinks and the stack moves up before navigation, ready for a value to
            // be shown on return.
            elementcaptionLabel.CaptionSize = "Small";
            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 35));

            Navigation.PushAsync(new SettlementSearchPage(selectionList, DocumentExpense, DalrodexResources.PageTitle_Settlement, forceMessage)
            {
                _SettlementSelectControl = this,
                ForceSelcetionMode = forceSelection,
                AllowEdit = IsEnabled
            });
        }
    }

    /// <summary>
    /// This is the public entry used from outside. It always passes forceMessage as true, unlike a
    /// tap, which passes false for both flags.
    /// </summary>
    public void ActivateControl(bool forceSettlementSelection = false)
    {
        TabGestureActivateControl(true, forceSettlementSelection);
    }

    private void UpdateMandatoryMark(bool isAssigned)
    {
        if (mandatoryMarkImage != null)
        {
            // The mandatory mark shows only when all three hold: nothing is assigned, settlements
            // are required, and the page is editable. Otherwise a blank image is used, which keeps
            // the same space in the caption row.
            mandatoryMarkImage.Source = ImageSource.FromFile((!isAssigned) && DataStructure.OnlyUseSettlement && documentPage.AllowEdit
                ? "mandatorymark.png" : "mandatorymarkblank.png");
        }
    }

    /// <summary>
    /// Re-lays out the row from whatever text the value label currently shows. When a value is
    /// present the position depends on the platform: iOS uses y 10 and height 15, Android uses y 5
    /// and height 35, and other platforms use x 16.
    /// </summary>
    public void UpdateField()
    {
        if (String.IsNullOrEmpty(elementValueLabel.Text))
        {
            IsAssigned = false;
            elementcaptionLabel.CaptionSize = "Large";

            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, 100, 15));
        }
        else
        {
            IsAssigned = true;
            elementcaptionLabel.CaptionSize = "Small";

            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, 100, 15));
                    break;
                case "Android":
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 35));
                    break;
                default:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 10, 100, 15));
                    break;
            }
        }

        UpdateMandatoryMark(IsAssigned);
    }

    private void ClearTabGesture()
    {
        if (GestureRecognizers.Any())
            GestureRecognizers.Clear();
    }

    private void SetupTabGesture(Action action, bool isAmountField = false)
    {
        // Existing recognizers are removed first, so calling this again replaces the tap action
        // instead of adding a second one.
        ClearTabGesture();

        focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

        focusFieldRecognizer.Command = new Command(action);
        GestureRecognizers.Add(focusFieldRecognizer);
    }

    private void CreateCheckmark()
    {
        // The arrow is placed 45 units in from the right edge of the page, centred on the 15-unit
        // vertical offset used by the unassigned caption.
        AbsoluteLayout.SetLayoutBounds(checkmarkImage, new Rect(App.PageWidth - 45, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(checkmarkImage);
    }

    #endregion
}
