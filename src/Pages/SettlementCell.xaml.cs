/*
 * Defines a list cell for settlements, created with a reference to the SettlementSearchPage. It
 * draws a row 60 high: an icon and a header label laid out side by side, placed in an
 * AbsoluteLayout with a separator line along the bottom, all wrapped in a white StackLayout that
 * becomes the cell's View. Label text and font attributes come from bindings on the cell's
 * BindingContext. When that context changes, the cell casts it to SettlementDescription and paints
 * the row with the selected colour if SettlementSelected is true.
 */
using Microsoft.Maui.Devices;
using ZennoRa.Custom_Controls;
using Rect = Microsoft.Maui.Graphics.Rect;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace ZennoRa.Pages
{
    public class SettlementCell : ViewCell
    {
        Label settlementHeaderLabel;

        Label settlementDescriptionLabel;

        AbsoluteLayout cellLayoutStack;

        StackLayout descriptionStack;

        StackLayout settlementStack;

        SettlementSearchPage settlementSearchPage;

        public SettlementCell(SettlementSearchPage settlementPage)
        {
            settlementSearchPage = settlementPage;

            // The 20 by 20 icon is centred inside a stack that is 25 wide and 60 high, with 10
            // padding above and 20 below.
            Image settlementImage = new Image() { Source = ("settlementicon_darkblue.png"), HeightRequest = 20, WidthRequest = 20, Aspect = Aspect.AspectFill, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };



            StackLayout settlementimageStackView = new StackLayout
            {
                Padding = new Thickness(0, 10, 0, 20),
                WidthRequest = 25,
                HeightRequest = 60,
                BackgroundColor = Colors.Transparent,
                Children = { settlementImage }
            };


            // Font size depends on the platform: 16 on iOS and 18 elsewhere. Tail truncation keeps
            // long text to one line, cut at the end.
            settlementHeaderLabel = new Label()
            {
                Margin = new Thickness(0,0,0,20),
                FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 16 : 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Colors.Black,
                HeightRequest = 40,
                VerticalTextAlignment = TextAlignment.Center
            };

            // The header label binds SettlementDetails for its text and FontHeader for its font
            // attributes, so FontHeader must yield a FontAttributes value.
            settlementHeaderLabel.SetBinding(Label.TextProperty, "SettlementDetails");
            settlementHeaderLabel.SetBinding(Label.FontAttributesProperty, "FontHeader");

            settlementDescriptionLabel = new Label()
            {
                FontFamily = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
                FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 12 : 14,
                TextColor = DataStructure.CellDetailTextColor()
            };

            // The description label binds SettlementHeader; the names are crossed relative to the
            // labels.
            settlementDescriptionLabel.SetBinding(Label.TextProperty, "SettlementHeader");

            Label lbl_historistatus_line = new Label() { TextColor = HelperConstants.ColorMainTextList, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Italic, FontSize = 13 };
            lbl_historistatus_line.SetBinding(Label.TextProperty, "HistoryStatusLine");
            // This label's visibility follows DocumentStatusIsVisible on the bound item.
            lbl_historistatus_line.SetBinding(Label.IsVisibleProperty, "DocumentStatusIsVisible");

            // The icon comes first and then the header, 4 apart, in a stack 60 high matching the
            // cell.
            descriptionStack = new StackLayout
            {
                Spacing = 4,
                HeightRequest = 60,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    settlementimageStackView, settlementHeaderLabel
                }
            };

            cellLayoutStack = new AbsoluteLayout()
            {
                HeightRequest = 60,
                WidthRequest = App.PageWidth,
                BackgroundColor = Colors.White
            };

            DalrodexUnderline bottomLine = new DalrodexUnderline(1, App.PageWidth,
                HelperConstants.ColorListSeperatorLine);

            // The icon and header group sits 20 in from the left and 10 down, at its natural size.
            AbsoluteLayout.SetLayoutBounds(descriptionStack,
                               new Rect(20, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The line's y comes from the layout's HeightRequest, so with 60 it sits at 59, on the
            // cell's last unit; changing the height above moves the line with it.
            AbsoluteLayout.SetLayoutBounds(bottomLine,
                              new Rect(0, cellLayoutStack.HeightRequest-1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            cellLayoutStack.Children.Add(descriptionStack);
            cellLayoutStack.Children.Add(bottomLine);

            settlementStack = new StackLayout()
            {
                Margin = new Thickness(0, 0, 0, 0),
                HeightRequest = 60,
                Spacing = 0,
                BackgroundColor = Colors.White,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Children =
                {
                    cellLayoutStack
                }
            };

            View = settlementStack;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The direct cast throws InvalidCastException if the context is another type; a null
            // context passes the cast and is skipped below.
            var settlementDescription = (SettlementDescription)BindingContext;

            if (settlementDescription != null)
            {
                // Both layers are tinted, because the inner AbsoluteLayout is painted white and
                // would otherwise cover the outer stack's colour.
                if (settlementDescription.SettlementSelected)
                {
                    settlementStack.BackgroundColor = HelperConstants.SelectedRowColor;
                    cellLayoutStack.BackgroundColor = HelperConstants.SelectedRowColor;
                }
            }
        }

    }
}
