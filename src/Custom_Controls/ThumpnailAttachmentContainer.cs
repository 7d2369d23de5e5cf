/*
 * Wraps one attachment thumbnail in a fixed-size grid cell: route images get a cell 90 units wide,
 * others 65, and both are 90 high. The thumbnail sits in a clipping frame inside a stack layout.
 * Image-like paths get rounded corners and the frame's default colours; other files get a
 * transparent frame.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.IO;

namespace ZennoRa.Custom_Controls
{
    public class ThumpnailAttachmentContainer : Grid
    {
        ThumpnailAttachment thumpnailAttachment;
        StackLayout attachmentLayout;
        Frame attachmentFrame;
        public ThumpnailAttachmentContainer(AttachmentsControl parentControl, string attachmentPath, bool isRouteImage)
        {
            double containerWidth = isRouteImage ? 90:65;
            WidthRequest = containerWidth;
            double containerHeight = 90;
            HeightRequest = containerHeight;
            VerticalOptions = LayoutOptions.CenterAndExpand;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(containerWidth, GridUnitType.Absolute) });
            // True for a non-empty path ending in .thm, in any letter case, or one the data layer
            // reports as an image; despite the name, this covers ordinary image attachments too.
            bool isMileageRouteImage = !string.IsNullOrEmpty(attachmentPath) && (Path.GetExtension(attachmentPath).ToUpper() == ".THM" || DataStructure.IsImageFile(attachmentPath));
            // Gets the cell size so it can fit its content to the cell.
            thumpnailAttachment = new ThumpnailAttachment(parentControl, attachmentPath, isRouteImage, containerWidth, containerHeight);
            attachmentFrame = new Frame
            {
                Content = thumpnailAttachment,
                IsClippedToBounds = true,
                Padding = 0,
                HasShadow = false,
                CornerRadius = isMileageRouteImage ? 4 : 0,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = containerHeight,
                WidthRequest = containerWidth
            };
            // Non-image files get a transparent background and border so only the thumbnail
            // content shows.
            if (!isMileageRouteImage)
            {
                attachmentFrame.BackgroundColor = Colors.Transparent;
                attachmentFrame.BorderColor = Colors.Transparent;
            }
            attachmentLayout = new StackLayout
            {
                HeightRequest = containerHeight,
                WidthRequest = containerWidth,
                Children = { attachmentFrame }
            };

            Children.Add(attachmentLayout);
        }

        /// <summary>
        /// AttachmentsControl uses this to find a container for removal and to dim the route
        /// thumbnail.
        /// </summary>
        public ThumpnailAttachment ThumpnailAttachmentImage
        {
            get { return thumpnailAttachment; }
        }
    }
}
