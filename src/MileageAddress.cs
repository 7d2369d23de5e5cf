/*
 * Defines the data objects and integer constant sets for mileage trips, expense documents,
 * contacts, attendees, routes and pinned lookup values. MileageAddress and MileageDistance
 * round-trip through semicolon-separated strings: ToString writes the fields in the same order
 * SetValue reads them back. FieldBelongsTo encodes a field's scope as a sum of flag values.
 * DownloadDocumentsDetails keeps process-wide static counters of new documents, which
 * IncreaseCounter and ClearCounter update from the same flag values. PinnedValueDefinition keeps a
 * capped, newest-first list of pinned search values and matches it against lookup strings in the
 * "header *-* details" form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZennoRa.Resx;
using Microsoft.Maui.Devices;

namespace ZennoRa
{
    /// <summary>
    /// A saved trip address with a display name, address text on one line, a home flag, a pin flag,
    /// an id and further location, reference and link strings.
    /// </summary>
    public class MileageAddress
    {
        /// <summary>
        /// The details are flattened to one line here, so AddressDetails never holds line breaks
        /// from this path; location, reference id and URL always start empty.
        /// </summary>
        public MileageAddress(string name, string details, bool homeAddress, Guid id, bool pinned = false, int addressType = 0)
        {
            AddressName = name;
            AddressDetails = FormatDetails(details);
            HomeAddress = homeAddress;
            Pinned = pinned;
            Id = id;
            AddressLocation = string.Empty;
            AddressReferenceId = string.Empty;
            AddressUrl = string.Empty;
            AddressType = addressType;
        }

        /// <summary>
        /// Rebuilds an address from the text ToString produces, with a fresh Guid, so a parsed copy
        /// never shares the Id of the instance it was written from.
        /// </summary>
        public MileageAddress(string mileageAddress)
        {
            SetValue(mileageAddress);
            Id = Guid.NewGuid();
            AddressLocation = string.Empty;
            AddressReferenceId = string.Empty;
            AddressUrl = string.Empty;
        }

        /// <summary>
        /// Counts as empty only when both the name and the details are null or whitespace; a
        /// location alone does not make it non-empty.
        /// </summary>
        public static bool IsEmpty(MileageAddress address)
        {
            if (string.IsNullOrWhiteSpace(address.AddressDetails) && string.IsNullOrWhiteSpace(address.AddressName))
            {
                return true;
            }

            return false;
        }

        public string AddressUrl
        {
            get;
            set;
        }

        public string AddressLocation
        {
            get;
            set;
        }

        public string AddressReferenceId
        {
            get;
            set;
        }

        public string AddressName
        {
            get;
            set;
        }

        public string AddressDetails
        {
            get;
            set;
        }

        public bool HomeAddress
        {
            get;
            set;
        }

        public bool Pinned
        {
            get;
            set;
        }

        public Guid Id
        {
            get;
            set;
        }

        public int AddressType
        {
            get;
            set;
        }

        /// <summary>
        /// Turns multi-line address text into one line so it fits a single field and the semicolon
        /// record format.
        /// </summary>
        public static string FormatDetails(string addressWithNewline)
        {
            // The "\r\n" pair is replaced first so it becomes one separator and not two: "Main St
            // 1\r\nBerlin" gives "Main St 1, Berlin", not "Main St 1, , Berlin".
            return addressWithNewline.Replace("\r\n", ", ").Replace("\r", ", ").Replace("\n", ", ");
        }

        /// <summary>
        /// Matches on the details and location text alone, with case-sensitive ordinal comparison;
        /// name, flags and Id are ignored.
        /// </summary>
        public static bool AreEqual(MileageAddress address1, MileageAddress address2)
        {
            if (address1.AddressDetails == address2.AddressDetails && address1.AddressLocation == address2.AddressLocation)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the details comma segment by comma segment, and the segment counts must agree.
        /// </summary>
        public static bool AreEqual2(MileageAddress address1, MileageAddress address2)
        {
            char[] chars = new char[] { ',' };
            string[] addressDetails = address1.AddressDetails.Split(chars);
            string[] addressToCompare = address2.AddressDetails.Split(chars);

            if (addressDetails == null || addressToCompare == null)
            {
                return false;
            }

            int cnt = addressDetails.Count();
            if (cnt != addressToCompare.Count())
            {
                return false;
            }

            // The loop stops before the last segment, so "Main St 1, Berlin" and "Main St 1,
            // Paris" both split into two parts and compare as equal.
            for (int i = 0; i < cnt - 1; i++)
            {
                if (addressDetails[i] != addressToCompare[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets the instance to a blank address, including an empty Guid.
        /// </summary>
        public void Clear()
        {
            AddressDetails = string.Empty;
            AddressLocation = string.Empty;
            AddressName = string.Empty;
            AddressReferenceId = string.Empty;
            AddressUrl = string.Empty;
            HomeAddress = false;
            Id = Guid.Empty;
            Pinned = false;
        }

        /// <summary>
        /// Copies every stored property except AddressType from the given address onto this one.
        /// </summary>
        public void CopyFrom(MileageAddress copyFrom)
        {
            AddressDetails = copyFrom.AddressDetails;
            AddressLocation = copyFrom.AddressLocation;
            AddressName = copyFrom.AddressName;
            HomeAddress = copyFrom.HomeAddress && !string.IsNullOrEmpty(AddressDetails);
            AddressReferenceId = copyFrom.AddressReferenceId;
            AddressUrl = copyFrom.AddressUrl;
            HomeAddress = copyFrom.HomeAddress;
            Id = copyFrom.Id;
            Pinned = copyFrom.Pinned;
        }

        /// <summary>
        /// Picks the text shown for the address: the name, else the first part of the details, else
        /// a localized GPS-saved message in brackets when geoLocationFallback is set and a location
        /// exists.
        /// </summary>
        public string GetName(bool truncateIfToLong = false, bool geoLocationFallback = false)
        {
            string retval = string.Empty;

            if (!string.IsNullOrEmpty(AddressName))
            {
                retval = AddressName;
            }
            else
            {
                retval = GetFirstAddressLineFromDetails(AddressDetails);
            }

            if (string.IsNullOrEmpty(retval) && geoLocationFallback && !string.IsNullOrEmpty(AddressLocation))
            {
                retval = $"[{DalrodexResources.Mileage_GpsLocationSaved_Msg}]";
            }
            
            // Truncation keeps 25 characters and appends "...", so a 30-character name becomes 28
            // characters; names of 25 or fewer are returned whole.
            if (truncateIfToLong && retval.Length > 25)
            {
                return retval.Substring(0, 25) + "...";
            }

            return retval;
        }

        /// <summary>
        /// Takes the text typed into the address field, stores it on one line and overwrites the
        /// name with its first line or part.
        /// </summary>
        public void SetAddressFromPageField(string addressDetail)
        {
            AddressDetails = FormatDetails(addressDetail);            
            // The raw text is passed, not the flattened details, so a line break is still there to
            // end the name: "Home\r\nMain St 1" gives the name "Home".
            AddressName = GetFirstAddressLineFromDetails(addressDetail);
        }

        /// <summary>
        /// Finds where the first line ends. A carriage return anywhere wins over an earlier comma,
        /// so "A, B\r\nC" gives "A, B"; without one, the first comma decides, then a bare newline.
        /// </summary>
        private string GetFirstAddressLineFromDetails(string addressDetail)
        {
            string detail = addressDetail;
            int pos = detail.IndexOf("\r");
            if (pos < 0)
            {
                pos = detail.IndexOf(",");
            }
            
            if (pos < 0)
            {
                pos = detail.IndexOf("\n");
            }
            
            // A separator at position 0 gives no usable prefix, so the whole text is returned,
            // e.g. ", Berlin" stays ", Berlin".
            return pos > 0 ? detail.Substring(0, pos) : detail;            
        }

        /// <summary>
        /// Reverses the flattening for display in a multi-line editor, using "\r" on iOS and "\n"
        /// elsewhere.
        /// </summary>
        public string GetDetailsWithNewline()
        {
            
            // Every ", " becomes a line break, including one the user typed inside a line, so
            // "Main St 1, Berlin" shows as two lines.
            return AddressDetails.Replace(", ", ((DeviceInfo.Platform == DevicePlatform.iOS) ? "\r" : "\n"));
        }

        /// <summary>
        /// Parses the "name;details;home" record written by ToString. Parts after the third are
        /// ignored, and parts that are absent leave their property unchanged.
        /// </summary>
        public void SetValue(string formatValue)
        {
            char[] chars = new char[] { ';' };
            string[] values = formatValue.Split(chars);

            int pos = 0;
            foreach (string value in values)
            {
                // The post-increment makes the switch see 0, 1, 2… for successive parts.
                switch (pos++)
                {
                    case 0:
                        AddressName = value;
                        break;
                    case 1:
                        AddressDetails = FormatDetails(value);

                        // When the record carried no name, one is made from the details. The
                        // details are already flattened here, so no "\r" or "\n" remains and the
                        // first comma decides: ";Main St 1\nBerlin;False" gives the name "Main St
                        // 1".
                        if (string.IsNullOrEmpty(AddressName) && !string.IsNullOrEmpty(value))
                        {
                            // Use only the first line/item as name
                            int newLinePost = AddressDetails.IndexOf("\r");
                            if (newLinePost < 0)
                            {
                                newLinePost = AddressDetails.IndexOf(",");
                            }
                            if (newLinePost < 0)
                            {
                                newLinePost = AddressDetails.IndexOf("\n");
                            }
                            AddressName = (newLinePost > 0) ? AddressDetails.Substring(0, newLinePost) : AddressDetails;
                        }

                        break;
                    case 2:
                        try
                        {
                            // Convert.ToBoolean accepts "True" or "False" in any case, which is
                            // what ToString writes; any other text throws, and the catch maps that
                            // to false.
                            HomeAddress = !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
                        }
                        catch
                        {
                            HomeAddress = false;
                        }

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the record SetValue reads; HomeAddress is written as "True" or "False".
        /// </summary>
        public override string ToString()
        {
            return AddressName + ";" + AddressDetails + ";" + HomeAddress.ToString();
        }
    }

    /// <summary>
    /// A trip distance kept as two strings, a value entered by the user and a measured one, with
    /// the entered value taking priority wherever one is shown or tested.
    /// </summary>
    public class MileageDistance
    {
        public MileageDistance(string entered, string measured)
        {
            DistanceEntered = entered;
            DistanceMeasured = measured;
        }

        public MileageDistance(string distance)
        {
            SetValue(distance);
        }

        public void Clear()
        {
            DistanceEntered = string.Empty;
            DistanceMeasured = string.Empty;
        }

        public void CopyFrom(MileageDistance copyFrom)
        {
            DistanceEntered = copyFrom.DistanceEntered;
            DistanceMeasured = copyFrom.DistanceMeasured;
        }

        public string DistanceEntered
        {
            get;
            set;
        }

        public string DistanceMeasured
        {
            get;
            set;
        }

        /// <summary>
        /// An empty entered distance counts as zero even when a measured distance exists. A value
        /// that fails to convert counts as not zero.
        /// </summary>
        public bool DistanceIsZero
        {
            get
            {
                if (!string.IsNullOrEmpty(DistanceEntered))
                {
                    try
                    {
                        return DataStructure.GetDoubleValueFromString(DistanceEntered) == 0;
                    }
                    catch
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Reads "entered;measured" as written by ToString. "12;15" sets 12 entered and 15
        /// measured; with only one part, DistanceMeasured keeps its previous value, which is null
        /// after the string constructor.
        /// </summary>
        public void SetValue(string dist)
        {
            char[] chars = new char[] { ';' };
            string[] distances = dist.Split(chars);

            int pos = 0;
            foreach (string distance in distances)
            {
                switch (pos++)
                {
                    case 0:
                        DistanceEntered = distance;
                        break;
                    case 1:
                        DistanceMeasured = distance;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Shows the entered distance when there is one, otherwise the measured one.
        /// </summary>
        public string FormatField()
        {
            if (!string.IsNullOrEmpty(DistanceEntered))
            {
                return DistanceEntered;
            }
            else
            {
                return DistanceMeasured;
            }
        }

        public override string ToString()
        {
            return DistanceEntered + ";" + DistanceMeasured;
        }
    }

    /// <summary>
    /// The lookup entries offered for one named field.
    /// </summary>
    class LookupValuesForField
    {
        public LookupValuesForField(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName
        {
            get;
            set;
        }

        public List<LookupDefinition> lookupValues = new List<LookupDefinition>();

        /// <summary>
        /// First throws when no entry matches, and the catch turns that into false. Icon values "0"
        /// and "00" count as having no icon.
        /// </summary>
        public bool MinimumOneLookupHaveIcon
        {
            get
            {
                try
                {
                    LookupDefinition w = lookupValues.First(x => !string.IsNullOrEmpty(x.Icon) && x.Icon != "0" && x.Icon != "00");                    
                    return w != null;
                }
                catch
                {
                }

                return false;
            }
        }
    }
    /// <summary>
    /// Integer codes for document kinds, with each current kind followed by a deprecated
    /// counterpart.
    /// </summary>
    class ReceiptDefinition
    {
        public const int NotSupported = -1;
        public const int Receipt = 0;
        public const int DeprecatedReceipt = 1;
        public const int Mileage = 2;
        public const int DeprecatedMileage = 3;
        public const int Settlement = 4;
        public const int DeprecatedSettlement = 5;
        public const int PerDiem = 6;
        public const int DeprecatedPerDiem = 7;
    }
    /// <summary>
    /// Integer codes for the data types of fields.
    /// </summary>
    class NavDatatype
    {
        public const int Integer = 0;
        public const int Text = 1;
        public const int Code = 2;
        public const int Decimal = 3;
        public const int Option = 4;
        public const int Boolean = 5;
        public const int Date = 6;
        public const int Address = 7;
        public const int Attendees = 8;
        public const int DateTime = 9;
        public const int Settlement = 20;
    }

    /// <summary>
    /// Integer numbers for the online API versions.
    /// </summary>
    class DalrodexOnlineApiVersion
    {
        public const int Version1 = 1;
        public const int Version2 = 2;
        public const int Version3 = 3;
    }

    /// <summary>
    /// Integer codes for the status of a history document.
    /// </summary>
    public static class HistoryStatusEnum
    {
        public const int Unknown = 0;
        public const int Sent = 1;
        public const int Approved = 2;
        public const int Rejected = 3;
        public const int Paid = 4;

        /// <summary>
        /// A new Random is made on each read. Random.Next excludes its upper bound, so the value is
        /// Sent or Approved, never Rejected or Paid.
        /// </summary>
        public static int RandomStatus
        {
            get
            {
                Random rnd = new Random();

                return rnd.Next(Sent, Rejected);
            }
        }
    }

    /// <summary>
    /// Process-wide counts of newly downloaded documents, split into four buckets by whether a
    /// document is approved and whether it sits in a settlement.
    /// </summary>
    public static class DownloadDocumentsDetails
    {
        /// <summary>
        /// Besides zeroing all counters and the new-documents flag, it turns every document-list
        /// filter of the expenses folder back on.
        /// </summary>
        static public void ClearAllCounters()
        {
            NoOfNewReminderDocuments = 0;
            NoOfNewReminderDocumentsInSettlements = 0;
            NoOfNewApprovedDocuments = 0;
            NoOfNewApprovedDocumentsInSettlements = 0;
            HaveNewDocuments = false;

            App.ExpensesFolder.DocumentListShowExpensesCashPrivate = true;
            App.ExpensesFolder.DocumentListShowExpensesCompanyCard = true;
            App.ExpensesFolder.DocumentListShowMileage = true;
            App.ExpensesFolder.DocumentListShowSettlements = true;
        }

        /// <summary>
        /// Zeroes the bucket that IncreaseCounter would pick for the same arguments. Any belongsTo
        /// other than Expense, Mileage or PerDiem exactly, including combined values such as
        /// ExpenseMileage, leaves the counts unchanged.
        /// </summary>
        static public void ClearCounter(int belongsTo, bool inSettlement, bool approvedDocument)
        {
            if (belongsTo == FieldBelongsTo.Expense ||
                belongsTo == FieldBelongsTo.Mileage || belongsTo == FieldBelongsTo.PerDiem)
            {
                // The settlement and approved flags choose the bucket: both set means approved in
                // settlements, settlement only means reminder in settlements, approved only means
                // approved, neither means reminder.
                if (inSettlement & approvedDocument)
                {
                    NoOfNewApprovedDocumentsInSettlements = 0;
                }
                else if (inSettlement)
                {
                    NoOfNewReminderDocumentsInSettlements = 0;
                }
                else if (approvedDocument)
                {
                    NoOfNewApprovedDocuments = 0;
                }
                else
                {
                    NoOfNewReminderDocuments = 0;
                }
            }
        }

        /// <summary>
        /// Adds one to the bucket chosen by the same rules as ClearCounter, e.g. Mileage with
        /// inSettlement true and approvedDocument false raises the reminders-in-settlements count.
        /// HaveNewDocuments is not changed here.
        /// </summary>
        static public void IncreaseCounter(int belongsTo, bool inSettlement, bool approvedDocument)
        {
            if (belongsTo == FieldBelongsTo.Expense ||
                belongsTo == FieldBelongsTo.Mileage || belongsTo == FieldBelongsTo.PerDiem)
            {
                if (inSettlement & approvedDocument)
                {
                    NoOfNewApprovedDocumentsInSettlements++;
                }
                else if (inSettlement)
                {
                    NoOfNewReminderDocumentsInSettlements++;
                }
                else if (approvedDocument)
                {
                    NoOfNewApprovedDocuments++;
                }
                else
                {
                    NoOfNewReminderDocuments++;
                }
            }
        }

        public static int NoOfNewReminderDocuments
        {
            get;
            private set;
        }

        /// <summary>
        /// The String variants give an empty string for a zero count, so a zero shows as nothing.
        /// </summary>
        public static string NoOfNewReminderDocumentsString
        {
            get
            {
                if (NoOfNewReminderDocuments != 0)
                {
                    return NoOfNewReminderDocuments.ToString();
                }

                return "";
            }
        }        

        public static int NoOfNewReminderDocumentsInSettlements
        {
            get;
            private set;
        }

        public static string NoOfNewReminderDocumentsInSettlementsString
        {
            get
            {
                if (NoOfNewReminderDocumentsInSettlements != 0)
                {
                    return NoOfNewReminderDocumentsInSettlements.ToString();
                }

                return "";
            }
        }

        public static int NoOfNewApprovedDocuments
        {
            get;
            private set;
        }
        public static string NoOfNewApprovedDocumentsString
        {
            get
            {
                if (NoOfNewApprovedDocuments != 0)
                {
                    return NoOfNewApprovedDocuments.ToString();
                }

                return "";
            }
        }        

        public static int NoOfNewApprovedDocumentsInSettlements
        {
            get;
            private set;
        }

        public static string NoOfNewApprovedDocumentsInSettlementsString
        {
            get
            {
                if (NoOfNewApprovedDocumentsInSettlements != 0)
                {
                    return NoOfNewApprovedDocumentsInSettlements.ToString();
                }

                return "";
            }
        }
        /// <summary>
        /// The sum of all four buckets; NoOfAllString shows it the same way as the single counts.
        /// </summary>
        public static int NoOfAll
        {
            get
            {
                return (NoOfNewReminderDocuments + NoOfNewReminderDocumentsInSettlements + NoOfNewApprovedDocuments + NoOfNewApprovedDocumentsInSettlements);
            }
        }
        public static string NoOfAllString
        {
            get
            {
                if (NoOfAll != 0)
                {
                    return NoOfAll.ToString();
                }

                return "";
            }
        }
        /// <summary>
        /// Set only from outside this class apart from ClearAllCounters, which resets it to false.
        /// </summary>
        public static bool HaveNewDocuments
        {
            get;
            set;
        }
    }

    /// <summary>
    /// History filter values in which SentApproved (3) is Sent (1) plus Approved (2), so each test
    /// below accepts the combined value.
    /// </summary>
    class HistoryCategories
    {
        public const int None = 0;
        public const int Sent = 1;
        public const int Approved = 2;
        public const int SentApproved = 3;

        public static bool HistoryHaveSent(int no)
        {
            if (no == Sent || no == SentApproved)
            {
                return true;
            }

            return false;
        }

        public static bool HistoryHaveApproved(int no)
        {
            if (no == Approved || no == SentApproved)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Scope of a field as a sum of flags: Mileage 1, Expense 2, Settlement 4, PerDiem 8. Values 3
    /// to 15 are combinations, All (0) counts for mileage and expense, and PerDiemDetail (16)
    /// stands apart.
    /// </summary>
    class FieldBelongsTo
    {
        public const int All = 0;
        public const int Mileage = 1;
        public const int Expense = 2;
        public const int ExpenseMileage = 3;
        public const int Settlement = 4;
        public const int SettlementMileage = 5;
        public const int SettlementExpense = 6;
        public const int SettlementExpenseMileage = 7;
        public const int PerDiem = 8;
        public const int PerDiemMileage = 9;
        public const int PerDiemExpense = 10;
        public const int PerDiemExpenseMileage = 11;
        public const int PerDiemSettlement = 12;
        public const int PerDiemSettlementMileage = 13;
        public const int PerDiemSettlementExpense = 14;
        public const int PerDiemSettlementExpenseMileage = 15;
        public const int PerDiemDetail = 16;

        /// <summary>
        /// Field type (NavDatatype.Boolean) of a Yes/No field.
        /// </summary>
        public const int FieldType_YesNo = 5;

        /// <summary>
        /// True for All and for every value that contains the Mileage flag, i.e. every odd value up
        /// to 15.
        /// </summary>
        public static bool BelongsToMileage(int no)
        {
            switch (no)
            {
                case All:
                case Mileage:
                case ExpenseMileage:
                case SettlementMileage:
                case SettlementExpenseMileage:
                case PerDiemMileage:
                case PerDiemExpenseMileage:
                case PerDiemSettlementMileage:
                case PerDiemSettlementExpenseMileage:
                    return true;
                default:
                    break;
            }
            return false;
        }

        public static bool BelongsToExpense(int no)
        {
            switch (no)
            {
                case All:
                case Expense:
                case ExpenseMileage:
                case SettlementExpense:
                case SettlementExpenseMileage:
                case PerDiemExpense:
                case PerDiemExpenseMileage:
                case PerDiemSettlementExpense:
                case PerDiemSettlementExpenseMileage:
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// True for 4 to 7 and 12 to 15, the values that contain the Settlement flag; All does not
        /// count here.
        /// </summary>
        public static bool BelongsToSettlement(int no)
        {
            if ((no >= Settlement && no <= SettlementExpenseMileage) || (no >= PerDiemSettlement && no <= PerDiemSettlementExpenseMileage))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for 8 to 15, the values containing the PerDiem flag; PerDiemDetail is excluded.
        /// </summary>
        public static bool BelongsToPerDiem(int no)
        {
            if (no >= PerDiem && no <= PerDiemSettlementExpenseMileage)
            {
                return true;
            }

            return false;
        }

        public static bool BelongsToPerDiemDetail(int no)
        {
            if (no == PerDiemDetail)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a scope from three flags but never sets PerDiem, so the result lies between 0 and
        /// 7.
        /// </summary>
        public static int GetBelongsToNumber(bool mileage, bool expense, bool settlement)
        {
            // Mileage and settlement give 1 + 4 = 5, SettlementMileage. With no flag set the
            // result is 0, which equals All and so counts for both mileage and expense.
            int belongsTo = (mileage == true ? Mileage : 0) + (expense == true ? Expense : 0) + (settlement == true ? Settlement : 0);
            return belongsTo;
        }
    }

    /// <summary>
    /// Integer codes for the kind of attendee.
    /// </summary>
    class AttendeeType
    {
        public const int NotDefined = -1;
        public const int Employee = 0;
        public const int Guest = 1;
    }

    /// <summary>
    /// Integer codes for whether an alternative route needs validation.
    /// </summary>
    class AlternativeRouteDefinition
    {
        public const int ValidationNotNeeded = 0;
        public const int ValidationNeeded = 1;
        public const int ValidationNotNeededModifiedByUser = 3;
    }

    /// <summary>
    /// Result codes of biometric authentication.
    /// </summary>
    class AuthenticationErrorCode
    {
        public const int Ok = 0;
        public const int TouchID_HardwareNotDetected = 1;
        public const int TouchID_HaveNoFingerprints = 2;
        public const int TouchID_OtherError = 10;
    }

    /// <summary>
    /// Integer codes for the kind of biometry in use.
    /// </summary>
    class AuthenticationBiometryType
    {
        public const int NotDefined = 0;
        public const int TouchId = 1;
        public const int FaceId = 2;
    }

    /// <summary>
    /// Integer codes for the state of an expense document across drafting, sending, approval,
    /// deletion and reconciliation.
    /// </summary>
    class ExpenseStatusDefinition
    {
        public const int NotDefined = -1;
        public const int Draft = 0;
        public const int Submitted = 1;
        public const int ExpenseSent = 2;
        public const int Reminder = 3;
        public const int SentComplete = 4;
        public const int ExpenseAndImagesSent = 5;
        public const int ErrorSending = 6;
        public const int Approved = 7;
        public const int Rejected = 8;
        public const int Settlement = 9;
        public const int Deleted = 10;
        public const int DeletedComplete = 11;
        public const int DeletedOnlyOnline = 12;
        public const int Completed = 13;
        public const int CompanyLess = 14;
        public const int SelectionForIncomingFile = 15;
        public const int History = 16;
        public const int Reconcile = 17;
        public const int ReconcileChanged = 18;
        public const int Paid = 19;
        public const int TemplateDocument = 20;

        /// <summary>
        /// Maps a status to its localized caption. Submitted, ExpenseSent and ExpenseAndImagesSent
        /// all share the Submitted caption.
        /// </summary>
        public static string GetCaption(int status)
        {
            switch (status)
            {
                case Draft:
                    return DalrodexResources.ExpenseState_Draft;
                case Submitted:
                case ExpenseSent:
                case ExpenseAndImagesSent:
                    return DalrodexResources.ExpenseState_Submitted;
                case SentComplete:
                    return DalrodexResources.ExpenseState_Sent;
                case Reminder:
                    return DalrodexResources.ExpenseState_Reminder;
                case ErrorSending:
                    return DalrodexResources.ExpenseState_ErrorSending;
                case Approved:
                    return DalrodexResources.ExpenseState_Approved;
                case Rejected:
                    return DalrodexResources.ExpenseState_Rejected;
                case Settlement:
                    return DalrodexResources.ExpenseState_Settlement;
            }

            // Statuses without a caption, such as Deleted, Paid or History, and unknown numbers
            // give an empty string.
            return string.Empty;
        }
    }

    /// <summary>
    /// A list of pinned search values, newest first, unique by SearchHeader and capped at
    /// DataStructure.MaxNumberOfPinnedValues.
    /// </summary>
    class PinnedValueDefinition
    {
        List<SearchDescription> pinnedValues;

        /// <summary>
        /// Builds the "header *-* details" text that lookup lists use, so a pinned pair can be
        /// found among them.
        /// </summary>
        string CombinePair(SearchDescription pair)
        {
            return pair.SearchHeader + " *-* " + pair.SearchDetails;
        }

        public PinnedValueDefinition()
        {
            pinnedValues = new List<SearchDescription>();
        }

        public int NoOfPinnedValues()
        {
            int numberOfPinnedValues = pinnedValues.Count();
            return numberOfPinnedValues;
        }

        /// <summary>
        /// First drops the entries past the cap, then every entry whose combined text is missing
        /// from the given lookup strings, so pins to values no longer offered disappear.
        /// </summary>
        public void ValidateValues(IList<string> lookupValues)
        {
            int numberOfPinnedValues = pinnedValues.Count();
            if (numberOfPinnedValues > DataStructure.MaxNumberOfPinnedValues)
            {
                // Each pass removes the entry at the cap index, so the list shrinks from the tail:
                // with 7 entries and a cap of 5, index 5 is removed twice.
                for (int i = 0; i < numberOfPinnedValues - DataStructure.MaxNumberOfPinnedValues; i++)
                {
                    pinnedValues.RemoveAt(DataStructure.MaxNumberOfPinnedValues);
                }

                numberOfPinnedValues = pinnedValues.Count();
            }

            if (numberOfPinnedValues > 0)
            {
                List<string> lookupValues2 = lookupValues.ToList<string>();
                int tel = 0;
                // The index only advances when an entry is kept, because RemoveAt shifts the next
                // entry into the current slot. The loop ends when every remaining entry has been
                // checked, including when all were removed.
                do
                {                    
                    if (!lookupValues2.Contains(CombinePair(pinnedValues[tel])))
                    {
                        pinnedValues.RemoveAt(tel);
                        numberOfPinnedValues--;
                    }
                    else
                    {
                        tel++;
                    }
                }
                while (tel != numberOfPinnedValues);
            }
        }

        /// <summary>
        /// A header that is already pinned leaves the list unchanged, even when the details differ.
        /// </summary>
        public void AddValue(SearchDescription value)
        {
            foreach (SearchDescription v in pinnedValues)
            {
                if (v.SearchHeader == value.SearchHeader)
                {
                    // exist don't do anything
                    return;
                }
            }

            // add value to top
            pinnedValues.Insert(0, value);

            int numberOfPinnedValues = pinnedValues.Count();
            if (numberOfPinnedValues > DataStructure.MaxNumberOfPinnedValues)
            {
                // Only one entry can be over the cap after a single insert, so dropping the last
                // one, the oldest, restores the limit.
                pinnedValues.RemoveAt(numberOfPinnedValues - 1);
            }
        }

        /// <summary>
        /// Returns the internal list object itself, so changes made through it change the pins.
        /// </summary>
        public IList<SearchDescription> GetValues()
        {
            return pinnedValues;
        }

        /// <summary>
        /// Indexes at or beyond the count are ignored.
        /// </summary>
        public void DeleteValueIndex(int index)
        {
            int numberOfPinnedValues = pinnedValues.Count();
            if (index < numberOfPinnedValues)
            {
                pinnedValues.RemoveAt(index);
            }
        }

        /// <summary>
        /// Removes only the first entry with the same header; the details are not compared.
        /// </summary>
        public void DeleteValue(SearchDescription value)
        {
            int numberOfPinnedValues = pinnedValues.Count();
            for (int i = 0; i < numberOfPinnedValues; i++)
            {
                if (pinnedValues[i].SearchHeader == value.SearchHeader)
                {
                    pinnedValues.RemoveAt(i);
                    return;
                }
            }
        }

        public void DeleteValues()
        {
            pinnedValues.Clear();
        }

        public bool IsValuePinned(SearchDescription value)
        {
            return pinnedValues.Any(e => e.SearchHeader == value.SearchHeader);
        }

        /// <summary>
        /// Splits a lookup string "header *-* details" and looks for a pinned entry with the same
        /// header and details whose IsPinned flag is set: "Project A *-* Berlin" gives "Project A"
        /// and "Berlin".
        /// </summary>
        public bool IsValuePinned(string item)
        {
            int pos = item.IndexOf(" *-* ");
            string slask1 = pos > 0 ? item.Remove(pos) : item;
            // Without the separator, or with it at the very start, the whole string is the header
            // and the details are three spaces.
            string slask2 = pos > 0 ? item.Remove(0, pos + " *-* ".Length) : "   ";

            foreach (SearchDescription v in pinnedValues)
            {
                if (v.SearchHeader == slask1 && v.SearchDetails == slask2 && v.IsPinned)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A field name paired with a filter text.
    /// </summary>
    class PinPair
    {
        public PinPair(string fieldName, string fieldFilter)
        {
            FieldName = fieldName;
            FieldFilter = fieldFilter;
        }

        public string FieldName
        {
            get;
            set;
        }

        public string FieldFilter
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A contact with name parts, a display name, one phone number and lists of companies,
    /// addresses and mails.
    /// </summary>
    public class ContactDetail
    {

        /// <summary>
        /// The list properties below hand out these lists themselves, while their setters replace
        /// them with copies of the given values.
        /// </summary>
        List<string> companyList = new List<string>();
        List<string> addressList = new List<string>();
        List<string> emailList = new List<string>();

        public ContactDetail()
        {
            FirstName = string.Empty;
            MiddleName = string.Empty;
            LastName = string.Empty;
            Phone = string.Empty;
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// A contact read from the phone's contact list: the display name, the company (none when
        /// empty) and the '|'-separated mails, phones and sites, empty entries left out. The first
        /// phone is kept.
        /// </summary>
        public ContactDetail(string displayName, string companyName, string[] mails, string[] phones, string[] sites)
        {
            FirstName = string.Empty;
            MiddleName = string.Empty;
            LastName = string.Empty;
            DisplayName = displayName;
            if (!string.IsNullOrEmpty(companyName))
            {
                companyList.Add(companyName);
            }
            emailList = mails.Where(x => !string.IsNullOrEmpty(x)).ToList();
            addressList = sites.Where(x => !string.IsNullOrEmpty(x)).ToList();
            Phone = phones.FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? string.Empty;
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// True when one of the contact's mails is not found among the sales persons.
        /// </summary>
        public bool IsSupplier
        {
            get;
            set;
        }

        /// <summary>
        /// "select" when one of the contact's mails matches a sales person, else empty.
        /// </summary>
        public string InboxMatch
        {
            get;
            set;
        } = string.Empty;

        public ContactDetail(string firstName, string middelName, string lastName)
        {
            FirstName = firstName;
            MiddleName = middelName;
            LastName = lastName;
            Phone = string.Empty;
            Id = Guid.NewGuid();

            SetDisplayName(FirstName, MiddleName, LastName);
        }

        /// <summary>
        /// Joins first, middle and last names with single spaces. An empty middle name gives "John
        /// Smith", which the double-space replacement turns into "John Smith".
        /// </summary>
        public void SetDisplayName(string firstName, string middleName, string lastName)
        {
            string displayName = firstName + " " + middleName + " " + lastName;

            // Clean up input values
            displayName = displayName.Trim();
            displayName = displayName.Replace("   ", " ");   // First due to changes of ructure if the middelname is empty
            displayName = displayName.Replace("  ", " ");

            DisplayName = displayName;
        }

        /// <summary>
        /// Shortens the address at the given index; an index at or past the end gives an empty
        /// string.
        /// </summary>
        public string AddressShort(int index = 0)
        {
            if (index >= addressList.Count())
            {
                return string.Empty;
            }

            string address = addressList[index];
            string[] strings = { ";" };
            // A stored address is a semicolon-separated record. With fewer than six parts it is
            // not in that form and is returned unchanged.
            string[] adr = address.Split(strings, StringSplitOptions.None);
            if (adr.Count() < 6)
            {
                return address;
            }

            // A record whose first six parts are all empty gives an empty string.
            if (string.IsNullOrEmpty(adr[0]) && string.IsNullOrEmpty(adr[1]) && string.IsNullOrEmpty(adr[2]) && string.IsNullOrEmpty(adr[3]) && string.IsNullOrEmpty(adr[4]) && string.IsNullOrEmpty(adr[5]))
            {
                return string.Empty;
            }

            string retVal = "";
            // Keeps parts 0, 3 and 5: "Main St 1;;;Berlin;;Germany" gives "Main St 1, Berlin,
            // Germany".
            retVal = adr[0] + ", " + adr[3] + ", " + adr[5];
            char[] charsToTrim = { ',' };
            // An empty middle part leaves ", , " in the text, collapsed to one separator: "Main St
            // 1, , Germany" becomes "Main St 1, Germany".
            retVal = retVal.Replace(", , ", ", ");
            retVal = retVal.Trim();
            // Leading or trailing commas from an empty first or last part are trimmed, so ",
            // Berlin, Germany" becomes "Berlin, Germany".
            retVal = retVal.Trim(charsToTrim).Trim();

            return retVal;
        }
        
        /// <summary>
        /// Company and Email return an empty string when the index is at or past the end of their
        /// list.
        /// </summary>
        public string Company(int index = 0)
        {
            if (index >= companyList.Count())
            {
                return string.Empty;
            }

            return companyList[index];
        }

        public string Email(int index = 0)
        {
            if (index >= emailList.Count())
            {
                return string.Empty;
            }

            return emailList[index];
        }

        public IList<string> AddressList 
        {
            get { return addressList; }
            set { addressList = value.ToList<string>(); }
        }

        public IList<string> CompanyList 
        {
            get { return companyList; }
            set { companyList = value.ToList<string>(); }
        }

        public string DisplayName {
            get;
            set;
        }

        public string FirstName
        {
            get;
            set;
        }

        public string MiddleName
        {
            get;
            set;
        }

        public string LastName
        {
            get;
            set;
        }

        public IList<string> EmailList 
        {
            get { return emailList;}
            set { emailList = value.ToList<string>(); }
        }

        public string Phone
        {
            get;
            set;
        }

        public Guid Id {
            get;
            set;
        }
    }

    /// <summary>
    /// A meeting attendee whose name and company are cut to DataStructure.AttendeeDataLength
    /// characters.
    /// </summary>
    public class AttendeeDetail
    {
        private Guid id;
        private string name = string.Empty;
        private string company = string.Empty;
        private string email = string.Empty;
        private string address = string.Empty; // Street, PostalCode, City, Country/Region
        private string phone = string.Empty;
        private int type;

        public AttendeeDetail(Guid id, string name, string company, int type = AttendeeType.Employee)
        {
            // The cut is applied both here and in the Name and Company setters; null is kept as
            // null. Email and Address are stored at any length.
            this.name = name != null && name.Length > DataStructure.AttendeeDataLength ? name.Remove(DataStructure.AttendeeDataLength) : name;
            this.company = company != null && company.Length > DataStructure.AttendeeDataLength ? company.Remove(DataStructure.AttendeeDataLength) : company;
            this.type = type;
            this.id = id;
        }

        public Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value != null && value.Length > DataStructure.AttendeeDataLength ? value.Remove(DataStructure.AttendeeDataLength) : value; }
        }

        public string Company
        {
            get { return company; }
            set { company = value != null && value.Length > DataStructure.AttendeeDataLength ? value.Remove(DataStructure.AttendeeDataLength) : value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        public int Type
        {
            get { return type; }
            set { type = value; }
        }
    }

    /// <summary>
    /// A drawn route with its current polyline and distance, the first-computed ones kept in the
    /// Org properties, a map file name and the via points a user added.
    /// </summary>
    public class RouteDetail
    {
        /// <summary>
        /// A new route has equal current and Org values. It counts as customized only when via
        /// points were passed and at least one exists.
        /// </summary>
        public RouteDetail(string polyLine, string dist, string filename, IList<string> viaPoints = null)
        {
            PolyLineData = polyLine;
            PolyLineDataOrg = polyLine;
            Distance = dist;
            DistanceOrg = dist;
            MapFileName = filename;
            // The via points are copied into a new list, so later changes to the caller's list do
            // not reach the route.
            ViaPoints = viaPoints == null ? new List<string>() : viaPoints.ToList<string>();
            IsCustomized = viaPoints == null ? false : ViaPoints.Any();
        }

        /// <summary>
        /// Restores a route from stored values, with the via points held as one semicolon-separated
        /// string.
        /// </summary>
        public RouteDetail(string polyLine, string orgPolyline, string dist, string orgDistance, string filename, string viaPointsStr)
        {
            PolyLineData = polyLine;
            PolyLineDataOrg = orgPolyline;
            Distance = dist;
            DistanceOrg = orgDistance;
            MapFileName = filename;
            ViaPoints = new List<string>();
            SetViapointsFromString(viaPointsStr);
            IsCustomized = ViaPoints.Any();
        }

        /// <summary>
        /// A null or empty string leaves the list as it is. Otherwise the list is replaced by the
        /// split parts, empty parts included: "a;b;" gives "a", "b" and "".
        /// </summary>
        void SetViapointsFromString(string viaPointsStr)
        {
            if (!string.IsNullOrEmpty(viaPointsStr))
            {
                char[] charSeparators = new char[] { ';' };
                string[] splitResult = viaPointsStr.Split(charSeparators);
                ViaPoints.Clear();
                if (splitResult != null)
                {
                    if (splitResult.Any())
                    {
                        foreach (string p in splitResult)
                        {
                            ViaPoints.Add(p);
                        }
                    }
                }
            }
        }

        public void ClearViaPoints()
        {
            ViaPoints.Clear();
        }

        public string PolyLineData
        {
            get;
            set;
        }

        public string Distance
        {
            get;
            set;
        }

        public string PolyLineDataOrg
        {
            get;
            set;
        }

        public string DistanceOrg
        {
            get;
            set;
        }

        /// <summary>
        /// Neither constructor sets the ferry distances, so they stay null until set.
        /// </summary>
        public string FerryDistance
        {
            get;
            set;
        }

        public string FerryDistanceOrg
        {
            get;
            set;
        }

        public string MapFileName
        {
            get;
            set;
        }

        public List<string> ViaPoints
        {
            get;
            set;
        }

        public bool IsCustomized
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A document entry with its id, file name, status and a FieldBelongsTo scope.
    /// </summary>
    public class ListDocumentElement
    {
        public ListDocumentElement(Guid id, string fileName, int status,int belongsTo)
        {
            Id = id;
            FileName = fileName;
            Status = status;
            BelongsTo = belongsTo;
        }

        public Guid Id
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public int Status
        {
            get;
            set;
        }

        public int BelongsTo
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Filter choices for reconcile lists, by whether entries are marked.
    /// </summary>
    public class FilterReconcileSelection
    {
        public const int ShowAll = 0;
        public const int ShowNotMarked = 1;
        public const int ShowMarked = 2;
    }

    /// <summary>
    /// Integer codes for the kind of network connection.
    /// </summary>
    public class NetworkState
    {
        public const int NoNetwork = 0;
        public const int DataNetwork = 1;
        public const int WiFiNetwork = 2;
    }
}
