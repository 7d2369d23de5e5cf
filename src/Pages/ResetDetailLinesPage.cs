/*
 * Lets the user choose which per-diem detail values to reset before they are cleared on the parent
 * page. Rows are built from the PerDiemDetail field definitions marked important. A definition
 * with field type 5 becomes a BooleanFieldElement with a configured default, and "PD-ACC. TYPE"
 * with field type 2 becomes a code field filled through a lookup page. Apply asks for
 * confirmation, then passes both element lists to PerDiemDetailsPage.ClearAllDetailLines and pops
 * the page. Cancel pops without calling the parent.
 */
using System;
using System.Collections.Generic;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace ZennoRa.Pages
{
    public class ResetDetailLinesPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        StackLayout contentStack;

        PerDiemDetailsPage perDiemDetailsPage;
        LabelDocumenValue descriptionLabel;

        /// <summary>
        /// These lists are the page's result. The parent receives these same element instances, so
        /// it sees their values as they are when Apply is confirmed.
        /// </summary>
        List<BooleanFieldElement> listOfBoolElements = new List<BooleanFieldElement>();
        List<CodeFieldElement> listOfCodeElements = new List<CodeFieldElement>();

        CodeFieldElement perDiemDetailAccTypeField;
        /// <summary>
        /// Placeholder Expense of type PerDiemDetail, created with an empty first argument and
        /// passed to the lookup page together with the target field.
        /// </summary>
        Expense perDiemDetailDummyDocument;

        /// <summary>
        /// InitializeResetDetailLinesPage must run first, because CreateResetDetailLines adds rows
        /// to the content stack and uses fields that initialization creates.
        /// </summary>
        public ResetDetailLinesPage(PerDiemDetailsPage parentPage)
        {
            Shell.SetNavBarIsVisible(this, false);

            this.perDiemDetailsPage = parentPage;

            this.InitializeResetDetailLinesPage();

            this.CreateResetDetailLines();

            base.Content = this.documentPageContent;
        }

        private void InitializeResetDetailLinesPage()
        {
            this.pageTopBar = new DocumentPageTopBar(DalrodexResources.DetailSelection_PageTitle);
            this.pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
            this.pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Apply_Title;

            this.pageTopBar.LeftButtonAction = delegate ()
            {
                base.Navigation.PopAsync(true);
            };

            // Declining the confirmation leaves the page open with its selections intact. Only Yes
            // clears lines on the parent and then pops.
            this.pageTopBar.RightButtonAction = async delegate ()
            {
                bool applyChanged = await DisplayAlert(DalrodexResources.DetailSelection_PageTitle, DalrodexResources.DetailSelection_SelectionChangeConfirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                if (applyChanged)
                {
                    this.perDiemDetailsPage.ClearAllDetailLines(listOfBoolElements, listOfCodeElements);
                    await base.Navigation.PopAsync();
                }
            };

            this.perDiemDetailDummyDocument = new Expense(string.Empty, DocumentType.PerDiemDetail);

            this.descriptionLabel = new LabelDocumenValue(DalrodexResources.DetailSelection_DescriptionLabel, false);

            this.descriptionLabel.WidthRequest = App.PageWidth;
            this.descriptionLabel.Margin = new Thickness(20, 15, 5, 25);
            this.descriptionLabel.LineBreakMode = LineBreakMode.WordWrap;
            this.descriptionLabel.HorizontalTextAlignment = TextAlignment.Center;
            this.descriptionLabel.VerticalTextAlignment = TextAlignment.Center;

            this.contentStack = new StackLayout()
            {
                Margin = new Thickness(0, 0, 0, 0),
                Spacing = 0,
                BackgroundColor = HelperConstants.ColorListSeperatorLine
            };

            // The template is built around the still-empty stack. Rows added later in
            // CreateResetDetailLines appear in it because the same stack instance is used.
            this.documentPageContent = new DocumentPageTemplate(this.pageTopBar, this.contentStack);
        }

        private void CreateResetDetailLines()
        {

            // Only definitions that pass PerDiemDetailFieldIsImportant get a row, and any other
            // field type or name is skipped.
            foreach (FieldDefinition fieldDefinition in DataStructure.GetPageFields(DocumentType.PerDiemDetail))
            {
                if (DataStructure.PerDiemDetailFieldIsImportant(fieldDefinition.FieldName))
                {
                    if (fieldDefinition.FieldType == 5)
                    {
                        // The default starts as PerDiemUserChoosesDeductions. When
                        // EMVersionFrom2500 is true, the seven named fields take their own
                        // configured defaults, and any other name keeps the general one.
                        bool defaultValue = DataStructure.PerDiemUserChoosesDeductions;
                        if (DataStructure.EMVersionFrom2500)
                        {
                            switch (fieldDefinition.FieldName)
                            {
                                case "PD-ACCOMMODATION":
                                    defaultValue = DataStructure.PDAccommodationDefaultChoice;
                                    break;
                                case "PD-DRINKS":
                                    defaultValue = DataStructure.PDDrinksDefaultChoice;
                                    break;
                                case "PD-ENTERTAINMENT":
                                    defaultValue = DataStructure.PDEntertainmentDefaultChoice;
                                    break;
                                case "PD-TRANSPORT":
                                    defaultValue = DataStructure.PDTransportDefaultChoice;
                                    break;
                                case "PD-BREAKFAST":
                                    defaultValue = DataStructure.PDBreakfastDefaultChoice;
                                    break;
                                case "PD-LUNCH":
                                    defaultValue = DataStructure.PDLunchDefaultChoice;
                                    break;
                                case "PD-DINNER":
                                    defaultValue = DataStructure.PDDinnerDefaultChoice;
                                    break;
                                default:
                                    break;
                            }
                        }

                        BooleanFieldElement booleanFieldElement = new BooleanFieldElement(fieldDefinition.FieldCaption, defaultValue);
                        booleanFieldElement.FieldName = fieldDefinition.FieldName;
                        this.listOfBoolElements.Add(booleanFieldElement);
                    }
                    else if (fieldDefinition.FieldType == 2 &&
                             fieldDefinition.FieldName == "PD-ACC. TYPE")
                    {
                        this.perDiemDetailAccTypeField = new CodeFieldElement(DataStructure.GetFieldCaption(fieldDefinition.FieldName, DocumentType.PerDiemDetail),
                                                                             string.Empty, true);

                        this.perDiemDetailAccTypeField.FieldName = "PD-ACC. TYPE";

                        // The closure captures the loop's fieldDefinition; C# gives each foreach
                        // iteration its own variable, so the action uses this definition's name.
                        // The lookup page is pushed only when at least one value is returned, so
                        // with no values a tap does nothing.
                        this.perDiemDetailAccTypeField.CodeAction = delegate ()
                        {
                            List<string[]> result = new List<string[]>();
                            bool resultIsText;
                            DataStructure.GetLookupValues(result, fieldDefinition.FieldName, string.Empty, out resultIsText);
                            if (result.Count > 0)
                            {
                                Navigation.PushAsync(new LookupSearchPage(this.perDiemDetailAccTypeField,
                                                                          result,
                                                                          this.perDiemDetailDummyDocument,
                                                                          fieldDefinition.FieldName, string.Empty,
                                                                          DataStructure.GetFieldCaption(fieldDefinition.FieldName, DocumentType.PerDiemDetail), false), true);
                            }
                        };
                        this.listOfCodeElements.Add(this.perDiemDetailAccTypeField);
                    }
                }
            }

            // Display order is fixed: the description label, then code fields, then toggles,
            // regardless of the order in which definitions arrive.
            this.contentStack.Children.Add(this.descriptionLabel);

            foreach (CodeFieldElement codeFieldElement in this.listOfCodeElements)
            {
                this.contentStack.Children.Add(codeFieldElement);
            }

            foreach (BooleanFieldElement boolFieldElement in this.listOfBoolElements)
            {
                this.contentStack.Children.Add(boolFieldElement);
            }
        }
    }
}
