/*
 * Builds one row of a list as a fixed-height white cell. Its labels are bound by property name to
 * the row's binding context and show a date and description, an optional destinations column, and
 * a right-hand amount column with pending and currency lines. The constructor first creates and
 * binds every label and computes the column widths. It then arranges those labels into stacks
 * inside a three-column grid and sets the absolute layout holding the grid and a bottom separator
 * as the cell's view. Widths derive from App.PageWidth when the cell is constructed, so a later
 * width change does not resize existing cells.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages
{
    public class DetailElement :ViewCell
    {
        Label pendingLabel;
        Label valueLabel;
        Label valueUnitLabel;
        Label valueLcyLabel;
        Label valueLcyUnitLabel;

        Label dateLabel;
        Label labelDescription;
        Label labelDestinationHeader;
        Label labelDestinations;
        /// <summary>
        /// Column widths in device-independent units; gridWidthValue is assigned only in
        /// InitializeDetailElement and then reused by CreateDetailElement for the third column and
        /// for the amount label widths.
        /// </summary>
        double gridWidthValue = 0.0;
        double gridWidthInfo = 0.0;
        double gridWidthDetailDay = 0.0;
        StackLayout amountStack;
        StackLayout amountLcyStack;
        AbsoluteLayout expenseLayoutStack;
        public DetailElement()
        {
            // The order matters: CreateDetailElement adds the labels built here to its stacks and
            // reads gridWidthValue, which only this call sets.
            InitializeDetailElement();
            CreateDetailElement();
            // The absolute layout built by CreateDetailElement becomes the cell's visible content.
            View = expenseLayoutStack;
        }

        private void InitializeDetailElement()
        {
            double gridWidth = App.PageWidth - 25;
            gridWidthDetailDay = 100; // This should be of fixed size from unit to unit and not relative to the size of the device.
            double percValue = 0.5;
            gridWidthInfo = gridWidth * percValue;
            // The value column gets what is left after the fixed day column and the half-width
            // info column. With PageWidth 375, gridWidth is 350, info is 175 and value is 350 -
            // 175 - 100 = 75. At PageWidth 225 the value column is already 0.
            gridWidthValue = gridWidth - gridWidthInfo - gridWidthDetailDay;

            pendingLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontFamily = (Device.RuntimePlatform == "iOS") ? "Helvetica-Thin" : "",
                TextColor = DataStructure.CellDetailTextColor(),
                FontSize = 13,
                FontAttributes = FontAttributes.Italic,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = TextAlignment.End,
                WidthRequest = 70,
                Text = Resx.DalrodexResources.Pending_ListCaption
            };
            // Bindings name properties on the row's binding context; this label's text is a fixed
            // resource caption, and only its visibility follows PerDiemDetailIsPending.
            pendingLabel.SetBinding(Label.IsVisibleProperty, "PerDiemDetailIsPending");

            labelDescription = new Label
            {
                FontFamily = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
                TextColor = Colors.Black,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 14
            };
            labelDescription.SetBinding(Label.TextProperty, "ExpenseLineDescription");

            valueLcyLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = (gridWidthValue - 27),
                TextColor = Colors.Black,
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
                FontSize = 13
            };
            valueLcyLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline4");

            valueLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = (gridWidthValue - 27),
                TextColor = Colors.Black,
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalTextAlignment = TextAlignment.End,
                FontSize = 13
            };
            valueLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline2");

            valueUnitLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                TextColor = DataStructure.CellDetailTextColor(),
                FontSize = 11,
                LineBreakMode = LineBreakMode.NoWrap
            };
            valueUnitLabel.SetBinding(Label.TextProperty, "ValueUnitCaption");

            valueLcyUnitLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                TextColor = DataStructure.CellDetailTextColor(),
                FontSize = 11,
                LineBreakMode = LineBreakMode.NoWrap
            };
            // The two amount lines each pair a value with a unit caption: valueLabel with
            // ValueUnitCaption and valueLcyLabel with CurrentDefaultCurrencyCaption.
            valueLcyUnitLabel.SetBinding(Label.TextProperty, "CurrentDefaultCurrencyCaption");

            dateLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                FontFamily = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "",
                TextColor = DataStructure.CellDetailTextColor(),
                FontSize = 13
            };
            dateLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

            // Begin: Per diem multi-destination
            labelDestinationHeader = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                FontFamily = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
                TextColor = DataStructure.CellDetailTextColor(),
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Destination:"
            };

            labelDestinations = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                FontFamily = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
                TextColor = Colors.Black,
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap
            };
            labelDestinations.SetBinding(Label.TextProperty, "PerDiemDetailDestinations");
            // End: Per diem multi-destination
        }

        private void CreateDetailElement()
        {
            // Recomputes gridWidth and gridWidthInfo the same way as InitializeDetailElement, but
            // the third column uses the stored gridWidthValue instead of recomputing it.
            double gridWidth = App.PageWidth - 25;
            gridWidthDetailDay = 100; // This should be of fixed size from unit to unit and not relative to the size of the device.
            double percValue = 0.5;
            gridWidthInfo = gridWidth * percValue;
            // All three columns have absolute widths, so the row does not reflow with its content;
            // the grid's default single row holds every stack.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(gridWidthDetailDay, GridUnitType.Absolute) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(gridWidthInfo, GridUnitType.Absolute) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(gridWidthValue, GridUnitType.Absolute) });

            StackLayout layoutStack1, layoutStack2, layoutStack3, layoutStack4;

            layoutStack1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            layoutStack1.Children.Add(dateLabel);

            amountStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 2,
                Orientation = StackOrientation.Horizontal
            };
            amountStack.Children.Add(valueLabel);
            amountStack.Children.Add(valueUnitLabel);
            // IsVisibleProperty is declared on VisualElement, so the Label-qualified field also
            // binds this StackLayout's visibility; the whole amount line follows
            // PerDiemDetailHaveAmount.
            amountStack.SetBinding(Label.IsVisibleProperty, "PerDiemDetailHaveAmount");

            amountLcyStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 2,
                Orientation = StackOrientation.Horizontal
            };
            amountLcyStack.Children.Add(valueLcyLabel);
            amountLcyStack.Children.Add(valueLcyUnitLabel);
            amountLcyStack.SetBinding(Label.IsVisibleProperty, "PerDiemDetailHaveAmountLcy");

            // The 8-unit top and bottom margins plus a height of DocumentElementHeight - 16 make
            // each column stack span the full cell height.
            layoutStack2 = new StackLayout
            {
                Margin = new Thickness(0, 8, 0, 8),
                HeightRequest = HelperConstants.DocumentElementHeight - 16,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 4
            };
            layoutStack2.Children.Add(layoutStack1);
            layoutStack2.Children.Add(labelDescription);

            layoutStack3 = new StackLayout
            {
                Margin = new Thickness(0, 8, 0, 8),
                Orientation = StackOrientation.Vertical,
                HeightRequest = HelperConstants.DocumentElementHeight - 16,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 4
            };
            layoutStack3.Children.Add(pendingLabel);
            layoutStack3.Children.Add(amountStack);
            layoutStack3.Children.Add(amountLcyStack);

            // Unlike the other visibility rules, the destinations column reads
            // DataStructure.PerDiemDetailMultiDestinationAllowed once here instead of binding to
            // it, so cells built earlier keep the value they saw.
            layoutStack4 = new StackLayout
            {
                Margin = new Thickness(0, 8, 0, 8),
                HeightRequest = HelperConstants.DocumentElementHeight - 16,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 4,
                IsVisible = DataStructure.PerDiemDetailMultiDestinationAllowed
            };
            layoutStack4.Children.Add(labelDestinationHeader);
            layoutStack4.Children.Add(labelDestinations);

            // Column 0, the fixed 100-unit column, takes the date and description, column 1 the
            // destinations, and column 2 the pending flag and amounts. When the destinations stack
            // is hidden, column 1 keeps its absolute width and stays blank.
            grid.Add(layoutStack2, 0, 0);
            grid.Add(layoutStack4, 1, 0);
            grid.Add(layoutStack3, 2, 0);

            DalrodexUnderline dalrodexUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            expenseLayoutStack = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth,
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Colors.White
            };

            // The grid is inset 10 units from the left edge and sized by its own content.
            AbsoluteLayout.SetLayoutBounds(grid, new Rect(10, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            expenseLayoutStack.Children.Add(grid);
            // The separator is placed at DocumentElementHeight minus this offset: one unit above
            // the bottom edge on non-iOS platforms and exactly at the bottom edge on iOS.
            var heightOneDeviceDisplayPixel = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 0 : 1;
            AbsoluteLayout.SetLayoutBounds(dalrodexUnderline, new Rect(0, HelperConstants.DocumentElementHeight - heightOneDeviceDisplayPixel, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            expenseLayoutStack.Children.Add(dalrodexUnderline);
        }
    }
}
