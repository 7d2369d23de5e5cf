/*
 * Builds the white header bar at the top of pages. It shows a company logo, the current company
 * name with a dropdown arrow, the signed-in or delegate user name beneath it, a burger menu action
 * on the right and a grey underline; in the burger menu page a centred settings title replaces the
 * company block. The constructor builds every control, then positions them, then subscribes to
 * property changes on App.ExpensesFolder.startPageInfoPart, so the handler can rely on the
 * controls existing. Company, user and logo changes are applied on the main thread from the shared
 * DataStructure values, and tapping the company block asks the parent MainPageTemplate to toggle
 * its company list.
 */
using System;
using Microsoft.Maui.Controls;
using System.Xml.Serialization;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using static ZennoRa.DataStructure;
using Newtonsoft.Json;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json.Schema;
using System.ComponentModel;

namespace ZennoRa.Pages;

public class CompanySelectTopBar : AbsoluteLayout
{
    /// <summary>
    /// Created in SetupTabGesture and attached to companyInfoStack only, so taps on the menu or
    /// underline never reach it.
    /// </summary>
    TapGestureRecognizer clickFieldRecognizer;

	/// <summary>
	/// Holds the logo beside userInfoStack, carries the tap gesture and is added to the bar only
	/// when not in the burger menu page.
	/// </summary>
	StackLayout companyInfoStack;
		StackLayout companyNameStack;
		CompanyLogoLayout companyImageLayout;
        Image dropdown;
        Image delegateImage;
        StackLayout userInfoStack;
	    StackLayout loginUserIdStack;
	
		BoxView topBox;
		BoxView delegateTopBoxIndicator;

		/// <summary>
		/// Owner page; company list toggling and the pin code page are forwarded to it.
		/// </summary>
		MainPageTemplate parentObject;

		AbsoluteLayout settingsTitleLayout;
		StackLayout networkConnectionStatus;

		/// <summary>
		/// Set from HelperConstants.CompanyBarHeight and used as the height of topBox.
		/// </summary>
		double topBarHeight;
		bool isBusy = false;

		/// <summary>
		/// Cleared when a company is selected and only one exists, so a tap does not open a list
		/// with a single entry; set to true when no company is selected but the user is signed in.
		/// </summary>
		bool allowCompanyListClick = true;
		private bool InBurgerMenuPage { get; set; }

		/// <summary>
		/// The order matters: controls must exist before SetupTopBar positions them and before the
		/// handler can touch them.
		/// </summary>
		public CompanySelectTopBar(MainPageTemplate parentObj, bool inBurgerMenuPage)
        {
			parentObject = parentObj;
			InBurgerMenuPage = inBurgerMenuPage;

			InitializeSelectionTopBar();
			SetupTopBar();
			App.ExpensesFolder.startPageInfoPart.PropertyChanged += StartPageInfoPart_PropertyChanged;

		}

		/// <summary>
		/// Scans the whole navigation stack; used so the company list is not opened automatically
		/// while a LoginPage is on the stack.
		/// </summary>
		private bool NavigationStackContainsLoginPage
		{
			get { 
				foreach (var currentPage in Navigation.NavigationStack)
				{
					if (currentPage is LoginPage) return true;  
				}
				return false;
			}
		}
		/// <summary>
		/// Scans the navigation stack for a CompanyListSelectionPage so a second company list is
		/// not opened on top of one.
		/// </summary>
		private bool NavigationStackContainsCompanyList
		{
			get {
				foreach (var currentPage in Navigation.NavigationStack)
				{
					if (currentPage is CompanyListSelectionPage) return true;
				}
				return false;
			}
		}

        private void StartPageInfoPart_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // UI properties are changed inside BeginInvokeOnMainThread, so every update below runs
            // on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                switch (e.PropertyName)
                {
                    case "CompanyNameSelected":
                        var currentCompanyName = DataStructure.CurrentCompanyName; 
                        // Example: with a company set and companyList.Count of 1 the arrow is
                        // hidden; with 2 or more it is shown; with no company it is always hidden.
                        dropdown.IsVisible = !string.IsNullOrEmpty(DataStructure.CurrentCompanyName) && DataStructure.companyList.Count > 1;
                        User.IsVisible = string.IsNullOrEmpty(DataStructure.CurrentCompanyName) ? false : true;
                        
                        if (!string.IsNullOrEmpty(currentCompanyName))
                        { 
                            allowCompanyListClick = DataStructure.companyList.Count > 1;
                            // Demo mode prefixes "[Demo]"; both forms start with a space to
                            // separate the text from the logo.
                            CompanyName.Text = DataStructure.DemoMode ? " [Demo] " + currentCompanyName : " " + currentCompanyName;
                  
                        }
						else if (DataStructure.IsLoginToService())
						{
							// No company but signed in: the title prompts for a company choice and
							// taps are allowed.
							allowCompanyListClick = true;
                            CompanyName.Text = "  "+ DalrodexResources.SelectCompany_PageTitle;
						   

						// Opens the list automatically only if the stack is non-empty, holds
						// neither a company list nor a login page, and the parent list is not
						// already visible; it then records "NoCompany" as the sync metadata.
						if (Navigation.NavigationStack.Any() && !NavigationStackContainsCompanyList && !NavigationStackContainsLoginPage && !parentObject.CompanyListIsVisible)
						{
							parentObject.CompanyListVisible(true);
							App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NoCompany";
						}
					}
						else
						{
							// Neither a company nor a sign-in: show the no-company text and leave
							// allowCompanyListClick unchanged.
							CompanyName.Text = "  " + DalrodexResources.NoCompany;
						}

						// Runs for all three branches, so the logo always follows the current
						// company name and WebCompanyGuid.
						companyImageLayout.UpdateLogo(DataStructure.CurrentCompanyName, DataStructure.WebCompanyGuid);
                        break;
                    case "UserNameSelected":
                        // In a delegate session the icon is switched to the dark-blue image, which
                        // replaces the placeholder Android starts with.
                        if (DataStructure.IsDelegateSession)
                        {
                            delegateImage.Source = ImageSource.FromFile("delegate_darkblue.png");
                        }
                        // A delegate session shows DelegateNameText in place of the selected user
                        // name.
                        var userName = DataStructure.IsDelegateSession ? DataStructure.DelegateNameText : App.ExpensesFolder.startPageInfoPart.UserNameSelected;
                        User.IsDelegateForSession = DataStructure.IsDelegateSession;
                        User.Text = InBurgerMenuPage ? userName : userName ;
                        // The icon appears only when there is a delegate session and a non-empty
                        // name to show next to it.
                        delegateImage.IsVisible = DataStructure.IsDelegateSession && !String.IsNullOrEmpty(userName);
                        break;
                    case "UpdateCompanyLogo":
                        companyImageLayout.UpdateLogo(DataStructure.CurrentCompanyName, DataStructure.WebCompanyGuid);
                        break;
                }
            });
        }

		~CompanySelectTopBar() 
		{
			// Detaches the handler on finalization, skipping it when startPageInfoPart is null.
			if (App.ExpensesFolder.startPageInfoPart!=null)
			{
				App.ExpensesFolder.startPageInfoPart.PropertyChanged-= StartPageInfoPart_PropertyChanged;
			}
		}

		private void SetupTopBar()
        {
            // topBox is added first, so every later child is drawn on top of the white background.
            AbsoluteLayout.SetLayoutBounds(topBox, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(topBox);


            double bottomMargin = 10;

            // One unit high and page-wide; placed at CompanyBarHeight - 1 so it occupies the last
            // row of the bar.
            DalrodexUnderline underlineGrey = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorTopLine);

            // The Android branch never adds networkConnectionStatus, so the offline icon appears
            // only on other platforms.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
               
                if (InBurgerMenuPage)
                {
                    AbsoluteLayout.SetLayoutBounds(settingsTitleLayout, new Rect(0, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    Children.Add(settingsTitleLayout);
                }
                else
                {
                    // y is 7, three units above the settings title's y of 10.
                    AbsoluteLayout.SetLayoutBounds(companyInfoStack, new Rect(20, 10 - 3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    Children.Add(companyInfoStack);
                }

                // Example: with PageWidth 400 the menu sits at x 345, leaving a 55-unit column on
                // the right.
                AbsoluteLayout.SetLayoutBounds(MenuAction, new Rect((App.PageWidth) - 55, bottomMargin, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                AbsoluteLayout.SetLayoutBounds(underlineGrey, new Rect(0, HelperConstants.CompanyBarHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));


                Children.Add(MenuAction);
            
            
                Children.Add(underlineGrey);
            }else{
                // Limits the company block to PageWidth - 80, which keeps it clear of the 55-unit
                // menu column.
                companyInfoStack.WidthRequest = (App.PageWidth) - 80;
                if (InBurgerMenuPage)
                {
                    // Placed at StatusBarHeight - 20 on notch phones and StatusBarHeight - 3
                    // otherwise.
                    AbsoluteLayout.SetLayoutBounds(settingsTitleLayout, new Rect(0, HelperConstants.StatusBarHeight - (App.IsNotchPhone? 20 : 3), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    Children.Add(settingsTitleLayout);
                }
                else
                {
                    AbsoluteLayout.SetLayoutBounds(companyInfoStack, new Rect(20, bottomMargin, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    Children.Add(companyInfoStack);
                }
                // Unlike Android, the menu gets a fixed 55 by 45 size here.
                AbsoluteLayout.SetLayoutBounds(MenuAction, new Rect((App.PageWidth) - 55, bottomMargin, 55, 45));
                AbsoluteLayout.SetLayoutBounds(underlineGrey, new Rect(0, HelperConstants.CompanyBarHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                Children.Add(MenuAction);
                // No layout bounds are set for this indicator, so it takes AbsoluteLayout's
                // default placement at the origin.
                Children.Add(networkConnectionStatus);
                Children.Add(underlineGrey);
            }
        }

        private void InitializeSelectionTopBar()
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                 topBarHeight = HelperConstants.CompanyBarHeight;
            }else if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
				topBarHeight = HelperConstants.CompanyBarHeight;
			}

            topBox = new BoxView { WidthRequest = App.PageWidth, HeightRequest = topBarHeight, BackgroundColor = Colors.White };
            delegateTopBoxIndicator = new BoxView { WidthRequest = App.PageWidth, HeightRequest = 10, BackgroundColor = HelperConstants.ColorDelegateSession , IsVisible = false};
           
           
            settingsTitleLayout = new AbsoluteLayout();
            // The title area is the bar height minus the status bar height.
            settingsTitleLayout.HeightRequest = (HelperConstants.CompanyBarHeight - HelperConstants.StatusBarHeight);
            settingsTitleLayout.WidthRequest = App.PageWidth;
            settingsTitleLayout.BackgroundColor = Colors.White;

            var culture = DalrodexResources.Culture;
            var menuTitle = DalrodexResources.SettingsPage_Title;
            var settingsTitle = new Label { Text = DalrodexResources.SettingsPage_Title, FontSize = DeviceInfo.Platform == DevicePlatform.Android ? 20 : 16, TextColor = Colors.Black, WidthRequest = App.PageWidth, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                settingsTitle.HeightRequest = (HelperConstants.CompanyBarHeight - HelperConstants.StatusBarHeight);
            }
            else if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                settingsTitle.HeightRequest = 40;
            }
            AbsoluteLayout.SetLayoutBounds(settingsTitle, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            settingsTitleLayout.Children.Add(settingsTitle);

            // The menu receives a reference to this bar through _CompanySelectTopBar.
            MenuAction = new BurgerMenuAction( InBurgerMenuPage) { _CompanySelectTopBar = this };

            // Starts with the current company values; the handler later refreshes it through
            // UpdateLogo.
            companyImageLayout = new CompanyLogoLayout(DataStructure.CurrentCompanyName, DataStructure.WebCompanyGuid);

            dropdown = new Image { WidthRequest = 15, HeightRequest = 15 };
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                dropdown.Scale = 0.8;
            }


            User = new LabelData
            {
                Text = InBurgerMenuPage ? DataStructure.AppUserId : DataStructure.AppUserId
            };

            CompanyName = new LabelImportant
            {
                Text = DataStructure.DemoMode ? "[Demo] " + DataStructure.CurrentCompanyName : DataStructure.CurrentCompanyName ,
                HorizontalTextAlignment = TextAlignment.Start,

            };
            dropdown.Source = ImageSource.FromFile("companydropdown.png");

            // Initially the arrow depends only on a company name being set; the company-count
            // check happens in the handler.
            dropdown.IsVisible = string.IsNullOrEmpty(DataStructure.CurrentCompanyName) ? false : true;
            User.IsVisible = string.IsNullOrEmpty(DataStructure.CurrentCompanyName) ? false : true;


            // Company name and dropdown arrow sit side by side, 1 unit apart.
            companyNameStack = new StackLayout
            {
                Margin = new Thickness(0, 4, 0, 0),
                Padding = new Thickness(0),
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                Children =  {
                    CompanyName,
                    dropdown
                }
            };

            
            // iOS starts with the delegate icon image, other platforms with a placeholder; either
            // way it stays hidden until the handler shows it.
            delegateImage = new Image { Source = DeviceInfo.Platform == DevicePlatform.iOS ? ImageSource.FromFile("delegate_darkblue.png"): ImageSource.FromFile("empty.png"), Margin = new Thickness(0, 0, 0, 0), Aspect = Aspect.AspectFit, HeightRequest = 13, WidthRequest = 13, IsVisible = false };
            loginUserIdStack = new StackLayout
            {
                Margin = new Thickness(4, 0, 0, 0),
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children =  {
                    delegateImage,
                    User
                }
            };




            // Stacks the company name row above the user row.
            userInfoStack = new StackLayout
            {
                Margin = new Thickness(0, 2, 10, 0),
                Orientation = StackOrientation.Vertical  ,
                Spacing = 1,
                Children =  {
                    companyNameStack,
                    loginUserIdStack
                }
            };

			Image networkConnectionImage = new Image { Source = "offlinestatus.png" , WidthRequest = 15, HeightRequest = 15 };

			// Starts visible when DataStructure.ForceConnectionOffline is set;
			// SetNetworkConnectionStatus changes it later.
			networkConnectionStatus = new StackLayout()
			{
				Spacing = 0,
				Children =
				{
					networkConnectionImage
				},
				Padding = new Thickness(0),
				IsVisible = DataStructure.ForceConnectionOffline
			};

			companyInfoStack = new StackLayout()
            {
            };
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                companyInfoStack.Margin = new Thickness(0, 0, 0, 0);
                 // These two options are set on the bar itself, not on companyInfoStack.
                 VerticalOptions = LayoutOptions.Start;
                HorizontalOptions = LayoutOptions.Start;
                companyInfoStack.HeightRequest = 50;
            }
            else
            {
                companyInfoStack.Spacing = 5;
            }
            companyInfoStack.Orientation = StackOrientation.Horizontal;
            companyInfoStack.Children.Add(companyImageLayout);
            companyInfoStack.Children.Add(userInfoStack);

            // Called after companyInfoStack is built, so the recognizer is attached.
            SetupTabGesture();

        }


        /// <summary>
        /// Starts with AppUserId; the UserNameSelected case replaces it with the selected or
        /// delegate name.
        /// </summary>
        public LabelData User { get; set; }
        public Image CompanyImage { get; set; }
        public LabelImportant CompanyName { get; set; }
        public BurgerMenuAction MenuAction { get; set; }


        public void OpenPinCodePage() 
		{
			parentObject?.OpenPinCodePage();

		}

		public void SetNetworkConnectionStatus(bool isConnected)
		{
           
            // Shows the offline icon only while not connected.
            networkConnectionStatus.IsVisible = !isConnected;
		}

        /// <summary>
        /// Setting this also updates MenuAction, and while it is true company block taps are
        /// ignored.
        /// </summary>
        public bool IsBusy {
			get{  
				return isBusy; 
			} 
			set { 
				isBusy = value; 
				MenuAction.IsBusy = value; 
			}
		}

		public void ToggleCompanyList(bool forceHide)
        {
            parentObject.ToggleCompanyList(forceHide);

        }

        private void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            clickFieldRecognizer.Command = new Command(() =>
            {
                // All four conditions must hold; forceHide false lets the parent toggle the list
                // rather than only hide it.
                if(allowCompanyListClick && !IsBusy  && !InBurgerMenuPage && DataStructure.IsLoginToService())  parentObject.ToggleCompanyList(false);
               
            });
            if (companyInfoStack != null) companyInfoStack.GestureRecognizers.Add(clickFieldRecognizer);
        }
    }
