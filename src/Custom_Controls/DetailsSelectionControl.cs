/*
 * Builds a tappable white row for a document page that shows an allocation or per diem caption, a
 * value line beneath it, a right-hand arrow or checkmark and a one-unit underline. The constructor
 * must run InitializeDetailsSelectionControl before CreateDetailsSelectionControl and
 * CreateCheckmark, because the latter two only place views the first one creates. IsAssigned is
 * the shared switch: it shows or hides the value label, swaps the checkmark image, and decides
 * whether the caption is small and raised or large and centred. UpdateField later rewrites caption
 * and value from the per diem detail list, and PerDiemDetailAction attaches the tap handler.
 */
using Microsoft.Maui.Controls;
using System;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using ZennoRa.Pages;

namespace ZennoRa.Custom_Controls
{
    public class DetailsSelectionControl : AbsoluteLayout
    {
        #region variables for controls

        TapGestureRecognizer focusFieldRecognizer;
        DocumentPage documentPage;
        LabelDocumentCaption elementcaptionLabel;
        LabelDocumenValue elementValueLabel;
        AbsoluteLayout elementStack;
        Image checkmarkImage;
        StackLayout captionStack;

        string elementCaption;
        string elementValue;
        Expense DocumentExpense { get { return documentPage.DocumentExpense; } }

        /// <summary>
        /// Backing field for IsAssigned; the property setter is the only place that also updates
        /// the value label and checkmark.
        /// </summary>
        bool isAssigned;
        public bool IsAssigned
        {
            get { return isAssigned; }
            // Inside the constructor this setter runs before the labels exist, so only the field
            // is stored; the image swap needs both the value label and the checkmark to be
            // non-null.
            set
            {
                isAssigned = value;
                if (elementValueLabel != null)
                {
                    elementValueLabel.IsVisible = isAssigned;

                    if (checkmarkImage != null)
                    {
                        checkmarkImage.Source = isAssigned ? ImageSource.FromFile("checkmark_darkblue.png") : ImageSource.FromFile("arrowright_lightblue.png");
                    }
                }
            }
        }

        #endregion


        public DetailsSelectionControl(DocumentPage documentPage)
        {
            this.documentPage = documentPage;

            elementCaption = Resx.DalrodexResources.Allocation_AddAllocationCaption;
            elementValue = string.Empty;

            // With the empty initial value this always starts as false, so the caption starts
            // large.
            IsAssigned = !string.IsNullOrEmpty(elementValue);

            InitializeDetailsSelectionControl();

            CreateDetailsSelectionControl();
            CreateCheckmark();

        }

        /// <summary>
        /// Creates the views and sets the row height only; nothing is added to Children here.
        /// CreateDetailsSelectionControl relies on HeightRequest already being set to place the
        /// underline.
        /// </summary>
        private void InitializeDetailsSelectionControl()
        {
            
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = Colors.White;

            elementStack = new AbsoluteLayout();

            elementcaptionLabel = new LabelDocumentCaption(elementCaption);
            elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";


            elementValueLabel = new LabelDocumenValue(elementValue, false);
            // Leaves 50 units of the page width free on the right, where CreateCheckmark puts the
            // image at PageWidth - 45.
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            checkmarkImage = new Image()
            {
                Source = ImageSource.FromFile("arrowright_lightblue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                Scale = 0.9
            };

            captionStack = new StackLayout()
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 25
            };
        }

        /// <summary>
        /// Fills the texts from the expense's allocations, then places everything. For example,
        /// with three allocations the caption becomes the allocation caption, the value becomes the
        /// formatted line-count text for 3, and IsAssigned turns true.
        /// </summary>
        private void CreateDetailsSelectionControl()
        {

            if (DocumentExpense.HaveAllocations)
            {
                int detailLinesCount = DocumentExpense.allocationList.Count;
                elementcaptionLabel.Text = Resx.DalrodexResources.Allocation_AllocationCaption;
                string detailLinesText = string.Format(Resx.DalrodexResources.Allocation_NumberOfAllocationLines, detailLinesCount.ToString());
                elementValueLabel.Text = detailLinesText;
                IsAssigned = true;
            }

            captionStack.Children.Add(elementcaptionLabel);


            // The value label sits 18 units down inside elementStack, under the caption row at the
            // top of that stack.
            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));


            elementStack.Children.Add(elementValueLabel);
            elementStack.Children.Add(captionStack);

            // An assigned row lifts the stack to y 10 and shrinks the caption so the value fits
            // below it; an unassigned row uses y 15 with the larger caption alone.
            if (IsAssigned)
            {
                elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }

            DalrodexUnderline undeline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            // Puts the 1-unit line in the last unit of the row height, for example at y 59 if the
            // row height is 60.
            AbsoluteLayout.SetLayoutBounds(undeline, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(undeline);


            // Only creates the recognizer; it is attached when PerDiemDetailAction is set.
            SetupTabGesture();

        }




        /// <summary>
        /// Rewrites the row from the per diem detail list and resets the layout. With four lines
        /// the caption reads "Per Diem Details" and the value "Per Diem Detail lines: 4". With no
        /// lines, or no detail list, the value is empty, so the final check marks the row
        /// unassigned, enlarges the caption and returns early with the stack at y 17.
        /// </summary>
        public void UpdateField()
        {

            if (DocumentExpense.HaveDetailLines)
            {
                int detailLinesCount = DocumentExpense.detailList.Count;
                if (detailLinesCount > 0)
                {
                    elementcaptionLabel.Text = "Per Diem Details";
                    string detailLinesText = string.Format("Per Diem Detail lines: {0}", detailLinesCount.ToString());
                    elementValueLabel.Text = detailLinesText;
                    IsAssigned = true;
                }
                else
                {
                    elementcaptionLabel.Text = "Add Per Diem Detail lines";
                    elementCaption = "Add Per Diem Detail lines";
                    elementValueLabel.Text = string.Empty;
                }

            }
            else
            {
                elementcaptionLabel.Text = "Add Per Diem Detail lines";
                elementCaption = "Add Per Diem Detail lines";
                elementValueLabel.Text = string.Empty;

                IsAssigned = true;
            }

            // The outcome depends only on whether the value text ended up empty; this check
            // overrides any IsAssigned value set in the branches above.
            if (string.IsNullOrEmpty(elementValueLabel.Text))
            {
                IsAssigned = false;
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 17, 100, 15));
                return;
            }

            IsAssigned = true;

            elementcaptionLabel.CaptionSize = "Small";

            // iOS and Android both place the stack at x 20; every other platform uses x 16.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 10, 100, 15));
                    break;
                case Device.Android:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 10, 100, 15));
                    break;
                default:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 10, 100, 15));
                    break;
            }
        }

        private void SetupTabGesture()
        {

            focusFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1
            };
        }

        void CreateCheckmark()
        {
            AbsoluteLayout.SetLayoutBounds(checkmarkImage, new Rect(App.PageWidth - 45, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(checkmarkImage);
        }

        /// <summary>
        /// Write-only. It needs focusFieldRecognizer from SetupTabGesture, so it can only be set
        /// after construction. It clears all recognizers first, so only one tap handler stays on
        /// the row however often it is set.
        /// </summary>
        public Action PerDiemDetailAction
        {
            set
            {
                focusFieldRecognizer.Command = new Command(value);

                if (GestureRecognizers.Any())
                {
                    GestureRecognizers.Clear();
                }

                GestureRecognizers.Add(focusFieldRecognizer);
            }
        }


    }
}
