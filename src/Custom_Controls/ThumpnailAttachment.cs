using System;
using System.IO;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Graphics;
using ZennoRa.Pages;
using ZennoRa.Interface;

namespace ZennoRa.Custom_Controls;

/// <summary>
/// Thumbnail for one attachment: a photo (".thm"), a document shown by a file-type icon, or a route
/// image. Tapping opens it, long-pressing hands it to the parent AttachmentsControl.
/// </summary>
public class ThumpnailAttachment :
    Image
{
    //################################################	LONG CLICK	########################################################
    static bool allowControlClick = true;
    private void AttachPlatformImageHandlers(IImageHandler handler, Microsoft.Maui.IImage view)
    {
        if (view.AutomationId == this.AutomationId)
        {
#if ANDROID
            thumpnailImage = handler.PlatformView;
#endif
            if (thumpnailImage != null)
            {
                thumpnailImage.LongClick += Image_LongClick;
                thumpnailImage.Click += Image_Click;
            }
           
        }
    }

    ImageView thumpnailImage;
    TapGestureRecognizer clickFieldRecognizer;
    AttachmentsControl attachmentsControl;

    public ThumpnailAttachment(AttachmentsControl parentControl, string attachmentPath, bool isRouteImage, double imageWidth, double imageHeight)
    {
        // A fresh GUID per instance tells this control apart from every other Image.
        AutomationId = Guid.NewGuid().ToString();
        attachmentsControl = parentControl;

        IsRouteImage = isRouteImage;

        Aspect = Aspect.Fill;
        
        // Must run before Source is set, because it fills ImageCellSource and PDFDocumentPath.
        ImageCellContent(attachmentPath);         
        // iOS gets a MAUI tap gesture; Android taps come through the native ImageView Click event
        // wired in HandlerChanged.
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.iOS)
        {
            SetupTabGesture();
        }
#if !ANDROID
        else
        {
            // No native ImageView to wire without Android: the tap comes through MAUI.
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += Image_Click;
            GestureRecognizers.Add(tap);
        }
#endif
        Source = ImageSource.FromFile(ImageCellSource);
        HeightRequest = imageHeight;
        WidthRequest = imageWidth;
        // The native events are wired on this thumbnail's own view whenever it gets a handler.
        HandlerChanged += (sender, e) =>
       {
           if (Handler is IImageHandler handler)
               AttachPlatformImageHandlers(handler, this);
       };
    }

    /// <summary>
    /// Unhooks the native events so the ImageView no longer refers to this control.
    /// </summary>
    ~ThumpnailAttachment()
    {
        if (thumpnailImage != null)
        {
            thumpnailImage.LongClick -= Image_LongClick;
            thumpnailImage.Click -= Image_Click;
        }
    }

    private async void Image_LongClick(object sender, Android.Views.View.LongClickEventArgs e)
    {
        if (allowControlClick)
        {
            allowControlClick = false;
            await LongPressAttachment();
            // Keeps clicks blocked for 1.5 s after the action ends, covering the page transition.
            await Task.Delay(1500);
            allowControlClick = true;
        }
    }

    private async void Image_Click(object sender, EventArgs e)
    {
        if (allowControlClick)
        {
            allowControlClick = false;
            // Called before opening so the parent knows a page is being pushed.
            attachmentsControl.RouteIsOpened();
            await OpenAttachment();
            await Task.Delay(1500);           
            allowControlClick = true;
        }
    }

    /// <summary>
    /// Sets the thumbnail source from the file extension (case-insensitive). A ".thm" path is shown
    /// directly and clears PDFDocumentPath, which OpenAttachment reads as "this is an image"; any
    /// other extension keeps the path for opening and shows a stock icon.
    /// </summary>
    private void ImageCellContent(string imagePath)
    {
        var extension = Path.GetExtension(imagePath).ToLower();
        PDFDocumentPath = imagePath;
        switch (extension)
        {
            case ".thm":
                PDFDocumentPath = string.Empty;
                ImageCellSource = imagePath;
                break;
            case ".pdf":
                ImageCellSource = "pdf_doc_white.png";
                break;
            case ".doc":
            case ".docx":
                ImageCellSource = "doc_doc_white.png";
                break;
            case ".xls":
            case ".xlsx":
                ImageCellSource = "xls_doc_white.png";
                break;
            case ".ppt":
            case ".pptx":
                ImageCellSource = "ppt_doc_white.png";
                break;
            default:
                ImageCellSource = "other_doc_white.png";
                break;
        }
    }

    public async Task LongPressAttachment()
    {
        attachmentsControl.LongPressAttachment(this);
    }

    public void DeleteAttachment()
    {
        attachmentsControl.DeleteAttachment(this);
    }

    /// <summary>
    /// Route images open the route details; images (empty PDFDocumentPath) open the image viewer;
    /// other documents open only if the file exists.
    /// </summary>
    public async Task OpenAttachment()
    {
        if (IsRouteImage)
        {
            await Navigation.PushAsync(new AddressDistanceDetails(attachmentsControl));
        }
        else if (string.IsNullOrEmpty(PDFDocumentPath)) // If PDF is empty we assume it's an image
        {
            var showShareButton = true;            // The share button will be shown in all screens, but when a photo is attached during an allocation nothing is shared and the page is not closed.
            if (attachmentsControl != null)        // This is a patch to adress this issue
            {
                // Needs attachmentsControl.documentPage and its DocumentExpense to be non-null.
                showShareButton = !attachmentsControl.documentPage.DocumentExpense.IsAllocation;
            }
            await Navigation.PushAsync(new ImagePage(null, ImageCellSource, null, null, attachmentsControl.AllowEdit, false, false)
            {
                _ThumpnailAttachment = this,
                ShowShareButton = showShareButton
            });
        }
        else if (FileHelper.ExistsAsync(Path.GetFileName(PDFDocumentPath)))
        {
            // The overlay stays up while the external document viewer is started.
            attachmentsControl.SetPageProcessing(true);
            await FileHelper.OpenDocument(PDFDocumentPath);
            attachmentsControl.SetPageProcessing(false);

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Set only on Android after opening a document.
                App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
            }
        }
    }

    private void SetupTabGesture()
    {
        clickFieldRecognizer = new TapGestureRecognizer
        {
            NumberOfTapsRequired = 1
        };
        clickFieldRecognizer.Command = new Command(async () =>
        {
            if (allowControlClick)
            {
                allowControlClick = false;
                attachmentsControl.RouteIsOpened();
                await OpenAttachment();
                // iOS waits 3 s, longer than the 1.5 s used by the Android handlers.
                await Task.Delay(3000);
                allowControlClick = true;
            }
        });
        GestureRecognizers.Add(clickFieldRecognizer);
    }

    public string ImageCellSource { get; set; }
    public string PDFDocumentPath { get; set; }
    public bool IsRouteImage { get; set; }



}
