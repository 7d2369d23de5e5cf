/*
 * Builds a full-width white strip for the top of a page by placing a "topmarginbox.png" image over
 * a black underline whose size depends on the platform. On iOS the strip is taller, and on notch
 * phones the image is pushed down and enlarged. Other platforms get a fixed 15-unit bar with a
 * 5-unit underline.
 */
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages;

public class TopMarginBar : AbsoluteLayout
    {
        Image topMarginBox;

        public TopMarginBar()
        {
            BackgroundColor = Colors.White;
            topMarginBox = new Image { Source = ImageSource.FromFile("topmarginbox.png"), WidthRequest = App.PageWidth, HeightRequest = 33, Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(0) };
            WidthRequest = App.PageWidth;
           

            double extraMargin = 0;
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                double underlineHeight;
                topMarginBox.HeightRequest = 28;
                underlineHeight = 15;
                // Example on a notch phone: the image is 28 + 17 = 45 high at y 7, above a 24-unit
                // underline; otherwise it is 28 high at y 0 above a 15-unit underline.
                if (App.IsNotchPhone)
                {
                    extraMargin = 7;
                    underlineHeight = 24;
                    topMarginBox.HeightRequest += 17;
                }
                else
                {
                    extraMargin = 0;
                }
                var underlineGrey = new DalrodexUnderline(underlineHeight, App.PageWidth, Colors.Black);
               
                // Both children are positioned from the left edge; the underline is added second,
                // so it is drawn over the image.
                AbsoluteLayout.SetLayoutBounds(topMarginBox, new Rect(0, extraMargin, App.PageWidth, topMarginBox.HeightRequest));
                AbsoluteLayout.SetLayoutBounds(underlineGrey, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));


                Add(topMarginBox);
                Add(underlineGrey);
            }
            else
            {
                // Only this branch fixes the bar's own height; the iOS branch sets no
                // HeightRequest on the bar.
                HeightRequest = 15;
                topMarginBox.HeightRequest = 15;
                topMarginBox.VerticalOptions = LayoutOptions.Start;
				var underlineGrey = new DalrodexUnderline(5, App.PageWidth, Colors.Black);
                
				AbsoluteLayout.SetLayoutBounds(topMarginBox, new Rect(0, extraMargin, App.PageWidth, topMarginBox.HeightRequest));
				AbsoluteLayout.SetLayoutBounds(underlineGrey, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));


				Children.Add(topMarginBox);
				Children.Add(underlineGrey);

			}




        }
    }
