/*
 * Keeps one shared, static set of expense allocations that split a document's header amount. The
 * first entry in the list acts as the master. Its Amount is recalculated as HeaderAmount minus the
 * other entries, and its AmountPct as 100 minus their percentages. UpdateAllocationList seeds the
 * list with renumbered copies and sets HeaderAmount. Later edits go through the Update, Delete and
 * Sum methods, which all read the same list and header value. IsRefundAllocations reverses the
 * limit checks so that negative header amounts can be split as well.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoRa
{
    public static class  AllocationDefinition
    {
        public static double HeaderAmount { get; set; }
        public static bool IsRefundAllocations { get; set; }

        /// <summary>
        /// Resets the header to zero and empties the shared list. UpdateAllocationList calls this
        /// and then sets HeaderAmount afterwards.
        /// </summary>
        public static void Clear()
        {
            HeaderAmount = 0;
            allocationList.Clear();
        }

        public static void UpdateAllocationList(IList<Expense> fromAllocationList, string expenseDocumentAmount)
        {
            double masterAmount = DataStructure.GetDoubleValueFromString(expenseDocumentAmount);

            // A zero amount, or one that parses to NaN, skips the rebuild. The existing list stays
            // as it was, but HeaderAmount still becomes that value.
            if (masterAmount > 0 || masterAmount < 0)
            {
                Clear(); // clear current allocation list

                // The copies are renumbered in input order, so three expenses get AllocationId 0,
                // 1 and 2. The first copy becomes the master entry.
                int id = 0;
                foreach (Expense expense in fromAllocationList)
                {
                    Expense newExpense = new Expense(expense);
                    newExpense.AllocationId = id;
                    newExpense.IsAllocation = true;
                    id++;

                    Add(newExpense);
                }
            }

            HeaderAmount = masterAmount;
        }

        public static void Add(Expense expense)
        {
            allocationList.Add(expense);
        }

        public static bool Any()
        {
            return allocationList.Any();
        }

        public static void Delete(int id)
        {
            try
            {
                // First throws when no entry has this id. The catch swallows that, so an unknown
                // id only triggers the recalculation below.
                Expense deleteItem = allocationList.Where(x => x.AllocationId == id).ToList().First();
                if(deleteItem != null)
                    allocationList.Remove(deleteItem);
            }
            catch
            {
                // nothing to do;
            }

            // After a removal, the master amount and percentage are rebuilt from the remaining
            // entries. If the master itself was removed, the next entry takes its place.
            UpdateMasterAmount();
            UpdateMasterPctAmount();
        }

        public static void UpdateMasterAmount()
        {
            if (allocationList == null || !allocationList.Any()) return;

            Expense masterItem = allocationList.First();
            int numAllocations = allocationList.Count();

            double allocationAmount = 0;
            bool success = true;
            if (numAllocations > 1)
            {
                // Index 0 is skipped because it is the master whose value is being computed.
                for (int i = 1; i < numAllocations; i++)
                {
                    try
                    {
                        double newAmount = DataStructure.GetDoubleValueFromString(allocationList[i].Amount);
                        allocationAmount += newAmount;
                    }
                    catch
                    {
                        // If any entry fails to parse, the master amount is left unchanged rather
                        // than being set from a partial sum.
                        success = false;
                        break;
                    }
                }
            }

            if (success)
            {
                // Example: HeaderAmount 100 with other entries "30" and "20.5" gives 49.5. The
                // result is rounded to 4 places and formatted with the app's number culture.
                double newMasterAmount = HeaderAmount - allocationAmount;
                newMasterAmount = Math.Round((double)newMasterAmount, 4);
                masterItem.Amount = newMasterAmount.ToString(App.AppNumberCultureInfo);
            }
        }

        public static Expense MasterExpense()
        {
            if (allocationList == null || !allocationList.Any())
                return null;

            Expense masterItem = allocationList.First();
            return masterItem;
        }

        public static void UpdateMasterPctAmount()
        {
            if (allocationList == null || !allocationList.Any()) return;

            Expense masterItem = allocationList.First();
            int numAllocations = allocationList.Count();

            double allocationAmount = 0;
            bool success = true;
            if (numAllocations > 1)
            {
                for (int i = 1; i < numAllocations; i++)
                {
                    try
                    {
                       double newAmount = Convert.ToDouble(allocationList[i].AmountPct, App.AppNumberCultureInfo);
                        allocationAmount += newAmount;
                    }
                    catch
                    {
                        success = false;
                        break;
                    }
                }
            }

            if (success)
            {
                // Example: other entries at 25 and 10 percent leave the master at 65. No rounding
                // is applied here.
                double newMasterAmount = 100 - allocationAmount;
                masterItem.AmountPct = newMasterAmount.ToString(App.AppNumberCultureInfo);
            }
        }

        public static double SumAllocations()
        {
            double allocationAmount = 0;
            int numAllocations = allocationList.Count();
            // Sums every entry except the master. A parse failure is not caught here and
            // propagates to the caller.
            if (numAllocations > 1)
            {
                for (int i = 1; i < numAllocations; i++)
                {
                    double newAmount = DataStructure.GetDoubleValueFromString(allocationList[i].Amount);
                    allocationAmount += newAmount;
                }
            }

            return allocationAmount;
        }

        public static double SumAllocations(double currentAmount)
        {
            // Starts from a candidate amount that is not yet stored, then adds all non-master
            // entries.
            double allocationAmount = currentAmount;
            int numAllocations = allocationList.Count();
            if (numAllocations > 1)
            {
                for (int i = 1; i < numAllocations; i++)
                {
                    double newAmount = DataStructure.GetDoubleValueFromString(allocationList[i].Amount);
                    allocationAmount += newAmount;
                }
            }
    
            return allocationAmount;
        }

        public static double SumAllocationsPct()
        {
            double allocationPctAmount = 0;
            int numAllocations = allocationList.Count();
            if (numAllocations > 1)
            {
                for (int i = 1; i < numAllocations; i++)
                {
                    double newAmount = DataStructure.GetDoubleValueFromString(allocationList[i].AmountPct);
                    allocationPctAmount += newAmount;
                }
            }

            return allocationPctAmount;
        }

        public static double MasterAmount(int currentAllocationId)
        {
            // This lookup is outside the try block, so an id that is not in the list throws.
            Expense currentAllocation = allocationList.Where(x => x.AllocationId == currentAllocationId).ToList().First();
            double currentAmount = 0;
            try
            {
                currentAmount = Convert.ToDouble(currentAllocation.Amount, App.AppNumberCultureInfo);
            }
            catch
            {

            }
            double allocationAmount = SumAllocations();
            
            // Gives the most the current entry could hold while the others stay fixed. Example:
            // header 100, other entries totalling 50, and a current entry of 30 gives 100 - 50 +
            // 30 = 80.
            double masterAmount = HeaderAmount - allocationAmount + currentAmount;
            
            return masterAmount;        
        }

        public static double GetAmountFromPct(int id)
        {
            double amount = 0;
            try
            {
                double pct = DataStructure.GetDoubleValueFromString(allocationList.Where(x => x.AllocationId == id).ToList().First().AmountPct);
                // Example: header 200 at 25 percent gives 50. A missing id or an unparsable value
                // returns 0.
                amount = (HeaderAmount * pct) / 100;
            }
            catch
            {

            }

            return amount;
        }

        public static double MasterPctAmount()
        {
            // First throws on an empty list because it runs outside the try block. A parse
            // failure, by contrast, returns 0.
            Expense masterItem = allocationList.First();
            double masterPctAmount = 0;
            try
            {
                masterPctAmount = Convert.ToDouble(masterItem.AmountPct, App.AppNumberCultureInfo);    
            }
            catch
            {

            }

            return masterPctAmount;
        }


        public static List<Expense> Allocations
        {
            get
            {
                // Returns the live shared list, not a copy, so changes made by callers alter the
                // allocation state directly.
                return allocationList;
            }
        }

        public static void UpdateDocumentDateOnAllocations(DateTime newDate)
        {
            int num = allocationList.Count;

            for(int i = 0; i < num; i++)
            {
                allocationList[i].DocumentDate = newDate;
            }
        }

        public static void UpdateCurrencyOnAllocations(string newCurrency)
        {
            int num = allocationList.Count;

            for (int i = 0; i < num; i++)
            {
                allocationList[i].CurrencyCode = newCurrency;
            }
        }

        public static void UpdateCountryOnAllocations(string newCountry)
        {
            int num = allocationList.Count;

            for (int i = 0; i < num; i++)
            {
                allocationList[i].CountryRegion = newCountry;
            }
        }

        public static void UpdateCashPrivateOnAllocation(bool newCashPrivate)
        {
            int num = allocationList.Count;

            for (int i = 0; i < num; i++)
            {
                // Stores bool.ToString(), that is "True" or "False". It overwrites the key if
                // present and adds it otherwise.
                if(allocationList[i].dynFieldValues.ContainsKey("CASH/PRIVATE CARD"))
                {
                    allocationList[i].dynFieldValues["CASH/PRIVATE CARD"] = newCashPrivate.ToString();
                }
                else
                {
                    allocationList[i].dynFieldValues.Add("CASH/PRIVATE CARD", newCashPrivate.ToString());
                }
            }
        }


        public static int NextId()
        {
            // Starting at 0 means an empty list yields 1, and negative ids are ignored. Example:
            // ids 0, 1 and 4 give 5.
            int nextid = 0;

            foreach (Expense expense in allocationList)
            {
                if (expense.AllocationId > nextid) nextid = expense.AllocationId;
            }

            nextid = nextid + 1;
            return nextid;
        }


        public static string SetPctAmountForAllocation(int id)
        {
            string pctAmount = string.Empty;
            try
            {
                Expense currentItem = allocationList.Where(x => x.AllocationId == id).ToList().First();
                // Example: amount 25 of header 200 gives "12.50". A zero header produces infinity
                // or NaN, which IsFinite rejects, so an empty string is returned.
                double pct = DataStructure.GetDoubleValueFromString(currentItem.Amount) / HeaderAmount * 100;
                if (double.IsFinite(pct))
                {
                    currentItem.AmountPct = pct.ToString("0.00", App.AppNumberCultureInfo);
                    pctAmount = currentItem.AmountPct;
                }
            }
            catch
            {

            }

            return pctAmount;
        }


        public static bool UpdatePctAmountFromId()
        {
            bool ableToUpdate = true;

            // The master percentage is rebuilt only while the other entries total less than 100.
            // Otherwise false is returned and nothing changes.
            if (SumAllocationsPct() < 100)
            {
                UpdateMasterPctAmount();
            }
            else
            {
                ableToUpdate = false;
            }

            return ableToUpdate;
        }

        public static void UpdateAllPctAmounts()
        {
            
            // Runs only when the header sign matches the mode: positive for normal allocations,
            // negative for refunds. This also rules out a zero header.
            if((HeaderAmount > 0 && !IsRefundAllocations) || (HeaderAmount < 0 && IsRefundAllocations))
            {
                int num = allocationList.Count;

                // This loop starts at index 0, so unlike the sums it includes the master. Example:
                // refund header -200 with an entry of -50 gives "25.00".
                for (int i = 0; i < num; i++)
                {
                    try
                    {
                        double pct = DataStructure.GetDoubleValueFromString(allocationList[i].Amount) / HeaderAmount * 100;
                        allocationList[i].AmountPct = pct.ToString("0.00", App.AppNumberCultureInfo);
                    }
                    catch
                    {
                        // An entry that cannot be converted gets an empty percentage instead of
                        // stopping the loop.
                        allocationList[i].AmountPct = string.Empty;
                    }
                }
            }
        }

        public static bool UpdateAmountFromId(bool updateMasterAmount = true)
        {
            bool ableToUpdate = true;
            double amount = SumAllocations();
            // For normal allocations the other entries must stay below the header. For refunds,
            // with negative amounts, they must stay above it. Example: header 100 with others
            // totalling 100 returns false and leaves the master unchanged.
            if ((amount < HeaderAmount && !IsRefundAllocations) || (amount > HeaderAmount && IsRefundAllocations))
            {
                if(updateMasterAmount)
                    UpdateMasterAmount();
            }
            else
            {
                ableToUpdate = false;
            }

            return ableToUpdate;
        }

        public static bool UpdateAmountFromId(double amount)
        {
            bool ableToUpdate = true;
            double sum = SumAllocations(amount);
            // Both sides are rounded to 4 places so that floating-point residue in the sum does
            // not change the comparison. Example: header 100, others 60, candidate 40 gives 100,
            // which is not below 100, so false.
            sum = Math.Round((double)sum, 4);
            double currencyToleranceAdjustedAmount = Math.Round((double)HeaderAmount, 4);
            if ((sum < currencyToleranceAdjustedAmount && !IsRefundAllocations) || (sum > currencyToleranceAdjustedAmount && IsRefundAllocations))
            {
                 // The master is recomputed from the stored entries only, not from the candidate
                 // amount passed in.
                 UpdateMasterAmount();
            }
            else
            {
                ableToUpdate = false;
            }

            return ableToUpdate;
        }

        /// <summary>
        /// Shared across the whole app. Index 0 is the master entry that every calculation treats
        /// separately.
        /// </summary>
        static  List<Expense> allocationList = new List<Expense>();
    }
}
