/*
 * Supplies one row of the about page: a localized label looked up by item type, a display text
 * chosen by a switch over that type, and a font size, weight and underline that depend on the
 * type. Several texts read state from the owning page's main page, such as language, client ID and
 * client version. Any exception while building the text goes to the main page's error handler, and
 * an empty string is shown instead.
 */
using System;
using System.Text;
using VGRecoveryServer.Common;
using Xamarin.Forms;

namespace GarraLin
{
    public class AboutItem
    {
        public AboutItemType Type;
        PageAbout pageAbout;
        public AboutItem(PageAbout pageAbout,AboutItemType type)
        {
            this.Type = type;
            this.pageAbout = pageAbout;
        }

        public string Label
        {
            get
            {
                // The resource key is the uppercase type name after a fixed prefix, so ClientID
                // looks up ABOUTITEM_CLIENTID, and each enum member needs a matching resource
                // entry.
                return res.ApplicationResource.ResourceManager.GetString("ABOUTITEM_" + Type.ToString().ToUpper(), res.ApplicationResource.Culture);
            }
        }
        public string Text
        {
            get
            {
                try
                {

                    switch (Type)
                    {
                        case AboutItemType.Application:
                            return "JPEG Image Recovery";
                        case AboutItemType.Company:
                            return "Sample Imaging Lab";
                        case AboutItemType.Address:
                            return "12345 Sampletown, " + res.ApplicationResource.GERMANY;
                        case AboutItemType.Boss:
                            return "Jane Doe";
                        case AboutItemType.Support:
                            return "support@photo-fix.example";
                        case AboutItemType.Website:
                            // English keeps the bare site address, while any other language code
                            // is appended as a path segment after a slash.
                            return "https://www.photo-fix.example"+(pageAbout.MainPage.GetLanguage == "en" ? "" : ("/" + pageAbout.MainPage.GetLanguage));
                        case AboutItemType.PP:
                            return "https://www.photo-fix.example/privacypolicy.html";
                        case AboutItemType.ClientID:
                            if (pageAbout.MainPage.ClientID == null) return "-";
                            // Desktop clients show only the first six characters of the ID, and
                            // other client types show it whole.
                            if (pageAbout.MainPage.ClientType == VGRecoveryServer.Common.ClientType.DESKTOP)
                                return pageAbout.MainPage.ClientID.Substring(0, 6);
                            else
                                return pageAbout.MainPage.ClientID;
                            
                        case AboutItemType.Version:
                            return pageAbout.MainPage.Client.VERSION+"."+pageAbout.MainPage.Client.REVISION;
                    }
                    // Reached only for a type with no case above, and the catch below turns it
                    // into an error report and an empty text.
                    throw new Exception("Aboutitem case ungültig: '" + Type.ToString() + "'");
                    
                }
                catch(Exception ex)
                {
                    pageAbout.MainPage.ErrorOccured(ex);
                    return "";
                }
            }
        }

        public double FontSize
        {
            get
            {
                // Scales the platform's default label size to eighty percent, so a default of 12
                // gives 9.6.
                return Device.GetNamedSize(NamedSize.Default, typeof(Label))*0.8;
            }
        }

        public FontAttributes FontAttributes
        {
            get
            {
                return (this.Type == AboutItemType.Application || this.Type == AboutItemType.Support || Type == AboutItemType.ClientID) ? FontAttributes.Bold : FontAttributes.None;
            }
        }

        public TextDecorations TextDecorations
        {
            get
            {
                return (this.Type == AboutItemType.Support || this.Type == AboutItemType.PP || this.Type == AboutItemType.Website) ? TextDecorations.Underline : TextDecorations.None;
            }
        }

    }
}
