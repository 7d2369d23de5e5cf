/*
 * Holds one VAT breakdown as display strings. SetDataInHundred takes raw values in hundredths,
 * divides each by 100 and formats it with DataStructure.FormatDouble to 2 decimals in the
 * invariant culture.
 */
using System.Globalization;

namespace ZennoRa.OCR
{
    public class VatDataDescription
    {
        public VatDataDescription()
        {

        }

        public void SetDataInHundred(string amount, string amountInclVat, string percentage, string? code, string amountExclVat)
        {
            try
            {
                if (!String.IsNullOrEmpty(amount))
                {
                    var actualAmount = Convert.ToDouble(amount) / 100;
                    VatAmount = DataStructure.FormatDouble(actualAmount, 2, false, CultureInfo.InvariantCulture);
                }
                if (!String.IsNullOrEmpty(amountInclVat))
                {
                    var actualAmountIncl = Convert.ToDouble(amountInclVat) / 100;
                    AmountInclVat = DataStructure.FormatDouble(actualAmountIncl, 2, false, CultureInfo.InvariantCulture);
                }
                if (!String.IsNullOrEmpty(amountExclVat))
                {
                    var actualAmountExcl = Convert.ToDouble(amountExclVat) / 100;
                    AmountExclVat = DataStructure.FormatDouble(actualAmountExcl, 2, false, CultureInfo.InvariantCulture);
                }
                if (!String.IsNullOrEmpty(percentage))
                {
                    var actualPercentage = Convert.ToDouble(percentage) / 100;
                    Percentage = DataStructure.FormatDouble(actualPercentage, 2, false, CultureInfo.InvariantCulture);
                }

                Code = code;
            }
            catch (Exception)
            {
            }
        }

        public string? VatAmount { get; set; }

        public string? AmountExclVat { get; set; }

        public string? AmountInclVat { get; set; }

        public string? Percentage { get; set; }

        public string? Code { get; set; }
    }
}
