/*
 * Presents a login page where the user enters a client ID, which is checked with the server before
 * it is adopted. The login command trims the entry, checks its syntax through MainPage and then
 * sends a check request. On success it stores the ID on MainPage, loads it, returns to the root
 * page and signals that the session list changed. A failed syntax check or an unsuccessful request
 * sets IsIDInvalid, and any exception is passed to MainPage.ErrorOccured.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;
using System.Windows.Input;

namespace GarraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageLogin : ContentPage
    {
        string clientID;
        bool isIDInvalid;

        public MainPage MainPage { get; }

        #region Constructor

        public PageLogin(MainPage mainPage)
        {
            this.MainPage = mainPage;
            try
            {
                // The command is assigned before InitializeComponent, and because the property is
                // get-only it never raises a change notification.
                this.CommandLogin = new Command(async (args) =>
                {
                    try
                    {
                        // Trimming only non-empty text avoids calling Trim on null; for example, "
                        // 123 " becomes "123".
                        if (!string.IsNullOrEmpty(this.ClientID))
                            this.ClientID = this.ClientID.Trim();
                        if (this.MainPage.HasClientIDSyntax(this.ClientID))
                            if ((await this.MainPage.DoRequest("MOB_CHECK_CLIENT_ID", this.ClientID, null, new JObject { ["online"] = 0 }, null)).Success)
                            {
                                this.MainPage.ClientID = this.ClientID;
                                this.IsIDInvalid = false;
                                await this.MainPage.LoadClientID();
                                this.MainPage.PopToRootAsync();
                                this.MainPage.OnSessionListHasChanged();
                                return;
                            }
                        // Reached when the syntax check fails or the server reports no success.
                        this.IsIDInvalid = true;
                    }
                    catch (Exception e)
                    {
                        this.MainPage.ErrorOccured(e);
                    }
                });
                this.InitializeComponent();
            }
            catch (Exception e)
            {
                this.MainPage.ErrorOccured(e);
            }
        }

        #endregion

        #region Public Properties

        public ICommand CommandLogin { get; }

        public string ClientID
        {
            get { return clientID; }
            set
            {
                // Equal values return early so that no redundant PropertyChanged is raised.
                if (value == clientID)
                    return;
                clientID = value;
                this.OnPropertyChanged("ClientID");
            }
        }

        public bool IsIDInvalid
        {
            get { return isIDInvalid; }
            set
            {
                if (value == isIDInvalid)
                    return;
                isIDInvalid = value;
                this.OnPropertyChanged("IsIDInvalid");
            }
        }

        #endregion
    }
}
