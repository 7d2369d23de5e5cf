/*
 * Draws a white framed box that reports progress while historic data is transferred. The box holds
 * a header, a description, a count line, a progress bar and a close link. SetInitializingValue
 * starts a loop that adds animated dots after a preparing text once per second. SetProgressValue,
 * CloseDialog and SetCopyDataDone each stop that loop by clearing the static runInitString flag,
 * and each hides the preparing row. That row is created only by SetInitializingValue, so that
 * method has to run first. SetProgressValue also makes the control visible and fills the bar with
 * value divided by the total.
 */
using ZennoRa.Interface;

namespace ZennoRa.Custom_Controls;

public class TransportHistoricData : AbsoluteLayout
{
    private readonly DalrodexBox progressWindow;
    private readonly ProgressBar progressBar;
    /// <summary>
    /// Static, so this flag is shared by every instance of the control. The dot loop checks it each
    /// second.
    /// </summary>
    private static bool runInitString = true;
    private readonly Label countData;
    private readonly Label initializeText;
    private readonly Label dotDotDotText;
    private readonly Label transferHeader;
    private readonly Label closeWindow;
    private readonly Label transferDescription;
    private readonly StackLayout closeWindowStack;
    private readonly double boxWidth;
    private readonly double boxHeight;
    private StackLayout prepareDownloadStack;
    /// <summary>
    /// The denominator for the progress bar and the count text. SetProgressValue can replace it.
    /// </summary>
    private int maxNumberOfData;

    public TransportHistoricData(int maxNumberOfData, double width, double height)
    {
        this.maxNumberOfData = maxNumberOfData;
        boxWidth = width;
        boxHeight = height;
        progressWindow = new DalrodexBox(1, boxWidth, boxHeight, true)
        {
            BoxColor = Colors.White,
            FrameColor = Colors.Black,
            HaveShadow = true,
        };
        progressBar = new ProgressBar()
        {
            WidthRequest = boxWidth - 6,
            Progress = 0,
            IsVisible = false,
        };
        transferHeader = new Label()
        {
            WidthRequest = boxWidth,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = Resx.DalrodexResources.RestoreHistoric_TransferDataHeaderTitle,
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
        };
        transferDescription = new Label()
        {
            WidthRequest = boxWidth - 10,
            HeightRequest = 90,
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Text = Resx.DalrodexResources.RestoreHistoric_DownloadingDataKeepOpen_Msg,
        };

        countData = new Label()
        {
            WidthRequest = boxWidth - 10,
            HeightRequest = 45,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 14,
        };

        initializeText = new Label()
        {
            IsVisible = false,
            HeightRequest = 100,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 14,
            Text = Resx.DalrodexResources.RestoreHistoric_PrepareDataText,
        };

		dotDotDotText = new Label()
		{
			IsVisible = true,
			WidthRequest = 50,
			HeightRequest = 100,
			HorizontalTextAlignment = TextAlignment.Start,
			VerticalTextAlignment = TextAlignment.Center,
			FontSize = 14,
		};

		// Width is half the box minus 20; with the stack's 10 padding on each side and the stack
		// placed at x = boxWidth / 2, a 300-wide box gives a link spanning 150 to 300, flush with
		// the right edge.
		closeWindow = new Label()
        {
            WidthRequest = (boxWidth / 2) - 20,
            HorizontalTextAlignment = TextAlignment.End,
            TextColor = Colors.Blue,
            Text = Resx.DalrodexResources.ActionMenu_Close,

        };

        closeWindowStack = new StackLayout()
        {
            Padding = new Thickness(10, 10, 10, 10),
            IsVisible = false,
        };

        closeWindowStack.Children.Add(closeWindow);
        // A tap only hides this control; runInitString and the child views are left as they are.
        TapGestureRecognizer closeWindowTap = new()
        {
            Command = new Command(async () =>
            {
                this.IsVisible = false;
            }),
            NumberOfTapsRequired = 1,
        };

        closeWindowStack.GestureRecognizers.Add(closeWindowTap);
        Children.Add(progressWindow);
        AbsoluteLayout.SetLayoutBounds(transferHeader, new Rect(0, 8, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(transferDescription, new Rect(5, 25, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(countData, new Rect(5, 100, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The bar is inset 3 units on each side and sits 10 units above the bottom of the box.
        AbsoluteLayout.SetLayoutBounds(progressBar, new Rect(3, boxHeight - 10, boxWidth - 6, 8));
        AbsoluteLayout.SetLayoutBounds(closeWindowStack, new Rect((boxWidth / 2), boxHeight - 40, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(transferHeader);
        Children.Add(transferDescription);
        Children.Add(countData);
        Children.Add(progressBar);
        Children.Add(closeWindowStack);

    }

    /// <summary>
    /// A maxNumber of -1 keeps the current total.
    /// </summary>
    public void SetProgressValue(int value, int maxNumber = -1)
    {
		runInitString = false;
		initializeText.IsVisible = false;
        prepareDownloadStack.IsVisible = false;
        transferDescription.IsVisible = true;
        if (maxNumber != -1)
        {
            maxNumberOfData = maxNumber;
        }
        if (!progressBar.IsVisible)
        {
            progressBar.IsVisible = true;
        }
        if (!IsVisible)
        {
            IsVisible = true;
        }
        // For value 25 of 100 the bar shows 0.25. A result outside 0 to 1 leaves the bar where it
        // was: 120 of 100, or NaN or infinity when the total is 0. The count text still shows the
        // raw numbers.
        double progress = ((double)value / (double)maxNumberOfData);
        if (progress >= 0 && progress <= 1)
        {
            progressBar.Progress = progress;
        }

        string showValues = string.Format(Resx.DalrodexResources.RestoreHistoric_DownloadCountText, value, maxNumberOfData);
        countData.Text = showValues;
    }

    /// <summary>
    /// Loops until runInitString turns false. It also creates prepareDownloadStack, which the other
    /// public methods hide.
    /// </summary>
    private async Task StartInitializeIndiction()
    {
        transferDescription.IsVisible = false;
        string showIndicationString = initializeText.Text;
        double labelOffset = 0;
        labelOffset = Device.RuntimePlatform == "iOS" ? 10 : 0;
        double textwidth = FileHelper.GetTextLength(showIndicationString);
        initializeText.IsVisible = true;
        // Centres the preparing text in the box. For a 300-wide box and text measured at 200, x is
        // 50, plus 10 on iOS.
        var xCoord = (boxWidth - textwidth) / 2;
        prepareDownloadStack = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 0),
        };
        prepareDownloadStack.Children.Add(initializeText);
        prepareDownloadStack.Children.Add(dotDotDotText);
        AbsoluteLayout.SetLayoutBounds(prepareDownloadStack, new Rect(xCoord + labelOffset, 30, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        this.Children.Add(prepareDownloadStack);
		string dotString = string.Empty;
        int numbersDots = 0;
        // Each pass shows the current dots and then adds one; after four passes the string resets.
        // The label therefore cycles through no dots, ".", "..", "...", one step per second. The
        // flag is checked at both ends of the loop, so stopping can take up to a second.
        do
        {
            if (!runInitString) break;

            if (numbersDots >= 4)
            {
                dotString = string.Empty;
                numbersDots = 0;
            }

            if (runInitString)
            {
                this.dotDotDotText.Text = dotString;
                dotString += ".";
            }
            numbersDots++;
            await Task.Delay(1000);
        } while (runInitString);
	}
    public void SetInitializingValue()
    {
        // The task is discarded, not awaited, so the caller returns at once while the dots keep
        // running.
        _ = StartInitializeIndiction();
    }

    /// <summary>
    /// Hides everything, including the control itself. SetCopyDataDone instead keeps the box open
    /// with the done message and the close link.
    /// </summary>
    public void CloseDialog()
    {
        runInitString = false;
        initializeText.IsVisible = false;
        prepareDownloadStack.IsVisible = false;
		progressBar.IsVisible = false;
        closeWindowStack.IsVisible = false;
        IsVisible = false;
    }
    public void SetCopyDataDone()
    {
        runInitString = false;
        initializeText.IsVisible = false;
        prepareDownloadStack.IsVisible = false;
        progressBar.IsVisible = false;
        closeWindowStack.IsVisible = true;
		countData.Text = string.Empty;
		countData.IsVisible = false;
		transferDescription.Text = Resx.DalrodexResources.RestoreHistoric_DownloadDoneMessage;
	}
}
