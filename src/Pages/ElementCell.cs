/*
 * Builds one list cell that can show a document row, a settlement row or a section header for a
 * bound Expense, wrapped in a swipe view with action items. The constructor builds every layout up
 * front. OnBindingContextChanged then picks the layout and which swipe actions to show, based on
 * the Expense's flags and status. Taps and swipe actions pass the Expense to whichever parent-page
 * property is set: the selection page, open-elements list, settlement list or allocations page. A
 * static field shared by all cells tracks the open swipe view, so opening one closes the other,
 * and the open-elements list can close it through an event the cell subscribes to when it appears.
 */
using ZennoRa.Custom_Controls;
using static ZennoRa.HelperConstants;

namespace ZennoRa.Pages;

/// <summary>
/// Taps and swipe actions check the parent-page properties when they fire, so a cell with none of
/// them set ignores those actions.
/// </summary>
public class ElementCell : ViewCell
{
    /// <summary>
    /// The four swipe actions are created once in CreateSwipeMenu. Their IsVisible flags are then
    /// adjusted per bound Expense in OnBindingContextChanged.
    /// </summary>
    SwipeItem deleteSwipeItem;
    SwipeItem detatchSwipeItem;
    SwipeItem reconcileSwipeItem;
    SwipeItem reopenSwipeItem;
    /// <summary>
    /// Holds the right-side swipe actions in display order; it is handed to SwipeItems when the
    /// swipe view is built.
    /// </summary>
    List<SwipeItem> swipeItemsRight;
    List<SwipeItem> swipeItemsLeft;
    /// <summary>
    /// Static, so every ElementCell shares it. It holds the swipe view that was opened last, or
    /// null once that view closes. During construction it briefly holds the swipe view just built,
    /// which the constructor then uses as View.
    /// </summary>
    static SwipeView swipeView;
    /// <summary>
    /// A one-pixel, disabled row background. It is recoloured in OnBindingContextChanged when the
    /// bound Expense is an empty padding row.
    /// </summary>
    StackLayout emptyStack;
    /// <summary>
    /// The checkbox column used on selection pages. It is hidden when the bound row is a
    /// settlement.
    /// </summary>
    StackLayout checkboxStack;
    /// <summary>
    /// The normal document layout, which becomes the swipe view's content. Settlement rows later
    /// replace this layout's children.
    /// </summary>
    AbsoluteLayout expenseLayoutStack;
    /// <summary>
    /// Holds the settlement separator line. The settlement grid is built separately in
    /// settlementDetailsGrid.
    /// </summary>
    AbsoluteLayout settlementLayoutStack;
    /// <summary>
    /// The section-header layout. It replaces View entirely when the bound Expense is a section
    /// box.
    /// </summary>
    AbsoluteLayout sectionLayoutStack;
    /// <summary>
    /// The settlement grid. OnBindingContextChanged puts it into the swipe content for settlement
    /// rows.
    /// </summary>
    Grid settlementDetailsGrid;
    /// <summary>
    /// CreateCellStack and CreateSettlementCellStack both assign valueStack1 and valueStack2. The
    /// settlement method runs second, so after construction these fields point at the
    /// settlement-layout stacks.
    /// </summary>
    StackLayout valueStack1;
    StackLayout valueStack2;
    /// <summary>
    /// Attachment-state and paper-clip icons of the document layout. They are shown for ordinary
    /// document rows.
    /// </summary>
    StackLayout indicationIconsStack;
    /// <summary>
    /// Holds the history status label of the document layout. It is only visible in the history
    /// group on the 6.50 data version.
    /// </summary>
    Label labelHistoryStatus;
    /// <summary>
    /// Busy spinner. It must exist before CreateCellStack runs, because that method places it in
    /// the document layout.
    /// </summary>
    ActivityIndicator indicator;
    /// <summary>
    /// Fixed at construction. It decides the extra checkbox column, tap routing, and some delete
    /// rules.
    /// </summary>
    bool isSelectionPage;

    public ElementCell(bool allowSend, bool selectionPage)
    {        
        // Stored first because CreateCellStack, CreateSwipeMenu and the tap handlers all read it.
        isSelectionPage = selectionPage;

        // Runs before CreateCellStack, which adds the indicator to its layouts.
        CreateProgressIndicator();

        var percentOffsetWidth = App.PageWidth > 400 ? 0.7 : 0.6;
        var borderOffsetWidth  = App.PageWidth;

        var percentAmountWidth = App.PageWidth > 400 ? 0.3 : 0.4;
        var borderAmountWidth =  App.PageWidth;

        // Listitem for Empty rows used to pad the list
        emptyStack = new StackLayout() { BackgroundColor = Colors.White };
        emptyStack.Children.Add(new BoxView() { HeightRequest = 1, IsEnabled = false});

        // On Android the empty-row background starts in the foreground blue instead of white.
        if (Device.RuntimePlatform == "Android")
        {
            emptyStack.BackgroundColor = HelperConstants.ColorForegroundBlue;
        }

        // Order matters. CreateCellStack builds expenseLayoutStack, which CreateSwipeMenu uses as
        // swipe content. CreateSettlementCellStack runs after it, so its stacks are the ones left
        // in valueStack1 and valueStack2.
        CreateCellStack();
        CreateSettlementCellStack();
        createSectionCellStack();

        // Assigns the shared static swipeView to the swipe view built for this cell.
        CreateSwipeMenu();

        // Reads the static field right after CreateSwipeMenu set it, so this cell gets its own
        // swipe view.
        View = swipeView;
    }

    private void CreateSwipeMenu()
    {
        // Delete starts visible only outside the history group and outside selection pages.
        // OnBindingContextChanged can switch it on later for other statuses.
        deleteSwipeItem = new SwipeItem()
        {
            Text = Resx.DalrodexResources.ActionMenu_Delete,
            BackgroundColor = Colors.Red,
            IsDestructive = true,
            IsVisible = !IsHistoryList && !isSelectionPage // BIJ HISTORY LIJST NIET LATEN ZIEN!
        };

        // The reconcile action's text is replaced by the ReconcileLineActionDescription binding,
        // and its Invoked handler is wired below.
        reconcileSwipeItem = new SwipeItem()
        {
            Text = "Verified",
            BackgroundColor = Colors.LightGray,
        };

        reconcileSwipeItem.SetBinding(MenuItem.TextProperty, "ReconcileLineActionDescription");

        // Same binding as the reconcile item, so the left swipe label shows the same action text.
        var reconcileLabel = new Label
        {
            Text = "Verified",
            BackgroundColor = Colors.LightGray,
            HeightRequest = 60,
            TextColor = Colors.Black,
            LineBreakMode = LineBreakMode.WordWrap,
            FontSize = 16.0,
            WidthRequest = 120,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // Bind the Text property of the Label to ReconcileLineActionDescription
        reconcileLabel.SetBinding(Label.TextProperty, "ReconcileLineActionDescription");

        // Shown as the left swipe action in the history list. Its command reconciles the bound
        // Expense, except when the status is 17.
        var reconcileLabelView = new SwipeItemView
        {
            Content = reconcileLabel,
            BackgroundColor = Colors.Gray,
            Command = new Command(async () =>
            {
                // Handle the swipe action
                Expense temp = BindingContext as Expense;
                if (temp != null)
                {
                    // The open-elements list takes priority. ReconcileDocumentAsync is started
                    // without waiting, and then the reconcile send on the Expense itself is
                    // awaited.
                    if (_OpenElementsList != null && temp.ExpenseStatus != 17)
                    {
                        _OpenElementsList.ReconcileDocumentAsync(temp);
                        await temp.SendRecocileExpenseAsync();
                    }
                    else if (_SettlementListPage != null && temp.ExpenseStatus != 17)
                    {
                        // Reached only when no open-elements list is set and a settlement list
                        // page is.
                        await _SettlementListPage.ReconcileDocument(temp);
                    }
                }
            })
        };

        // Reopen stays hidden until OnBindingContextChanged finds a reconciled, reopenable
        // document.
        reopenSwipeItem = new SwipeItem()
        {
            Text = Resx.DalrodexResources.ActionMenu_Editing,
            BackgroundColor = Colors.LightGray,
            IsVisible = false
        };

        // Detach starts hidden. Its handler only acts when a settlement list page is set.
        detatchSwipeItem = new SwipeItem()
        {
            Text = Resx.DalrodexResources.ActionMenu_Detach,
            BackgroundColor = Colors.LightGray,
            IsVisible = false
        };

        // Each subscription here is removed again in the finalizer.
        deleteSwipeItem.Invoked += deleteAction_Clicked;
        reconcileSwipeItem.Invoked += reconcileAction_Clicked;
        reopenSwipeItem.Invoked += reopenAction_Clicked;
        detatchSwipeItem.Invoked += DetatchAction_Clicked;
        // Right swipe shows delete, reopen and detach, in that order, limited to the items
        // currently visible.
        swipeItemsRight = new List<SwipeItem>(){
            deleteSwipeItem,
            reopenSwipeItem,
            detatchSwipeItem
        };

        // Settlement rows later swap this content's children for the settlement grid, and section
        // rows replace View as a whole.
        swipeView = new SwipeView
        {
            Content = expenseLayoutStack
        };

        // Both handlers keep the shared static swipeView in step with whichever cell's menu is
        // open.
        swipeView.SwipeStarted += SwipeView_SwipeStarted;
        swipeView.SwipeEnded   += SwipeView_SwipeEnded;
         
        // IsHistoryList is checked only at construction, so left swipe items exist only on cells
        // created while the history group is active.
        if (IsHistoryList)
        {
            // In Execute mode a completed swipe runs the item's command directly, instead of
            // leaving the item revealed.
            swipeView.LeftItems = new SwipeItems()
            {
                Mode = SwipeMode.Execute
            };
            swipeView.LeftItems.Add(reconcileLabelView);
        }

        swipeView.RightItems = new SwipeItems(swipeItemsRight);
    }

    /// <summary>
    /// Makes sure only one swipe menu is open at a time across all cells, using the shared static
    /// field.
    /// </summary>
    private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
    {
        // If already there's an open SwipeView
        if (swipeView != null)
        {
            // If we are trying to open a different SwipeView, close the opened one
            if (sender != swipeView)
            {
                // Closes the other cell's open menu with animation before this one is recorded.
                swipeView.Close(true);
            }
        }

        // Update swipeView for the new opened SwipeView
        swipeView = sender as SwipeView;
    }

    /// <summary>
    /// Clears the shared reference only when the swipe ends closed. A swipe that ends open keeps
    /// the reference set by SwipeStarted.
    /// </summary>
    private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
    {
        if (!e.IsOpen)
        {
            // On closing, swipeView = null
            swipeView = null;
        }
    }

    /// <summary>
    /// Handler for the open-elements list's close event, subscribed in OnAppearing. It closes
    /// whichever swipe view is recorded as open, which may belong to another cell.
    /// </summary>
    private void CloseSwipeMenuHandler(object sender, EventArgs e)
    {
        // Vanuit OpenElementsList komt een close even de lijst cellen!!
        // En gaan dan on closing een swipe of touched session events doen...

        if (swipeView != null)
        {
            swipeView.Close(true);
        }
    }

    /// <summary>
    /// Removes the handlers this cell added. Each removal is guarded against a null field or
    /// parent.
    /// </summary>
    ~ElementCell()
    {
        // Opruimen alle event handlers
        if (_OpenElementsList != null)
        {
            _OpenElementsList.CloseSwipeMenuHandler -= CloseSwipeMenuHandler;
        }

        if (deleteSwipeItem != null)
        {
            deleteSwipeItem.Invoked -= deleteAction_Clicked;
        }

        if (reconcileSwipeItem != null)
        {
            reconcileSwipeItem.Invoked -= reconcileAction_Clicked;
        }

        if (reopenSwipeItem != null)
        {
            reopenSwipeItem.Invoked -= reopenAction_Clicked;
        }

        if (detatchSwipeItem != null)
        {
            detatchSwipeItem.Invoked -= DetatchAction_Clicked;
        }

        if (swipeView != null)
        {
            swipeView.SwipeStarted -= SwipeView_SwipeStarted;
        }
    }

    /// <summary>
    /// Re-evaluated on each read. It is true while the active expenses group is the history group.
    /// </summary>
    bool IsHistoryList => App.ExpensesFolder.ActiveGroupDefinition == DataStructure.cGROUP_HISTORY;

    /// <summary>
    /// Used for taps only when the cell was built for a selection page.
    /// </summary>
    public SelectDocumentPage ParentSelectDocumentPage {get; set;}

    /// <summary>
    /// Parent list for taps, delete, reconcile, reopen and section expand/collapse. It also
    /// supplies the close-menu event.
    /// </summary>
    public ZennoRa.Custom_Controls.OpenElementsList _OpenElementsList { get; set; }
    
    public SettlementListPage _SettlementListPage { get; set; }
    
    public AllocationsPage _AllocationsPage { get; set; }

    /// <summary>
    /// Shows or hides the spinner. Because both properties are bound two-way, setting them also
    /// writes ActivityIsRunning back to the bound object.
    /// </summary>
    void SetIndicator(bool busy)
    {
         indicator.IsVisible = busy;
         indicator.IsRunning = busy;
    }

    void CreateProgressIndicator()
    {
        indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,

        };
        // Two-way bindings, so the spinner follows the bound object's ActivityIsRunning and can
        // also write it back.
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, path: "ActivityIsRunning", mode: BindingMode.TwoWay);
        indicator.SetBinding(ActivityIndicator.IsVisibleProperty, path: "ActivityIsRunning", mode: BindingMode.TwoWay);

        // On Android the spinner is held at 20 by 20.
        if (Device.RuntimePlatform=="Android")
        {
            indicator.WidthRequest = 20;
            indicator.HeightRequest = 20;
        }
    }
    /// <summary>
    /// Detach only applies when the cell belongs to a settlement list page. Otherwise it does
    /// nothing.
    /// </summary>
    void DetatchAction_Clicked(object sender, EventArgs e)
    {
        Expense temp = BindingContext as Expense;
        if (temp != null)
        {
            if (_SettlementListPage != null)
            {
                _SettlementListPage.DetachDocument(temp);
            }
        }
    }

    /// <summary>
    /// Routes delete to the first parent that is set, checked in this order: open-elements list,
    /// allocations page, settlement list page.
    /// </summary>
    void deleteAction_Clicked(object sender, EventArgs e)
    {
        Expense temp = BindingContext as Expense;
        if (temp != null)
        {
            if (_OpenElementsList != null)
            {
                _OpenElementsList.DeleteExpense(temp);
            }
            else if (_AllocationsPage != null)
            {
                _AllocationsPage.DeleteExpense(temp);
            }
            else if (_SettlementListPage != null)
            {
                _SettlementListPage.DeleteExpense(temp);
            }
        }
    }
    /// <summary>
    /// Menu-item version of the left-swipe reconcile. It uses the same status-17 rule, but calls
    /// reconcile without waiting and sends nothing itself.
    /// </summary>
    void reconcileAction_Clicked(object sender, EventArgs e)
    {
        Expense temp = BindingContext as Expense;
        if (temp != null)
        {
            if (_OpenElementsList != null && temp.ExpenseStatus != 17)
            {
                _OpenElementsList.ReconcileDocumentAsync(temp);
            }
            else if (_SettlementListPage != null && temp.ExpenseStatus != 17)
            {
                _SettlementListPage.ReconcileDocument(temp);
            }
        }
    }

    /// <summary>
    /// Async void so it can serve as an event handler. It reopens a reconciled document only
    /// through the open-elements list.
    /// </summary>
    async void reopenAction_Clicked(object sender, EventArgs e)
    {
        Expense temp = BindingContext as Expense;
        if (temp != null)
        {
            // Reopen Reconciled to editable document
            if (_OpenElementsList != null)
            {
                await _OpenElementsList.ReopenDocument(temp);
            }
        }
    }

    /// <summary>
    /// Builds the three-column settlement grid (icon, description, values) and a separator layout
    /// for settlement rows.
    /// </summary>
    void CreateSettlementCellStack()
    {
        // ----------------------------------------- DEEL 1 -----------------------------------------------------

        var handlerWidth                = App.PageWidth - 25;    // Icon + Text - left+right margins
        var iconWidth                   = 35;
        // Wider pages give the description column a larger share.
        var expensenr_summaryPercWidth  = App.PageWidth > 400 ? 0.58 : 0.54;

        // Example: at a page width of 390, handlerWidth is 365. The description column gets 365 ×
        // 0.54 = 197.1, and the value column gets 365 − 197.1 − 35 = 132.9.
        var expensenr_summaryWidth      = handlerWidth * expensenr_summaryPercWidth;
        var descriptionWidth            = handlerWidth - expensenr_summaryWidth - iconWidth;

        Label summaryDetailsLabel = new Label
        {
            HorizontalOptions       = LayoutOptions.End,
            FontFamily              = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Black,
            LineBreakMode           = LineBreakMode.NoWrap, 
            FontSize                = 13
        };

        // Compact settlement summary line, used when the 6.50 layout is active.
        summaryDetailsLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline4");

        Label amountLabel = new Label
        {
            HorizontalOptions       = LayoutOptions.End, 
            VerticalOptions         = LayoutOptions.End, 
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = DataStructure.CellDetailTextColor(),
            FontSize                = 11,
            LineBreakMode           = LineBreakMode.NoWrap
        };
             
        amountLabel.SetBinding(Label.TextProperty, "ValueUnitCaption"); 

        // SUMMARY DETAILS
        // LABELS - Claimer, Date, TotalTotal
        Label summaryDescriptionLabel = new Label
        {
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Black,
            LineBreakMode           = LineBreakMode.TailTruncation, 
            FontSize                = 15
        };

        summaryDescriptionLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription"); 

        // VALUE DETAILS
        // LABELS - Claimer, Date, TotalTotal
        Label valueDetailsLabel1 = new Label
        {
            HorizontalOptions       = LayoutOptions.EndAndExpand,
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = DataStructure.CellDetailTextColor(), 
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = Device.RuntimePlatform == "iOS" ? 13 : 11,            
            VerticalOptions         = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment   = TextAlignment.Center,
            WidthRequest            = expensenr_summaryWidth
        };

        // On pre-6.50 layouts the three data-line labels stack in the value column, each capped to
        // the description column's width.
        valueDetailsLabel1.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

        Label valueDetailsLabel2 = new Label
        {
            HorizontalOptions       = LayoutOptions.EndAndExpand,
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = DataStructure.CellDetailTextColor(),
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = Device.RuntimePlatform == "iOS" ? 13 : 11,            
            VerticalOptions         = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment   = TextAlignment.Center,
            WidthRequest            = expensenr_summaryWidth
        };

        valueDetailsLabel2.SetBinding(Label.TextProperty, "ExpenseCellDataline2");

        Label valueDetailsLabel3 = new Label
        {
            HorizontalOptions       = LayoutOptions.EndAndExpand,
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = DataStructure.CellDetailTextColor(),
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = Device.RuntimePlatform == "iOS" ? 13 : 11,         
            VerticalOptions         = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment   = TextAlignment.Center,
            WidthRequest            = expensenr_summaryWidth
        };

        valueDetailsLabel3.SetBinding(Label.TextProperty, "ExpenseCellDataline3");

        // The default image is replaced when DocumentJustAddedDot supplies a source.
        Image completedDot = new Image { Source = ImageSource.FromFile("circlefill_darkblue.png") };
        completedDot.HorizontalOptions = LayoutOptions.Start;             

        completedDot.HeightRequest = 8;
        completedDot.WidthRequest = 8;
        completedDot.Margin = new Thickness(0, 0, 0, 0);
         
        completedDot.SetBinding(Image.SourceProperty, "DocumentJustAddedDot");

        Image typeImage = new Image();
        typeImage.HorizontalOptions = LayoutOptions.Start;

        if (Device.RuntimePlatform == "Android")
        {
            typeImage.Margin = new Thickness(0, 0, 0, 0);
            typeImage.Aspect = Aspect.AspectFit;
            typeImage.WidthRequest = 25;
            typeImage.HeightRequest = 25;
        }

        // The type icon comes from the bound Expense. Android fixes its size at 25 and fits its
        // aspect.
        typeImage.SetBinding(Image.SourceProperty, "ElementTypeImage");

        // Holds the just-added dot and the type icon side by side in the first column.
        StackLayout iconStack = new StackLayout 
        {
            Orientation         = StackOrientation.Horizontal, 
            Spacing             = 3, 
            HeightRequest       = 55,          
            HorizontalOptions   = LayoutOptions.Start,
            VerticalOptions     = LayoutOptions.Center
        };

        Image emptyImage = new Image { Source = ImageSource.FromFile("empty.png") };
        emptyImage.HorizontalOptions = LayoutOptions.Start;
        emptyImage.HeightRequest = 8;
        emptyImage.WidthRequest = 8;
        emptyImage.Margin = new Thickness(0, 0, 0, 0);

        iconStack.Children.Add(completedDot);
        iconStack.Children.Add(typeImage);

        // Settlement taps only reach the open-elements list. Other parent pages get nothing from
        // this gesture.
        TapGestureRecognizer tapGestureMain = new TapGestureRecognizer() 
        {
            NumberOfTapsRequired = 1, 
            Command = new Command(() =>
            {
                Expense temp = BindingContext as Expense;

                if (temp != null)
                {
                    if (_OpenElementsList != null)
                    {
                        _OpenElementsList.ListItemClicked(temp);
                    }
                }
            })
        };

        // This overrides the Android height set above: 30 on Android, 25 elsewhere.
        typeImage.HeightRequest = DeviceInfo.Platform == DevicePlatform.Android ? 30 : 25;

        // Margins
        iconStack.Margin = new Thickness(0,0,0,0);
        iconStack.VerticalOptions = LayoutOptions.Center;            

        // BasicIconStack
        settlementDetailsGrid = new Grid()
        {
        };

        // The tap gesture is attached only on iOS.
        if (Device.RuntimePlatform == "iOS")
        {
            settlementDetailsGrid.GestureRecognizers.Add(tapGestureMain);
        }

        // Fixed column widths add up to handlerWidth: 35 plus the description share plus the
        // remainder.
        settlementDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(iconWidth, GridUnitType.Absolute) });
        settlementDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(expensenr_summaryWidth, GridUnitType.Absolute) });
        settlementDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(descriptionWidth, GridUnitType.Absolute) });

        valueStack2 = new StackLayout()
        {
            Orientation          = StackOrientation.Horizontal,
            HorizontalOptions    = LayoutOptions.End,
            Children =
            {
                summaryDetailsLabel,
                amountLabel,
            }
        };

        valueStack1 = new StackLayout()
        {
            VerticalOptions      = LayoutOptions.CenterAndExpand,
            Spacing              = Device.RuntimePlatform == "iOS" ? 1 : 0,
            HorizontalOptions    = LayoutOptions.End,            
        };

        // The data version chooses the value column: the single summary line with its unit, or the
        // three separate data lines with no top margin.
        if (DataStructure.EMVersionFrom650)
        {
            valueStack1.Margin = new Thickness(0, 5, 2, 0);
            valueStack1.Children.Add(valueStack2);
        }
        else
        {
            valueStack1.Margin = new Thickness(0, 0, 2, 0);
            valueStack1.Children.Add(valueDetailsLabel1);
            valueStack1.Children.Add(valueDetailsLabel2);
            valueStack1.Children.Add(valueDetailsLabel3);
        }

        StackLayout valueStack = new StackLayout
        {
            Padding              = new Thickness(0, 0, 0, 0),
            Orientation          = StackOrientation.Vertical,
            VerticalOptions      = LayoutOptions.Center,
            HorizontalOptions    = LayoutOptions.Start,
            Margin               = new Thickness(5, 0, 0, 0),
            Children =
            {
                summaryDescriptionLabel
            }
        };

        // Columns 0 to 2 hold the icons, the description and the values.
        settlementDetailsGrid.Add(iconStack, 0, 0);
        settlementDetailsGrid.Add(valueStack, 1, 0);
        settlementDetailsGrid.Add(valueStack1, 2, 0);

        DalrodexUnderline listSeperatorLine = new DalrodexUnderline(1, App.PageWidth, ColorListSeperatorLine);

        // Same fixed height and white background as the document layout, so both row types line
        // up.
        settlementLayoutStack = new AbsoluteLayout()
        {
            WidthRequest     = App.PageWidth,
            HeightRequest    = DocumentElementHeight,
            BackgroundColor  = Colors.White
        };

        // Only Android and iOS are handled. On other platforms nothing is added to this layout.
        switch (Device.RuntimePlatform)
        {
            case "Android":
            {
                // Android puts the grid 2 down and the separator one unit above the bottom edge.
                AbsoluteLayout.SetLayoutBounds(settlementDetailsGrid, new Rect(5, 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(listSeperatorLine, new Rect(0, DocumentElementHeight-1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                settlementLayoutStack.Children.Add(settlementDetailsGrid);
                settlementLayoutStack.Children.Add(listSeperatorLine);
                break;
            }
            case "iOS":
            {
                // On iOS only the separator is added to this layout. Layout bounds are stored on
                // the child view, so they still apply when OnBindingContextChanged adds the grid
                // to the swipe content.
                settlementLayoutStack.SetLayoutBounds(settlementDetailsGrid, new Rect(5, 7, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(listSeperatorLine, new Rect(0, DocumentElementHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                settlementLayoutStack.Children.Add(listSeperatorLine);        //Extra lijn mee
                break;
            }
        }
    }


    /// <summary>
    /// Builds the document-row grid, the spinner, the separator and the absolute layout used as
    /// swipe content. Selection pages add a leading checkbox column.
    /// </summary>
    void CreateCellStack()
    {
        // ----------------------------------------- DEEL 1 -----------------------------------------------------

        Label typeLabel = new Label
        {
            FontSize                = 16,
            VerticalOptions         = LayoutOptions.Center,
            LineBreakMode           = LineBreakMode.TailTruncation,           
        };

        // Type text, colour and weight all come from the bound Expense.
        typeLabel.SetBinding(Label.TextProperty, "ExpenseLineType");
        typeLabel.SetBinding(Label.TextColorProperty, "CellTextColor");
        typeLabel.SetBinding(Label.FontAttributesProperty, "CellFontAttribute");

        // ----------------------------------------- DEEL 2 -----------------------------------------------------

        Label descriptionLabel = new Label
        {
            FontFamily              = (Device.RuntimePlatform == Device.iOS) ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Black,
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = 16
        };

        descriptionLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription");

        Label totalTotalLabel = new Label
        {
            HorizontalOptions       = LayoutOptions.End, 
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Black,
            LineBreakMode           = LineBreakMode.NoWrap,
            FontSize                = 13
        };

        // Right-aligned total taken from the second data line, shown with the unit caption in
        // valueStack2.
        totalTotalLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline2");

        // VALUE DETAILS
        // LABELS - Claimer, Date, TotalTotal
        Label historyDetailsLabel = new Label
        {
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Red, 
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = 14,
            IsVisible               = false
        };

        historyDetailsLabel.SetBinding(Label.TextProperty, "HistoryStatusLine");
        historyDetailsLabel.SetBinding(Label.TextColorProperty, "HistoryStatusTextColor");

        // Keeps a reference to the history status label in a field.
        labelHistoryStatus = historyDetailsLabel;

        // SUMMARY DETAILS
        // LABELS - Claimer, Date, TotalTotal
        Label amountLabel = new Label
        {
            HorizontalOptions       = LayoutOptions.End, 
            VerticalOptions         = LayoutOptions.End, 
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = DataStructure.CellDetailTextColor(),
            FontSize                = 11,
            LineBreakMode           = LineBreakMode.NoWrap
        };

        amountLabel.SetBinding(Label.TextProperty, "ValueUnitCaption");

        // SUMMARY DETAILS
        // LABELS - Claimer, Date, TotalTotal
        Label valueDetailsLabel1 = new Label
        {
            HorizontalOptions       = LayoutOptions.End,
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "",
            TextColor               = DataStructure.CellDetailTextColor(),
            FontSize                = Device.RuntimePlatform == "iOS" ? 12 : 14
        };

        valueDetailsLabel1.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

        Label countLines = new Label
        {
            HorizontalOptions       = LayoutOptions.End,
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Black,
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = 13,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment   = TextAlignment.Center,
            Text                    = "Expenses: 3",
            BackgroundColor         = Colors.Red
        };

        Label countMileageLines = new Label
        {
            HorizontalOptions       = LayoutOptions.End,
            FontFamily              = Device.RuntimePlatform == "iOS" ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.Black,
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = 13,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment   = TextAlignment.Center,
            Text                    = "Mileages: 2",
            BackgroundColor         = Colors.Red,
            IsVisible               = false
        };

        // The paper-clip default is replaced by the AttachmentImage binding.
        Image attachmentImage = new Image { Source = DataStructure.GetPaperClipImageSource() };
        attachmentImage.HorizontalOptions = LayoutOptions.Start;
        attachmentImage.HeightRequest = 14;
        attachmentImage.SetBinding(Image.SourceProperty, "AttachmentImage");

        Image completedDot = new Image { Source = ImageSource.FromFile("circlefill_darkblue.png") };       
        completedDot.HorizontalOptions = LayoutOptions.Start;             
        completedDot.HeightRequest = 8;
        completedDot.WidthRequest = 8;
        completedDot.Margin = new Thickness(0, 0, 0, 0);
        completedDot.SetBinding(Image.SourceProperty, "DocumentJustAddedDot");

        // Sits next to the first data line. Its source comes from DocumentWarningImage.
        Image warningImage = new Image { Source = DataStructure.GetJustAddedImageSource() };
        warningImage.HorizontalOptions = LayoutOptions.Start;            
        warningImage.HeightRequest = Device.RuntimePlatform == "iOS" ? 12 : 14;
        warningImage.SetBinding(Image.SourceProperty, "DocumentWarningImage");

        Image typeImage = new Image();
        typeImage.HorizontalOptions = LayoutOptions.Start;

        // Android fixes the type icon at 25 by 25 with aspect fit. iOS sets only the height.
        switch (Device.RuntimePlatform)
        {
            case "Android":
                typeImage.Margin = new Thickness(0, 0, 0, 0);
                typeImage.Aspect = Aspect.AspectFit;
                typeImage.WidthRequest = 25;
                typeImage.HeightRequest = 25;
                break;
            
            case "iOS":
                typeImage.HeightRequest = 25;
                break;
        }

        typeImage.SetBinding(Image.SourceProperty, "ElementTypeImage");

        Image attachmentStateImage = new Image();
        attachmentStateImage.HorizontalOptions = LayoutOptions.Start;
        attachmentStateImage.HeightRequest = 14;

        // Shows the completion state of the attachments next to the paper clip.
        attachmentStateImage.SetBinding(Image.SourceProperty, "CompletedTypeImage");

        // ----------
        // Right hand side items, in separate columns

        Image selectedImage = new Image();
        // Starts unchecked. The SelectedImage binding then shows the current selection state.
        selectedImage.HorizontalOptions = LayoutOptions.End;
        selectedImage.VerticalOptions = LayoutOptions.Center;
        selectedImage.HeightRequest = 25;
        selectedImage.WidthRequest = 25;
        selectedImage.BackgroundColor = Colors.Transparent;
        selectedImage.Source = ImageSource.FromFile("checkbox_unchecked.png");
        selectedImage.SetBinding(Image.SourceProperty, "SelectedImage");
        
        // Taps go to the first parent that matches: the selection page (only on selection pages),
        // then the open-elements list, settlement list and allocations page.
        TapGestureRecognizer tapGestureMain = new TapGestureRecognizer() 
        {
            NumberOfTapsRequired = 1, 
            Command = new Command(() =>
            {
                Expense temp = BindingContext as Expense;

                if (temp != null)
                {
                    if (isSelectionPage && ParentSelectDocumentPage != null)
                    {
                        ParentSelectDocumentPage.ListItemClicked(temp);
                    }
                    else if (_OpenElementsList != null)
                    {
                        _OpenElementsList.ListItemClicked(temp);
                    }
                    else if (_SettlementListPage != null)
                    {
                        _SettlementListPage.ListItemClicked(temp);
                    }
                    else if (_AllocationsPage != null)
                    {
                        _AllocationsPage.ListItemClicked(temp);
                    }
                }
            })
        };
             
        // Width reserved for the checkbox column. It is 0 unless this is a selection page.
        int checkboxPortion = 0;
        if (isSelectionPage)
        {
            checkboxPortion = 35;
        }

        // Example: at a page width of 390 on a selection page, 390 − 25 − 35 = 330. The middle
        // column gets 330 × 0.62 = 204.6, and the last column gets 330 − 204.6 − 35 = 90.4.
        var gridHandlerWidth                    = App.PageWidth - 25 - checkboxPortion;     // Icon + Text - left+right margins
        var iconWidth                           = 35;
        // Both branches give 0.62, so page width does not change the split here.
        var expensenr_summaryPercWidth          = App.PageWidth > 400 ? 0.62 : 0.62;

        var expensenr_summaryWidth              = gridHandlerWidth * expensenr_summaryPercWidth;
        var gridDescriptionWidth                = gridHandlerWidth - expensenr_summaryWidth - iconWidth;

        Grid detailsGrid = new Grid()
        {
            HeightRequest       = 60,
            VerticalOptions     = LayoutOptions.CenterAndExpand
        };

        // As in the settlement grid, the tap gesture is attached only on iOS.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            detailsGrid.GestureRecognizers.Add(tapGestureMain);
        }

        // Selection pages get a leading checkbox column. This shifts the icon, description and
        // value columns one index to the right.
        if (isSelectionPage)
        {
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(checkboxPortion, GridUnitType.Absolute) });
        }

        detailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(iconWidth, GridUnitType.Absolute) });
        detailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(expensenr_summaryWidth, GridUnitType.Absolute) });
        detailsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(gridDescriptionWidth, GridUnitType.Absolute) });

        StackLayout descriptionStack = new StackLayout 
        {
            Orientation         = StackOrientation.Horizontal,
            Spacing             = 4,
            Children =
            {
                valueDetailsLabel1,
                warningImage,
            }
        };

        // Stored in a field so OnBindingContextChanged can show it for ordinary document rows.
        indicationIconsStack = new StackLayout
        {
            Orientation         = StackOrientation.Horizontal,
            HorizontalOptions   = LayoutOptions.End,
            Children =
            {
                attachmentStateImage,
                attachmentImage,
            }
        };

        // History label, first data line with warning icon, and description, stacked top to
        // bottom.
        StackLayout descriptionStack1 = new StackLayout
        {
            Padding             = new Thickness(0, 0, 0, 0),
            Orientation         = StackOrientation.Vertical,
            VerticalOptions     = LayoutOptions.StartAndExpand,
            Spacing             = Device.RuntimePlatform == "iOS" ? 5 : 3,
            Margin              = new Thickness(5, 7, 0, 0),
            Children =
            {
                historyDetailsLabel,
                descriptionStack,
                descriptionLabel
            }
        };

        // History rows on the 6.50 data version drop the top margin, tighten spacing and show the
        // history status line.
        if (App.ExpensesFolder.ActiveGroupDefinition == DataStructure.cGROUP_HISTORY && DataStructure.EMVersionFrom650)
        {
            descriptionStack1.Margin = new Thickness(0, 0, 0, 0);
            descriptionStack1.Spacing = 2;
            historyDetailsLabel.IsVisible = true;    // 6.50 only!
        }

        valueStack2 = new StackLayout()
        {
            Orientation          = StackOrientation.Horizontal,
            HorizontalOptions    = LayoutOptions.End,
            Children =
            {
                totalTotalLabel,
                amountLabel,
            }
        };

        // Hidden by default. It holds the fixed count labels.
        valueStack1 = new StackLayout()
        {
            VerticalOptions      = LayoutOptions.CenterAndExpand,
            HeightRequest        = 63,
            IsVisible            = false,
            Children =
            {
                countLines,
                countMileageLines
            }
        };

        switch (Device.RuntimePlatform)
        {
        case "iOS":
            break;

        // On Android the total/unit line sits at the bottom with a small top margin. iOS keeps the
        // defaults.
        case "Android":
            valueStack2.VerticalOptions         = LayoutOptions.End;
            valueStack2.Margin                  = new Thickness(0, 5, 0, 0);
            break;
        }

        // Right-hand column: indicator icons on top, then the counts, then the total and unit.
        StackLayout valueStack = new StackLayout
        {
            Orientation         = StackOrientation.Vertical,
            Margin              = new Thickness(1, 10, 2, 1),
            Spacing             = 4,
            VerticalOptions     = LayoutOptions.Start,
            HorizontalOptions   = LayoutOptions.End,
            Children =
            {
                indicationIconsStack,
                valueStack1,
                valueStack2
            }
        };

        // Busy
        StackLayout indicatorStack = new StackLayout { Padding = new Thickness(1, 1, 1, 1) };
        indicatorStack.Children.Add(indicator);

        StackLayout summaryLayoutStack = new StackLayout
        {
            Orientation         = StackOrientation.Horizontal, 
            Spacing             = 3,
            HorizontalOptions   = LayoutOptions.Start,
            Padding             = new Thickness(0, Device.RuntimePlatform == "iOS" ? 4 : 2, 0, 0)
        };

        // Selection pages leave out the just-added dot, which leaves room next to the checkbox.
        if (!isSelectionPage)
        {
            summaryLayoutStack.Children.Add(completedDot);
        }

        summaryLayoutStack.Children.Add(typeImage);

        StackLayout checkboxLayoutStack = new StackLayout
        {
            Orientation         = StackOrientation.Vertical, 
            HorizontalOptions   = LayoutOptions.EndAndExpand,
            VerticalOptions     = LayoutOptions.Start,
            Margin              = new Thickness(0, 5, 0, 0),
            Children =
            {
                selectedImage,
            }
        };
        // Kept in a field so settlement rows on selection pages can hide it.
        checkboxStack = checkboxLayoutStack;

        // BasicIconStack
        if (isSelectionPage)
        {
            // Column indexes 0 to 3 match the four columns defined for selection pages.
            checkboxStack.VerticalOptions = LayoutOptions.Center;
            summaryLayoutStack.VerticalOptions = LayoutOptions.Center;
            detailsGrid.Add(checkboxStack, 0, 0);
            detailsGrid.Add(summaryLayoutStack, 1, 0);
            detailsGrid.Add(descriptionStack1, 2, 0);
            detailsGrid.Add(valueStack, 3, 0);
        }
        else
        {
            // Without a checkbox, the columns start at index 0.
            summaryLayoutStack.VerticalOptions = LayoutOptions.Center;
            detailsGrid.Add(summaryLayoutStack, 0, 0);
            detailsGrid.Add(descriptionStack1, 1, 0);
            detailsGrid.Add(valueStack, 2, 0);
        }

        DalrodexUnderline listSeperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

        expenseLayoutStack = new AbsoluteLayout()
        {
            WidthRequest     = App.PageWidth,
            HeightRequest    = DocumentElementHeight,
            BackgroundColor  = Colors.White
        };

        // Centres the spinner's left edge at half the page width, 20 from the top. For example, a
        // 390-wide page puts it at x 195.
        AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth/2, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        expenseLayoutStack.Add(indicator);

        // Horizontal grid offset: 2 on selection pages, otherwise 5 on iOS and 8 elsewhere.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            if (isSelectionPage)
            {
                AbsoluteLayout.SetLayoutBounds(detailsGrid, new Rect(2, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                expenseLayoutStack.Add(detailsGrid);
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(detailsGrid, new Rect(5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                expenseLayoutStack.Children.Add(detailsGrid);
            }

            // On iOS the separator sits at the layout's bottom edge.
            AbsoluteLayout.SetLayoutBounds(listSeperatorLine, new Rect(0, DocumentElementHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            expenseLayoutStack.Children.Add(listSeperatorLine);        //Extra lijn mee
        }
        else
        {
            if (isSelectionPage)
            {
                AbsoluteLayout.SetLayoutBounds(detailsGrid, new Rect(2, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                expenseLayoutStack.Children.Add(detailsGrid);
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(detailsGrid, new Rect(8, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                expenseLayoutStack.Children.Add(detailsGrid);
            }

            // Off iOS the separator sits one unit above the bottom edge.
            AbsoluteLayout.SetLayoutBounds(listSeperatorLine, new Rect(0, DocumentElementHeight-1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            expenseLayoutStack.Children.Add(listSeperatorLine);        //Extra lijn mee
        }

        // On iOS the spinner is shrunk to 4 by 4.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            indicator.HeightRequest = 4;
            indicator.WidthRequest = 4;
        }
    }

    /// <summary>
    /// Builds the section header: a half-height bar with a description and an expand/collapse icon,
    /// which toggles its group when tapped.
    /// </summary>
    void createSectionCellStack()
    {
        // Half the document row height. Both the bar and its label use it.
        double sectionHeight = DocumentElementHeight / 2;

        Image groupExpandCollapseImage = new Image
        {
            HeightRequest           = 15,
            WidthRequest            = 15,
            Margin                  = new Thickness(0, 0, 0, 0),
            HorizontalOptions       = LayoutOptions.Start,
            VerticalOptions         = LayoutOptions.Start,
        };

        // The bound Expense supplies the expand or collapse arrow.
        groupExpandCollapseImage.SetBinding(Image.SourceProperty, "GroupExpandCollapseImage");

        // SummaryInfo - Betreft / Periweb / Project
        Label summaryDescriptionLabel = new Label
        {
            FontFamily              = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
            TextColor               = Colors.White,
            LineBreakMode           = LineBreakMode.TailTruncation,
            FontSize                = 16,
            HeightRequest           = sectionHeight,
            VerticalTextAlignment   = TextAlignment.Center,
        };

        summaryDescriptionLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription");

        StackLayout labelStack       = new StackLayout 
        {
            Orientation = StackOrientation.Horizontal,
            Spacing     = 4,
                Children =
                {
                    summaryDescriptionLabel
                }
        };

        sectionLayoutStack = new AbsoluteLayout()
        {
            WidthRequest    = App.PageWidth,
            HeightRequest   = sectionHeight, 
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgb(0,183,195)
        };

        // Tapping anywhere on the header asks the open-elements list to expand or collapse the
        // group for this Expense.
        TapGestureRecognizer tapGestureSection = new TapGestureRecognizer() 
        {
            Command = new Command(async () =>
            {
                Expense temp = BindingContext as Expense;
                // Calls the open-elements list directly, so section headers rely on
                // _OpenElementsList being set.
                _OpenElementsList.ExpandCollapseSectionHeader(temp);
            }),
            NumberOfTapsRequired = 1
        };

        sectionLayoutStack.GestureRecognizers.Add(tapGestureSection);

        DalrodexUnderline listSeperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

        // Description starts 10 in from the left edge.
        AbsoluteLayout.SetLayoutBounds(labelStack, new Rect(10, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        sectionLayoutStack.Add(labelStack);

        switch (Device.RuntimePlatform)
        {
        case "iOS":
            // The arrow sits 40 from the right edge; for example, x 350 on a 390-wide page. It is
            // 7 down on iOS and 5 on Android.
            AbsoluteLayout.SetLayoutBounds(groupExpandCollapseImage, new Rect(App.PageWidth-40, 7, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(listSeperatorLine, new Rect(0, sectionHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            sectionLayoutStack.Add(groupExpandCollapseImage);
            sectionLayoutStack.Add(listSeperatorLine);
            break;

        case "Android":
            AbsoluteLayout.SetLayoutBounds(groupExpandCollapseImage, new Rect(App.PageWidth-40, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // On Android the section separator is one unit above the bar's bottom, matching the
            // document layout.
            AbsoluteLayout.SetLayoutBounds(listSeperatorLine, new Rect(0, sectionHeight-1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            sectionLayoutStack.Add(groupExpandCollapseImage);
            sectionLayoutStack.Add(listSeperatorLine);        //Extra lijn mee
            break;
        }
    }

    /// <summary>
    /// Subscribes to the open-elements list's close request each time the cell appears, so that
    /// list can close an open swipe menu.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (_OpenElementsList != null)
        {
            _OpenElementsList.CloseSwipeMenuHandler += CloseSwipeMenuHandler;
        }
    }
    /// <summary>
    /// Chooses the layout and swipe actions for the new Expense. Contexts that are not an Expense
    /// leave the cell unchanged.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        Expense temp = BindingContext as Expense;

        if (temp != null)
        {
            // Padding rows are collapsed to zero height, hidden and disabled. The early return
            // skips all swipe-action rules below.
            if (temp.EmptyExpense)
            {
                emptyStack.BackgroundColor = Colors.White;
                View.HeightRequest = 0;
                View.IsEnabled = false;
                View.IsVisible = false;
                return;
            }

            if (temp.IsSettlement)
            {
                if (View is SwipeView)
                {
                    // This local swipeView hides the static field of the same name, so the shared
                    // open-menu tracking is not touched here.
                    var swipeView = View as SwipeView;

                    if (swipeView.Content is AbsoluteLayout)
                    {
                        var expensenrLayout = swipeView.Content as AbsoluteLayout;
                        DalrodexUnderline listSeperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
                        // Swaps the document layout's children for the settlement grid. The grid's
                        // stored bounds position it.
                        expensenrLayout.Children.Clear();
                        expensenrLayout.Add(settlementDetailsGrid);
                    }
                }

                if (isSelectionPage)
                {
                    // The settlement grid has no checkbox column, so the checkbox stack is hidden.
                    checkboxStack.IsVisible = false;
                }
            }
            else if (temp.IsListSectionBox != 0)
            {
                // Section headers replace the whole swipe view, so they have no swipe actions.
                View = sectionLayoutStack;
            }
            else
            {
                // After construction valueStack1 holds the settlement-layout stack, as noted at
                // its field. The document layout's indicator icons are shown.
                valueStack1.IsVisible = false;
                indicationIconsStack.IsVisible = true;
            }
                     
            // Reconcile becomes visible for any status other than saved, failed or interrupted.
            // These checks only switch items on, never off.
            if (temp.ExpenseStatus != DataStructure.cEXPENSE_SAVED &&
                temp.ExpenseStatus != DataStructure.cEXPENSE_FAILED &&
                temp.ExpenseStatus != DataStructure.cEXPENSE_INTERRUPTED)
            {
                reconcileSwipeItem.IsVisible = true;
            }

            // Reopen needs a reconciled-and-assigned status, a reopen permission on the Expense,
            // and an API version other than 1.
            if (temp.ExpenseStatus == DataStructure.cEXPENSE_RECONCASSIGNED &&
                temp.AllowReOpen && 
                !DataStructure.IsApiVersion1)
            {
                reopenSwipeItem.IsVisible = true;
            }

            // Delete rules are checked in order, and only the first match applies. First rule: a
            // settlement that is not reconciled-and-assigned, not a section box, and not shown
            // while online history is enabled.
            if (temp.IsSettlement && 
                temp.ExpenseStatus != DataStructure.cEXPENSE_RECONCASSIGNED &&
                temp.IsListSectionBox == 0 &&
                !DataStructure.HistoryInOnlineEnabled)
            {
                deleteSwipeItem.IsVisible = true;
            }
            else if (temp.ExpenseStatus == DataStructure.cEXPENSE_RECONCASSIGNED &&
                temp.IsErrorDocument &&
                temp.IsListSectionBox == 0)
            {
                // Second rule: a reconciled-and-assigned error document that is not a section box.
                deleteSwipeItem.IsVisible = true;
            }
            else if ((temp.ExpenseStatus == DataStructure.cEXPENSE_SAVED ||
                      temp.ExpenseStatus == DataStructure.cEXPENSE_FAILED ||
                      temp.ExpenseStatus == DataStructure.cEXPENSE_INTERRUPTED) && !temp.Companyless && !isSelectionPage)
            {                            
                // Third rule, for saved, failed or interrupted rows that are not companyless,
                // outside selection pages: delete shows for any non-section row.
                if (temp.IsListSectionBox == 0)
                {                    
                    deleteSwipeItem.IsVisible = true;
                }

                // Within the third rule, a row linked to a settlement also gets delete, even when
                // it is a section box.
                if (temp.SettlementGuid != Guid.Empty)      // One on one Settlement removal...
                {
                    deleteSwipeItem.IsVisible = true;
                }
            }
            else if ((temp.ExpenseStatus == DataStructure.cEXPENSE_SUBMITTED ||
                      temp.ExpenseStatus == DataStructure.cEXPENSE_AUTHASSIGNED ||
                      temp.ExpenseStatus == DataStructure.cEXPENSE_RECONCASSIGNED) && 
                      !temp.Companyless && 
                      !isSelectionPage &&
                      !temp.IsAllocation &&
                      temp.SettlementGuid == Guid.Empty &&
                      temp.IsListSectionBox == 0 &&
                      !DataStructure.HistoryInOnlineEnabled)
            {
                // Fourth rule: submitted, authorisation-assigned or reconciled rows outside
                // selection pages. The row must not be companyless, an allocation, linked to a
                // settlement or a section box, and online history must be off.
                deleteSwipeItem.IsVisible = true;
            }
        }
    }
}
