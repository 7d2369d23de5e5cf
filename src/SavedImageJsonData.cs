/*
 * Plain data holder for a saved image. Its thirteen public properties store the GUID, version,
 * amount, currency, coordinates, date, address, extension, original file name, merchant, country
 * and card id, all as strings.
 */
namespace ZennoRa
{
    class SavedImageJsonData
    {
        public string GUID { get; set; }
        public string JsonVersion { get; set; }
        public string Amount { get; set; }
        public string Currency { get; set; }
        public string Longitude { get; set; }
        public string Latitude { get; set; }
        public string Date { get; set; }
        public string PhysicalAddress { get; set; }
        public string Extension { get; set; }
        public string OriginalFileName { get; set; }
        public string Merchant { get; set; }
        public string Country { get; set; }
        public string CreditCardId { get; set; }
    }
}
