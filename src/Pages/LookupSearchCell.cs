/*
 * Builds one row of a lookup search list and switches its look from the bound SearchDescription
 * item. The constructor builds the layout: an optional icon, a two-line text block with a header
 * and details, and a favorite toggle. These sit in a horizontal stack inside an AbsoluteLayout
 * with an underline. Tapping the favorite area calls back into the owning LookupSearchPage. Once
 * the binding context is set, OnBindingContextChanged can replace the whole row with a thin
 * separator block, shrink long details text, or tint the current row.
 */
using ZennoRa.Custom_Controls;
using Microsoft.Maui.Devices;

namespace ZennoRa.Pages;

public class LookupSearchCell : LookupSearchCellView
{
    #region Private Fields
    private Label searchHeaderLabel;
    private Label searchDescriptionLabel;
    private Image favoriteImage;
    private Image lookupValueIcon;
    private StackLayout searchStack;
    private StackLayout descriptionStack;
    private StackLayout blockStack;
    private StackLayout favoriteImageStack;
    private AbsoluteLayout lookupLayout;
    private bool allowSetFavorite;
    /// <summary>
    /// Set only in the constructor; it decides whether the icon column is added and how wide the
    /// text column is.
    /// </summary>
    private readonly bool haveLookupIcon;
    #endregion Private Fields

    #region LookupSearchCell

    /// <summary>
    /// allowPinning only picks the initial favorite image; the searchPage reference is captured by
    /// the tap command and used for favorite toggling.
    /// </summary>
    public LookupSearchCell(string fieldName, string fieldFilter, LookupSearchPage searchPage, bool allowPinning, bool haveLookupIcon = false)
    {
        allowSetFavorite = allowPinning;
        this.haveLookupIcon = haveLookupIcon;
        // Width leaves room for the side columns: with PageWidth 400 it is 320 on iOS and 302
        // elsewhere. Header and details each take about half of DocumentElementHeight, less 14 and
        // 4 respectively.
        searchHeaderLabel = new Label
        {
            FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 16 : 18,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.End,
            TextColor = Colors.Black,
            WidthRequest = App.PageWidth - (DeviceInfo.Platform == DevicePlatform.iOS ? 80 : 98),
            HeightRequest = (HelperConstants.DocumentElementHeight - 14) / 2
        };
        searchHeaderLabel.SetBinding(Label.TextProperty, "SearchHeader");
        searchHeaderLabel.SetBinding(Label.FontAttributesProperty, "FontHeader");
        searchDescriptionLabel = new Label
        {
            FontFamily = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = DataStructure.CellDetailTextColor(),
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.Start,
            WidthRequest = App.PageWidth - (DeviceInfo.Platform == DevicePlatform.iOS ? 80 : 98),
            HeightRequest = (HelperConstants.DocumentElementHeight - 4) / 2
        };
        searchDescriptionLabel.SetBinding(Label.TextProperty, "SearchDetails");
        // The details line can be hidden per item through DescriptionIsVisible.
        searchDescriptionLabel.SetBinding(Label.IsVisibleProperty, "DescriptionIsVisible");
        favoriteImage = new Image
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 22,
            WidthRequest = 22,
            BackgroundColor = Colors.Transparent,
            Source = allowSetFavorite ?
                ImageSource.FromFile("favorite.png") :
                ImageSource.FromFile("empty.png")
        };
        // This binding to FavoriteImage sets the same Source property that the initializer above
        // assigns from allowSetFavorite.
        favoriteImage.SetBinding(Image.SourceProperty, "FavoriteImage");
        lookupValueIcon = new Image
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 22,
            WidthRequest = 22,
            Margin = new Thickness(0),
            BackgroundColor = Colors.Transparent,
        };
        lookupValueIcon.SetBinding(Image.SourceProperty, "LookupIconImage");

        favoriteImageStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Padding = new Thickness(0),
            IsVisible = true,
            HeightRequest = HelperConstants.DocumentElementHeight,
            WidthRequest = HelperConstants.DocumentElementHeight,
            Children = { favoriteImage }
        };
        // The favorite column is visible only while the item's IsEditMode binding allows it.
        favoriteImageStack.SetBinding(StackLayout.IsVisibleProperty, "IsEditMode");


        // The tap reads the current BindingContext at tap time, so a reused cell acts on whatever
        // item it is showing now.
        TapGestureRecognizer tapStackRefresh = new()
        {
            Command = new Command(async (o) =>
            {
                var contItem = (SearchDescription)BindingContext;
                // Rows whose header equals the resource NoneValue text never reach
                // FavoriteToggled.
                if (contItem != null && contItem.SearchHeader != Resx.DalrodexResources.NoneValue)
                {
                    searchPage.FavoriteToggled(contItem);
                }
            }),
            NumberOfTapsRequired = 1
        };
        favoriteImageStack.GestureRecognizers.Add(tapStackRefresh);
        var lookupValueIconStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Padding = new Thickness(0),
            IsVisible = true,
            HeightRequest = HelperConstants.DocumentElementHeight,
            WidthRequest = 30,
            Children = { lookupValueIcon }
        };
        // Subtracts the 30-unit icon column when present: PageWidth 400 gives 300 with an icon and
        // 330 without.
        descriptionStack = new StackLayout
        {
            Spacing = 3,
            Orientation = StackOrientation.Vertical,
            Padding = new Thickness(0, 7, 0, 8),
            HeightRequest = HelperConstants.DocumentElementHeight,
            WidthRequest = this.haveLookupIcon ? App.PageWidth - 70 - 30 : App.PageWidth - 70,
            Children = { searchHeaderLabel, searchDescriptionLabel }
        };

        // A 1-unit separator spanning the page width, drawn under the row.
        var searchUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
        searchStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HeightRequest = HelperConstants.DocumentElementHeight,
            Margin = new Thickness(0),
            Spacing = 0,
        };

        // The icon column goes first, so when present it sits left of the text.
        if (this.haveLookupIcon)
        {
            searchStack.Children.Add(lookupValueIconStack);
        }

        searchStack.Children.Add(descriptionStack);
        searchStack.Children.Add(favoriteImageStack);

        // Not placed in lookupLayout; it is used only as the replacement View for rows with an
        // empty header.
        blockStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.End,
            BackgroundColor = HelperConstants.ColorListSeperatorLine,
            Margin = new Thickness(0),
            HeightRequest = 6,
            Children = { new DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine) }
        };
        lookupLayout = new AbsoluteLayout
        {
            WidthRequest = App.PageWidth,
            HeightRequest = HelperConstants.DocumentElementHeight,
            BackgroundColor = Colors.White
        };
        // Indents the row content 10 units from the left edge.
        AbsoluteLayout.SetLayoutBounds(searchStack, new Rect(10, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // Places the underline at y = 59 inside lookupLayout.
        AbsoluteLayout.SetLayoutBounds(searchUnderline, new Rect(0, 59, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        lookupLayout.Children.Add(searchStack);
        lookupLayout.Children.Add(searchUnderline);
        // This is the cell's default view until OnBindingContextChanged swaps it.
        View = lookupLayout;
    }

    /// <summary>
    /// Runs the base handling first so BindingContext is current, then adjusts the view. None of
    /// these branches restores the defaults.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        var item = (SearchDescription)BindingContext;
        if (item != null)
        {
            // An empty or null header marks a separator entry: the cell shows blockStack and
            // Height becomes 5.
            if (String.IsNullOrEmpty(item.SearchHeader))
            {
                View = blockStack;
                Height = 5;
            }
            // Details longer than 60 characters, for example 75, drop from size 12 to 11.
            if (item.SearchDetails.Length > 60)
            {
                searchDescriptionLabel.FontSize = 11;
            }
            // Only the current item gets the selected row color on lookupLayout.
            if (item.IsCurrent)
            {
                lookupLayout.BackgroundColor = HelperConstants.SelectedRowColor;
            }
        }
    }
    #endregion LookupSearchCell
}
