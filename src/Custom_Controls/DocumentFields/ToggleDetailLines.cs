/*
 * Builds a tappable row with a caption and a hidden mandatory mark on the left and an arrow image
 * on the right. The constructor first creates the views and then positions them. The owner assigns
 * FieldClickAction to handle taps and sets FieldsVisible to swap the arrow and the caption text.
 * The row stores the flag but shows and hides nothing by itself.
 */
using System;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Platform;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls.DocumentFields
{
	public class ToggleDetailLines : AbsoluteLayout
	{
		TapGestureRecognizer focusFieldRecognizer;
		LabelDocumentCaption elementcaptionLabel;
		string elementCaption;
		AbsoluteLayout elementStack;
		StackLayout captionStack;
		Image checkmarkImage;
		Image mandatoryMarkImage;
		/// <summary>
		/// Left offset for the caption stack, set to 33 in the constructor and used as the X value
		/// of its layout bounds.
		/// </summary>
		double valueStackXCoordinate;
        /// <summary>
        /// The constructor never runs the FieldsVisible setter. The arrow stays up and the caption
        /// stays at its initial text until the owner assigns the property.
        /// </summary>
        bool fieldVisible = false;

        /// <summary>
        /// Initialize must run before Setup, because Setup adds and positions the views that
        /// Initialize creates.
        /// </summary>
        public ToggleDetailLines()
		{
			valueStackXCoordinate = 33;
            InitializeToggleDetailLines();
            SetupToggleDetailLines();
		}

        void InitializeToggleDetailLines()
        {
			this.HeightRequest = HelperConstants.DocumentElementHeight;
			this.BackgroundColor = HelperConstants.ColorBackgroundColor;

			elementCaption = "Toggle details";
			elementStack = new AbsoluteLayout();

			elementcaptionLabel = new LabelDocumentCaption(elementCaption);
			elementcaptionLabel.CaptionSize = "Large";
			elementcaptionLabel.TextColor = HelperConstants.ColorForegroundBlue;

            mandatoryMarkImage = new Image
            {
                Source = ImageSource.FromFile("mandatorymark.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Opacity = 0.7,
                IsVisible = false
            };

            checkmarkImage = new Image
			{
				Source = ImageSource.FromFile("arrowup_darkblue.png"),
				WidthRequest = 25,
				HeightRequest = 25,
                Scale = 0.6
			};

			captionStack = new StackLayout
			{
				Spacing = 0,
                Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(0,0,0,0),
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions =  LayoutOptions.Start,
				HeightRequest = 25,
                Children = { this.elementcaptionLabel, this.mandatoryMarkImage }
			};
        }

		void SetupToggleDetailLines()
		{
			elementStack.Children.Add(captionStack);
			AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, AutoSize, AutoSize));
			// Places the 25-wide arrow 45 units from the right edge. For example, a PageWidth of
			// 400 gives X 355, so the arrow spans 355 to 380.
			AbsoluteLayout.SetLayoutBounds(checkmarkImage, new Rect(App.PageWidth - 45,
															      15,
															      AutoSize,
															      AutoSize));


			this.Children.Add(elementStack);
			this.Children.Add(checkmarkImage);
        }

        public void UpdateMandatoryMark(bool showMandatory)
        {
			// The guard keeps a call made before initialization from throwing.
			if (mandatoryMarkImage != null)
			{
            	this.mandatoryMarkImage.IsVisible = showMandatory;
			}
        }

        void SetupTabGesture()
        {
			focusFieldRecognizer = new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1
			};

			this.GestureRecognizers.Add(focusFieldRecognizer);
        }

		/// <summary>
		/// The property is write-only. Every assignment removes all gesture recognizers first, so
		/// only one tap handler is active and it runs the most recently assigned action.
		/// </summary>
		public Action FieldClickAction
		{
			set
			{
                //Clear the old one
				this.GestureRecognizers.Clear();

				focusFieldRecognizer = new TapGestureRecognizer
				{
					NumberOfTapsRequired = 1
				};

				focusFieldRecognizer.Command = new Command(() =>
				{
					value();
				});

				this.GestureRecognizers.Add(focusFieldRecognizer);
			}
		}

        public bool FieldsVisible 
		{ 
			get 
			{
                return fieldVisible;
            }

			set
			{
                fieldVisible = value;

				// True shows the up arrow and the show-less caption. False shows the down arrow
				// and the show-more caption, with both texts taken from the resource strings.
				checkmarkImage.Source = (value) ? ImageSource.FromFile("arrowup_darkblue.png") : ImageSource.FromFile("arrowdown_darkblue.png");
				elementcaptionLabel.Text = (value) ? DalrodexResources.Allocation_ToggleShowLess_Caption : DalrodexResources.Allocation_ToggleShowMore_Caption;
            } 
		}
	}
}
