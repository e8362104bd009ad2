/*
 * Shows the user's sessions in a bound list and keeps that list in step with the server. The
 * constructor sets up the delete, download, new-session and purchase commands and subscribes to
 * the main page's session-change event. It also starts a loop that refreshes the list every 15
 * seconds. Each refresh sends the current items with MOB_GETSESSIONS and applies the add, remove
 * and update entries that come back to the list in place. Tapping a session opens, clones, buys or
 * views it, depending on the first permission flag that is set.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VGRecoveryServer.Common;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Threading;
using Xamarin.Essentials;

namespace GarraLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageSessions : ContentPage
    {
        /// <summary>
        /// Owner page through which every request, error report, UI dispatch and navigation on this
        /// page passes.
        /// </summary>
        public MainPage MainPage { get; }

        /// <summary>
        /// The view binds to this collection. It is changed in place, so each insert and removal
        /// reaches the view. Its contents are also sent to the server as the local state on every
        /// refresh.
        /// </summary>
        public ObservableCollection<SessionType> BindingSessions { get; } = new ObservableCollection<SessionType>();

        /// <summary>
        /// Stays false until the first successful refresh. This lets the page start a new session
        /// automatically only once, when that first list comes back empty.
        /// </summary>
        private bool sessionListInitiated = false;

        // One refresh at a time: a second one waits and then sends the list the first has updated.
        private readonly SemaphoreSlim sessionListLock = new SemaphoreSlim(1, 1);

        public PageSessions(MainPage mainPage)
        {
            this.MainPage = mainPage;

            try
            {
                // Any change reported by MainPage triggers a refresh outside the 15-second cycle.
                this.MainPage.SessionListHasChangedEvent += UpdateSessionList;

                this.CommandDeleteSession = new Command(async (args) =>
                {
                    try
                    {
                        SessionType session = args as SessionType;

                        if (session != null)
                        {
                            // The server is asked to delete only after the user confirms. The list
                            // is refreshed only if the server reports success, so a failed delete
                            // leaves the list unchanged.
                            if (await DisplayAlert(res.ApplicationResource.MSG_CONFIRM, res.ApplicationResource.SESSIONACTION_DELETE_CONFIRM, res.ApplicationResource.YES, res.ApplicationResource.NO) == true)
                            {
                                bool success = (await this.MainPage.DoRequest("MOB_DELETESESSION", null, session.gd)).Success;

                                if (success == true)
                                {
                                    UpdateSessionList();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.MainPage.ErrorOccured(ex);
                    }
                });

                this.CommandDownloadFile = new Command(async (args) =>
                {
                    try
                    {
                        // Arguments that are not a DownloadLink are ignored without error.
                        DownloadLink dllink = args as DownloadLink;

                        if (dllink != null)
                        {
                            this.MainPage.OpenBrowserChecked(dllink.Link);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.MainPage.ErrorOccured(ex);
                    }
                });

                // Creates a session on the server, then refreshes so it appears, then opens the
                // upload view for the "guid" the server returned. The refresh runs before the view
                // opens.
                this.ToolbarCommandNewSession = new ToolbarCommand(this.MainPage, true, async () =>
                {
                    try
                    {
                        JObject joParRequest = new JObject();
                        joParRequest.Add("source", this.MainPage.Client.SOURCE);
                        joParRequest.Add("ln", this.MainPage.GetLanguage);
                        ServerResponse result = await this.MainPage.DoRequest("MOB_NEWSESSION", this.MainPage.ClientID, null, joParRequest);

                        if (result.Success == true)
                        {
                            UpdateSessionList();
                            this.MainPage.ShowUploadview(result.Property("guid"));
                        }
                    }
                    catch (Exception ex)
                    {
                        this.MainPage.ErrorOccured(ex);
                    }
                });

                // Fetches the default checkout and opens the purchase flow with "Mainmenu" as its
                // origin label.
                this.ToolbarCommandPurchase = new ToolbarCommand(mainPage, false, async () =>
                {
                    try
                    {
                        ServerResponse resultMarket = await this.MainPage.DoRequest("MOB_GETCHECKOUTDEFAULT");

                        if (resultMarket.Success == true)
                        {
                            await this.MainPage.OpenPurchaseChecked(resultMarket.Property("orderid"), resultMarket.Response, "Mainmenu");
                        }
                    }
                    catch (Exception ex)
                    {
                        this.MainPage.ErrorOccured(ex);
                    }
                });

                // Runs after every command property is assigned, so bindings loaded from XAML find
                // them already set.
                InitializeComponent();

                ToolbarCommandPurchase.Active = true;

                // Not awaited, so the constructor returns at once while the refresh loop keeps
                // running in the background.
                StartDeamonSessionList();
            }
            catch (Exception ex)
            {

                this.MainPage.ErrorOccured(ex);
            }
        }

        public ToolbarCommand ToolbarCommandNewSession { get; }

        public ToolbarCommand ToolbarCommandPurchase { get; }

        public ICommand CommandDeleteSession { get; }

        public ICommand CommandDownloadFile { get; }


        async Task StartDeamonSessionList()
        {
            try
            {
                // This loop has no exit. An exception ends it after being reported, and nothing
                // here restarts it.
                while (true)
                {
                    await UpdateSessionList();
                    // The delay starts only after a refresh completes, so the gap between requests
                    // is 15 seconds plus the request time.
                    await Task.Delay(15000);
                }
            }
            catch (Exception ex)
            {
                this.MainPage.ErrorOccured(ex);
            }
        }


        async Task UpdateSessionList()
        {
            // Released in the finally block, so every path, including exceptions, frees the lock
            // for the next waiting refresh.
            await sessionListLock.WaitAsync();
            try
            {
                if (this.BindingSessions != null)
                {
                    List<string> guids = new List<string>();
                    bool clear = false;

                    // Checks the local list for a repeated gd or for a session that MainPage lists
                    // in SessionsWithMissingFiles. For example, items A, B, A stop at the second A
                    // with clear set. If either case is found, the list is emptied and the server
                    // receives an empty list, so it can resend everything.
                    foreach (var item in this.BindingSessions)
                    {
                        if (guids.Contains(item.gd) == true)
                        {
                            clear = true;
                            break;
                        }
                        else if (this.MainPage.SessionsWithMissingFiles.Contains(item.gd) == true)
                        {
                            clear = true;
                            break;
                        }
                        else
                        {
                            guids.Add(item.gd);
                        }
                    }

                    if (clear == true)
                    {
                        this.BindingSessions.Clear();
                    }

                    JObject joParRequest = new JObject();
                    // The items are serialized with the main page's serializer settings. Each
                    // entry returned carries an op that says how to apply it locally.
                    joParRequest.Add("sessions", JArray.FromObject(this.BindingSessions, this.MainPage.JsonSerializerCache));
                    ServerResponse result = await this.MainPage.DoRequest("MOB_GETSESSIONS", this.MainPage.ClientID, null, joParRequest);

                    if (result.Success == true)
                    {
                        List<SessionType> lst = result.Response["sessions"].ToObject<List<SessionType>>();

                        foreach (var itemModel in lst)
                        {
                            // Sessions listed as having missing files are skipped, so they never
                            // enter or change the list.
                            if (this.MainPage.SessionsWithMissingFiles.Contains(itemModel.gd) == true)
                            {
                                continue;
                            }

                            // op is cleared before the insert, so the stored item no longer
                            // carries the ADD marker when the list is sent on the next refresh.
                            // New items go to the top.
                            if (itemModel.op == ResponseTypeSessionsOperation.ADD) // INSERT
                            {
                                itemModel.op = null;
                                this.BindingSessions.Insert(0, itemModel);
                            }
                            else if (itemModel.op == ResponseTypeSessionsOperation.REMOVE) // DELETE
                            {
                                // The loop breaks right after removing, so it never continues
                                // enumerating a collection it has just changed, which would throw.
                                // Entries with no local match are ignored.
                                foreach (var item in this.BindingSessions)
                                {
                                    if (item.gd == itemModel.gd)
                                    {
                                        this.BindingSessions.Remove(item);
                                        break;
                                    }
                                }
                            }
                            else // UPDATE
                            {
                                // Any other op, including null, counts as an update. Only fields
                                // the server sent, meaning non-null values, overwrite the local
                                // item, so a partial entry keeps the rest. An entry whose gd has
                                // no local match is ignored.
                                foreach (var item in this.BindingSessions)
                                {
                                    if (item.gd == itemModel.gd)
                                    {
                                        if (itemModel.@or.HasValue == true)
                                        {
                                            item.@or = itemModel.@or;
                                        }

                                        if (itemModel.pr.HasValue == true)
                                        {
                                            item.pr = itemModel.pr;
                                        }

                                        if (itemModel.nf != null)
                                        {
                                            item.nf = itemModel.nf;
                                        }

                                        if (itemModel.st.HasValue == true)
                                        {
                                            item.st = itemModel.st;
                                        }

                                        if (itemModel.ac.HasValue == true)
                                        {
                                            item.ac = itemModel.ac;
                                        }

                                        break;
                                    }
                                }
                            }
                        }

                        // A successful response enables the new-session button through
                        // MainPage.UpdateUI.
                        this.MainPage.UpdateUI(() =>
                        {
                            this.ToolbarCommandNewSession.Active = true;
                        });

                        // Example: the first successful refresh returns no sessions, so a new
                        // session is created once. Later empty lists do not repeat this, because
                        // the flag below is set after every success.
                        if (this.sessionListInitiated == false && this.BindingSessions.Count == 0)
                        {
                            this.ToolbarCommandNewSession.Command.Execute(null);
                        }

                        this.sessionListInitiated = true;
                    }
                    else
                    {
                        // On a failed response the button is disabled and the list emptied, so the
                        // next refresh sends an empty list and rebuilds it from the server.
                        this.MainPage.UpdateUI(() =>
                        {
                            this.ToolbarCommandNewSession.Active = false;
                        });

                        this.BindingSessions.Clear();
                    }
                }
                else
                {
                    this.MainPage.UpdateUI(() =>
                    {
                        this.ToolbarCommandNewSession.Active = false;
                    });

                    this.BindingSessions.Clear();
                }
            }
            catch (Exception ex)
            {
                // An exception is handled like a failed response: it is reported, the button is
                // disabled and the list is emptied.
                this.MainPage.ErrorOccured(ex);

                this.MainPage.UpdateUI(() =>
                {
                    this.ToolbarCommandNewSession.Active = false;
                });

                this.BindingSessions.Clear();
            }
            finally { sessionListLock.Release(); }
        }

        /// <summary>
        /// Reads the ListView's SelectedItem rather than the event's item. It acts on the first
        /// flag that holds, in this order: edit, clone, purchase, view.
        /// </summary>
        private async void ListViewSessions_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                SessionType session = (sender as ListView).SelectedItem as SessionType;

                if (session != null)
                {
                    if (session.AllowEdit == true)
                    {
                        this.MainPage.ShowUploadview(session.gd);
                    }
                    else if (session.AllowClone == true)
                    {
                        JObject joParRequest = new JObject();
                        joParRequest.Add("source", this.MainPage.Client.SOURCE);
                        joParRequest.Add("ln", this.MainPage.GetLanguage);
                        // Clones the tapped session using its gd, with source and language, then
                        // opens the upload view for the "guid" the server returns.
                        ServerResponse result = await this.MainPage.DoRequest("MOB_CLONESESSION", null, session.gd, joParRequest);

                        if (result.Success == true)
                        {
                            this.MainPage.ShowUploadview(result.Property("guid"));
                        }
                    }
                    else if (session.AllowPurchase == true)
                    {
                        ServerResponse resultMarket = await this.MainPage.DoRequest("MOB_GETCHECKOUTDEFAULT");

                        if (resultMarket.Success == true)
                        {
                            // Uses the same checkout request as the toolbar purchase command, but
                            // labels the origin "BlockedSession".
                            this.MainPage.OpenPurchaseChecked(resultMarket.Property("orderid"), resultMarket.Response, "BlockedSession");
                        }
                    }
                    else if (session.AllowView == true)
                    {
                        // View-only sessions open a PageImages page pushed onto MainPage's
                        // navigation.
                        await this.MainPage.PushAsync(new PageImages(this.MainPage, session.gd));
                    }
                }
            }
            catch (Exception ex)
            {
                this.MainPage.ErrorOccured(ex);
            }
        }

        /// <summary>
        /// Opens the tapped download link in the browser, in the same way as CommandDownloadFile.
        /// </summary>
        private void ListViewDownloads_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                DownloadLink dllink = (sender as ListView).SelectedItem as DownloadLink;

                if (dllink != null)
                {
                    this.MainPage.OpenBrowserChecked(dllink.Link);
                }
            }
            catch (Exception ex)
            {
                this.MainPage.ErrorOccured(ex);
            }
        }
    }
}
