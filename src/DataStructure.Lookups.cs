/*
 * Answers questions about configured fields, lookup values and pinned search values by scanning
 * the shared static collections of the partial DataStructure class, and turns icon ids, currency
 * codes and day numbers into image file names. Field helpers either take one page's list from
 * GetPageFields or walk the expense, mileage, settlement and per-diem lists in a fixed order,
 * matching names without regard to case, while lookup and alias codes must match exactly. Pinned
 * values sit in pinnedValues under a field name plus optional filter, and every pin method finds
 * its entry by scanning for both. The remaining helpers parse and format numbers, booleans, dates
 * and times through App.AppLocalCultureInfo, the current UI culture or fixed fallbacks.
 */
using ZennoRa.Resx;

namespace ZennoRa
{
    internal static partial class DataStructure
    {
        /// <summary>
        /// Maps the stored travel-time unit number to its localized caption: 0 gives minutes, 1
        /// gives hours, and any other value, negatives included, also falls back to minutes.
        /// </summary>
        public static string GetTravelTimeUnitCaption(int travelTimeUnitEnum)
        {
            switch (travelTimeUnitEnum)
            {
                case 0:
                    return DalrodexResources.TravelTimeUnitMinutes;
                case 1:
                    return DalrodexResources.TravelTimeUnit_Hours;
                default:
                    return DalrodexResources.TravelTimeUnitMinutes;
            }
        }

        /// <summary>
        /// Looks the field up in the page list chosen by registrationType, comparing upper-cased
        /// names so "amount" and "AMOUNT" match. First throws when nothing matches, and that
        /// exception, like one from a null fieldName, is swallowed by the empty catch, so the
        /// caller then gets fieldName back unchanged as its own caption.
        /// </summary>
        public static string GetFieldCaption(string fieldName, int registrationType)
        {
            try
            {
                var pageFields = GetPageFields(registrationType);
                if (pageFields != null)
                {
                    var field = pageFields.First(x => x.FieldName.ToUpper() == fieldName.ToUpper());
                    // A no-match case never arrives here as null: First throws instead, and the
                    // catch below turns it into the fieldName fallback.
                    if (field != null)
                    {
                        return field.FieldCaption;
                    }
                }
            }
            catch
            {
            }

            return fieldName;
        }

        /// <summary>
        /// Searches the field lists in a fixed order (expense, mileage, settlement, per diem,
        /// per-diem detail) and returns the type of the first field whose name matches without
        /// regard to case, so a name defined on several pages takes the expense definition. Returns
        /// -1 when no list holds the name. Each list must be non-null, or its loop throws.
        /// </summary>
        public static int GetFieldType(string fieldName)
        {
            foreach (var exField in expensePageFields!)
            {
                // The expense list uses an ordinal case-insensitive comparison; the lists below
                // use the current culture's case rules instead.
                if (exField.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    return exField.FieldType;
            }

            foreach (var miField in mileagePageFields!)
            {
                if (miField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    return miField.FieldType;
            }

            foreach (var setField in settlementPageFields!)
            {
                if (setField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    return setField.FieldType;
            }

            foreach (var suField in perDiemPageFields!)
            {
                if (suField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    return suField.FieldType;
            }

            foreach (var suField in perDiemDetailPageFields!)
            {
                if (suField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    return suField.FieldType;
            }

            return -1;
        }

        /// <summary>
        /// Returns the Length of the first field in the belongsToType page list whose name matches
        /// without regard to case. The value 0 serves both as a real length and as the result for a
        /// missing list or field.
        /// </summary>
        public static int GetFieldLength(string fieldName, int belongsToType)
        {
            // A null page list skips straight to the 0 default.
            IList<FieldDefinition>? pageFields = GetPageFields(belongsToType);
            if (pageFields != null)
            {
                foreach (var suField in pageFields)
                {
                    if (suField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                        return suField.Length;
                }
            }

            return 0;
        }

        /// <summary>
        /// Same scan as GetFieldLength; a missing page list or field reads as not editable.
        /// </summary>
        public static bool IsFieldEditable(string fieldName, int belongsToType)
        {
            IList<FieldDefinition>? pageFields = GetPageFields(belongsToType);
            if (pageFields != null)
            {
                foreach (var suField in pageFields)
                {
                    if (suField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                        return suField.Editable;
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan again, reading the field's default visibility; an unknown field counts as
        /// hidden.
        /// </summary>
        public static bool IsFieldVisible(string fieldName, int belongsToType)
        {
            IList<FieldDefinition>? pageFields = GetPageFields(belongsToType);
            if (pageFields != null)
            {
                foreach (var suField in pageFields)
                {
                    if (suField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                        return suField.DefaultVisibility; //because visibility can be changed in the app setup
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the pinned entry whose field name and filter both equal the arguments and lets it
        /// check its values against the current lookupValues list. A null fieldFilter matches only
        /// an entry stored with a null filter, because string == treats null as its own value.
        /// Nothing happens when no entry matches.
        /// </summary>
        public static void ValidatePinnedValues(
            string fieldName,
            string? fieldFilter,
            IList<string> lookupValues)
        {
            // pinnedValues is scanned pair by pair rather than indexed by key, and the break means
            // at most one entry is touched.
            foreach (var (key, value) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    value.ValidateValues(lookupValues);
                    break;
                }
            }
        }

        /// <summary>
        /// Pins a search value for a field and filter: the value is flagged IsPinned, then added to
        /// the existing entry for that pair, or to a new PinnedValueDefinition stored under a new
        /// PinPair when none exists yet.
        /// </summary>
        public static void AddPinnedValue(
            string fieldName,
            string? fieldFilter,
            SearchDescription value)
        {
            // The localized "none" choice is never pinned; returning here also leaves its IsPinned
            // flag as it was.
            if (value.SearchHeader == DalrodexResources.NoneValue)
            {
                return;
            }

            // Set before storing, so both the existing-entry and the new-entry path store a value
            // already marked as pinned.
            value.IsPinned = true;

            foreach (var (key, val) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    val.AddValue(value);
                    return;
                }
            }

            // Reached only when the scan found no entry for this field and filter, so this method
            // never creates a second entry for the same pair.
            var pinPair = new PinPair(fieldName, fieldFilter);
            var pinnedValue = new PinnedValueDefinition();
            pinnedValue.AddValue(value);
            pinnedValues!.Add(pinPair, pinnedValue);
        }

        /// <summary>
        /// Removes one value from the entry for this field and filter; when that leaves the entry
        /// empty, DeletePinnedValues drops the whole entry, so GetPinnedValues then returns null
        /// for the pair rather than an empty list. Unlike the other pin methods, the filter
        /// parameter here is non-nullable.
        /// </summary>
        public static void DeletePinnedValue(
            string fieldName,
            string fieldFilter,
            SearchDescription value)
        {
            foreach (var (key, val) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    val.DeleteValue(value);
                    if (val.GetValues().Any() == false)
                    {
                        // This call scans pinnedValues again and removes the very entry the outer
                        // loop is standing on.
                        DeletePinnedValues(fieldName, fieldFilter);
                    }

                    // The loop must stop right here: the entry may just have been removed from
                    // pinnedValues, and the collection is not walked any further after that
                    // change.
                    break;
                }
            }
        }

        /// <summary>
        /// Clears the values of the matching entry and then removes the entry itself; an unknown
        /// field and filter pair changes nothing.
        /// </summary>
        public static void DeletePinnedValues(string fieldName, string? fieldFilter)
        {
            PinPair? keyToDelete = null;

            foreach (var (key, value) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    value.DeleteValues();
                    // The key is only remembered here and removed after the loop, so the
                    // collection is not changed while it is being enumerated.
                    keyToDelete = key;
                    break;
                }
            }

            if (keyToDelete != null)
            {
                pinnedValues.Remove(keyToDelete);
            }
        }

        /// <summary>
        /// Empties each entry's own value list first and then clears pinnedValues, so every entry
        /// is both emptied and removed.
        /// </summary>
        public static void DeleteAllPinnedValues()
        {
            foreach (var (_, value) in pinnedValues!)
            {
                value.DeleteValues();
            }

            pinnedValues.Clear();
        }

        /// <summary>
        /// Returns the values of the matching entry, or null when the field and filter pair has no
        /// entry, for example because its last value was deleted; callers must check for null.
        /// </summary>
        public static IList<SearchDescription>? GetPinnedValues(string fieldName, string? fieldFilter)
        {
            foreach (var (key, value) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    return value.GetValues();
                }
            }

            return null;
        }

        /// <summary>
        /// Asks the matching entry whether this SearchDescription is pinned; with no entry for the
        /// field and filter the answer is false.
        /// </summary>
        public static bool IsValuePinned(
            string fieldName,
            string? fieldFilter,
            SearchDescription value)
        {
            foreach (var (key, val) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    return val.IsValuePinned(value);
                }
            }

            return false;
        }

        /// <summary>
        /// Overload that checks a plain string item instead of a SearchDescription, with the same
        /// entry lookup and false default.
        /// </summary>
        public static bool IsValuePinned(
            string fieldName,
            string? fieldFilter,
            string item)
        {
            foreach (var (key, val) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    return val.IsValuePinned(item);
                }
            }

            return false;
        }

        /// <summary>
        /// Counts the pinned values of the matching entry, or 0 when the pair has no entry.
        /// </summary>
        public static int NoOfPinnedValues(string fieldName, string? fieldFilter)
        {
            foreach (var (key, val) in pinnedValues!)
            {
                if (key.FieldName == fieldName && key.FieldFilter == fieldFilter)
                {
                    return val.NoOfPinnedValues();
                }
            }

            return 0;
        }

        /// <summary>
        /// True when any expense field's name equals CashPrivateCard_Def exactly, case included. A
        /// null expense list or a null element makes Any throw, and the empty catch turns that into
        /// false.
        /// </summary>
        public static bool HaveCashPrivateCardField
        {
            get
            {
                bool yes = false;
                try
                {
                    yes = expensePageFields!.Any(x => x.FieldName == CashPrivateCard_Def);
                }
                catch
                {
                }

                return yes;
            }
        }

        /// <summary>
        /// Maps a lookup icon id to the file name of its image. The id is lower-cased first, so
        /// "VisaCard" and "visacard" both give lookupicon_payment_visa.png. An id with no case
        /// gives an empty string, and so does a null id, whose ToLower call throws into the empty
        /// catch.
        /// </summary>
        public static string GetLookupIconFilename(string iconIdStr)
        {
            try
            {
                switch (iconIdStr.ToLower())
                {
                    // Icon ids reach this switch from lookup values through GetLookupIconId, so
                    // changing a case label stops existing values that carry the old id from
                    // finding their image.
                    case "dollarcoin":
                        return "lookupicon_cash_dollar.png";
                    case "visacard":
                        return "lookupicon_payment_visa.png";
                    case "mastercard":
                        return "lookupicon_payment_mastercard.png";
                    case "amex":
                        return "lookupicon_payment_amaxcard.png";
                    case "diners":
                        return "lookupicon_payment_dinerscard.png";
                    case "dollarsack":
                        return "lookupicon_cashpile_dollar.png";
                    case "eurosack":
                        return "lookupicon_cashpile_euro.png";
                    case "pizza":
                        return "lookupicon_lunch_pizza.png";
                    case "monitor":
                        return "lookupicon_hardware_monitor.png";
                    case "building":
                        return "lookupicon_hotel.png";
                    case "taxi":
                        return "lookupicon_car_taxa.png";
                    case "disk":
                        return "lookupicon_disk_software.png";
                    case "person":
                        return "lookupicon_person.png";
                    case "plate":
                        return "lookupicon_lunch_plate.png";
                    case "visadankort":
                        return "lookupicon_payment_dancard.png";
                    case "plane":
                        return "lookupicon_airplane.png";
                    case "beer":
                        return "lookupicon_beer_mug.png";
                    case "burger":
                        return "lookupicon_burger.png";
                    case "coffee":
                        return "lookupicon_coffee_cup.png";
                    case "coinpile":
                        return "lookupicon_coins_stack.png";
                    case "bitcoin":
                        return "lookupicon_currency_bitcoin.png";
                    case "eurocoin":
                        return "lookupicon_currency_euro.png";
                    case "poundcoin":
                        return "lookupicon_currency_pound.png";
                    case "franccoin":
                        return "lookupicon_currency_franc.png";
                    // Same file that GetCompanyCurrencyIconFilename returns for DKK, SEK and NOK,
                    // so this lookup icon and the company-currency icon look alike.
                    case "kronecoin":
                        return "lookupicon_currency_kroner.png";
                    case "yencoin":
                        return "lookupicon_currency_yuan.png";
                    case "drink":
                        return "lookupicon_drinks_cocktail.png";
                    case "envelope":
                        return "lookupicon_envelope.png";
                    case "laptop":
                        return "lookupicon_hardware_laptop.png";
                    case "mouse":
                        return "lookupicon_hardware_mouse.png";
                    case "printer":
                        return "lookupicon_hardware_printer.png";
                    case "bell":
                        return "lookupicon_hotel_bell.png";
                    case "icecream":
                        return "lookupicon_ice_cream.png";
                    case "bulb":
                        return "lookupicon_light_bulb.png";
                    case "earth":
                        return "lookupicon_map_earth.png";
                    case "phone":
                        return "lookupicon_phone_telephone.png";
                    case "tree":
                        return "lookupicon_pine_tree.png";
                    case "questionmark":
                        return "lookupicon_question_circle.png";
                    case "shirt":
                        return "lookupicon_shirt.png";
                    case "trolley":
                        return "lookupicon_shopping_cart.png";
                    case "toast":
                        return "lookupicon_toast.png";
                    case "bus":
                        return "lookupicon_transportation_bus.png";
                    case "people":
                        return "lookupicon_user_multiple.png";
                    case "camera":
                        return "lookupicon_webcam_video.png";
                    case "poundsack":
                        return "lookupicon_cashpile_pound.png";
                    case "yensack":
                        return "lookupicon_cashpile_yuan.png";
                    case "bank":
                        return "lookupicon_bank.png";
                    case "chart":
                        return "lookupicon_content_chart.png";
                    case "gift":
                        return "lookupicon_gift.png";
                    case "wrench":
                        return "lookupicon_wrench.png";
                    case "wrenchhand":
                        return "lookupicon_wrench_hand.png";
                    case "tip":
                        return "lookupicon_coin_share.png";
                    case "travelluggage":
                        return "lookupicon_travel_airport_baggage.png";
                    case "wifi":
                        return "lookupicon_computer_connection_wifi.png";
                    case "wifiantenna":
                        return "lookupicon_computer_connection_wifi_antenna.png";
                    case "computerdatabaseserver":
                        return "lookupicon_computer_database_server.png";
                    case "interfacefiletext":
                        return "lookupicon_interface_filetext.png";
                    case "mailinboxenvelopeopen":
                        return "lookupicon_mail_inbox_envelope_open.png";
                    case "parking":
                        return "lookupicon_travel_hotel_parking_sign.png";
                    case "foodkitchenwarebowl":
                        return "lookupicon_food_kitchenware_bowl_chop_stick.png";
                    case "softwaredownload1":
                        return "lookupicon_interface_download_desktop.png";
                    case "softwaredownload2":
                        return "lookupicon_interface_download_button.png";
                    case "softwaredownload3":
                        return "lookupicon_programming_cloud_download.png";
                    case "help":
                        return "lookupicon_interface_help_question_square.png";
                    case "ship":
                        return "lookupicon_travel_transportation_ship.png";
                    case "personal":
                        return "lookupicon_interface_user_check.png";
                    case "security1":
                        return "lookupicon_interface_lock.png";
                    case "security2":
                        return "lookupicon_computer_desktop_lock.png";
                    case "meeting1":
                        return "lookupicon_interface_presentation_board.png";
                    case "meeting2":
                        return "lookupicon_interface_presentation_projector_screen.png";
                    case "entertainment":
                        return "lookupicon_entertainment_play.png";
                    case "flash":
                        return "lookupicon_flash.png";
                    case "battery":
                        return "lookupicon_computer_battery.png";
                    case "lamp":
                        return "lookupicon_interface_lighting_lightbulblamp.png";
                    case "fuel":
                        return "lookupicon_gas_load.png";
                    case "money1":
                        return "lookupicon_money_cash_bag_share.png";
                    case "money2":
                        return "lookupicon_money_cash_bill_send.png";
                    case "hotel1":
                        return "lookupicon_hotel_bedroom.png";
                    case "hotel2":
                        return "lookupicon_hotel_single_bed.png";
                    case "star":
                        return "lookupicon_rating_star.png";
                    case "card":
                        return "lookupicon_money_card.png";
                    case "linkedinlogo":
                        return "lookupicon_linkedin.png";
                    case "facebooklogo":
                        return "lookupicon_facebook.png";
                    case "bookedit":
                        return "lookupicon_bookedit.png";
                    case "useredit":
                        return "lookupicon_useredit.png";
                    case "telephonepen":
                        return "lookupicon_telephonepen.png";

                    case "ball":
                        return "lookupicon_ball.png";
                    case "dumbbell":
                        return "lookupicon_dumbbell.png";
                    case "car":
                        return "lookupicon_car.png";
                    case "calendardate1":
                        return "lookupicon_calendardate1.png";
                    case "calendardate7":
                        return "lookupicon_calendardate7.png";
                    case "calendardate31":
                        return "lookupicon_calendardate31.png";
                    case "stamp":
                        return "lookupicon_stamp.png";
                    case "alarmbell":
                        return "lookupicon_alarmbell.png";
                    case "syringe":
                        return "lookupicon_syringe.png";
                    case "gaugedashboard":
                        return "lookupicon_gaugedashboard.png";
                    case "graph1":
                        return "lookupicon_graph1.png";
                    case "planeearth":
                        return "lookupicon_planeearth.png";
                    case "candle":
                        return "lookupicon_candle.png";
                    case "heartrate":
                        return "lookupicon_heartrate.png";
                    case "heart":
                        return "lookupicon_heart.png";
                    case "award":
                        return "lookupicon_award.png";
                    case "starcircle":
                        return "lookupicon_starcircle.png";
                    case "glasses":
                        return "lookupicon_glasses.png";
                    case "licenseplate":
                        return "lookupicon_licenseplate.png";
                    case "editpen3":
                        return "lookupicon_editpen3.png";
                    case "paintpalette":
                        return "lookupicon_paintpalette.png";
                    case "bulbon":
                        return "lookupicon_bulbon.png";
                    case "satellitedish":
                        return "lookupicon_satelitedish.png";
                    case "awardgift":
                        return "lookupicon_awardgift.png";
                    case "trophy":
                        return "lookupicon_trophy.png";
                    case "calculator":
                        return "lookupicon_calculator.png";
                    case "picturelandscape":
                        return "lookupicon_picturelandscape.png";
                    case "truck":
                        return "lookupicon_truck.png";
                    case "trucktime":
                        return "lookupicon_trucktime.png";
                    case "controller":
                        return "lookupicon_controller.png";
                    case "applelogo":
                        return "lookupicon_applelogo.png";
                    case "androidlogo":
                        return "lookupicon_androidlogo.png";
                    case "windowslogo1":
                        return "lookupicon_windowslogo1.png";
                    case "windowslogo2":
                        return "lookupicon_windowslogo2.png";
                    case "googlelogo":
                        return "lookupicon_googlelogo.png";
                    case "youtubelogo":
                        return "lookupicon_youtubelogo.png";
                    case "paypallogo":
                        return "lookupicon_paypallogo.png";
                    case "twitterlogo":
                        return "lookupicon_twitterlogo.png";
                    case "notecircle":
                        return "lookupicon_notecircle.png";
                    case "hospitalcircle":
                        return "lookupicon_hospitalcircle.png";
                    case "hanger":
                        return "lookupicon_hanger.png";
                    case "poolladder":
                        return "lookupicon_poolladder.png";
                    case "disabilityslope":
                        return "lookupicon_disabilityslope.png";
                    case "disability":
                        return "lookupicon_disability.png";
                    case "bone":
                        return "lookupicon_bone.png";
                    case "pottedplant":
                        return "lookupicon_pottedplant.png";
                    case "harraw":
                        return "lookupicon_harraw.png";
                    case "tractor":
                        return "lookupicon_tractor.png";
                    case "bicycle":
                        return "lookupicon_bicycle.png";
                    case "bikingperson":
                        return "lookupicon_biking_person.png";
                    case "cablecar":
                        return "lookupicon_cable_car.png";
                    case "carcharge":
                        return "lookupicon_car_charge.png";
                    case "carsustainable":
                        return "lookupicon_car_sustainable.png";
                    case "elearning":
                        return "lookupicon_e_learning.png";
                    case "electronicsbattery":
                        return "lookupicon_electronics_battery.png";
                    case "lawnmower":
                        return "lookupicon_lawn_mower.png";
                    case "laundrymachine":
                        return "lookupicon_laundry_machine.png";
                    case "fasttrain":
                        return "lookupicon_fast_train.png";
                    case "metrotrain":
                        return "lookupicon_metro_train.png";
                    case "scooter":
                        return "lookupicon_scooter.png";
                    case "snowscooter":
                        return "lookupicon_snow_scooter.png";
                    case "owl":
                        return "lookupicon_owl.png";
                    case "oldtrain":
                        return "lookupicon_old_train.png";
                    case "boattraintransfer":
                        return "lookupicon_boat_train_transfer.png";
                    case "traintraintransfer":
                        return "lookupicon_train_train_transfer.png";
                    case "tuktuk":
                        return "lookupicon_tuk_tuk.png";
                    case "drone":
                        return "lookupicon_drone.png";
                    case "cow":
                        return "lookupicon_cow.png";
                    case "horse":
                        return "lookupicon_horse.png";
                    case "saving":
                        return "lookupicon_piggy_bank.png";
                    case "trailer":
                        return "lookupicon_trailer.png";
                    case "truck1":
                        return "lookupicon_truck1.png";
                    case "truck2":
                        return "lookupicon_truck2.png";
                    // Unknown ids fall through to the empty-string result below rather than to a
                    // placeholder image.
                    default:
                        break;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Chooses an icon for DefaultCurrency from the same currency images used by the lookup
        /// icon ids, e.g. "SEK" gives the kroner image and "AUD" the dollar one. Codes match
        /// exactly, so lower-case codes, null or any other currency give an empty string.
        /// </summary>
        public static string GetCompanyCurrencyIconFilename()
        {
            switch (DefaultCurrency)
            {
                case "DKK":
                case "SEK":
                case "NOK":
                    return "lookupicon_currency_kroner.png";
                case "GBP":
                    return "lookupicon_currency_pound.png";
                case "EUR":
                    return "lookupicon_currency_euro.png";
                case "NZD":
                case "USD":
                case "AUD":
                    return "lookupicon_cash_dollar.png";
                case "CHF":
                    return "lookupicon_currency_franc.png";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Turns a day of the month into its calendar image, e.g. 7 gives calendar_7.png. Only 1 to
        /// 31 have images; 0, negatives and larger numbers give an empty string.
        /// </summary>
        public static string GetLookupCalendarIconFilename(int date)
        {
            try
            {
                switch (date)
                {
                    case 1:
                        return "calendar_1.png";
                    case 2:
                        return "calendar_2.png";
                    case 3:
                        return "calendar_3.png";
                    case 4:
                        return "calendar_4.png";
                    case 5:
                        return "calendar_5.png";
                    case 6:
                        return "calendar_6.png";
                    case 7:
                        return "calendar_7.png";
                    case 8:
                        return "calendar_8.png";
                    case 9:
                        return "calendar_9.png";
                    case 10:
                        return "calendar_10.png";
                    case 11:
                        return "calendar_11.png";
                    case 12:
                        return "calendar_12.png";
                    case 13:
                        return "calendar_13.png";
                    case 14:
                        return "calendar_14.png";
                    case 15:
                        return "calendar_15.png";
                    case 16:
                        return "calendar_16.png";
                    case 17:
                        return "calendar_17.png";
                    case 18:
                        return "calendar_18.png";
                    case 19:
                        return "calendar_19.png";
                    case 20:
                        return "calendar_20.png";
                    case 21:
                        return "calendar_21.png";
                    case 22:
                        return "calendar_22.png";
                    case 23:
                        return "calendar_23.png";
                    case 24:
                        return "calendar_24.png";
                    case 25:
                        return "calendar_25.png";
                    case 26:
                        return "calendar_26.png";
                    case 27:
                        return "calendar_27.png";
                    case 28:
                        return "calendar_28.png";
                    case 29:
                        return "calendar_29.png";
                    case 30:
                        return "calendar_30.png";
                    case 31:
                        return "calendar_31.png";
                    default:
                        break;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the amount variance percentage set on the payment-type lookup value whose Code
        /// equals paymentType exactly. The page is found by upper-casing its field name and
        /// comparing it with PaymentType_Def, so the match works only when that constant is upper
        /// case. When EMVersionFrom1102 is false, the code is empty, or nothing matches, the result
        /// is 0.
        /// </summary>
        public static double GetLookupAmountDifferenceForPaymentType(string paymentType)
        {
            if (EMVersionFrom1102 && !string.IsNullOrEmpty(paymentType))
            {
                foreach (var page in pageFieldLookupValues!)
                {
                    if (PaymentType_Def == page.FieldName.ToUpper())
                    {
                        foreach (var lookUpVal in page.lookupValues)
                        {
                            if (paymentType == lookUpVal.Code)
                            {
                                return lookUpVal.MatchAmountVariancePct;
                            }
                        }
                    }
                }

                // Reached when no page or code matched; the answer is 0, the same as the
                // older-version path below.
                return 0;
            }

            return 0; //Old versions (or lookup values are not correct)
        }

        /// <summary>
        /// Same lookup as GetLookupAmountDifferenceForPaymentType, but reads the document-date
        /// variance in days.
        /// </summary>
        public static int GetLookupDocumentDateDifferenceForPaymentType(string paymentType)
        {
            if (EMVersionFrom1102 && !string.IsNullOrEmpty(paymentType))
            {
                foreach (var page in pageFieldLookupValues!)
                {
                    if (PaymentType_Def == page.FieldName.ToUpper())
                    {
                        foreach (var lookUpVal in page.lookupValues)
                        {
                            if (paymentType == lookUpVal.Code)
                            {
                                return lookUpVal.MatchDocumentDateVarianceDays;
                            }
                        }
                    }
                }

                // With EMVersionFrom1102 set and a non-empty code, a code that matches no lookup
                // value gives 0 days, not the MatchingDocumentDateTimeSpan default used below.
                return 0;
            }

            // Also taken for a null or empty paymentType, even when EMVersionFrom1102 is set.
            return MatchingDocumentDateTimeSpan; //Old versions (or lookup values are not correct)
        }

        /// <summary>
        /// Returns the Icon id of the lookup value with this exact code in the field whose name
        /// matches without regard to case, or an empty string; that id is what
        /// GetLookupIconFilename expects. Pages are scanned in order and the first matching page
        /// and code wins.
        /// </summary>
        public static string GetLookupIconId(int belongsToDocument, string fieldName, string lookupCode)
        {
            foreach (var page in pageFieldLookupValues!)
            {
                if (fieldName.ToUpper() == page.FieldName.ToUpper())
                {
                    foreach (var lookUpVal in page.lookupValues)
                    {
                        if (lookupCode == lookUpVal.Code)
                        {
                            return lookUpVal.Icon;
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Translates an alias code into the lookup Code of the first matching value in the named
        /// field; alias codes compare exactly. With no match the alias itself comes back by
        /// default, e.g. "X1" with no mapping returns "X1", while returnAliasCodeIfNotFound false
        /// yields an empty string so the caller can tell a missing mapping apart.
        /// </summary>
        public static string GetLookupCodeFromAliasCode(string aliasCode, string fieldName, bool returnAliasCodeIfNotFound = true)
        {
            foreach (var page in pageFieldLookupValues!)
            {
                if (fieldName.ToUpper() == page.FieldName.ToUpper())
                {
                    foreach (var lookUpVal in page.lookupValues)
                    {
                        if (aliasCode == lookUpVal.AliasCode)
                        {
                            return lookUpVal.Code;
                        }
                    }
                }
            }

            if (!returnAliasCodeIfNotFound)
                return string.Empty;

            return aliasCode;
        }

        /// <summary>
        /// Reads Selectable for the exact code in the named field. Unknown fields or codes count as
        /// selectable, so values absent from the setup are not blocked.
        /// </summary>
        public static bool IsLookupValueSelectable(int belongsToDocument, string fieldName, string lookupCode)
        {
            foreach (var page in pageFieldLookupValues!)
            {
                if (fieldName.ToUpper() == page.FieldName.ToUpper())
                {
                    foreach (var lookUpVal in page.lookupValues)
                    {
                        if (lookupCode == lookUpVal.Code)
                        {
                            return lookUpVal.Selectable;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads UseOnlyDefaultCurrency for the exact code in the named field; unknown fields or
        /// codes give false, so no currency restriction applies to them.
        /// </summary>
        public static bool IsLookupValueUseOnlyDefaultCurrency(int belongsToDocument, string fieldName, string lookupCode)
        {
            foreach (var page in pageFieldLookupValues!)
            {
                if (fieldName.ToUpper() == page.FieldName.ToUpper())
                {
                    foreach (var lookUpVal in page.lookupValues)
                    {
                        if (lookupCode == lookUpVal.Code)
                        {
                            return lookUpVal.UseOnlyDefaultCurrency;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when both the lookup value collection and the expense field list exist and
        /// hold at least one item; the mileage, settlement and per-diem lists are not checked.
        /// </summary>
        public static bool FieldSetupAndDataIsPresent()
        {
            if (pageFieldLookupValues != null && pageFieldLookupValues.Any())
            {
                if (expensePageFields != null && expensePageFields.Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether a document of type 2 has payment-type lookup values that are all
        /// unselectable, and only when EMVersionFrom900 is set; with that flag off or another
        /// document type the result is false.
        /// </summary>
        public static bool PaymentTypesAllNotSelectable(int belongsToDocument)
        {
            var notSelectable = false;

            if (EMVersionFrom900)
            {
                if (belongsToDocument == 2)
                {
                    // Starts true, so an empty pageFieldLookupValues collection leaves the result
                    // true; each page visited below resets it to false.
                    notSelectable = true;

                    foreach (var page in pageFieldLookupValues!)
                    {
                        // Example: with pages [Project, PaymentType holding A (not selectable) and
                        // B (selectable)] the method returns false at B, and with only
                        // unselectable values it returns true. When the payment-type page has no
                        // values the loop goes on, and the result stays false from this reset.
                        notSelectable = false;

                        if (page.FieldName.ToUpper() == PaymentType_Def)
                        {
                            if (page.lookupValues.Any())
                            {
                                notSelectable = true;

                                foreach (var lookUpVal in page.lookupValues)
                                {
                                    if (lookUpVal.Selectable)
                                    {
                                        return false;
                                    }
                                }

                                return true;
                            }
                        }
                    }
                }
            }

            return notSelectable;
        }

        /// <summary>
        /// An expense field counts only when its name matches and it has a PrimaryField, while for
        /// mileage and settlement fields a name match alone returns true. An expense match without
        /// PrimaryField does not end the search, so the same name in a later list can still give
        /// true. Per-diem lists are not searched.
        /// </summary>
        public static bool IsRelatedField(string fieldName)
        {
            foreach (var exField in expensePageFields!)
            {
                if (exField.FieldName.ToUpper() == fieldName.ToUpper() && !string.IsNullOrEmpty(exField.PrimaryField))
                {
                    return true;
                }
            }

            foreach (var miField in mileagePageFields!)
            {
                if (miField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            foreach (var setField in settlementPageFields!)
            {
                if (setField.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Re-renders a number typed in the app's culture with an invariant decimal point, e.g.
        /// "1.500,25" under a comma-decimal culture parses to 1500.25 and comes back as "1500.25".
        /// Empty input and text that fails to parse both give an empty string.
        /// </summary>
        public static string FormatLocalDecimalToInvariantCulture(string decimalValue)
        {
            if (!string.IsNullOrEmpty(decimalValue))
            {
                try
                {
                    double dblValue = Convert.ToDouble(decimalValue, App.AppLocalCultureInfo);
                    return dblValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses with Convert.ToInt32, which uses the current culture. Null, empty, non-numeric or
        /// out-of-range text all return 0, e.g. "42" gives 42 while "4.2" and "3000000000" give 0.
        /// </summary>
        public static int EvaluateIntString(string intString)
        {
            int intValue = 0;

            try
            {
                if (!string.IsNullOrEmpty(intString))
                {
                    intValue = Convert.ToInt32(intString);
                }
            }
            catch
            {
            }

            return intValue;
        }

        /// <summary>
        /// Accepts "1" and "True" directly; anything else goes through Convert.ToBoolean, which
        /// takes "true" or "false" in any case, with surrounding spaces. "0", "yes" or other text
        /// makes it throw and the catch returns false; null and empty also give false.
        /// </summary>
        public static bool EvaluateBooleanString(string boolString)
        {
            if (boolString == "1" || boolString == "True")
                return true;

            try
            {
                return !string.IsNullOrEmpty(boolString) &&
                       Convert.ToBoolean(boolString);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the app culture's long date pattern. If reading it fails, the thread's UI
        /// culture is switched to en-GB as a side effect, which also changes the language
        /// FormatDate uses for day and month names, and a fixed month-first pattern is returned.
        /// </summary>
        public static string GetDateTimeStyleFormat_LongPattern()
        {
            try
            {
                return App.AppLocalCultureInfo.DateTimeFormat.LongDatePattern;
            }
            catch
            {
                var newCI = new System.Globalization.CultureInfo("en-GB");
                Thread.CurrentThread.CurrentUICulture = newCI;
                return "dddd, MMMM d, yyyy";
            }
        }

        /// <summary>
        /// Picks the app culture's long (with seconds) or short time pattern; on failure it falls
        /// back to 12-hour-style patterns without an AM/PM marker.
        /// </summary>
        public static string GetTimeStyleFormat_Pattern(bool includeSeconds)
        {
            try
            {
                return includeSeconds ? App.AppLocalCultureInfo.DateTimeFormat.LongTimePattern : App.AppLocalCultureInfo.DateTimeFormat.ShortTimePattern;
            }
            catch
            {
                return includeSeconds ? "h:mm:ss" : "h:mm";
            }
        }

        /// <summary>
        /// Short-date counterpart of GetDateTimeStyleFormat_LongPattern, with the same en-GB
        /// UI-culture side effect on failure and a day-first fallback pattern.
        /// </summary>
        public static string GetDateTimeStyleFormat_ShortPattern()
        {
            try
            {
                return App.AppLocalCultureInfo.DateTimeFormat.ShortDatePattern;
            }
            catch
            {
                var newCi = new System.Globalization.CultureInfo("en-GB");
                Thread.CurrentThread.CurrentUICulture = newCi;
                return "dd/MM/yyyy";
            }
        }

        /// <summary>
        /// Asks the Android system time formatter whether the device uses a 24-hour clock by
        /// formatting a sample time and inspecting the text.
        /// </summary>
        public static bool IsDeviceTimeFormat24()
        {
            bool is24hrFormat = false;
            try
            {
                var df = Android.Text.Format.DateFormat.GetTimeFormat(Android.App.Application.Context);

                // 15:00 is after noon, so a 12-hour formatter writes it as 3 and only a 24-hour
                // one produces "15"; the zero minutes keep "15" from appearing any other way.
                TimeSpan time = new(15, 0, 0);
                // The Android formatter takes milliseconds since the epoch and renders them in
                // local time, so the sample is 15:00 local time today.
                long timeInMilliSeconds = new DateTimeOffset(DateTime.Today.Add(time)).ToUnixTimeMilliseconds();
                string timeStr = df.Format(timeInMilliSeconds);

                // True when the formatter's output contains "15". Any failure reports a 24-hour
                // device.
                is24hrFormat = timeStr.Contains("15");
            }
            catch (Exception)
            {
                is24hrFormat = true;
            }

            return is24hrFormat;
        }

        /// <summary>
        /// Builds a full date-and-time pattern from the app culture with seconds removed and the
        /// hour style fitted to the device clock. Example: "dddd, MMMM d, yyyy hh:mm:ss tt" loses
        /// ":ss " to give "dddd, MMMM d, yyyy hh:mm tt", and on a 24-hour device that becomes
        /// "dddd, MMMM d, yyyy HH:mm " with the tt removed.
        /// </summary>
        public static string GetDateTimeStyleFormat_FullDateTimePattern()
        {
            string suggestedFormat;
            try
            {
                suggestedFormat = App.AppLocalCultureInfo.DateTimeFormat.FullDateTimePattern;

                // Only the first matching seconds form is removed; the forms with a trailing space
                // are tried first so that a following tt keeps a single space before it.
                if (suggestedFormat.Contains(":ss "))
                    suggestedFormat = suggestedFormat.Replace(":ss ", " ");
                else if (suggestedFormat.Contains(".ss "))
                    suggestedFormat = suggestedFormat.Replace(".ss ", " ");
                else if (suggestedFormat.Contains(":ss"))
                    suggestedFormat = suggestedFormat.Replace(":ss", "");
                else if (suggestedFormat.Contains(".ss"))
                    suggestedFormat = suggestedFormat.Replace(".ss", "");

                if (IsDeviceTimeFormat24())
                {
                    // Converts 12-hour hh hours to 24-hour HH and drops the AM/PM marker, since a
                    // 24-hour clock shows none.
                    if (suggestedFormat.Contains("hh:mm") || suggestedFormat.Contains("hh.mm"))
                    {
                        suggestedFormat = suggestedFormat.Replace("hh:mm", "HH:mm");
                        suggestedFormat = suggestedFormat.Replace("hh.mm", "HH.mm");

                        if (suggestedFormat.Contains("tt"))
                            suggestedFormat = suggestedFormat.Replace("tt", "");
                    }
                }
                //24h > 12h
                if (!IsDeviceTimeFormat24())
                {
                    // On a 12-hour device a 24-hour HH:mm or HH.mm becomes hh:mm tt or hh.mm tt,
                    // adding the AM/PM marker. The device check guarding this block queries the
                    // Android formatter a second time rather than reusing the first result.
                    if (suggestedFormat.Contains("HH:mm") || suggestedFormat.Contains("HH.mm"))
                    {
                        suggestedFormat = suggestedFormat.Replace("HH:mm", "hh:mm tt");
                        suggestedFormat = suggestedFormat.Replace("HH.mm", "hh.mm tt");
                    }
                }
            }
            catch
            {
                // Fallback when the app culture cannot be read: switches the UI culture to en-GB
                // and returns a fixed 12-hour pattern that, unlike the normal path, still includes
                // seconds.
                System.Globalization.CultureInfo newCi = new("en-GB");
                Thread.CurrentThread.CurrentUICulture = newCi;

                suggestedFormat = "dddd, MMMM d, yyyy h:mm:ss tt";
            }

            return suggestedFormat;
        }

        /// <summary>
        /// Formats only the clock part of a TimeSpan with the short time pattern by adding it to a
        /// fixed midnight. Whole days drop out, so 25 hours shows as 1:00 in an H:mm pattern, and a
        /// negative span shows the time before midnight, e.g. -30 minutes as 23:30.
        /// </summary>
        public static string FormatTime(TimeSpan timeSpan)
        {
            DateTime dt = new(2021, 1, 1, 0, 0, 0);

            //Natural display = bare minimum labels
            return (dt + timeSpan).ToString(GetTimeStyleFormat_Pattern(false));
        }

        /// <summary>
        /// Reads a time of day from text, trying the invariant culture first and en-US second. Only
        /// hours, minutes and seconds are kept, so "14:30" and "2:30 PM" both give 14:30:00 and any
        /// date part is dropped. Text that neither culture accepts gives a zero TimeSpan.
        /// </summary>
        public static TimeSpan EvaluateTime(string timeSpanString)
        {
            try
            {
                DateTime dt = DateTime.Parse(timeSpanString, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault);

                return new TimeSpan(dt.Hour, dt.Minute, dt.Second);
            }
            catch
            {
            }

            try
            {
                var cultureZone = new System.Globalization.CultureInfo("en-US");

                DateTime dt = DateTime.Parse(timeSpanString, cultureZone, System.Globalization.DateTimeStyles.NoCurrentDateDefault);

                return new TimeSpan(dt.Hour, dt.Minute, dt.Second);
            }
            catch
            {
                return new TimeSpan(0);
            }
        }

        /// <summary>
        /// Formats a date with the long date pattern in the current UI culture, making sure the
        /// weekday name is present and begins with a capital letter.
        /// </summary>
        public static string FormatDate(DateTime date)
        {
            //Use currentUI instead of AppLocal culturecode here to get the weekday sorted first
            var dateFormat = GetDateTimeStyleFormat_LongPattern();

            var replacement = "dddd";
            // Example: a pattern "d. MMMM yyyy" has no dddd, so it becomes "dddd, d. MMMM yyyy"
            // and the output starts with the weekday name.
            if (!dateFormat.Contains(replacement))
            { 
                dateFormat = replacement + ", " + dateFormat; //add the day of week if not in the standard LongDate format
            }

            // The culture here is CurrentUICulture, which the pattern getters switch to en-GB when
            // the app culture cannot be read.
            var ret = date.ToString(dateFormat, System.Globalization.CultureInfo.CurrentUICulture);

            //With few exceptions in other languages, we want to be conformant and have all day names with capital
            if (ret != null && ret.Length > 0)
            {
                // Upper-cases only the first character, e.g. a leading "mandag" becomes "Mandag";
                // the rest, month names included, stays as the culture writes it.
                var dayFirstChar = Convert.ToString(ret[0]).ToUpper();
                ret = ret.Remove(0, 1);
                ret = ret.Insert(0, dayFirstChar);
            }

            return ret;
        }
    }
}
