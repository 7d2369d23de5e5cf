/*
 * Builds one list row for expense documents and re-dresses it on every binding as a regular
 * document row, a settlement row, a collapsible section header, or a hidden placeholder for empty
 * entries. The constructor builds the document layout first, snapshots its children, builds the
 * settlement parts, then wraps the document layout in a SwipeView that becomes the cell's View.
 * OnBindingContextChanged reads the bound Expense to pick the layout and to decide which swipe
 * actions are visible. Taps, swipe actions, drag and drop are forwarded to whichever owning page
 * property the host has set, and they do nothing when none matches.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Pages
{
	/// <summary>
	/// The document and settlement layouts are built once per instance in the constructor and
	/// reused across bindings. The section header is built only the first time a section entry is
	/// bound.
	/// </summary>
	public class ElementCell2 : ViewCell
    {

        /// <summary>
        /// When true, OnBindingContextChanged returns right after restoring visibility. That skips
        /// the settlement, section or document layout switch and every swipe item visibility rule,
        /// so the swipe items keep whatever visibility they had before.
        /// </summary>
        public bool ForceNoListAction { get; set; }
		// "My" Menuitems
		SwipeItem deleteSwipeItem, detatchSwipeItem, reconcileSwipeItem, reopenSwipeItem;
		/// <summary>
		/// Right-side items, handed to SwipeView.RightItems in CreateSwipeMenu.
		/// </summary>
		List<SwipeItem> swipeItemsRight, swipeItemsLeft;
		/// <summary>
		/// Static, so one value is shared by every cell. The constructor stores each new cell's
		/// SwipeView here just before assigning it to View. After that, the swipe handlers use it
		/// to remember the last opened SwipeView, so that starting a swipe on one row closes the
		/// open row of another cell.
		/// </summary>
		static SwipeView swipeView;
        
        StackLayout emptyStack, checkboxStack, headerDetailInfoStack;
		/// <summary>
		/// expenseLayoutStack is the SwipeView content, and its children are swapped between
		/// document and settlement parts. settlementLayoutStack holds the settlement parts as first
		/// built. sectionLayoutStack stays null until a section header is bound.
		/// </summary>
		AbsoluteLayout expenseLayoutStack, settlementLayoutStack, sectionLayoutStack, dataStack;
		/// <summary>
		/// The same object as the hidden amount column built in CreateDocumentCellStack;
		/// OnBindingContextChanged makes it visible for document rows.
		/// </summary>
		StackLayout AmountLcyStack;
        Label labelDocumentDate, labelPerDiemDatePeriode, labelHistoryStatus, settlementLabelDate;
		Grid settlementDetailsGrid;
		/// <summary>
		/// Snapshot of expenseLayoutStack's children taken right after the document layout is
		/// built. It is used to put the document row back after a settlement binding cleared that
		/// layout.
		/// </summary>
		List<Microsoft.Maui.IView> expenseLayoutChildren;

		ActivityIndicator indicator;

		/// <summary>
		/// Page-type flags fixed by the constructor. They decide the column count, the vertical
		/// offsets and which swipe items can ever appear.
		/// </summary>
		bool isMultiSelectionPage, isTemplateList, isAllocationListPage, allowDragAndDrop, isSingleSelectionPage;
		/// <summary>
		/// Created lazily in OnAppearing for settlement rows only; the null check keeps a second
		/// recognizer from being added on later appearances.
		/// </summary>
		DropGestureRecognizer dropRecognizer;

		/// <summary>
		/// True kun hvis denne instans er liste til at afstemme
		/// </summary>
		bool IsHistoryList
		{
			// Reads the global active group definition on every access and compares it with 16.
			// Layout choices made during construction use the value current at that moment, so the
			// cell keeps that layout afterwards. Only the visibility of labelHistoryStatus is
			// re-read in OnBindingContextChanged.
			get
			{
            	return App.ExpensesFolder.ActiveGroupDefinition == 16? true:false;
			}
		}

		/// <summary>
		/// Owning pages set by the host after construction. Each handler checks them in its own
		/// fixed order, and an action whose pages are all null does nothing.
		/// </summary>
		public SelectDocumentPage ParentSelectDocumentPage { get; set; }
        public ZennoRa.Custom_Controls.OpenElementsList _OpenElementsList { get; set; }
        public SettlementListPage _SettlementListPage { get; set; }
        public AllocationsPage _AllocationsPage { get; set; }


    /// <summary>
    /// Order matters here. The indicator must exist before CreateDocumentCellStack places it. The
    /// children snapshot needs expenseLayoutStack to be built and must come before any settlement
    /// swap. CreateSwipeMenu runs last because it wraps expenseLayoutStack and sets the static
    /// swipeView that View is taken from.
    /// </summary>
    public ElementCell2(bool allowDragAndDrop, bool multiSelectionPage, bool allocationList, bool singleSelectionList = false, bool isTemplateList = false)
		{
			isSingleSelectionPage = singleSelectionList;
			this.isTemplateList = isTemplateList;
			this.allowDragAndDrop = allowDragAndDrop;
			isMultiSelectionPage = multiSelectionPage;
			isAllocationListPage = allocationList;

            CreateProgressIndicator();

            // Placeholder layout holding a one-unit white box. On Android its background becomes
            // the foreground blue, and OnBindingContextChanged sets it back to white for empty
            // entries.
            emptyStack = new StackLayout { BackgroundColor = Colors.White };
            emptyStack.Children.Add(new BoxView { HeightRequest = 1, IsEnabled = false, Color = Colors.White, BackgroundColor = Colors.White });

            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            {
                emptyStack.BackgroundColor = HelperConstants.ColorForegroundBlue;
            }

            CreateDocumentCellStack();

			// The children are copied into a new list, so later Clear calls on expenseLayoutStack
			// do not empty the snapshot.
			expenseLayoutChildren = new List<Microsoft.Maui.IView>(expenseLayoutStack.Children);

			CreateSettlementCellStack();

			CreateSwipeMenu();

			// Reads the static field, which CreateSwipeMenu has just set to this cell's SwipeView.
			View = swipeView;
		}


        #region SwipeMenu
        /// <summary>
        /// Create the swipe menu
        /// This menu lets the user delete, reconcile and reopen documents by swiping to the left/right (i.e. both directions)
        /// </summary>
        void CreateSwipeMenu()
		{
            // Hidden on history and multi-selection lists. OnBindingContextChanged hides it and
            // then shows it where the delete rules allow.
            deleteSwipeItem = new SwipeItem
			{
				Text = DalrodexResources.ActionMenu_Delete,
				BackgroundColor = Colors.Red,
				IsDestructive = true,
				IsVisible = (IsHistoryList || isMultiSelectionPage) ? false : true
			};


            // The fixed "Verified" text only lasts until a BindingContext exists. The binding on
            // ReconcileLineActionDescription then supplies the text, and OnBindingContextChanged
            // sets its visibility.
            reconcileSwipeItem = new SwipeItem
            {
                Text = "Verified",
                BackgroundColor = Colors.LightGray,
			};
            reconcileSwipeItem.SetBinding(MenuItem.TextProperty, "ReconcileLineActionDescription");
			//Need label so we can change text later
			Label swipeLabel = new Label
			{
                Text = "Verified",
                BackgroundColor = Colors.LightGray,
                HeightRequest = 60,
				TextColor = Colors.Black,
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = 16,
				WidthRequest = 120,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
			};
			// The label mirrors the same bound description, so the custom left-swipe view shows
			// the per-document reconcile text rather than the fixed start text.
			swipeLabel.SetBinding(Label.TextProperty, "ReconcileLineActionDescription");
			// Custom swipe view used as the left action on history lists. Its command reads
			// BindingContext when it fires, so the cell always acts on the Expense bound at that
			// moment, not the one bound when the menu was built.
			var swipeItemView = new SwipeItemView
			{
				Content = swipeLabel,
				BackgroundColor = Colors.Gray,
				Command = new Command(async () =>
				{
        // Documents with ExpenseStatus 17 are ignored. The open elements list takes priority: it
        // is told first, and then the expense sends its own reconcile request. The settlement page
        // handles the reconcile only when that list is unset.
        Expense expense = this.BindingContext as Expense;
					if (expense != null && _OpenElementsList != null)
					{
						if (expense.ExpenseStatus != 17)
						{
							_OpenElementsList.ReconcileDocumentAsync(expense);
							await expense.SendRecocileExpenseAsync();
						}
					}
					else if (expense != null && _SettlementListPage != null)
					{
						if (expense.ExpenseStatus != 17)
						{
							await _SettlementListPage.ReconcileDocument(expense);
						}
					}
				}),

			};


			// Hidden at creation; OnBindingContextChanged shows it only for status 4 documents
			// that allow reopening.
			reopenSwipeItem = new SwipeItem
			{
                Text = DalrodexResources.ActionMenu_Editing,
                BackgroundColor = Colors.LightGray,
				IsVisible = false,
			};

			// Hidden at creation; OnBindingContextChanged shows it only for status 0, 1 or 3
			// documents linked to a settlement.
			detatchSwipeItem = new SwipeItem
			{
                Text = DalrodexResources.ActionMenu_Detach,
                BackgroundColor = Colors.LightGray,
				IsVisible = false,
			};

			// Each handler reads BindingContext when invoked, and the finalizer removes these four
			// subscriptions.
			deleteSwipeItem.Invoked += deleteAction_Clicked;
			reconcileSwipeItem.Invoked += reconcileAction_Clicked;
			reopenSwipeItem.Invoked += reopenAction_Clicked;
			detatchSwipeItem.Invoked += DetatchAction_Clicked;

			// Items in the order delete, reopen, detach. Each is shown only while its IsVisible is
			// true, so a row may reveal none of them.
			swipeItemsRight = new List<SwipeItem>() { deleteSwipeItem, reopenSwipeItem, detatchSwipeItem }; 
            // Assigns the static field, which the constructor reads right after this method
            // returns.
            swipeView = new SwipeView { Content = expenseLayoutStack };

			// These two handlers keep the static swipeView pointing at the SwipeView that is
			// currently open.
			swipeView.SwipeStarted += SwipeView_SwipeStarted;
			swipeView.SwipeEnded += SwipeView_SwipeEnded;

			// Left items exist only on history lists. In Execute mode a full swipe runs the item's
			// command instead of revealing a button.
			if (IsHistoryList)
			{
                swipeView.LeftItems = new SwipeItems { Mode = SwipeMode.Execute };
				swipeView.LeftItems.Add(swipeItemView);
			}
			swipeView.RightItems = new SwipeItems(swipeItemsRight);
		}
		

		/// <summary>
		/// If a different SwipeView is remembered, it is closed before the sender becomes the
		/// remembered one. Example: row A is open and the user starts swiping row B; A closes and
		/// swipeView now refers to B.
		/// </summary>
		void SwipeView_SwipeStarted(System.Object sender, SwipeStartedEventArgs e)
		{
			
			if (swipeView != null && sender != swipeView)
			{
				swipeView.Close();
			}
			
			swipeView = sender as SwipeView;
		}
		
		/// <summary>
		/// Forgets the remembered view when a swipe ends in the closed state, so the next
		/// SwipeStarted has nothing to close.
		/// </summary>
		void SwipeView_SwipeEnded (System.Object sender, SwipeEndedEventArgs e)
		{
			if (!e.IsOpen)
			{
				swipeView = null;
			}
		}

		// Open swipe menu should be closed if new one is opened
		void CloseSwipeMenuHandler (object sender, EventArgs e) 
		{
			// Added to the open elements list's event in OnAppearing. It closes whichever
			// SwipeView the static field holds, which may belong to a different cell.
			if (swipeView != null)
			{
				swipeView.Close();
			}
		}

		//This method does a massive cleanup to prevent Memory Leaks
		~ElementCell2 ()
		{
			// Unsubscribes from the open elements list so that list no longer calls into this
			// cell.
			if(_OpenElementsList != null)
			{
				_OpenElementsList.CloseSwipeMenuHandler-=CloseSwipeMenuHandler;
			}

			// My Menuitems
			if(deleteSwipeItem != null)
			{
				deleteSwipeItem.Invoked -= deleteAction_Clicked;
			}
			

			if(reconcileSwipeItem != null)
			{
				reconcileSwipeItem.Invoked -= reconcileAction_Clicked;
			}
			

			if(reopenSwipeItem != null)
			{
				reopenSwipeItem.Invoked -= reopenAction_Clicked;
			}
			

			if(detatchSwipeItem != null)
			{
				detatchSwipeItem.Invoked -= DetatchAction_Clicked;
			}

			if(swipeView!=null)
			{
				swipeView.SwipeStarted -= SwipeView_SwipeStarted;
			}
		}
		#endregion

		/// <summary>
		/// Runs each time the cell appears, so the subscription is added again on every
		/// appearance. The drop recognizer is added only once.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing ();
			if(_OpenElementsList != null)
			{
				_OpenElementsList.CloseSwipeMenuHandler += CloseSwipeMenuHandler;
			}

			Expense expense = this.BindingContext as Expense;
			if(expense != null)
			{
				// Only settlement rows accept drops. The recognizer goes on expenseLayoutStack,
				// the SwipeView content, and stays there for later bindings of this cell.
				if(expense.IsSettlement && dropRecognizer == null)
				{
					dropRecognizer = new DropGestureRecognizer();
					dropRecognizer.AllowDrop = true;
					dropRecognizer.Drop+= DropRecognizer_Drop;
					expenseLayoutStack.GestureRecognizers.Add(dropRecognizer);
				}


			}
		}

		/// <summary>
		/// Show/hide an progress indicator
		/// </summary>
		void SetIndicator(bool Busy)
		{
			// Visibility and spinning are switched together, so a hidden indicator is not left
			// running.
			indicator.IsVisible = Busy;
			indicator.IsRunning = Busy;
		}

        /// <summary>
        /// Must run before CreateDocumentCellStack, which places this indicator in the row. Android
        /// gets a 20 by 20 size request here; on iOS, CreateDocumentCellStack later sets 4 by 4.
        /// </summary>
        void CreateProgressIndicator()
		{
			indicator = new ActivityIndicator
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			if (Device.RuntimePlatform == "Android")
			{
				indicator.WidthRequest = 20;
				indicator.HeightRequest = 20;
			}
		}

		
		/// <summary>
		/// Detach is handled only by the settlement list page; on any other page the item does
		/// nothing.
		/// </summary>
		void DetatchAction_Clicked(object sender, EventArgs e)
		{
			Expense expense = this.BindingContext as Expense;
			if(expense != null && _SettlementListPage!=null)
			{
				_SettlementListPage.DetachDocument(expense);
			}

		}

		/// <summary>
		/// Sends the delete to the first page that is set, in the order open elements list,
		/// allocations page, settlement list page.
		/// </summary>
		void deleteAction_Clicked(object sender, System.EventArgs e)
		{
			Expense expense = this.BindingContext as Expense;
			if(expense != null && _OpenElementsList != null)
			{
				_OpenElementsList.DeleteExpense(expense);
			}
			else if(expense != null && _AllocationsPage != null)
			{
				_AllocationsPage.DeleteExpense(expense);
			}
			else if(expense != null && _SettlementListPage != null)
			{
				_SettlementListPage.DeleteExpense(expense);
			}

		}

		/// <summary>
		/// Follows the same status-17 rule as the left-swipe command, and the open elements list
		/// again takes priority over the settlement page.
		/// </summary>
		async void reconcileAction_Clicked(object sender, System.EventArgs e)
		{
			Expense expense = this.BindingContext as Expense;

			if(expense != null && _OpenElementsList != null)
			{
				if(expense.ExpenseStatus != 17)
				{
					_OpenElementsList.ReconcileDocumentAsync(expense);
					await expense.SendRecocileExpenseAsync();
				}
			}
			else if(expense != null && _SettlementListPage!=null)
			{
				if(expense.ExpenseStatus != 17)
				{
					_SettlementListPage.ReconcileDocument(expense);
				}
			}
		}

		/// <summary>
		/// Reopen document
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event argument</param>
		async void reopenAction_Clicked(object sender, System.EventArgs e)
		{
			// Reopen goes only through the open elements list, and that call is awaited.
			Expense expense = this.BindingContext as Expense;

			if(expense != null && _OpenElementsList != null)
			{
                await _OpenElementsList.ReopenDocument(expense);
			}

		}

        /// <summary>
        /// Builds the settlement row as a three-column grid of icon, description and amounts, with
        /// the date label and a separator placed over it in settlementLayoutStack. Column widths
        /// come from the page width. With PageWidth 400 on a non-history list, the cell width is
        /// 390, the date column is 390 × 0.6 = 234, the icon column is 30 and the data column is
        /// 390 − 234 − 30 = 126.
        /// </summary>
        void CreateSettlementCellStack()
        {
            double cellWitdh = App.PageWidth - 10;
            double iconWidth = IsHistoryList == true ? 42 : 30;
            double dateWdth = 0.6;
            double dateColWidth = cellWitdh * dateWdth;
            double dataColwidth = cellWitdh - dateColWidth - iconWidth;

            // The amount labels get the data column width less 27, which leaves exactly the 27
            // units taken by the caption beside them. In the example above that is 99 + 27 = 126.
            Label amountDataLabel = new Label 
			{
				HorizontalOptions = LayoutOptions.End,
				TextColor = Colors.Black,
				HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
				WidthRequest = dataColwidth - 27,
				FontSize = 13,
			};

			amountDataLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline4");
            

			Label ThirdDataLabel = new Label 
			{
				HorizontalOptions = LayoutOptions.End,
				WidthRequest = dataColwidth - 27,
				TextColor = Colors.Black,
				HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 13,
			};
			ThirdDataLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline2");

			Label unitcaption = new Label
			{
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
                TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.NoWrap,
				WidthRequest = 27,
				FontSize = 11
			};

			unitcaption.SetBinding(Label.TextProperty, "ExpenseCellDataline3");

			Label fourthDataLabel = new Label
			{
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.TailTruncation,
				FontSize = 13,
			};

			fourthDataLabel.SetBinding(Label.TextProperty, "HistoryStatusLine");
			// The status line shows only while the bound DocumentStatusIsVisible is true.
			fourthDataLabel.SetBinding(Label.IsVisibleProperty, "DocumentStatusIsVisible");

			// The label is half the page wide and right-aligned. It is placed at half the page
			// minus 8 or 9, so its right edge lands 8 or 9 units short of the page edge.
			settlementLabelDate = new Label 
			{
				HorizontalOptions = LayoutOptions.End, TextColor = HelperConstants.ColorMainTextList, FontSize = 13, WidthRequest = App.PageWidth / 2
			};
			settlementLabelDate.SetBinding(Label.TextProperty, "ExpenseCellDataline1");
			settlementLabelDate.HorizontalTextAlignment = TextAlignment.End;

			// Colored strip bound to the history status color. It is stacked with the warning
			// icons in layoutOverTypeChoose, which is used only on history lists.
			BoxView eventbox = new BoxView
			{
				WidthRequest = 15, HeightRequest = HelperConstants.DocumentElementHeight
			};
			eventbox.SetBinding(BoxView.BackgroundColorProperty, "HistoryStatusTextColor");

			Image Icon1 = new Image
			{
				Source = ImageSource.FromFile("warning.png"), Margin = new Thickness(1, 0, 0, 0), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, HeightRequest = 13, WidthRequest = 13
			};

			// Both icons bind their visibility and their source, so the file name given above is
			// only a start value.
			Icon1.SetBinding(Image.IsVisibleProperty, "IsLimitValueExceededForSettlement");
			Icon1.SetBinding(Image.SourceProperty, "LimitValueExceededImageSource");

			Image reconciledIcon = new Image();
			reconciledIcon.HorizontalOptions = LayoutOptions.Center;
			reconciledIcon.VerticalOptions = LayoutOptions.Center;
			reconciledIcon.Margin = new Thickness(1, 21, 1, 2);
            reconciledIcon.HeightRequest = 11;
            reconciledIcon.WidthRequest = 11;

            reconciledIcon.SetBinding(VisualElement.IsVisibleProperty, "DocumentIsReconciled");
            reconciledIcon.SetBinding(Image.SourceProperty, "DocumentIsReconciledImageSource");
            
			StackLayout stackIconWarning = new StackLayout 
			{
				Margin = new Thickness(0), Padding = new Thickness(0), HorizontalOptions = LayoutOptions.Start, Orientation = StackOrientation.Vertical, WidthRequest = 13, HeightRequest = HelperConstants.DocumentElementHeight - 10
			};
			stackIconWarning.Children.Add(Icon1);

			stackIconWarning.Children.Add(reconciledIcon);

			Label OurNewLabel = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
                TextColor = DataStructure.CellDetailTextColor(),
                FontSize = 11,
				WidthRequest = 27,
				LineBreakMode = LineBreakMode.NoWrap
			};

			OurNewLabel.SetBinding(Label.TextProperty, "ValueUnitCaption");

			Label DefCnyCode = new Label
			{
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.TailTruncation,
				FontSize = 16,
                VerticalTextAlignment = TextAlignment.Center,
			};

			DefCnyCode.SetBinding(Label.TextProperty, "ExpenseLineDescription");
			DefCnyCode.SetBinding(Label.FontAttributesProperty, "LineFontAttribute");
			DefCnyCode.SetBinding(Label.TextColorProperty, "LineTextColor");

			Image TypeExpence = new Image { HorizontalOptions = LayoutOptions.Start };

			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
			{
				TypeExpence.Margin = new Thickness(0);
				TypeExpence.Aspect = Aspect.AspectFit;
				TypeExpence.WidthRequest = 25;
				TypeExpence.HeightRequest = 25;
			}
			TypeExpence.SetBinding(Image.SourceProperty, "ElementTypeImage");

			// Overlay 15 units wide, with the status strip at the origin and the icon column
			// offset by (1, 5).
			AbsoluteLayout layoutOverTypeChoose = new AbsoluteLayout
			{
				WidthRequest = 15, HeightRequest = HelperConstants.DocumentElementHeight
			};
			AbsoluteLayout.SetLayoutBounds(eventbox, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutBounds(stackIconWarning, new Rect(1, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

			layoutOverTypeChoose.Children.Add(eventbox);
			layoutOverTypeChoose.Children.Add(stackIconWarning);

			// This tap forwards only to the open elements list, and it is attached only on iOS.
			TapGestureRecognizer listItemTap = new TapGestureRecognizer();
			listItemTap.NumberOfTapsRequired = 1;
			listItemTap.Command = new Command(() =>
			{
				Expense expense = this.BindingContext as Expense;
				if (expense != null && _OpenElementsList != null)
				{
					_OpenElementsList.ListItemClicked(expense);
				}
			});

			StackLayout stackTypeIcon = new StackLayout { Orientation = StackOrientation.Horizontal };
			stackTypeIcon.Spacing = 3;
			// Android rows request a height of 60, iOS rows 55.
			stackTypeIcon.HeightRequest = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ? 60 : 55;
			stackTypeIcon.HorizontalOptions = LayoutOptions.Start;
			stackTypeIcon.VerticalOptions = LayoutOptions.Center;
			
			// History lists show the status overlay before the type image with no margin. Other
			// lists show only the type image, indented by 7.
			if (IsHistoryList)
			{
				stackTypeIcon.Margin = new Thickness(0);
				stackTypeIcon.Children.Add(layoutOverTypeChoose);
				stackTypeIcon.Children.Add(TypeExpence);
			}
			else
			{
				stackTypeIcon.Margin = new Thickness(7, 0, 0, 0);
				stackTypeIcon.Children.Add(TypeExpence);
			}

			

			// Replaces the Android height of 25 set above with 30 on every non-iOS platform; iOS
			// gets 25.
			TypeExpence.HeightRequest = Device.RuntimePlatform == "iOS"
										? 25
										: 30;
			stackTypeIcon.VerticalOptions = LayoutOptions.Center;

			settlementDetailsGrid = new Grid { HeightRequest = 60, ColumnSpacing = 0 };
			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
				settlementDetailsGrid.GestureRecognizers.Add(listItemTap);
			// Absolute column widths in the order icon, description, data, matching the column
			// indexes used by the Add calls below.
			settlementDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iconWidth, GridUnitType.Absolute) });
			settlementDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dateColWidth, GridUnitType.Absolute) });
			settlementDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dataColwidth, GridUnitType.Absolute) });

			var groupLabelLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = dataColwidth,
				Spacing = 1
			};

			groupLabelLayout.Children.Add(amountDataLabel);
			groupLabelLayout.Children.Add(OurNewLabel);

			var unitCaptionLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = dataColwidth,
				Spacing = 1
			};

			unitCaptionLayout.Children.Add(ThirdDataLabel);
			unitCaptionLayout.Children.Add(unitcaption);

			// The amount line sits at 22 and the second data line at 41 on iOS, and at 19 and 37
			// elsewhere.
			AbsoluteLayout layoutAmountType = new AbsoluteLayout { WidthRequest = dataColwidth, HeightRequest = 60 };

			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
			{
				AbsoluteLayout.SetLayoutBounds(groupLabelLayout, new Rect(0, 22, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(unitCaptionLayout, new Rect(0, 41, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

				layoutAmountType.Children.Add(groupLabelLayout);
				layoutAmountType.Children.Add(unitCaptionLayout);
			}
			else
			{
				AbsoluteLayout.SetLayoutBounds(groupLabelLayout, new Rect(0, 19, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(unitCaptionLayout, new Rect(0, 37, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

				layoutAmountType.Children.Add(groupLabelLayout);
				layoutAmountType.Children.Add(unitCaptionLayout);
			}

			StackLayout AmountType = new StackLayout { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(5, 0, 0, 0) };

			if (Device.RuntimePlatform == "iOS")
			{
				AmountType.Padding = new Thickness(0, 5, 0, 0);
			}
			else
			{
				AmountType.Padding = new Thickness(0, 2, 0, 0);
			}

			AmountType.Children.Add(fourthDataLabel);
			AmountType.Children.Add(DefCnyCode);

			settlementDetailsGrid.Add(stackTypeIcon, 0, 0);
			settlementDetailsGrid.Add(AmountType, 1, 0);
			settlementDetailsGrid.Add(layoutAmountType, 2, 0);

			// The separator is placed on the last row of the cell, at DocumentElementHeight − 1.
			DalrodexUnderline eventseperator = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
			settlementLayoutStack = new AbsoluteLayout { WidthRequest = App.PageWidth, HeightRequest = HelperConstants.DocumentElementHeight, BackgroundColor = Colors.White };
			
			// Single-selection lists take the background from the Expense's BackgroundCellColor
			// instead of the fixed white.
			if(isSingleSelectionPage == true)
			{
				settlementLayoutStack.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundCellColor");
			}

			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
			{
				settlementLayoutStack.Children.Add(settlementDetailsGrid);

				AbsoluteLayout.SetLayoutBounds(settlementLabelDate, new Rect(App.PageWidth / 2 - 9, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(eventseperator, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

				settlementLayoutStack.Children.Add(settlementLabelDate);
				settlementLayoutStack.Children.Add(eventseperator);
			}
			else
			{
				settlementLayoutStack.Children.Add(settlementDetailsGrid);

				AbsoluteLayout.SetLayoutBounds(settlementLabelDate, new Rect(App.PageWidth / 2 - 8, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(eventseperator, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

				settlementLayoutStack.Children.Add(settlementLabelDate);
				settlementLayoutStack.Children.Add(eventseperator);
			}
		}

		/// <summary>
		/// Builds the regular document row into expenseLayoutStack. It is a grid with an optional
		/// checkbox column, the icon column, the description column and the data column, plus
		/// absolutely placed header info, per-diem date, indicator and separator. Example with
		/// PageWidth 400 on a multi-selection page: checkbox 35, cell width 400 − 10 − 35 = 355,
		/// description 355 × 0.64 = 227.2, icon 30, data 355 − 227.2 − 30 = 97.8. The four columns
		/// total 390. Without multi-selection, the data column is 390 − 249.6 − 30 = 110.4.
		/// </summary>
		void CreateDocumentCellStack()
		{
            int detailsCheckBoxWidth = 0;
            if (isMultiSelectionPage)
            {
                detailsCheckBoxWidth = 35;
            }
			double cellWitdh = App.PageWidth - 10 - detailsCheckBoxWidth;
            //Let the file and bookmark icon be wider when on History page
            double iconWidth = isMultiSelectionPage? 30: IsHistoryList == true ? 42 : 30;
			double dateWdth = 0.64;
			double dateColWidth = cellWitdh * dateWdth;
			double dataColwidth = cellWitdh - dateColWidth - iconWidth;

			Label LabelDescription = new Label
			{
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center,
                FontSize = 16,
				WidthRequest = dateColWidth,
			};

			LabelDescription.SetBinding(Label.TextProperty, "ExpenseLineDescription");
			LabelDescription.SetBinding(Label.FontAttributesProperty, "LineFontAttribute");
			LabelDescription.SetBinding(Label.TextColorProperty, "LineTextColor");

			Label LabelDataExpDate = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				WidthRequest = dataColwidth - 27,
				TextColor = Colors.Black,
				HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 13,
			};

			LabelDataExpDate.SetBinding(Label.TextProperty, "ExpenseCellDataline2");

			Label LabelDataAmount = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				TextColor = Colors.Black,
				HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 13,
			};
			LabelDataAmount.SetBinding(Label.TextProperty, "ExpenseCellDataline4");

			Label LabelDataOverHeadExpDesc = new Label
			{
				HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.NoWrap,
				WidthRequest = 27,
				FontSize = 11
			};

			LabelDataOverHeadExpDesc.SetBinding(Label.TextProperty, "ValueUnitCaption");

			Label LabelSetlCnyCaption = new Label
			{
				HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
				WidthRequest = 27,
                TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 11,
			};

			LabelSetlCnyCaption.SetBinding(Label.TextProperty, "CurrentDefaultCurrencyCaption");

			StackLayout ColLabelDataAmount = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};
			ColLabelDataAmount.Spacing = 1;

			ColLabelDataAmount.Children.Add(LabelDataAmount);
			ColLabelDataAmount.Children.Add(LabelSetlCnyCaption);

			// The starting visibility follows the active group at construction time.
			// OnBindingContextChanged re-evaluates it and also hides it for allocations.
			labelHistoryStatus = new Label
			{
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 14,
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center,
				IsVisible = App.ExpensesFolder.ActiveGroupDefinition == 16 ? true : false
			};

			labelHistoryStatus.SetBinding(Label.TextProperty, "HistoryStatusLine");

			// Hidden on multi-selection pages, where its container layoutOverTypeImage is hidden
			// too.
			BoxView colorHistoryStatus = new BoxView
			{
				WidthRequest = 15,
				HeightRequest = HelperConstants.DocumentElementHeight, 
				IsVisible = !isMultiSelectionPage
			};
			colorHistoryStatus.SetBinding(BoxView.BackgroundColorProperty, "HistoryStatusTextColor");

			labelDocumentDate = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.NoWrap,
                FontSize = 13,
			};

			labelDocumentDate.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

			// Starts hidden and is bound to the same field as labelDocumentDate.
			// OnBindingContextChanged shows it for per-diem documents in place of
			// headerDetailInfoStack.
			labelPerDiemDatePeriode = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.NoWrap,
                FontSize = 13,
				WidthRequest = App.PageWidth / 2,
				IsVisible = false
			};
			

			labelPerDiemDatePeriode.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

			// The source set here is replaced by the AttachmentImage binding once an item is
			// bound.
			Image paperClip = new Image { Source = DataStructure.GetPaperClipImageSource(), HorizontalOptions = LayoutOptions.Start, HeightRequest = 14 };
			paperClip.SetBinding(Image.SourceProperty, "AttachmentImage");

			Image typeImage = new Image { HorizontalOptions = LayoutOptions.Start };

			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
			{
				typeImage.Margin = new Thickness(0);
				typeImage.Aspect = Aspect.AspectFit;
				typeImage.WidthRequest = 25;
				typeImage.HeightRequest = 25;
			}
			typeImage.SetBinding(Image.SourceProperty, "ElementTypeImage");

			typeImage.HeightRequest = Device.RuntimePlatform == "iOS"
										? 25
										: 30;

			Image limitExceedWarningInfo = new Image 
            {
                Margin = new Thickness(1, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HeightRequest = 13, WidthRequest = 13
			};
			limitExceedWarningInfo.SetBinding(Image.IsVisibleProperty, "IsLimitValueExceeded");
			limitExceedWarningInfo.SetBinding(Image.SourceProperty, "LimitValueExceededImageSource");

			Image completedTypeImage = new Image { HorizontalOptions = LayoutOptions.Start, HeightRequest = 14 };
			completedTypeImage.SetBinding(Image.SourceProperty, "CompletedTypeImage");

			Image documentIsReconciledImage = new Image { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, 
                Margin = new Thickness(1, 21, 1, 2), HeightRequest = 11, WidthRequest = 11 };

			documentIsReconciledImage.SetBinding(Image.SourceProperty, "DocumentIsReconciledImageSource");
			documentIsReconciledImage.SetBinding(Image.IsVisibleProperty, "DocumentIsReconciled");

			StackLayout colTypeImageP = new StackLayout //Reflect IsLimitValueExceeded
			{
				Margin = new Thickness(0), Padding = new Thickness(0), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Vertical, WidthRequest = 13, HeightRequest = HelperConstants.DocumentElementHeight
			};
			colTypeImageP.Children.Add(limitExceedWarningInfo);
			colTypeImageP.Children.Add(documentIsReconciledImage);

			

			// Checkbox whose picture follows the Expense's SelectedImage. It is placed in the grid
			// only on multi-selection pages.
			Image imgCheck = new Image
			{
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 25,
				WidthRequest = 25,
                Margin = new Thickness(0, 2, 0, 0),
                BackgroundColor = Colors.Transparent,
                Source = "checkbox_unchecked.png"
			};
            imgCheck.SetBinding(Image.SourceProperty, "SelectedImage");

			TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.NumberOfTapsRequired = 1;
			// The selection page receives the click only on multi-selection pages where it is set.
			// Otherwise the click goes to the first non-null page among open elements list,
			// settlement list page and allocations page.
			tapGestureRecognizer.Command = new Command(() => {
				Expense expense = this.BindingContext as Expense;
				if (expense != null)
				{
					//If selection page send clicked event to the detailpage and not the openElemenList
					if(isMultiSelectionPage && ParentSelectDocumentPage !=null)
					{
                        ParentSelectDocumentPage.ListItemClicked(expense);
					}
					
					else if(_OpenElementsList != null)
					{
						_OpenElementsList.ListItemClicked(expense);
					}
					else if(_SettlementListPage != null)
					{
						_SettlementListPage.ListItemClicked(expense);
					}
					else if(_AllocationsPage != null)
					{
						_AllocationsPage.ListItemClicked(expense);
					}
					
				}
			});

			Grid listDataGrid = new Grid
			{
				HeightRequest = 60,
				ColumnSpacing = 0
			};


			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
            {
                listDataGrid.GestureRecognizers.Add(tapGestureRecognizer);
            }
            

			// When present, the checkbox column comes first and shifts every other column index up
			// by one; the Add calls at the end use matching indexes.
			if(isMultiSelectionPage)
			{
                listDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(detailsCheckBoxWidth, GridUnitType.Absolute) });
			}
			
			listDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iconWidth, GridUnitType.Absolute) });
			listDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dateColWidth, GridUnitType.Absolute) });
			listDataGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dataColwidth, GridUnitType.Absolute) });

			StackLayout columnTypeImage = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Spacing = 2
			};

			columnTypeImage.Children.Add(completedTypeImage);
			columnTypeImage.Children.Add(paperClip);
			columnTypeImage.Children.Add(labelDocumentDate);

			// Fixed at 112 wide and placed at PageWidth − 120 on iOS or − 122 elsewhere, so its
			// right edge ends 8 or 10 units from the page edge.
			headerDetailInfoStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, WidthRequest = 112 };

			headerDetailInfoStack.Children.Add(columnTypeImage);

			StackLayout historyWaitingForApprLayout = new StackLayout
			{
				Padding = new Thickness(0, 0, 0, 0),
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.Center,
				Spacing = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 5 : 3,
				Margin = new Thickness(5, 0, 0, 0)
			};

			historyWaitingForApprLayout.Children.Add(labelHistoryStatus);
			historyWaitingForApprLayout.Children.Add(LabelDescription);

			// Starts hidden; OnBindingContextChanged makes it visible through AmountLcyStack for
			// document rows.
			StackLayout columnAmountLayoutLabelText = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, WidthRequest = dataColwidth, IsVisible= false};
			columnAmountLayoutLabelText.Children.Add(ColLabelDataAmount);

			AmountLcyStack = columnAmountLayoutLabelText;

			StackLayout stackLabelDateAndPhaseIndicator = new StackLayout 
            { 
                Orientation = StackOrientation.Horizontal, 
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = dataColwidth,
                Spacing = 1
            };

			stackLabelDateAndPhaseIndicator.Children.Add(LabelDataExpDate);
            stackLabelDateAndPhaseIndicator.Children.Add(LabelDataOverHeadExpDesc);

			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
			{
				stackLabelDateAndPhaseIndicator.VerticalOptions = LayoutOptions.End;
				stackLabelDateAndPhaseIndicator.Margin = new Thickness(0, 5, 0, 0);
			}

			dataStack = new AbsoluteLayout { WidthRequest = dataColwidth, HeightRequest = 60 };
			
			// On iOS the amount line sits at 21 and the date line at 42 − vp. Allocation template
			// lists use vp 21, giving 21; other allocation lists use vp 10, giving 32; all other
			// lists use 42. Allocation lists leave out the amount line.
			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
			{
				if(isAllocationListPage == false)
				{
					AbsoluteLayout.SetLayoutBounds(columnAmountLayoutLabelText, new Rect(0, 21, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					dataStack.Children.Add(columnAmountLayoutLabelText);
				}

				double vp = 0;
				if(isAllocationListPage == true && isTemplateList == true)
				{
					vp = 21;
				}
				else if(isAllocationListPage == true && isTemplateList == false)
				{
					vp = 10;
				}

				AbsoluteLayout.SetLayoutBounds(stackLabelDateAndPhaseIndicator, new Rect(0, 42 - vp, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				dataStack.Children.Add(stackLabelDateAndPhaseIndicator);
			}
			else
			{
				if(isAllocationListPage == false)
				{
					AbsoluteLayout.SetLayoutBounds(columnAmountLayoutLabelText, new Rect(0, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					dataStack.Children.Add(columnAmountLayoutLabelText);
				}

				// On other platforms the amount line sits at 20 and the date line at 32, or at 24
				// on allocation lists.
				double vp = isAllocationListPage == true ? 8 : 0;
				
				AbsoluteLayout.SetLayoutBounds(stackLabelDateAndPhaseIndicator, new Rect(0, 32 - vp, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				dataStack.Children.Add(stackLabelDateAndPhaseIndicator);
			}

			StackLayout bookmarkColumnLayout = new StackLayout
			{
				Padding = new Thickness(1, 1, 1, 1)
			};
			bookmarkColumnLayout.Children.Add(indicator);

			StackLayout typeIconStackBackgroundColor = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 3,
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness(0, 0, 0, 0)
			};

			// Hidden on multi-selection pages. It holds the status strip and the warning and
			// reconciled icons, and is added only on history lists.
			AbsoluteLayout layoutOverTypeImage = new AbsoluteLayout { WidthRequest = 15, HeightRequest = HelperConstants.DocumentElementHeight, IsVisible=!isMultiSelectionPage };
			AbsoluteLayout.SetLayoutBounds(colorHistoryStatus, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutBounds(colTypeImageP, new Rect(1, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            layoutOverTypeImage.Children.Add(colorHistoryStatus);
			layoutOverTypeImage.Children.Add(colTypeImageP);
            
			if (IsHistoryList)
			{
				typeIconStackBackgroundColor.Margin = new Thickness(0);
				typeIconStackBackgroundColor.Children.Add(layoutOverTypeImage);
				typeIconStackBackgroundColor.Children.Add(typeImage);
			}
			else
			{
				typeIconStackBackgroundColor.Margin = new Thickness(7, 0, 0, 0);
				typeIconStackBackgroundColor.Children.Add(typeImage);
			}

			checkboxStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0, 0, 0, 0)
			};

			checkboxStack.Children.Add(imgCheck);


			AbsoluteLayout documentLayoutOverClass = new AbsoluteLayout { HeightRequest = 60 };

			// History lists start the description block at 5, leaving room for the status line
			// above it. Other lists place the single line lower, at 17 on Android and 19 on iOS.
			AbsoluteLayout.SetLayoutBounds(historyWaitingForApprLayout, new Rect(0, App.ExpensesFolder.ActiveGroupDefinition == 16 ? 5
																		: Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ? 17 : 19, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			
			documentLayoutOverClass.Children.Add(historyWaitingForApprLayout);

			// With multi-selection the grid uses columns 0 to 3 with the checkbox first; otherwise
			// it uses columns 0 to 2.
			if(isMultiSelectionPage)
			{
                typeIconStackBackgroundColor.VerticalOptions = LayoutOptions.Center;
				checkboxStack.VerticalOptions = LayoutOptions.Center;
                
                listDataGrid.Add(checkboxStack, 0, 0);
                listDataGrid.Add(typeIconStackBackgroundColor, 1, 0);
                listDataGrid.Add(documentLayoutOverClass, 2, 0);
				listDataGrid.Add(dataStack, 3, 0);
			}
			else
			{
				typeIconStackBackgroundColor.VerticalOptions = LayoutOptions.Center;
                listDataGrid.Add(typeIconStackBackgroundColor, 0, 0);
				listDataGrid.Add(documentLayoutOverClass, 1, 0);
				listDataGrid.Add(dataStack, 2, 0);
			}

			DalrodexUnderline expenseUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

			expenseLayoutStack = new AbsoluteLayout { WidthRequest = App.PageWidth, HeightRequest = HelperConstants.DocumentElementHeight, BackgroundColor = Colors.White };

			if(isSingleSelectionPage == true)
			{
				expenseLayoutStack.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundCellColor");
			}

			// Dragging is enabled only when the constructor asked for it.
			// DragRecognizer_DragStarting puts the Expense id in the drag data.
			if (allowDragAndDrop)
			{
				DragGestureRecognizer dragEvent = new DragGestureRecognizer();
				dragEvent.CanDrag = true;
				dragEvent.DragStarting+= DragRecognizer_DragStarting;
				expenseLayoutStack.GestureRecognizers.Add(dragEvent);
			}
			

			// The indicator is centered horizontally at half the page, 20 from the top. It is
			// added first, so children added later are drawn over it.
			AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			expenseLayoutStack.Children.Add(indicator);

			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
			{
				// On allocation lists the header info moves down by 9 on iOS and by 8 elsewhere.
				// Template lists do not get it at all.
				expenseLayoutStack.Children.Add(listDataGrid);

				double vp = isAllocationListPage == true ? 9 : 0;

				AbsoluteLayout.SetLayoutBounds(labelPerDiemDatePeriode, new Rect(App.PageWidth / 2 - 9, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(expenseUnderline, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                if(isTemplateList == false)
                {
                    AbsoluteLayout.SetLayoutBounds(headerDetailInfoStack, new Rect(App.PageWidth - 120, 0 + vp, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    expenseLayoutStack.Children.Add(headerDetailInfoStack);
                }

				expenseLayoutStack.Children.Add(labelPerDiemDatePeriode);
				expenseLayoutStack.Children.Add(expenseUnderline);
				// iOS gets a 4 by 4 indicator request; Android keeps the 20 by 20 set in
				// CreateProgressIndicator.
				indicator.HeightRequest = 4;
				indicator.WidthRequest = 4;
			}
			else
			{
				expenseLayoutStack.Children.Add(listDataGrid);

				double vp = isAllocationListPage == true? 8 : 0;
				AbsoluteLayout.SetLayoutBounds(labelPerDiemDatePeriode, new Rect(App.PageWidth / 2 - 9, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(expenseUnderline, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                if (isTemplateList == false)
                {
                    AbsoluteLayout.SetLayoutBounds(headerDetailInfoStack, new Rect(App.PageWidth - 122, 0 + vp, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    expenseLayoutStack.Children.Add(headerDetailInfoStack);
                }
                
				expenseLayoutStack.Children.Add(labelPerDiemDatePeriode);
			    expenseLayoutStack.Children.Add(expenseUnderline);
			}
		}


		/// <summary>
		/// Puts the bound Expense id in the drag data as text, or an empty string when the id is
		/// Guid.Empty. Nothing is set when no Expense is bound.
		/// </summary>
		void DragRecognizer_DragStarting(object sender, DragStartingEventArgs e)
		{
			Expense selectedExpense = this.BindingContext as Expense;
			if(selectedExpense != null)
			{
				e.Data.Text = selectedExpense.ExpenseId==Guid.Empty?"": selectedExpense.ExpenseId.ToString();
			}
			
		}

		/// <summary>
		/// Reads the dropped text, which for drags from these cells is an expense id string, and
		/// asks the open elements list to move that document into the settlement bound here. After
		/// the move finishes, the row scales to 1.1 and back, 200 ms each. Nothing happens when no
		/// open elements list is set.
		/// </summary>
		async void DropRecognizer_Drop(object sender, DropEventArgs e)
		{
			Expense settlement = this.BindingContext as Expense;
			string content = await e.Data.GetTextAsync();

			if(_OpenElementsList != null)
			{
				await _OpenElementsList.MoveDocumentToSettlement(content, settlement);

				await base.View.ScaleTo(1.1, 200);
				await base.View.ScaleTo(1, 200);
				
			}
		}
		/// <summary>
		/// Builds the section header row on first use. It is a colored bar half the row height,
		/// with the description on the left and an expand/collapse image 40 units from the right
		/// edge.
		/// </summary>
		void createSectionCellStack()
		{
			var tsizeCell = HelperConstants.DocumentElementHeight / 2;

			var expcolappimagesec = new Image
			{
				HeightRequest = 15, WidthRequest = 15, Margin = new Thickness(0), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start
			};

			expcolappimagesec.SetBinding(Image.SourceProperty, "GroupExpandCollapseImage");

			Label LabelDataExpDesc01 = new Label
			{
				FontFamily = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
				TextColor = Colors.White,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = 16,
				HeightRequest = tsizeCell
			};

			LabelDataExpDesc01.SetBinding(Label.TextProperty, "ExpenseLineDescription");

			StackLayout ColLabelDataExpDesc = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 4
			};

			ColLabelDataExpDesc.Children.Add(LabelDataExpDesc01);


			sectionLayoutStack = new AbsoluteLayout { WidthRequest = App.PageWidth, HeightRequest = tsizeCell, BackgroundColor = Color.FromRgb(0, 183, 195) };

			// A tap passes the bound Expense to the open elements list, which expands or collapses
			// that section.
			var labTapSec = new TapGestureRecognizer
			{
				Command = new Command(async () =>
				{
					Expense expense = this.BindingContext as Expense;
					_OpenElementsList.ExpandCollapseSectionHeader(expense);
				}),
				NumberOfTapsRequired = 1
			};

			sectionLayoutStack.GestureRecognizers.Add(labTapSec);

			DalrodexUnderline eventseperator = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
			AbsoluteLayout.SetLayoutBounds(ColLabelDataExpDesc, new Rect(10, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

			sectionLayoutStack.Children.Add(ColLabelDataExpDesc);
			if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
			{
				AbsoluteLayout.SetLayoutBounds(expcolappimagesec, new Rect(App.PageWidth - 40, 7, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				// The separator sits at the bottom of the half-height bar: at tsizeCell on iOS and
				// one unit higher elsewhere.
				AbsoluteLayout.SetLayoutBounds(eventseperator, new Rect(0, tsizeCell, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

				sectionLayoutStack.Children.Add(expcolappimagesec);
				sectionLayoutStack.Children.Add(eventseperator);
			}
			else
			{
				AbsoluteLayout.SetLayoutBounds(expcolappimagesec, new Rect(App.PageWidth - 40, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				AbsoluteLayout.SetLayoutBounds(eventseperator, new Rect(0, tsizeCell - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

				sectionLayoutStack.Children.Add(expcolappimagesec);
				sectionLayoutStack.Children.Add(eventseperator);
			}

		}

		
		/// <summary>
		/// Re-applies per-item state each time the cell gets a new context. This includes undoing
		/// state left by the previous item, because the same cell instance can be bound again. A
		/// context that is not an Expense, including null, changes nothing.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			Expense expense = this.BindingContext as Expense;
			
			if(expense != null)
			{

                if (labelHistoryStatus != null)
                {
                    
                    // The status label shows only on history lists (group 16), and never for
                    // allocations.
                    labelHistoryStatus.IsVisible = App.ExpensesFolder.ActiveGroupDefinition == 16 && !expense.IsAllocation ? true : false;
                }

                // Empty entries collapse the whole view to zero height and disable it.
                if (expense.EmptyExpense)
                {
                    emptyStack.BackgroundColor = Colors.White;
                    this.View.HeightRequest = 0;
                    this.View.IsEnabled = false;
                    this.View.IsVisible = false;
                }
				else
				{
                    // Undoes a collapse from an earlier empty binding. ClearValue returns the
                    // height to its default instead of to a fixed number.
                    if (!this.View.IsVisible)
                    {
                        this.View.ClearValue(VisualElement.HeightRequestProperty);
                        this.View.IsEnabled = true;
                        this.View.IsVisible = true;
                    }

                    if(ForceNoListAction)
                    {
                        return;
                    }

					// Settlements rebuild the SwipeView's content in place by clearing it and
					// adding the settlement grid, the date label and a new separator. The local
					// swipeView here is this cell's View, not the static field.
					if (expense.IsSettlement)
					{
                        SwipeView swipeView = this.View as SwipeView;
                        if (swipeView != null)
                        {
                            if (swipeView.Content is AbsoluteLayout mainLayout)
                            {
                                DalrodexUnderline eventseperator = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
                                mainLayout.Children.Clear();
                                mainLayout.Children.Add(settlementDetailsGrid);
                                AbsoluteLayout.SetLayoutBounds(settlementLabelDate, new Rect(App.PageWidth / 2 - 8, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                                AbsoluteLayout.SetLayoutBounds(eventseperator, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                                mainLayout.Children.Add(settlementLabelDate);
                                mainLayout.Children.Add(eventseperator);
                            }
                        }
                        // Settlements on multi-selection pages show no checkbox.
                        if(isMultiSelectionPage)
                        {
                            checkboxStack.IsVisible = false;
                        }
					}
					else if (expense.IsListSectionBox != 0)
					{
						// The section header is built on first need and replaces the SwipeView as
						// the cell's View.
						if (sectionLayoutStack == null)
						{
							createSectionCellStack();
						}
						this.View = sectionLayoutStack;
					}
					else
					{

						// If an earlier settlement binding swapped the layout, the document
						// children are restored from the snapshot taken in the constructor.
						if (expenseLayoutStack.Children.Contains(settlementDetailsGrid))
						{
							expenseLayoutStack.Children.Clear();
							foreach (Microsoft.Maui.IView child in expenseLayoutChildren)
							{
								expenseLayoutStack.Children.Add(child);
							}
						}

						// Per-diem documents show the wider date label and hide the header info
						// block.
						if (expense.IsPerDiem)
						{
							labelPerDiemDatePeriode.IsVisible = true;
							headerDetailInfoStack.IsVisible = false;
						}

						if (expense.CurrencyCode != DataStructure.DefaultCurrency || expense.IsMileage || expense.IsPerDiem)
						{
							AmountLcyStack.IsVisible = true;
						}
						else
						{
							AmountLcyStack.IsVisible = true;
						}
					}

                    // Statuses 0, 1 and 3 never get the reconcile item. The flags are cleared first
                    // and then set to true where the rules allow.
                    reconcileSwipeItem.IsVisible = false;
                    reopenSwipeItem.IsVisible = false;
                    detatchSwipeItem.IsVisible = false;
                    deleteSwipeItem.IsVisible = false;
                    if (expense.ExpenseStatus != 0 && expense.ExpenseStatus != 3 && expense.ExpenseStatus != 1)
                    {
						reconcileSwipeItem.IsVisible = true;
					}

					// Reopen needs status 4, the document's AllowReOpen flag and an API that is
					// not version 1; all three must hold.
					if (expense.ExpenseStatus == 4 && expense.AllowReOpen && !DataStructure.IsApiVersion1)
					{
						reopenSwipeItem.IsVisible = true;
					}

                    // The delete rules form an else-if chain, so only the first matching branch
                    // applies. Example: a settlement with status 0 while HistoryInOnlineEnabled is
                    // false matches this branch, so the later branch that could show detach is
                    // never reached for it.
                    if(expense.IsSettlement && expense.ExpenseStatus != 4 && expense.IsListSectionBox == 0 && !DataStructure.HistoryInOnlineEnabled)
                    {
                        
                        deleteSwipeItem.IsVisible = true;
                    }

                    else if (expense.ExpenseStatus == 4 && expense.IsErrorDocument && expense.IsListSectionBox == 0)
                    {
                        deleteSwipeItem.IsVisible = true;
                    }
                    
                    else if ((expense.ExpenseStatus == 0 || expense.ExpenseStatus == 3 || expense.ExpenseStatus == 1) && !expense.Companyless && !isMultiSelectionPage)
						{
							// In the status 0, 3 or 1 branch, which requires a document that is
							// not Companyless on a page without multi-selection, delete shows for
							// non-section rows. Detach shows when the document is linked to a
							// settlement through a non-empty SettlementGuid.
							if(expense.IsListSectionBox == 0)
							{
								deleteSwipeItem.IsVisible = true;
							}
							
							if (expense.SettlementGuid != Guid.Empty)
								{
							
								detatchSwipeItem.IsVisible = true;
							}

						}

					else if (((expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8 || expense.ExpenseStatus == 4) && !expense.Companyless && !isMultiSelectionPage && !expense.IsAllocation) && expense.SettlementGuid == Guid.Empty
					     && expense.IsListSectionBox == 0 && !DataStructure.HistoryInOnlineEnabled)
					{
						// Status 7, 8 or 4 documents can be deleted here only when they are not
						// allocations, not linked to a settlement, not section rows, and online
						// history is off. Status-4 error documents already matched the earlier
						// branch.
						deleteSwipeItem.IsVisible = true;
					}
				}


			}

		
		}
	}
}
