/*
 * Shows a 300-wide popup with two rows, each a bold label beside a MainBarAction button. One row
 * is for selecting open documents and the other for creating from a template. The constructor
 * stores the actions and texts, then builds a transparent background frame and the labels, stacks
 * the rows, and immediately runs the expand animation. Expanding and collapsing scale the two
 * action buttons between 0.3 and 1 over 200 ms and toggle the popup's visibility.
 */
using ZennoRa;
using ZennoRa.Custom_Controls;
using System;
using Grid = Microsoft.Maui.Controls.Grid;
using Image = Microsoft.Maui.Controls.Image;
using Debug = System.Diagnostics.Debug;

namespace ZennoRa.Custom_Controls;

public class SettlementSelectionPopup : AbsoluteLayout
{
    #region Construct the Control

    MainBarAction selectOpenDocumentsAction;
    MainBarAction createFromTemplateAction;
    string selectOpenDocumentsActionText;
    string createFromTemplateActionText;
    Label selectOpenDocumentsActionLabel;
    Label createFromTemplateActionLabel;

    Frame backgroundBox;

    double boxWidth;
    double boxHeight;

    public SettlementSelectionPopup(MainBarAction openDocAction, string openDocActionText, MainBarAction createFromTemplateAction, string createFromTemplateActionText)
    {
        selectOpenDocumentsAction = openDocAction;
        this.createFromTemplateAction = createFromTemplateAction;
        this.selectOpenDocumentsActionText = openDocActionText;
        this.createFromTemplateActionText = createFromTemplateActionText;

        boxWidth = 300;
        // The box is 115 units tall on Android and 140 on other platforms. Both the frame and the
        // main stack use this height.
        boxHeight = Device.RuntimePlatform == "Android" ? 115 : 140;
        
        // Initialization must come first, because the popup layout adds the labels and background
        // frame that it creates.
        InitializeSettlementSelectionPopup();
        CreateSettlementSelectionPopup();
        
        // This is not awaited. The expand branch contains no await, so it finishes synchronously
        // inside the constructor.
        ExpandCollapseActionPopupWindow(true);
    }

    private void InitializeSettlementSelectionPopup()
    {
        WidthRequest = boxWidth;
        HeightRequest = boxHeight;

        CreateBackgroundBox();

        // The label width of 230 (boxWidth minus 70) leaves room in the row for the action button
        // and the 10-unit spacing.
        selectOpenDocumentsActionLabel = new Label
        {
            Text = selectOpenDocumentsActionText,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            WidthRequest = boxWidth - 70,
            HeightRequest = 45,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
        };

        createFromTemplateActionLabel = new Label
        {
            Text = createFromTemplateActionText,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            WidthRequest = boxWidth - 70,
            HeightRequest = 45,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
        };
    }

    private void CreateSettlementSelectionPopup()
    {
        #region Select open documents

        StackLayout selectOpenDocumentsLayout = new StackLayout
        {
            Padding = new Thickness(0, 5, 0, 0),
            Orientation = StackOrientation.Horizontal,
            HeightRequest = 60,
            Spacing = 10,
            Children =
                {
                    selectOpenDocumentsActionLabel,
                    selectOpenDocumentsAction
                }
        };

        var selectOpenDocumentsTapRecognizer = new TapGestureRecognizer()
        {
            Command = new Command(async () =>
            {
                selectOpenDocumentsAction.MainAction.Invoke();
            }),
            NumberOfTapsRequired = 1
        };
        #endregion

        #region Create from template
        StackLayout createFromTemplateLayout = new StackLayout
        {
            Padding = new Thickness(0, 5, 0, 5),
            Orientation = StackOrientation.Horizontal,
            HeightRequest = 60,
            Spacing = 10,
            Children =
                {
                    createFromTemplateActionLabel,
                    createFromTemplateAction
                }
        };

        var createFromTemplateTapRecognizer = new TapGestureRecognizer()
        {
            Command = new Command(async () =>
            {
                createFromTemplateAction.MainAction.Invoke();
            }),
            NumberOfTapsRequired = 1
        };
        #endregion

        
        StackLayout mainStackLayout = new StackLayout
        {
            Spacing = 5,
            WidthRequest = boxWidth,
            HeightRequest = boxHeight,
            Children =
            {
                selectOpenDocumentsLayout,
                createFromTemplateLayout
            }
        };

        // The background frame is added first, so it is drawn behind the row stack.
        Children.Add(backgroundBox);
        Children.Add(mainStackLayout);
    }

    /// <summary>
    /// When collapsing, the buttons shrink to 0.3 and the popup is hidden only after a 200 ms wait,
    /// which matches the animation length. When expanding, the scale is set to 0.3 before the popup
    /// becomes visible, so the first frame already shows the small buttons, which then grow to full
    /// size.
    /// </summary>
    public async Task ExpandCollapseActionPopupWindow(bool expand)
    {
        if (!expand)
        {
            selectOpenDocumentsAction.ScaleTo(.3, 200);
            createFromTemplateAction.ScaleTo(.3, 200);
            
            await Task.Delay(200);
            IsVisible = false;
        }
        else
        {
            selectOpenDocumentsAction.Scale = .3;
            createFromTemplateAction.Scale = .3;
            
            IsVisible = true;
            
            selectOpenDocumentsAction.ScaleTo(1, 200);
            createFromTemplateAction.ScaleTo(1, 200);
        }
    }

    private void CreateBackgroundBox()
    {
        // The frame is sized like the popup, and both its background and its border are
        // transparent.
        backgroundBox = new Frame
        {
            WidthRequest = boxWidth,
            HeightRequest = boxHeight,
            BackgroundColor = Colors.Transparent,
            BorderColor= Colors.Transparent
        };

        RadialGradientBrush gradient = new RadialGradientBrush()
        {
            Center = new Point(.8, .4),
            Radius = .3,
 
            GradientStops =
            {
                new GradientStop(Colors.LightGray, 0.1f),
                new GradientStop(Colors.Transparent, 1.0f),
            }
        };
    }   // end of CreateBackgroundBox()

    #endregion
}
