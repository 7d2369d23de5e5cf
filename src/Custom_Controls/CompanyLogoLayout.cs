/*
 * Draws a company's logo in a 42 by 42 image. When no logo is available, it shows a template image
 * with up to two bold white initials laid over it. UpdateLogo rebuilds the children on every call,
 * so one layout can be reused for another company; the string overloads first turn the GUID text
 * into a Guid. Initials come from CompanyChars, which collapses spaces with RemoveExtraSpaces and
 * takes the first letter of the first two words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;

namespace ZennoRa.Custom_Controls
{
    public class CompanyLogoLayout : AbsoluteLayout
    {
        Image CompanyImage;
        public CompanyLogoLayout(string companyName, Guid companyGuid, bool fromList)
        {
            UpdateLogo(companyName, companyGuid, fromList);
        }

        public CompanyLogoLayout(string companyName, string companyGuidStr, bool fromList = false)
        {
            UpdateLogo(companyName, ParseCompanyToGuid(companyGuidStr), fromList);
        }

        public void UpdateLogo(string companyName, string companyGuidStr, bool fromList = false)
        {
            UpdateLogo(companyName, ParseCompanyToGuid(companyGuidStr), fromList);
        }

        public void UpdateLogo(string companyName, Guid companyGuid, bool fromList)
        {
            CompanyImage = new Image();
            // A new image is created and the old children removed, so a repeat call replaces the
            // logo instead of stacking another one.
            Children.Clear();

            switch (Device.RuntimePlatform)
            { 
                case Device.iOS:
                    CompanyImage.HeightRequest = 42;
                    CompanyImage.WidthRequest = 42;
                    break;
                // On Android the layout itself is fixed at 52 by 52, which fits the 42-point image
                // shifted down by the 5 points applied to the fallback below.
                case Device.Android:
                    CompanyImage.HeightRequest = 42;
                    CompanyImage.WidthRequest = 42;
                    CompanyImage.Margin = new Microsoft.Maui.Thickness(0, 0, 0, 0);
                    HeightRequest = 52;
                    WidthRequest = 52;
                    break;
                default:
                    CompanyImage.HeightRequest = 42;
                    CompanyImage.WidthRequest = 42;
                    break;
            }

            CompanyImage.Source = DataStructure.GetCompanyImage(companyGuid, fromList);

            // No image for this GUID, so the shared template is used and initials are drawn over
            // it.
            if (CompanyImage.Source == null)
            {
                CompanyImage.Source = DataStructure.CompanyImageTemplate;

                string chars = CompanyChars(companyName);

                Label companyLabel = new Label
                {
                    Text = chars,
                    FontSize = 16,
                    TextColor = Colors.White,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                };

                AbsoluteLayout.SetLayoutBounds(CompanyImage, new Rect(0, DeviceInfo.Platform == DevicePlatform.Android ? 5 : 0, AutoSize, AutoSize));
                Children.Add(CompanyImage);

                // The label gets the image's 42 by 42 size and the same position, so the centred
                // initials sit over the template.
                companyLabel.WidthRequest = 42;
                companyLabel.HeightRequest = 42;

                AbsoluteLayout.SetLayoutBounds(companyLabel, new Rect(0, DeviceInfo.Platform == DevicePlatform.Android ? 5 : 0, AutoSize, AutoSize));
                Children.Add(companyLabel);
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(CompanyImage, new Rect(0, 0, AutoSize, AutoSize));
                Children.Add(CompanyImage);
            }
        }

        private Guid ParseCompanyToGuid(string companyGuidStr)
        {
            // Empty, null or unparsable text yields Guid.Empty instead of an exception.
            Guid companyGuid = Guid.Empty;

            if (!string.IsNullOrEmpty(companyGuidStr))
            {
                try
                {
                    companyGuid = Guid.Parse(companyGuidStr);
                }
                catch
                { }
            }

            return companyGuid;
        }

        private string RemoveExtraSpaces(string orgString)
        {
            // Trims leading and trailing spaces and collapses each run of spaces to one: "  Acme
            // North " becomes "Acme North". Only the space character counts; tabs are kept.
            orgString = orgString.TrimStart(' ');
            orgString = orgString.TrimEnd(' ');
            int len = orgString.Length;
            string modifiedString = string.Empty;
            bool lastWasSpace = false;

            for (int ix = 0; ix < len; ++ix)
            {
                // A space that follows a space is skipped; only the first space of a run is
                // copied.
                if (orgString[ix] == ' ' & lastWasSpace)
                    lastWasSpace = true;
                else
                {
                    if (orgString[ix] == ' ')
                    {
                        lastWasSpace = true;
                        modifiedString += orgString[ix];
                    }
                    else
                    {
                        lastWasSpace = false;
                        modifiedString += orgString[ix];
                    }
                }
            }

            return modifiedString;
        }

        private string CompanyChars(string companyName)
        {
            string modifiedCompanyName = RemoveExtraSpaces(companyName ?? string.Empty);
            // Used only if the initials step throws: the first character of the raw name
            // upper-cased, or "?" for a null or empty name.
            string defaultText = ((companyName == null) || (String.IsNullOrEmpty(companyName))) ? "?" : Convert.ToString(companyName[0]).ToUpper();
            string result = string.Empty;

            try
            {
                // A name made only of spaces collapses to empty and gives "?".
                if (String.IsNullOrEmpty(modifiedCompanyName))
                    return "?";

                // After collapsing, Split yields no empty parts, so s[0] exists. "acme north ltd"
                // gives "AN", and a single word "acme" gives "A".
                IEnumerable<char> allInitials = modifiedCompanyName.Split(' ').Select(s => s[0]);

                int count = 0;

                foreach (char initial in allInitials)
                {
                    result += initial;
                    count++;

                    if (count >= 2)
                        break;
                }

                return result.ToUpper();
            }
            catch (Exception )
            {
            }

            return defaultText;
        }
    }
}
