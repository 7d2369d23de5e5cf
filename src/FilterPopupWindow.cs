/*
 * Builds a collapsible filter panel for the expense document list, with checkboxes for document
 * type, history status and submitter, and radio buttons for reconciliation status and sort order.
 * The constructor creates every control with its tap handler, then nests them in a scrolling
 * vertical stack. Each handler flips its own control, writes the result into a filter value on
 * App.ExpensesFolder, and asks the folder to rebuild the list for its active group.
 * SetFilterPopupVisibility is the public entry for opening or closing: it recomputes which options
 * show, loads checkbox states from the folder, then expands or collapses the panel. The
 * allowSetFilterActivity flag is shared by every handler to limit analytics events.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.Layouts;
using System.Threading.Tasks;
using ZennoRa;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
	/// <summary>
	/// The panel opens and closes by changing its own HeightRequest and IsVisible; its only direct
	/// child is the ScrollView added in SetupFilterPopupWindow.
	/// </summary>
	public class FilterPopupWindow : AbsoluteLayout
	{
		#region Privates

		/// <summary>
		/// Document-type checkboxes. Each handler writes a DocumentList* flag on App.ExpensesFolder
		/// when the active view is SendDocuments, and the matching HistoryList* flag in any other
		/// view.
		/// </summary>
		CheckBox2 viewSettlements;
		CheckBox2 viewMileage;
		CheckBox2 viewExpensesCompanyCard;
		CheckBox2 viewExpensesCashPrivate;
		CheckBox2 viewPerDiems;

		/// <summary>
		/// Status checkboxes. Their handlers write a HistoryListShowStatus* flag only in the
		/// DocumentHistory view.
		/// </summary>
		CheckBox2 viewStatusRejected;
		CheckBox2 viewStatusSubmitted;
		CheckBox2 viewStatusApproved;
		CheckBox2 viewStatusCompleted;

		/// <summary>
		/// Five fixed slots for submitters. Slot n is tied to the nth entry of
		/// App.ExpensesFolder.submittedByUserList in enumeration order, so entries after the fifth
		/// get no checkbox.
		/// </summary>
		CheckBox2 viewSubmittedByUser1;
		CheckBox2 viewSubmittedByUser2;
		CheckBox2 viewSubmittedByUser3;
		CheckBox2 viewSubmittedByUser4;
		CheckBox2 viewSubmittedByUser5;

        /// <summary>
        /// Sort order: index 0 means ascending (SortOrderDateLatestFirst false), index 1 means
        /// latest first.
        /// </summary>
        RadioButtonFieldElement sortingOrderRadioButtons;
		/// <summary>
		/// Reconciliation filter: the selected index (0, 1 or 2, in title order) is stored as
		/// HistoryShowReconcileFilter.
		/// </summary>
		RadioButtonFieldElement markedSelectionRadioButtons;

		Label viewDocumentTypesLabel;
		Label viewHistoryStatusLabel;
		Label sortingOrderLabel;
		Label showReconcileSelectionLabel;
		Label submittedByLabel;

		/// <summary>
		/// Each underline's visibility is copied from the section it follows in
		/// SetFilterPopupVisibility: underLine1 after document types, underLine2 after history
		/// status, underLine3 after submitters, underLine4 after reconciliation.
		/// </summary>
		DalrodexUnderline underLine1;
		StackLayout viewDocumentItemsStack;

		DalrodexUnderline underLine2;
		StackLayout viewHistoryStatusItemsStack;

		StackLayout sortingOrderStack;
		StackLayout showReconcileSelectionStack;

		DalrodexUnderline underLine4;
		StackLayout viewDelegateSubmitByStack;

		DalrodexUnderline underLine3;

		/// <summary>
		/// Target height for the expand step. It is set equal to maxFilterWindowHeight in
		/// InitializeFilterPopupWindow and not changed elsewhere here.
		/// </summary>
		double filterWindowHeight;

		/// <summary>
		/// Also used as the fixed height of the ScrollView, so content taller than this scrolls
		/// rather than pushing the panel off screen.
		/// </summary>
		double maxFilterWindowHeight;
		#endregion

		/// <summary>
		/// Reset to true by each SetFilterPopupVisibility call. The first handler that runs
		/// afterwards sends its analytics event and clears it, so at most one event is tracked per
		/// reset, whichever control is touched first.
		/// </summary>
		bool allowSetFilterActivity = true;

		/// <summary>
		/// Initialization must run before setup, because setup places the controls and labels
		/// created during initialization into layouts.
		/// </summary>
		public FilterPopupWindow ()
		{
			InitializeFilterPopupWindow ();
			SetupFilterPopupWindow ();
		}

		private void InitializeFilterPopupWindow()
		{
			this.WidthRequest = App.PageWidth;
			this.BackgroundColor = HelperConstants.ColorMainForegroudColor;

            double statusBarHeight = 0;
            // Any exception while reading the status bar height is swallowed, leaving 0, so the
            // panel is then taller by the height that was not subtracted.
            try {
                statusBarHeight = FileHelper.StatusBarHeight();
            } catch (Exception)
            {
            }

			// Available height is the page height minus fixed bars and offsets. For example,
			// PageHeight 800, ActionBarHeight 56, status bar 24 and DocumentPageTopBarHeight 50
			// give 800 - 56 - 10 - 24 - 50 - 60 = 600.
			this.maxFilterWindowHeight = App.PageHeight - HelperConstants.ActionBarHeight - 10 - statusBarHeight - HelperConstants.DocumentPageTopBarHeight - 60;
			this.filterWindowHeight = this.maxFilterWindowHeight;


			string[] sortingOrderTitles = new string[] { DalrodexResources.FilterCaption_SortAscending, DalrodexResources.FilterCaption_SortDescending };
			// The starting index comes from the saved setting: SortOrderDateLatestFirst true
			// selects index 1, false selects index 0.
			this.sortingOrderRadioButtons = new RadioButtonFieldElement (sortingOrderTitles, true, (App.SortOrderDateLatestFirst ? 1 : 0)) {
				RadioButtonAction = async () => {
					// Only the first change after a reset is tracked. Clearing the flag here keeps
					// later changes, from this or any other control, from sending events.
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SortingButtonChanged");
						allowSetFilterActivity = false;
					}

					// Maps the index back to the setting: 0 gives false, any other index gives
					// true. The refresh is then awaited, so the list is re-sorted with the new
					// order.
					App.SortOrderDateLatestFirst = (this.sortingOrderRadioButtons.RadioButtonIndex == 0) ? false : true;
					await App.ExpensesFolder.RefreshDocumentList (App.ExpensesFolder.ActiveGroupDefinition);
				}
			};

			string[] markedSelectionTitles = new string[] { DalrodexResources.FilterCaption_ShowAll_Caption, DalrodexResources.FilterCaption_NotReconciled_Caption, DalrodexResources.FilterCaption_Reconciled_Caption};
			// The reconciliation control starts at index 0 when built; SetFilterPopupVisibility
			// does not change its selection.
			this.markedSelectionRadioButtons = new RadioButtonFieldElement(markedSelectionTitles, true, 0)
			{
				RadioButtonAction = async () => {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ReconcileButtonChanged");
						allowSetFilterActivity = false;
					}
					// The index is stored as is, so the folder's filter values follow the title
					// order: show all, not reconciled, reconciled.
					App.ExpensesFolder.HistoryShowReconcileFilter = this.markedSelectionRadioButtons.RadioButtonIndex;

					await App.ExpensesFolder.RefreshDocumentList (App.ExpensesFolder.ActiveGroupDefinition);
				}
			};


			// All section headers share one style and get a colon appended to the resource
			// caption.
			this.viewDocumentTypesLabel = new Label () { TextColor = Colors.White, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = DalrodexResources.FilterCaption_ViewTypeHeader + ":" };
			this.viewHistoryStatusLabel = new Label () { TextColor = Colors.White, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = DalrodexResources.FilterCaption_HistoryStatus_Title + ":" };
			this.sortingOrderLabel = new Label () { TextColor = Colors.White, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = DalrodexResources.FilterCaption_SortingOrderHeader + ":" };
					this.showReconcileSelectionLabel = new Label () { TextColor = Colors.White, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = DalrodexResources.FilterCaption_ReconciliationStatus_Title + ":" };

			this.submittedByLabel = new Label () { TextColor = Colors.White, BackgroundColor = Colors.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = DalrodexResources.FilterCaption_SubmittedBy_Title + ":" };


			// The handler flips CheckBoxState itself (1 becomes 0, any other value becomes 1) and
			// then copies the result into the folder, so the folder flag always equals state == 1.
			this.viewSettlements = new CheckBox2 (DalrodexResources.FilterCaption_Settlements, true) {
				FontColor = Colors.White,
				CheckboxAction = async () => {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewSettlements.CheckBoxState = (this.viewSettlements.CheckBoxState == 1) ? 0 : 1;
					// SendDocuments edits the open-documents flags. Every other view, including
					// DocumentHistory, edits the history flags.
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.SendDocuments)
						App.ExpensesFolder.DocumentListShowSettlements = (this.viewSettlements.CheckBoxState == 1);
					else
						App.ExpensesFolder.HistoryListShowSettlements = (this.viewSettlements.CheckBoxState == 1);
					
					// Refreshing with the folder's current group makes the list reflect the
					// changed flag immediately.
					App.ExpensesFolder.RefreshDocumentList (App.ExpensesFolder.ActiveGroupDefinition);
				}
			};

			// Same toggle-and-store pattern as settlements, for the mileage flags.
			this.viewMileage = new CheckBox2 (DalrodexResources.FilterCaption_Mileage, true) {
				FontColor = Colors.White,
				CheckboxAction = async () => {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewMileage.CheckBoxState = (this.viewMileage.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.SendDocuments)
						App.ExpensesFolder.DocumentListShowMileage = (this.viewMileage.CheckBoxState == 1);
					else
						App.ExpensesFolder.HistoryListShowMileage = (this.viewMileage.CheckBoxState == 1);
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			// Same toggle-and-store pattern, for the per-diem flags.
			this.viewPerDiems = new CheckBox2 (DalrodexResources.FilterCaption_PerDiem, true) {
				FontColor = Colors.White,
				CheckboxAction = async () => {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewPerDiems.CheckBoxState = (this.viewPerDiems.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.SendDocuments)
						App.ExpensesFolder.DocumentListShowPerDiem = (this.viewPerDiems.CheckBoxState == 1);
					else
						App.ExpensesFolder.HistoryListShowPerDiem = (this.viewPerDiems.CheckBoxState == 1);
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			// From EMVersionFrom900 on, this checkbox uses the plain expenses caption. Before
			// that, the corporate-card payment-type caption is appended to tell it apart from the
			// cash/private checkbox.
			this.viewExpensesCompanyCard = new CheckBox2 (DataStructure.EMVersionFrom900 ? DalrodexResources.FilterCaption_Expenses : DalrodexResources.FilterCaption_Expenses + " - " + DalrodexResources.PaymentType_CorporateCard_Cap, true) {
				FontColor = Colors.White,
				CheckboxAction = async () => {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewExpensesCompanyCard.CheckBoxState = (this.viewExpensesCompanyCard.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.SendDocuments)
						App.ExpensesFolder.DocumentListShowExpensesCompanyCard = (this.viewExpensesCompanyCard.CheckBoxState == 1);
					else
						App.ExpensesFolder.HistoryListShowExpensesCompanyCard = (this.viewExpensesCompanyCard.CheckBoxState == 1);
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};

			// Mirrors the company-card caption. When corporate card and cash/private are shown
			// separately, the cash/private payment-type caption is appended; otherwise this
			// checkbox carries the plain expenses caption.
			string localString = CashPrivateAndCoperateCardEnabled? DalrodexResources.FilterCaption_Expenses + " - " + DalrodexResources.PaymentType_CashPrivate_Cap : DalrodexResources.FilterCaption_Expenses;
			this.viewExpensesCashPrivate = new CheckBox2 (localString, true) {
				FontColor = Colors.White,
				CheckboxAction = async () => {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewExpensesCashPrivate.CheckBoxState = (this.viewExpensesCashPrivate.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.SendDocuments)
						App.ExpensesFolder.DocumentListShowExpensesCashPrivate = (this.viewExpensesCashPrivate.CheckBoxState == 1);
					else
						App.ExpensesFolder.HistoryListShowExpensesCashPrivate = (this.viewExpensesCashPrivate.CheckBoxState == 1);
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};

			this.viewStatusRejected = new CheckBox2(DalrodexResources.ExpenseState_Rejected, true)
            {
                FontColor = Colors.White,
                CheckboxAction = async () =>
                {
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewStatusRejected.CheckBoxState = (this.viewStatusRejected.CheckBoxState == 1) ? 0 : 1;
					// Outside DocumentHistory the checkbox still toggles and the list still
					// refreshes, but no status flag changes.
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory)
					{
						
						App.ExpensesFolder.HistoryListShowStatusRejected = (this.viewStatusRejected.CheckBoxState == 1);
						
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewStatusSubmitted = new CheckBox2(DalrodexResources.ExpenseState_Submitted, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewStatusSubmitted.CheckBoxState = (this.viewStatusSubmitted.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory)
					{
						App.ExpensesFolder.HistoryListShowStatusSubmitted = (this.viewStatusSubmitted.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewStatusApproved = new CheckBox2(DalrodexResources.ExpenseState_Approved, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewStatusApproved.CheckBoxState = (this.viewStatusApproved.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory)
					{
						App.ExpensesFolder.HistoryListShowStatusApproved = (this.viewStatusApproved.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewStatusCompleted = new CheckBox2(DalrodexResources.ExpenseState_Completed, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewStatusCompleted.CheckBoxState = (this.viewStatusCompleted.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory)
					{
						App.ExpensesFolder.HistoryListShowStatusCompleted = (this.viewStatusCompleted.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};

			// Created with an empty caption; SetFilterPopupVisibility fills in the name and state
			// from the submitter list each time the panel is opened.
			this.viewSubmittedByUser1 = new CheckBox2(string.Empty, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewSubmittedByUser1.CheckBoxState = (this.viewSubmittedByUser1.CheckBoxState == 1) ? 0 : 1;
					// Writes only in the history view when the list has at least one entry. The
					// entry is found by position, so this relies on the list enumerating in the
					// same order as when SetFilterPopupVisibility assigned the captions.
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory &&
					    App.ExpensesFolder.submittedByUserList != null && App.ExpensesFolder.submittedByUserList.Any())
					{
						var pair = App.ExpensesFolder.submittedByUserList.ElementAt(0);
						App.ExpensesFolder.submittedByUserList[pair.Key] = (this.viewSubmittedByUser1.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewSubmittedByUser2 = new CheckBox2(string.Empty, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewSubmittedByUser2.CheckBoxState = (this.viewSubmittedByUser2.CheckBoxState == 1) ? 0 : 1;
					// The Count check guarantees that ElementAt(1) exists. For example, with three
					// submitters, slots 1 to 3 write their flag, while slots 4 and 5 skip the
					// write and only refresh.
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory &&
					    App.ExpensesFolder.submittedByUserList != null && App.ExpensesFolder.submittedByUserList.Count >= 2)
					{
						var pair = App.ExpensesFolder.submittedByUserList.ElementAt(1);
						App.ExpensesFolder.submittedByUserList[pair.Key] = (this.viewSubmittedByUser2.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewSubmittedByUser3 = new CheckBox2(string.Empty, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewSubmittedByUser3.CheckBoxState = (this.viewSubmittedByUser3.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory &&
					    App.ExpensesFolder.submittedByUserList != null && App.ExpensesFolder.submittedByUserList.Count >= 3)
					{
						var pair = App.ExpensesFolder.submittedByUserList.ElementAt(2);
						App.ExpensesFolder.submittedByUserList[pair.Key] = (this.viewSubmittedByUser3.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewSubmittedByUser4 = new CheckBox2(string.Empty, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewSubmittedByUser4.CheckBoxState = (this.viewSubmittedByUser4.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory &&
					    App.ExpensesFolder.submittedByUserList != null && App.ExpensesFolder.submittedByUserList.Count >= 4)
					{
						var pair = App.ExpensesFolder.submittedByUserList.ElementAt(3);
						App.ExpensesFolder.submittedByUserList[pair.Key] = (this.viewSubmittedByUser4.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
			this.viewSubmittedByUser5 = new CheckBox2(string.Empty, true)
			{
				FontColor = Colors.White,
				CheckboxAction = async () =>
				{
					if (allowSetFilterActivity)
					{
						Microsoft.AppCenter.Analytics.Analytics.TrackEvent("FilterButtonChanged");
						allowSetFilterActivity = false;
					}
					this.viewSubmittedByUser5.CheckBoxState = (this.viewSubmittedByUser5.CheckBoxState == 1) ? 0 : 1;
					if (ActiveMainView.ActiveButtonAction == MenuButtonAction.DocumentHistory &&
					    App.ExpensesFolder.submittedByUserList != null && App.ExpensesFolder.submittedByUserList.Count >= 5)
					{
						var pair = App.ExpensesFolder.submittedByUserList.ElementAt(4);
						App.ExpensesFolder.submittedByUserList[pair.Key] = (this.viewSubmittedByUser5.CheckBoxState == 1);
					}
					App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition);
				}
			};
		}

		/// <summary>
		/// Builds the layout tree from the controls made in InitializeFilterPopupWindow. The order
		/// of children added to the outer stack is the top-to-bottom order on screen.
		/// </summary>
		private void SetupFilterPopupWindow()
		{
			// Create layout for document viewing types.
			StackLayout headerInViewTypes = new StackLayout
			{
				Margin = new Thickness(2, 0, 0, 0),
				Children = { this.viewDocumentTypesLabel }
			};

			StackLayout itemsInViewTypes1 = new StackLayout
            {
				Children = { this.viewSettlements, this.viewMileage, this.viewPerDiems, this.viewExpensesCashPrivate }
			};

            // The company-card checkbox joins the tree only when cash/private and corporate card
            // are split, or from EMVersionFrom900 on. Otherwise it is never placed and starts
            // hidden.
            if (CashPrivateAndCoperateCardEnabled || DataStructure.EMVersionFrom900)
	            itemsInViewTypes1.Children.Add(this.viewExpensesCompanyCard);
            else
	            this.viewExpensesCompanyCard.IsVisible = false;

			this.viewDocumentItemsStack = new StackLayout
				{
					Spacing = 0,
					Margin = new Thickness(0, 0, 0, 5),
					Children = { headerInViewTypes, itemsInViewTypes1 }
				};

			// Separators are 1 high and PageWidth - 40 wide, in white.
			this.underLine1 = new DalrodexUnderline(1, App.PageWidth - 40, Colors.White);

			// Create layout for history status.
			StackLayout headerInHistoryStatus = new StackLayout
			{
				Margin = new Thickness(2, 0, 0, 0),
				Children = { this.viewHistoryStatusLabel }
			};

			// Create layout for submitted by.
			StackLayout headerInSubmittedByUser = new StackLayout
			{
				Margin = new Thickness(2, 0, 0, 0),
				Children = { this.submittedByLabel }
			};

			StackLayout itemsInHistoryStatus = new StackLayout
			{
				Children = { 
					this.viewStatusRejected,
					this.viewStatusSubmitted,
					this.viewStatusApproved,
					this.viewStatusCompleted
				}
			};
			// Five slots in a fixed order, matching the first five entries of the submitter list.
			StackLayout itemsInSubmittedByUser = new StackLayout
			{
				Children = {
					this.viewSubmittedByUser1,
					this.viewSubmittedByUser2,
					this.viewSubmittedByUser3,
					this.viewSubmittedByUser4,
					this.viewSubmittedByUser5
				}
			};
			// Each section pairs its header with its items. Zero spacing and a bottom margin of 5
			// keep header and items tight.
			this.viewHistoryStatusItemsStack = new StackLayout
			{
				Spacing = 0,
				Margin = new Thickness(0, 0, 0, 5),
				Children = { headerInHistoryStatus, itemsInHistoryStatus }
			};
			this.viewDelegateSubmitByStack = new StackLayout
			{
				Spacing = 0,
				Margin = new Thickness(0, 0, 0, 5),
				Children = { headerInSubmittedByUser, itemsInSubmittedByUser }
			};

			this.underLine2 = new DalrodexUnderline(1, App.PageWidth - 40, Colors.White);
			this.underLine3 = new DalrodexUnderline(1, App.PageWidth - 40, Colors.White);
		
			// The sorting section is built here but always added last, after any version-dependent
			// sections.
			this.sortingOrderStack = new StackLayout
			{
				Spacing = 6,
				Margin = new Thickness(2, 3, 0, 0),
				Children = {this.sortingOrderLabel, this.sortingOrderRadioButtons}
			};
			this.underLine4 = new DalrodexUnderline(1, App.PageWidth - 40, Colors.White);
			this.showReconcileSelectionStack = new StackLayout
			{
				Spacing = 6,
				Margin = new Thickness(2, 3, 0, 0),
				Children = { this.showReconcileSelectionLabel, this.markedSelectionRadioButtons }
			};

			// StackLayout to contain all above.
			StackLayout stackLayout = new StackLayout
			{
				Margin = new Thickness(20, 10, 0, 15),
				Spacing = 10,
				Children = {
					
					this.viewDocumentItemsStack,
					this.underLine1,
				}
			};
			// History status, submitter and reconciliation sections exist only from
			// EMVersionFrom650 on. Before that the panel holds just document types and sort order.
			if (DataStructure.EMVersionFrom650)
			{
				stackLayout.Children.Add(this.viewHistoryStatusItemsStack);
				stackLayout.Children.Add(this.underLine2);
				stackLayout.Children.Add(this.viewDelegateSubmitByStack);
				stackLayout.Children.Add(this.underLine3);
				stackLayout.Children.Add(this.showReconcileSelectionStack);
				stackLayout.Children.Add(this.underLine4);
			}
			stackLayout.Children.Add(this.sortingOrderStack);

			// The scrollbar is always visible, so users can see when there is more content below.
			ScrollView scrollView = new ScrollView
			{
				Content = stackLayout,
				HeightRequest = this.maxFilterWindowHeight,
				VerticalScrollBarVisibility = ScrollBarVisibility.Always
			};

			// Use a ScrollView to contain the layout, 
			// so the layout will show normally when it's too high for the screen.
			this.Children.Add(scrollView);

		}

		/// <summary>
		/// Counts the visible status checkboxes and returns true for 0 or 1. The history status
		/// section is hidden in that case. For example, if only Approved is visible, the count is 1
		/// and the section is hidden.
		/// </summary>
		private bool OnlyOneOrLessHistoryStatusVisible
		{
			get {
				int nStPossible = 0;
				if (this.viewStatusRejected.IsVisible)
					nStPossible++;
				if (this.viewStatusSubmitted.IsVisible)
					nStPossible++;
				if (this.viewStatusApproved.IsVisible)
					nStPossible++;
				if (this.viewStatusCompleted.IsVisible)
					nStPossible++;
				return (nStPossible <= 1);
			}
		}

		/// <summary>
		/// Same count for the five document-type checkboxes. It is used to hide the document-type
		/// section when there is nothing to choose between.
		/// </summary>
		private bool OnlyOneOrLessDocumentTypeVisible
		{
			get
			{
				int nDtPossible = 0; 
				if (this.viewSettlements.IsVisible)
					nDtPossible++;
				if (this.viewMileage.IsVisible)
					nDtPossible++;
				if (this.viewPerDiems.IsVisible)
					nDtPossible++;
				if (this.viewExpensesCompanyCard.IsVisible)
					nDtPossible++;
				if (this.viewExpensesCashPrivate.IsVisible)
					nDtPossible++;
				return (nDtPossible <= 1);
			}
		}

		/// <summary>
		/// Steps run in order: reset the analytics flag, decide which checkboxes show, decide which
		/// sections show (the section tests read checkbox visibility), load states from the folder,
		/// and only then expand or collapse.
		/// </summary>
		public void SetFilterPopupVisibility(bool isVisible)
		{
			this.allowSetFilterActivity = true;

			bool settlementAvailable = App.ExpensesFolder.AnySettlements; 
			// A type shows when its feature is enabled. From EMVersionFrom650 on, the folder must
			// also contain at least one such document. For example, SettlementEnabled with
			// AnySettlements false on 650+ hides Settlements.
			this.viewSettlements.IsVisible = DataStructure.SettlementEnabled && (!DataStructure.EMVersionFrom650 || settlementAvailable);
            this.viewMileage.IsVisible = DataStructure.MileageEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyMileages);
            this.viewPerDiems.IsVisible = DataStructure.PerDiemEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyPerDiems);
			this.viewExpensesCompanyCard.IsVisible = DataStructure.ExpenseEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyExpenseCard);
			this.viewExpensesCashPrivate.IsVisible = DataStructure.ExpenseEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyExpenseCash);

			// All five submitter slots are hidden first, so slots shown during an earlier opening
			// disappear if the list has since shrunk.
			if (DataStructure.EMVersionFrom650)
			{
                this.viewSubmittedByUser1.IsVisible = false;
				this.viewSubmittedByUser2.IsVisible = false;
				this.viewSubmittedByUser3.IsVisible = false;
				this.viewSubmittedByUser4.IsVisible = false;
				this.viewSubmittedByUser5.IsVisible = false;

				// Status checkboxes show only for statuses the folder currently contains.
				this.viewStatusRejected.IsVisible = App.ExpensesFolder.AnyStatusRejected;
				this.viewStatusSubmitted.IsVisible = App.ExpensesFolder.AnyStatusSubmitted;
				this.viewStatusApproved.IsVisible = App.ExpensesFolder.AnyStatusApproved;
				this.viewStatusCompleted.IsVisible = App.ExpensesFolder.AnyStatusCompleted;

				if (App.ExpensesFolder.submittedByUserList != null)
				{
					// Submitter slots appear when there are at least two submitters, or exactly
					// one in a delegate session. For example, a count of 1 outside a delegate
					// session shows no slot.
					if (App.ExpensesFolder.submittedByUserList.Count > 1 || (DataStructure.IsDelegateSession && App.ExpensesFolder.submittedByUserList.Count == 1))
					{
						// The logged on employee is delegate, show which employees the delegate has
						var item = App.ExpensesFolder.submittedByUserList.ElementAt(0);
						// The caption is resolved from the entry's key, and the checkbox state
						// comes from the stored bool (true becomes 1).
						this.viewSubmittedByUser1.CheckBoxCaption = DataStructure.GetSubmittedByNameFromId(item.Key);
						this.viewSubmittedByUser1.CheckBoxState = item.Value ? 1 : 0;
						this.viewSubmittedByUser1.IsVisible = true;

						// Each later slot is filled only if the list has that many entries. For
						// example, a count of 3 fills slots 1 to 3 and leaves 4 and 5 hidden.
						if (App.ExpensesFolder.submittedByUserList.Count > 1)
						{
							item = App.ExpensesFolder.submittedByUserList.ElementAt(1);
							this.viewSubmittedByUser2.CheckBoxCaption = DataStructure.GetSubmittedByNameFromId(item.Key);
							this.viewSubmittedByUser2.CheckBoxState = item.Value ? 1 : 0;
							this.viewSubmittedByUser2.IsVisible = true;
						}
						if (App.ExpensesFolder.submittedByUserList.Count > 2)
						{
							item = App.ExpensesFolder.submittedByUserList.ElementAt(2);
							this.viewSubmittedByUser3.CheckBoxCaption = DataStructure.GetSubmittedByNameFromId(item.Key);
							this.viewSubmittedByUser3.CheckBoxState = item.Value ? 1 : 0;
							this.viewSubmittedByUser3.IsVisible = true;
						}
						if (App.ExpensesFolder.submittedByUserList.Count > 3)
						{
							item = App.ExpensesFolder.submittedByUserList.ElementAt(3);
							this.viewSubmittedByUser4.CheckBoxCaption = DataStructure.GetSubmittedByNameFromId(item.Key);
							this.viewSubmittedByUser4.CheckBoxState = item.Value ? 1 : 0;
							this.viewSubmittedByUser4.IsVisible = true;
						}
						if (App.ExpensesFolder.submittedByUserList.Count > 4)
						{
							item = App.ExpensesFolder.submittedByUserList.ElementAt(4);
							this.viewSubmittedByUser5.CheckBoxCaption = DataStructure.GetSubmittedByNameFromId(item.Key);
							this.viewSubmittedByUser5.CheckBoxState = item.Value ? 1 : 0;
							this.viewSubmittedByUser5.IsVisible = true;
						}
					}
				}
				else
				{
					this.viewSubmittedByUser1.IsVisible = false;
					this.viewSubmittedByUser2.IsVisible = false;
					this.viewSubmittedByUser3.IsVisible = false;
					this.viewSubmittedByUser4.IsVisible = false;
					this.viewSubmittedByUser5.IsVisible = false;
				}

				// The status section needs the History group, version 650+, and at least two
				// visible status checkboxes. Its underline follows it.
				this.viewHistoryStatusItemsStack.IsVisible = App.ExpensesFolder.ActiveGroupDefinition == ExpensesFolder.DocListGroupDefinition.History && DataStructure.EMVersionFrom650 && !OnlyOneOrLessHistoryStatusVisible;
				this.underLine2.IsVisible = this.viewHistoryStatusItemsStack.IsVisible;

				// Reconciliation choice is offered only when the History group is active.
				this.showReconcileSelectionStack.IsVisible = App.ExpensesFolder.ActiveGroupDefinition == ExpensesFolder.DocListGroupDefinition.History && DataStructure.EMVersionFrom650;
				this.underLine4.IsVisible = this.showReconcileSelectionStack.IsVisible;

				// Uses the same submitter-count rule as the slot filling above, restricted to the
				// History group, so the section shows only when at least one slot was filled.
				this.viewDelegateSubmitByStack.IsVisible = (App.ExpensesFolder.ActiveGroupDefinition == ExpensesFolder.DocListGroupDefinition.History) && DataStructure.EMVersionFrom650 && App.ExpensesFolder.submittedByUserList != null && (App.ExpensesFolder.submittedByUserList.Count > 1 || (DataStructure.IsDelegateSession && App.ExpensesFolder.submittedByUserList.Count == 1));
				this.underLine3.IsVisible = this.viewDelegateSubmitByStack.IsVisible;
			}

			// Runs for every version. The document-type section hides when at most one type
			// checkbox is visible.
			this.viewDocumentItemsStack.IsVisible = !OnlyOneOrLessDocumentTypeVisible;
			this.underLine1.IsVisible = this.viewDocumentItemsStack.IsVisible;

			// Loads checkbox states from the flag set that the current view's handlers edit. Any
			// other action leaves the states as they were.
			switch (ActiveMainView.ActiveButtonAction) {
			case MenuButtonAction.SendDocuments:
				this.viewSettlements.CheckBoxState = App.ExpensesFolder.DocumentListShowSettlements ? 1 : 0;
				this.viewMileage.CheckBoxState = App.ExpensesFolder.DocumentListShowMileage ? 1 : 0;
				this.viewPerDiems.CheckBoxState = App.ExpensesFolder.DocumentListShowPerDiem ? 1 : 0;
				this.viewExpensesCompanyCard.CheckBoxState = App.ExpensesFolder.DocumentListShowExpensesCompanyCard ? 1 : 0;
				this.viewExpensesCashPrivate.CheckBoxState = App.ExpensesFolder.DocumentListShowExpensesCashPrivate ? 1 : 0;
				break;
			case MenuButtonAction.DocumentHistory:
				this.viewSettlements.CheckBoxState = App.ExpensesFolder.HistoryListShowSettlements ? 1 : 0;
				this.viewMileage.CheckBoxState = App.ExpensesFolder.HistoryListShowMileage ? 1 : 0;
				this.viewPerDiems.CheckBoxState = App.ExpensesFolder.HistoryListShowPerDiem ? 1 : 0;
				this.viewExpensesCompanyCard.CheckBoxState = App.ExpensesFolder.HistoryListShowExpensesCompanyCard ? 1 : 0;
				this.viewExpensesCashPrivate.CheckBoxState = App.ExpensesFolder.HistoryListShowExpensesCashPrivate ? 1 : 0;
				// Status states are loaded only on 650+, where the status section exists.
				if (DataStructure.EMVersionFrom650)
				{
					this.viewStatusRejected.CheckBoxState = App.ExpensesFolder.HistoryListShowStatusRejected ? 1 : 0;
					this.viewStatusSubmitted.CheckBoxState = App.ExpensesFolder.HistoryListShowStatusSubmitted ? 1 : 0;
					this.viewStatusApproved.CheckBoxState = App.ExpensesFolder.HistoryListShowStatusApproved ? 1 : 0;
					this.viewStatusCompleted.CheckBoxState = App.ExpensesFolder.HistoryListShowStatusCompleted ? 1 : 0;
				}
				break;
			}

			// The visibility change is applied last, after all controls reflect the folder state.
			PopupVisibilityHandler(isVisible);
		}

		/// <summary>
		/// Acts only on a change: showing when hidden, or hiding when visible. Any other
		/// combination does nothing. PopUpIsVisible is updated before any animation starts.
		/// </summary>
		private async Task PopupVisibilityHandler(bool isVisible)
		{
			if (!this.IsVisible  &  isVisible) {
				// Invisible, but should show

				PopUpIsVisible = true;

				// On iOS, the panel becomes visible first and its height then grows linearly from
				// 0 to filterWindowHeight over 150 ms. Other platforms jump straight to the full
				// height.
				if (Device.RuntimePlatform == "iOS")
				{

					this.IsVisible = true;

					new Microsoft.Maui.Controls.Animation(
						new Action<double>((d) => { this.HeightRequest = d; }),
						0, this.filterWindowHeight, Easing.Linear).Commit (this,
						"ExpandElement", length: 150);

				}
				else
				{

					this.IsVisible = true;
					this.HeightRequest = this.filterWindowHeight;

				}

			} else if (this.IsVisible && !isVisible) {
				// Visible, but should hide

				PopUpIsVisible = false;

				if (Device.RuntimePlatform == "iOS")
				{
				
					// Collapses to a height of 1 over 150 ms. The delay matches the animation
					// length, so IsVisible is cleared only after the shrink has played.
					new Microsoft.Maui.Controls.Animation (
						new Action<double> ((d) => {
							this.HeightRequest = d;
						}), this.filterWindowHeight, 1, Easing.Linear).Commit (this,
						"CollapseElement", length: 150);

					await Task.Delay (150);
				
					this.IsVisible = false;

				}
				else
				{
					
					// Without animation, the height drops to 1 and the panel is hidden
					// immediately.
					this.HeightRequest = 1;
					this.IsVisible = false;

				}

			}
		}

		/// <summary>
		/// True only when corporate card is enabled and the version is below 900. It decides the
		/// expense captions and, with EMVersionFrom900, whether the company-card checkbox is
		/// placed.
		/// </summary>
		private bool CashPrivateAndCoperateCardEnabled
		{
			get {
				return DataStructure.CorporateCreditCard && !DataStructure.EMVersionFrom900;
			}
		}

		/// <summary>
		/// Holds the last requested state, set by PopupVisibilityHandler as soon as a change
		/// begins.
		/// </summary>
		public bool PopUpIsVisible { get; set; }

		public OpenElementsList _OpenElementsList { get; set; }
	}
}
