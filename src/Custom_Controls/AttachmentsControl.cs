/*
 * Builds a collapsible attachments section for a document page: a header with an icon, a caption
 * that counts attachments or routes, a busy spinner and an arrow, plus a horizontally scrolling
 * strip of thumbnails hidden below the header. UpdateAttachmentList rebuilds the thumbnails from
 * the page's expense image list, putting route images in one strip and other files in another. It
 * then refreshes the caption and shows or hides the whole control. Tapping the header runs
 * ExpandCollapseAttachmentList, which grows or shrinks the control's height (animated on iOS) and
 * moves the separator line to the new bottom edge. Thumbnails call back through this control into
 * the document page for long-press, delete and busy state.
 */
using Newtonsoft.Json;
using ZennoRa.Pages;
using ZennoRa.Resx;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// The header views sit at fixed offsets, and the thumbnail strip starts just below the
    /// collapsed header height, so raising HeightRequest is what brings the strip into view.
    /// </summary>
    public class AttachmentsControl : AbsoluteLayout
    {
        TapGestureRecognizer clickFieldRecognizer;
        LabelDocumentCaption controlLabel;
        public DocumentPage documentPage;
        public bool AllowEdit { get; set; }
        CustomScrollView attachmentList;
        StackLayout attachmentsStack;
        StackLayout mapAttachmentStack;
        StackLayout otherAttachmentStack;
        ExpandCollapseImage expandCollapseImage;
        ActivityIndicator indicator;
        Image attachmentIcon;
        /// <summary>
        /// Holds the real expanded state and is toggled only by ExpandCollapseAttachmentList; the
        /// public IsExpanded property below is set only in the constructor.
        /// </summary>
        bool isExpanded;
        public bool IsExpanded { get; set; }
        DalrodexUnderline seperatorLine;

        public AttachmentsControl(DocumentPage documentPage)
        {
            // Read from the page once, at construction; LongPressAttachment checks this copy.
            this.AllowEdit = documentPage.AllowEdit;
            this.documentPage = documentPage;
            
            IsExpanded = false;
            // Every child view must exist before CreateAttachmentsControl positions and adds them,
            // so this order matters.
            InitializeAttachmentsControl();
            CreateAttachmentsControl();
            
        }

        void InitializeAttachmentsControl()
        {
           
            expandCollapseImage = new ExpandCollapseImage();
            // The collapsed height; ExpandCollapseAttachmentList adds to this value when expanding
            // and falls back to it when collapsing.
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = HelperConstants.ColorForegroundBlue;
            controlLabel = new LabelDocumentCaption(Resx.DalrodexResources.ImageListPageTitle);
            controlLabel.LabelHeight = 60;

            controlLabel.CaptionSize = "Large";
            controlLabel.TextColor = Colors.White;
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            otherAttachmentStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 15, BackgroundColor = HelperConstants.ColorForegroundBlue };
            mapAttachmentStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10,
                Margin = new Thickness(0, 0, 5, 0),
                BackgroundColor = HelperConstants.ColorForegroundBlue
            };


            // On Android both strips get a 15-unit bottom margin; on other platforms only the
            // route strip gets side margins.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                otherAttachmentStack.Margin = new Thickness(0, 0, 15, 15);
                mapAttachmentStack.Margin = new Thickness(5, 0, 15, 15);
            }
            else
            {
                mapAttachmentStack.Margin = new Thickness(5, 0, 15, 0);
            }

            attachmentsStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10, BackgroundColor = HelperConstants.ColorForegroundBlue };
            // Mileage documents show the route strip first, and other attachments only when
            // mileage attachments are allowed; all other documents show only the other-attachment
            // strip. This choice is made once, here.
            if (DocumentExpense.IsMileage)
            {
                attachmentsStack.Children.Add(mapAttachmentStack);
                if (DataStructure.AllowMileageAttachment)
                {
                    attachmentsStack.Children.Add(otherAttachmentStack);
                }
            }
            else
            {
                otherAttachmentStack.BackgroundColor = HelperConstants.ColorForegroundBlue;
                attachmentsStack.Children.Add(otherAttachmentStack);
            }


            // Hidden until the list expands; its width leaves room for the 20-unit left offset set
            // in CreateAttachmentsControl.
            attachmentList = new CustomScrollView(false) {
                Orientation = ScrollOrientation.Horizontal,
                HeightRequest = 120,
                WidthRequest = App.PageWidth - 20,
                Content = attachmentsStack,
                BackgroundColor = HelperConstants.ColorForegroundBlue,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                IsVisible = false,
                
            };
            // Shows an attachment icon for expenses and a route icon otherwise, and is visible
            // only for expense or mileage documents.
            attachmentIcon = new Image
            {
                Source = DocumentExpense.IsExpense ? ImageSource.FromFile("attachment_lightblue.png") : ImageSource.FromFile("route_white.png"),
                WidthRequest = 22,
                HeightRequest = 22,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                IsVisible = DocumentExpense.IsExpense || DocumentExpense.IsMileage
            };
            // Starts hidden; the ToggleControlVisibility call inside UpdateAttachmentList shows
            // the control only if at least one thumbnail was added.
            IsVisible = false;
            // Runs before the indicator is created, which works because this path never touches
            // the indicator.
            UpdateAttachmentList();
            UpdateControlLabel();
            indicator = new ActivityIndicator
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = Colors.White,
                IsVisible = false
            };
            // Both bindings read IsBusy from the inherited binding context;
            // SetAttachmentProcessing also sets these properties directly.
            indicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);
            SetupTabGesture();


        }

        /// <summary>
        /// Refreshes the caption, which counts routes from the page's route detail list; pass true
        /// to rebuild the thumbnails as well.
        /// </summary>
        public void UpdateRoute(int noOfRoutes, bool updateAttachmentList)
        {
            UpdateControlLabel();
            if(updateAttachmentList)
                UpdateAttachmentList();
        }

        /// <summary>
        /// Dims the route thumbnail to 0.3 opacity while it is being processed and restores full
        /// opacity afterwards; does nothing when the route strip is empty.
        /// </summary>
        void SetRouteImageProcess(bool isActive)
        {
            if (mapAttachmentStack.Children.Any())
            {
                if (mapAttachmentStack.Children[0] is ThumpnailAttachmentContainer container)
                    container.ThumpnailAttachmentImage.Opacity = isActive == true ? 0.3 : 1;
            }
        }

        /// <summary>
        /// While active, this hides the icon, blanks the caption and forces the control visible so
        /// the spinner shows. When finished, it restores the icon and caption.
        /// </summary>
        public void SetAttachmentProcessing(bool isActive, bool isMileageRoute)
        {
            if (isActive)
            {
                attachmentIcon.IsVisible = false;
                controlLabel.Text = string.Empty;
                ShowAttachmentControl();
            }
            else
            {
                attachmentIcon.IsVisible = true;
                UpdateControlLabel();
            }

            // Once processing ends and the expense has no images left, the whole section is
            // hidden.
            if (!isActive && !DocumentExpense.imageList.Any())
            {
                HideAttachmentControl();
            }

            if (isMileageRoute)
                SetRouteImageProcess(isActive);

            indicator.IsVisible = isActive;
            indicator.IsRunning = isActive;
        }

        public void RouteIsOpened()
        {
            // Clears the page's count of alternative routes awaiting validation once a route has
            // been opened.
            DocumentExpense.AlternativeRoutesNeedValidate = 0;
        }

        void CreateAttachmentsControl()
        {
            // The strip starts this many units above the header bottom, 4 on Android and 6
            // elsewhere, so it sits just under the caption.
            double topControlHeight = (DeviceInfo.Platform == DevicePlatform.Android) ? 4 : 6;
            AbsoluteLayout.SetLayoutBounds(attachmentIcon, new Rect(6, 19, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(controlLabel, new Rect(34, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2 - 10, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(expandCollapseImage, new Rect(App.PageWidth - 40, 23, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Its top sits at the collapsed height minus the offset above, so only extra height
            // from expanding reveals it.
            AbsoluteLayout.SetLayoutBounds(attachmentList, new Rect(20, HelperConstants.DocumentElementHeight - topControlHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Add order sets drawing order, so the separator line, added last, draws over the
            // strip.
            Children.Add(attachmentIcon);
            Children.Add(controlLabel);
            Children.Add(indicator);

            Children.Add(expandCollapseImage);
            Children.Add(attachmentList);
            Children.Add(seperatorLine);
        }

        void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer();
            clickFieldRecognizer.NumberOfTapsRequired = 1;
            // A single tap anywhere on the control toggles the list.
            clickFieldRecognizer.Command = new Command(async () =>
            {
                await ExpandCollapseAttachmentList();
            });
            GestureRecognizers.Add(clickFieldRecognizer);
        }

        /// <summary>
        /// Collapses when expanded unless forceExpand is true; otherwise it expands only when at
        /// least one thumbnail exists, and it does nothing when the strip was never created.
        /// </summary>
        public async Task ExpandCollapseAttachmentList(bool forceExpand = false)
        {
            // Example: with a collapsed height H, the expanded height is H+130 on iOS and H+120 on
            // Android.
            const int EXPAND_LENGTH = 130;

            if (attachmentList != null)
            {
                if (isExpanded && !forceExpand)
                {
                    expandCollapseImage.ToggleArrow();
                    // Hidden while the height changes so the line is not seen at its old position.
                    seperatorLine.IsVisible = false;


                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        Animation animHeight = new Animation(d =>
                        {
                            this.HeightRequest = d;
                        }, HelperConstants.DocumentElementHeight + EXPAND_LENGTH, HelperConstants.DocumentElementHeight);
                        animHeight.Commit(this, "CollapseList", length: 200, easing: Easing.Linear);
                    }
                    else
                    {
                        // this makes the height as it is on Android
                        this.HeightRequest = HelperConstants.DocumentElementHeight;
                    }

                    AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight - 1, App.PageWidth, 1));
                    // Waits 350 ms, longer than the 200 ms animation, before hiding the strip and
                    // showing the separator, so the strip stays visible while the height shrinks.
                    await Task.Delay(350);
                    seperatorLine.IsVisible = true;
                    attachmentList.IsVisible = false;
                    // Cleared only after the delay, so a tap during the wait still sees the list
                    // as expanded.
                    isExpanded = false;
                }
                else if (HaveAttachmentElements)
                {
                    expandCollapseImage.ToggleArrow();
                    // Made visible before the height grows so it is revealed as the control opens.
                    attachmentList.IsVisible = true;
                    seperatorLine.IsVisible = false;
                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        Animation animHeight = new Animation(d =>
                        {
                            this.HeightRequest = d;
                        }, HelperConstants.DocumentElementHeight, HelperConstants.DocumentElementHeight + EXPAND_LENGTH);
                        // The animation is registered under the strip but drives this control's
                        // height.
                        animHeight.Commit(attachmentList, "ExpandList", length: 200, easing: Easing.Linear);
                        // Matches the 200 ms animation so the separator moves only after the
                        // control has reached its full height.
                        await Task.Delay(200);

                        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight + EXPAND_LENGTH - 1, App.PageWidth, 1));
                    }
                    else
                    {
                        // this makes the height as it is on Android
                        this.HeightRequest = HelperConstants.DocumentElementHeight + EXPAND_LENGTH - 10;
                        // The separator sits one unit above the new bottom edge: for a collapsed
                        // height H, the height is H+120 and the line is at H+119.
                        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight + EXPAND_LENGTH - 11, App.PageWidth, 1));
                    }

                    seperatorLine.IsVisible = true;
                    isExpanded = true;

                }
            }
        }

        /// <summary>
        /// With no thumbnails, an expanded list is collapsed (that call is not awaited) and the
        /// control is hidden. With thumbnails, the control is shown if hidden. A control already in
        /// the matching state is left as is.
        /// </summary>
        public async Task ToggleControlVisibility()
        {
            if (attachmentsStack != null && attachmentsStack.Children != null)
            {
                bool haveImages = otherAttachmentStack.Children.Any() || mapAttachmentStack.Children.Any();
                if (!haveImages)
                    ExpandCollapseAttachmentList();

                if (!this.IsVisible && haveImages)
                {
                    ShowAttachmentControl();
                }
                else if (this.IsVisible && !haveImages)
                {
                    await HideAttachmentControl();
                }
            }
        }

        void ShowAttachmentControl()
        {
            if (!this.IsVisible)
                this.IsVisible = true;
        }

        async Task HideAttachmentControl()
        {
            if (this.IsVisible)
                this.IsVisible = false;
        }

        /// <summary>
        /// Searches only the other-attachment strip and returns the position of the container
        /// holding the given thumbnail, or -1. Each child there must be a
        /// ThumpnailAttachmentContainer, or the cast throws.
        /// </summary>
        int GetThumpnailAttachmentIndex(ThumpnailAttachment attachment)
        {
            var count = 0;
            foreach (var view in otherAttachmentStack.Children)
            {
                if (((ThumpnailAttachmentContainer)view).ThumpnailAttachmentImage == attachment)
                    return count;
                count++;
            }
            return -1;
        }

        /// <summary>
        /// Only non-route thumbnails can be removed this way, because the route strip is not
        /// searched. The control hides itself when this was the last thumbnail.
        /// </summary>
        public void RemoveAttachmentFromList(ThumpnailAttachment attachment)
        {
            var index = GetThumpnailAttachmentIndex(attachment);
            if (index != -1)
            {
                otherAttachmentStack.Children.RemoveAt(index);
                UpdateControlLabel();
                ToggleControlVisibility();

                // Restores the strip background that UpdateAttachmentList changes when it adds a
                // non-route attachment to a mileage document.
                if (this.IsMileage && !otherAttachmentStack.Children.Any())
                    attachmentList.BackgroundColor = HelperConstants.ColorForegroundBlue;
            }
        }

        void UpdateControlLabel()
        {
            // Mileage documents pick one of four captions from the attachment and route counts.
            // For example, 2 attachments and 3 routes use the combined caption with arguments (3,
            // 2).
            if (this.IsMileage)
            {
                int noOfAttachments = otherAttachmentStack == null ? 0 : otherAttachmentStack.Children.Count;
                bool haveRouteImage = mapAttachmentStack.Children.Any();
                // A missing route list counts as zero routes.
                int noOfRoutes = documentPage.DocumentExpense.routeDetailList == null ? 0 : documentPage.DocumentExpense.routeDetailList.Count;
                if (noOfAttachments == 0 && noOfRoutes == 0)
                {
                    controlLabel.Text = DalrodexResources.AttachmentDetails_RouteFieldCaption;
                }
                else if (noOfAttachments > 0 && noOfRoutes == 0)
                {
                    controlLabel.Text = string.Format(DalrodexResources.AttachmentDetails_RouteAndAttachments_FieldCaption, noOfAttachments);
                }
                else if (noOfAttachments == 0 && noOfRoutes > 0)
                {
                    controlLabel.Text = string.Format(DalrodexResources.AttachmentDetails_Routes_FieldCaption, noOfRoutes);
                }
                else if (noOfAttachments > 0 && noOfRoutes > 0)
                {
                    controlLabel.Text = string.Format(DalrodexResources.AttachmentDetails_RoutesAndAttachments_FieldCaption, noOfRoutes, noOfAttachments);
                }
            }
            else
            {
                int noOfAttachments = otherAttachmentStack == null ? 0 : otherAttachmentStack.Children.Count;
                // Other documents always show the attachment count, passed as a string and
                // possibly zero.
                controlLabel.Text = string.Format(DalrodexResources.AttahmentDetails_Attachments_FieldCaption, noOfAttachments.ToString());
            }

        }

        bool HaveAttachmentElements
        {
            get { return (mapAttachmentStack.Children.Any() || otherAttachmentStack.Children.Any()); }
        }

        bool IsMileage
        {
            get { return documentPage.DocumentExpense.IsMileage; }
        }

        /// <summary>
        /// Clears both strips and rebuilds them from the expense image list, so earlier thumbnails
        /// never survive a call.
        /// </summary>
        public async Task UpdateAttachmentList(bool expandList = false)
        {
            otherAttachmentStack.Children.Clear();
            mapAttachmentStack.Children.Clear();
            foreach (var image in DocumentExpense.imageList)
            {
                var isMap = DocumentExpense.IsMileageRouteImage(image);
                var thumpnailImage = DocumentExpense.GetOrgRouteImageFilename(image);
                // A file name without an extension gets ".thm" appended, so "abc" becomes
                // "abc.thm" while "abc.jpg" is unchanged.
                string attachmentPath = !string.IsNullOrEmpty(Path.GetExtension(thumpnailImage)) ? thumpnailImage : thumpnailImage + ".thm";

                if (DocumentExpense.IsMileage)
                {
                    // Only the first route image becomes a thumbnail; later route images are
                    // skipped, and non-route files are added only when mileage attachments are
                    // allowed.
                    if (isMap && !mapAttachmentStack.Children.Any())
                        mapAttachmentStack.Children.Add(new ThumpnailAttachmentContainer(this, attachmentPath, true));
                    else if (DataStructure.AllowMileageAttachment && !isMap)
                    {
                         // A mileage document with any non-route attachment switches the strip to
                         // the page background colour.
                         attachmentList.BackgroundColor = HelperConstants.ColorBackgroundColor;
                        otherAttachmentStack.Children.Add(new ThumpnailAttachmentContainer(this, attachmentPath, false));
                    }
                }
                else
                    otherAttachmentStack.Children.Add(new ThumpnailAttachmentContainer(this, attachmentPath, false));
            }


            UpdateControlLabel();
            await ToggleControlVisibility();

            // Lets callers open the list right after a rebuild, even when it is already expanded.
            if (expandList)
                await ExpandCollapseAttachmentList(true);
        }

        public void LongPressAttachment(ThumpnailAttachment attachment)
        {
            // Long-press actions reach the page only when editing is allowed.
            if (AllowEdit)
                documentPage.LongPressAttachment(attachment);
        }

        public void SetPageProcessing(bool isProcessing)
        {
            documentPage.SetPageProcessing(isProcessing);
        }

        public void DeleteAttachment(ThumpnailAttachment attachment)
        {
            documentPage.DeleteAttachment(attachment, false);
        }

        public double AttachmentControlHeight
        {
            // Reports 190 or 60 from the public IsExpanded property, not from the field that
            // expanding and collapsing change.
            get { return IsExpanded ? 190 : 60; }
        }

        public bool DocumentDataIsChange
        {
            // Any assignment, even of false, marks the page data as changed.
            set { documentPage.DocumentDataIsChanged = true; }
        }

        public Expense DocumentExpense
        {
            get { return documentPage.DocumentExpense; }
        }
    }

    /// <summary>
    /// A 15×15 arrow that starts pointing down and flips on each ToggleArrow call, so callers must
    /// toggle exactly once per expand or collapse to keep it in step.
    /// </summary>
    internal class ExpandCollapseImage : Image
    {
        ImageSource arrowDown;
        ImageSource arrowUp;
        bool isArrowDown = true;

        public ExpandCollapseImage()
        {
            arrowDown = ImageSource.FromFile("arrowdown_lightblue.png");
            arrowUp = ImageSource.FromFile("arrowup_lightblue.png");
            this.HeightRequest = 15;
            this.WidthRequest = 15;
            this.HorizontalOptions = LayoutOptions.Start;
            this.VerticalOptions = LayoutOptions.Start;
            this.Margin = new Thickness(0);
            this.Source = arrowDown;

        }

        public void ToggleArrow()
        {
            this.isArrowDown = !isArrowDown;
            this.Source = isArrowDown ? ImageSource.FromFile("arrowdown_lightblue.png") : ImageSource.FromFile("arrowup_lightblue.png");
        }
    }
}
