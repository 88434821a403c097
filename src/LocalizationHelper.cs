/*
 * Builds the inline content of a paragraph from localized resource strings, chosen by the
 * paragraph's Name. GenerateParagraphContent always clears the paragraph before it adds anything,
 * so calling it again on the same paragraph replaces the text instead of doubling it. The start
 * paragraph gets the dialog text and two external links, one per line. Each licence paragraph gets
 * one sentence naming the component, followed by a link to an in-app licence page. License and
 * Link only append or build inlines and never clear anything themselves.
 */
using System;
using System.Windows.Documents;
using PhotoBeamer.L10n;

namespace PhotoBeamer
{
    /// <summary>
    /// Fills the paragraphs of the Welcome and Copyright pages from AppResources, chosen by the
    /// paragraph's name, with links to the licence pages, the privacy policy and the service terms.
    /// </summary>
    public static class LocalizationHelper
    {
        public static void GenerateParagraphContent(Paragraph paragraph)
        {
            // Because the clear runs before the switch, a paragraph whose Name matches no case
            // ends up empty rather than keeping the text it had before.
            paragraph.Inlines.Clear();
            switch (paragraph.Name)
            {
                case "startingApp_paragraph":
                    // The two LineBreaks put the dialog text, the privacy link and the terms link
                    // on three separate lines.
                    paragraph.Inlines.Add(new Run { Text = AppResources.NwwpPhotobeamerStartingAppDialogText });
                    paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(Link(AppResources.NwwpPhotobeamerPrivacyPolicyLinkTextblockText, AppResources.NwwpPhotobeamerPrivacyPolicyURL));
                    paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(Link(AppResources.NwwpPhotobeamerServiceTermsLinkTextblockText, AppResources.NwwpPhotobeamerServiceTermsURL));
                    break;
                case "license_SimpleJson_paragraph":
                    License(paragraph, "SimpleJson", "/Views/Options/SimpleJsonLicense.xaml");
                    break;
                case "license_ZXing_paragraph":
                    License(paragraph, "ZXing", "/Views/Options/ZXIngLicense.xaml");
                    break;
                case "license_ZXingBarCode_paragraph":
                    License(paragraph, "ZXing Barcode", "/Views/Options/ZXIngBarCodeLicense.xaml");
                    break;
                case "license_SLToolKit_paragraph":
                    License(paragraph, "Silverlight Toolkit", "/Views/Options/SLToolKitLicense.xaml");
                    break;
            }
        }

        private static void License(Paragraph paragraph, string component, string page)
        {
            // For example, "ZXing" gives "ZXing. " followed by the resource text, and the "click
            // here" link follows directly on the same line.
            paragraph.Inlines.Add(new Run { Text = component + ". " + AppResources.NwwpPhotobeamerForLicenseText });
            // The URI is relative with no TargetName, unlike Link's absolute URI with "_blank".
            // The page strings must therefore start at the app root.
            Hyperlink link = new Hyperlink { NavigateUri = new Uri(page, UriKind.Relative) };
            link.Inlines.Add(AppResources.NwwpPhotobeamerClickHereText);
            paragraph.Inlines.Add(link);
        }

        private static Hyperlink Link(string text, string url)
        {
            // Uri throws a UriFormatException when the resource string is not an absolute URI.
            // "_blank" sends the link outside the app's own page navigation.
            Hyperlink link = new Hyperlink { NavigateUri = new Uri(url, UriKind.Absolute), TargetName = "_blank" };
            link.Inlines.Add(text);
            return link;
        }
    }
}
