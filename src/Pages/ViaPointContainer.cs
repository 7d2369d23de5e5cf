/*
 * Builds one horizontal row for a route via point: a marker image, the address text and a delete
 * icon. The two images are shown only when editing is allowed. Tapping the delete icon removes the
 * via point by id through the given AddressDistanceDetails. It then refreshes the address details
 * and recalculates the route, in that order.
 */
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
    public class ViaPointContainer : StackLayout
    {
        private AddressDistanceDetails addressDistanceDetails;
        /// <summary>
        /// Id passed to DeleteViapoint when the delete icon is tapped.
        /// </summary>
        private Guid viapointId;

        public ViaPointContainer(AddressDistanceDetails addressDistanceDetails, string addressDetails, bool allowEdit, Guid viapointId)
        {
            this.addressDistanceDetails = addressDistanceDetails;
            this.viapointId = viapointId;
            // Keeps the raw address text readable from outside; the label below shows the same
            // string.
            ViapointAddress = addressDetails;

            // The width leaves 65 units for the two images beside the label.
            var addressLabel = new Label
            {
                Margin = new Thickness(1, 0, 0, 0),
                WidthRequest = App.PageWidth - 65,
                HeightRequest = 30,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 15,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = addressDetails
            };

            var viapointImage = new Image
            {
                Source = ImageSource.FromFile("verticalline_darkblue.png"),
                HeightRequest = 17,
                WidthRequest = 17,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 7, 0, 0),
                IsVisible = allowEdit
            };

            var deleteImage = new Image
            {
                Source = ImageSource.FromFile("deleteentry_lightblue.png"),
                HeightRequest = 30,
                WidthRequest = 30,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                IsVisible = allowEdit
            };

            var deleteGesture = new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // Deletion runs only while the global via point list is non-empty. The address
                    // details are refreshed before the route is recalculated, and both calls pass
                    // false.
                    if (GeoStructure.CurrentViapointList.Count >= 1)
                    {
                        this.addressDistanceDetails.DeleteViapoint(this.viapointId);

                        await this.addressDistanceDetails.UpdateAddressDetails(false);
                        await this.addressDistanceDetails.RecalculateRoute(false);
                    }
                }),
                NumberOfTapsRequired = 1
            };
            deleteImage.GestureRecognizers.Add(deleteGesture);

            Orientation = StackOrientation.Horizontal;
            Margin = new Thickness(0, 1, 0, 0);
            this.Children.Add(viapointImage);
            this.Children.Add(addressLabel);
            this.Children.Add(deleteImage);
        }

        public string ViapointAddress { get; set; }
    }
}
