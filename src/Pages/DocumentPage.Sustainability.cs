/*
 * Handles the sustainability and expense-type fields of the document page and exposes state about
 * the loaded expense. SustainabilityFieldsUpdate calls ClearSustainabilityFieldValues only when an
 * already chosen expense type is replaced by a different one. Both InsertSustainabilityValue
 * overloads pass the same checks: the field is editable, configured, on the page and the value is
 * positive. Only then do they call SetFieldValue and SetOcrFieldBackgroundColor. AmountIsChanged
 * compares the current amount and currency with the startup values kept in fields.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Dispatching;
using ZennoRa.Custom_Controls;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Graph;

namespace ZennoRa.Pages
{
    public partial class DocumentPage : ContentPage
    {
		/// <summary>
		/// Empties the six route fields and the distance field. When GetElementField returns null
		/// for a name, that field is skipped, so pages without some of these fields still work.
		/// </summary>
		public void ClearSustainabilityFieldValues()
		{
            DocumentPageElement flightFromField = GetElementField("FROM AIRPORT"); 
            if (flightFromField != null)
                flightFromField.Value = string.Empty;
            DocumentPageElement flightToField = GetElementField("TO AIRPORT");
            if (flightToField != null)
                flightToField.Value = string.Empty;

            DocumentPageElement boatFromField = GetElementField("FROM HARBOR");
            if (boatFromField != null)
                boatFromField.Value = string.Empty;
			DocumentPageElement boatToField = GetElementField("TO HARBOR");
            if (boatToField != null)
                boatToField.Value = string.Empty;

            DocumentPageElement vehicleFromField = GetElementField("FROM STATION");
            if (vehicleFromField != null)
                vehicleFromField.Value = string.Empty;
            DocumentPageElement vehicleToField = GetElementField("TO STATION");
            if (vehicleToField != null)
                vehicleToField.Value = string.Empty;

            DocumentPageElement distanceField = GetElementField("DISTANCE TRAVELED");
            if (distanceField != null)
                distanceField.Value = string.Empty;
        }

        /// <summary>
        /// Fields are cleared only for an expense whose type field is present, whose type really
        /// changed and whose old value was not empty. For example, old "" and new "Flight" clears
        /// nothing, so route data typed before the first choice is kept. Old "Flight" and new
        /// "Boat" clears every route field.
        /// </summary>
        public void SustainabilityFieldsUpdate(string fieldName, string newFieldValue, string oldFieldValue)
		{
			if (fieldName == "EXPENSE TYPE")
				if (DocumentExpense.IsExpense && GetElementField("EXPENSE TYPE") != null && newFieldValue != oldFieldValue)
					if (!string.IsNullOrEmpty(oldFieldValue))
						ClearSustainabilityFieldValues();
		}

		private void InsertSustainabilityValue(string targetFieldname, string ocrValue)
		{
            if ((FieldIsEditable(targetFieldname)) && DocumentExpense.FieldIsConfigured(targetFieldname, true))
			{
				if (GetElementField(targetFieldname) != null)
				{
					double doubleValue = DataStructure.GetDoubleFromString(ocrValue, true);
					// Values of zero or below leave the field and its background unchanged.
					if (doubleValue > 0) 
					{
						// The decimal count comes from the field's configuration, so the written
						// text matches the field's precision in the app's number culture.
						int decimalsCount = DocumentExpense.GetMaxDecimalPlaces(targetFieldname, false);
						string fieldValue = DataStructure.FormatDouble (doubleValue, decimalsCount, false, App.AppNumberCultureInfo);
                        SetFieldValue(targetFieldname, fieldValue, true, true);
                        SetOcrFieldBackgroundColor(targetFieldname);
                    }
				}
			}
		}


        /// <summary>
        /// This integer overload skips parsing and formatting and writes the plain ToString result.
        /// It passes false as SetFieldValue's third argument, where the string overload passes
        /// true.
        /// </summary>
        private void InsertSustainabilityValue(string targetFieldname, int ocrValue)
        {
            if ((FieldIsEditable(targetFieldname)) && DocumentExpense.FieldIsConfigured(targetFieldname, true))
            {
                if (GetElementField(targetFieldname) != null)
                {
                    if (ocrValue > 0)
                    {
                        string fieldValue = ocrValue.ToString();
                        SetFieldValue(targetFieldname, fieldValue, false, true);
                        SetOcrFieldBackgroundColor(targetFieldname);
                    }
                }
            }
        }




        public async Task UpdateDescriptionFromExpenseType(string expenseTypeDescription)
		{
			// A mandatory description is never filled in automatically.
			bool DescriptionIsMandatory = DataStructure.IsMandatoryField(DocumentExpense.RegistrationType, "DESCRIPTION");
			if (!DescriptionIsMandatory)
			{
				DocumentPageElement descriptionField = GetElementField("DESCRIPTION");
				if (descriptionField != null)
				{
					// The field is filled when it is empty or when an earlier call already filled
					// it. Because this method never clears the flag, later expense-type changes
					// keep overwriting the text they wrote. A description the user typed stays
					// when the flag is still false.
					if (string.IsNullOrEmpty(descriptionField.Value) || DescriptionJustChanged == true)
					{
						DescriptionJustChanged = true;
						descriptionField.Value = expenseTypeDescription;
					}
				}
			}
		}

        public void SetSubmitControlVisibility(bool isVisible)
        {
            documentPageContent.SubContentVisibility(isVisible);
        }

        private void AssignDistanceField()
        {
            // Scans every child. If several are named "DISTANCE", the last one wins. If none is
            // found, distanceField keeps its previous value.
            foreach (IView child in fieldStack.Children)
            {
                if (child is DocumentPageElement)
                {
                    if ((child as DocumentPageElement).FieldName == "DISTANCE")
                    {
                        distanceField = child as DocumentPageElement;
                    }
                }
            }
        }


        private bool LimitExceeded
        {
            get 
            { 
                // Settlements use their own limit check. All other documents use the general one.
                if (DocumentExpense.IsSettlement)
                    return DocumentExpense.IsLimitValueExceededForSettlement;
                else
                    return DocumentExpense.IsLimitValueExceeded;
            }
        }

        private bool DocumentBelongsToSettlement
        {
			// Any non-empty settlement GUID counts as belonging to a settlement.
			get { return DocumentExpense.SettlementGuid != Guid.Empty; }
        }

        private bool IsBankTransaction
        {
            get { return DocumentExpense.BankTransaction; }
        }

        /// <summary>
        /// These auto-properties hold no logic. AmountIsChanged reads the amountValueAtStartup
        /// field, not AmountAtStartup.
        /// </summary>
        public double AmountAtStartup
        {
            get;
            set;
        }
        public bool CashPrivateAtStartup
        {
            get;
            set;
        }
        public Expense MergeExpense
        {
            get;
            set;
        }
        public Expense RollbackExpense
        {
            get;
            set;
        }
        public bool IsFromIncomingFile
        {
            get;
            set;
        }
        public string IncomingFilename
        {
            get;
            set;
        }

        public bool IncomingFileFromExternal
        {
            get;
            set;
        }

        public PerDiemDetailsPage _DetailListPage
        {
            get;
            set;
        }

        public bool AmountIsChanged
        {
            get
            {
                // The amount uses exact double equality, so any difference counts as a change. A
                // currency change alone also counts: 12.5 EUR at startup and "12.5" in USD now
                // gives true.
                return DataStructure.GetDoubleFromString(DocumentExpense.Amount, false) != amountValueAtStartup || currencyAtStartup != DocumentExpense.CurrencyCode;
            }
        }
    }
}
