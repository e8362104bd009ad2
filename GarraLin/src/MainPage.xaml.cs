/*
 * Acts as the app's navigation shell and its only client of the recovery server. DoRequest sends
 * each command either as a JSON POST or as a binary chunk POST with a query string. It counts
 * requests in flight in a counter that CloudState reports, and it picks up the server session id
 * from any reply. StartBackgroundDeamon checks maintenance and version, loads the client id, then
 * starts two endless loops. One sends stored error text and refreshes the client id every 30 s;
 * the other pulls upload sessions and streams file chunks every 15 s. The client id and
 * accumulated error text persist in Preferences, and nearly every catch routes into ErrorOccured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using System.Globalization;
using System.Net.Http;
using VGRecoveryServer.Common;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Newtonsoft.Json;
using System.Threading;
using System.Runtime.CompilerServices;


namespace GarraLin
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage : NavigationPage
	{
        internal const string APPTITLE = "JPEG Image Recovery";
        internal const string SUPPORTMAIL = "support@photofix.example";

        /// <summary>
        /// Created in the constructor with null values left out; it stays null if construction
        /// fails before that step.
        /// </summary>
        public JsonSerializer JsonSerializerCache;

        /// <summary>
        /// Supplies VERSION, REVISION and SOURCE and the platform work of reading file chunks and
        /// running purchases; it is assigned only after InitializeComponent succeeds.
        /// </summary>
        internal IClient Client;

        /// <summary>
        /// Captured in the constructor so UpdateUI can queue actions on the context the page was
        /// built on.
        /// </summary>
        private TaskScheduler scheduler;

        /// <summary>
        /// Base URLs per environment; request paths such as Api.ashx are appended with no
        /// separator, so each entry must end with a slash.
        /// </summary>
        private static string[] SERVER_URL = new string[] { Environment.GetEnvironmentVariable("GARRALIN_SERVER_URL") ?? "https://cloud.photofix.example/VGRS/", "http://192.168.178.27/VG_Recovery_Server_DEBUG/" };
        private static string[] WWW_URL = new string[] { Environment.GetEnvironmentVariable("GARRALIN_WWW_URL") ?? "https://www.photofix.example/", "http://192.168.178.27:81/" };
        /// <summary>
        /// Selects the entry in SERVER_URL and WWW_URL. Both arrays must stay the same length and
        /// in the same order. GARRALIN_SERVER_URL and GARRALIN_WWW_URL, when set, replace entry 0.
        /// </summary>
        private static int ENV = 0;

        /// <summary>
        /// Becomes true only after the version check in StartBackgroundDeamon returns OK; until
        /// then the public DoRequest answers NOT_CONNECTED without touching the network.
        /// </summary>
        private bool readyToWork = false;
        /// <summary>
        /// Taken from the "si" property of any reply and sent as a "(S(id))/" path segment on
        /// session requests; cloudStateSetError clears it.
        /// </summary>
        private string sessionID = null;

        private static string WWWURL { 
            get {
                return WWW_URL[MainPage.ENV];
            } 
        }

        public static string SERVERURL
        {
            get
            {
                return SERVER_URL[MainPage.ENV];
            }
        }
        /// <summary>
        /// Handlers return a Task, but OnSessionListHasChanged discards the task from Invoke, so no
        /// handler is awaited.
        /// </summary>
        public delegate Task SessionListHasChangedDelegate();
        public event SessionListHasChangedDelegate SessionListHasChangedEvent;
        public void OnSessionListHasChanged()
        {
            SessionListHasChangedEvent?.Invoke();
        }

        /// <summary>
        /// Starts as trial and is replaced with the server's "type" value each time LoadClientID
        /// succeeds.
        /// </summary>
        public ClientType ClientType = ClientType.CUSTOMER_TRIAL;

        /// <summary>
        /// Guids of sessions whose local file was missing; PerformUpload skips them. Only
        /// LocalFileWasNotFound adds entries, and nothing here removes them.
        /// </summary>
        public List<string> SessionsWithMissingFiles = new List<string>();

        /// <summary>
        /// Holds the number of requests in flight, or -1 for the error state; the same object also
        /// serves as the lock for every change to it.
        /// </summary>
        private IntHolder cloudStateCounter = new IntHolder();

        private string header = MainPage.APPTITLE;
        private string headerSub = "...";

        /// <summary>
        /// Every step sits in one try, so a failure part way leaves later members unset; for
        /// example, Client stays null if InitializeComponent throws.
        /// </summary>
        public MainPage (IClient client)
		{
            try
            {
                // Any sender that publishes an Exception under this message key ends up in
                // ErrorOccured.
                MessagingCenter.Subscribe<object, Exception>(this, MessageCenterMessage.error.ToString(), (sender, arg) => { 
                    ErrorOccured(arg); 
                });
                On<Windows>().SetToolbarDynamicOverflowEnabled(false);
                // Login, About and Contact are each built with false; only Contact is turned
                // active at the end, while PageChanged switches Login and About.
                ToolbarCommandLogin = new ToolbarCommand(this, false, async () => 
                { 
                    try { await PushAsync(new PageLogin(this)); } catch (Exception e) { ErrorOccured(e); } 
                });
                ToolbarCommandContact = new ToolbarCommand(this, false, async () =>
                {
                    try { await OpenSupporteMailChecked(); } catch (Exception e) { ErrorOccured(e); }
                });
                ToolbarCommandAbout = new ToolbarCommand(this, false, async () =>
                {
                    try { await PushAsync(new PageAbout(this)); } catch (Exception e) { ErrorOccured(e); }
                });
                InitializeComponent();

                Client = client;

                // FromCurrentSynchronizationContext throws when the current thread has no
                // synchronization context, and the catch below then leaves scheduler null.
                scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                JsonSerializerCache = new JsonSerializer() { NullValueHandling = NullValueHandling.Ignore };

                ToolbarCommandContact.Active = true;
            }
            catch (Exception e) { ErrorOccured(e); }
		}

        public ToolbarCommand ToolbarCommandLogin { get; }
        public ToolbarCommand ToolbarCommandContact { get; }
        public ToolbarCommand ToolbarCommandAbout { get; }

        
        /// <summary>
        /// Raises the change under the enum member's name, so each PropertyChanged member must
        /// match the bound property name exactly, such as CloudState or Header.
        /// </summary>
        private void MVVMPropertyChanges(PropertyChanged property)
        {
            try
            {
                OnPropertyChanged(property.ToString());
            } catch (Exception e) { ErrorOccured(e); }
        }

        /*** Cloud-State **/
        public CloudState CloudState
        {
            get
            {
                try
                {
                    lock (cloudStateCounter)
                    {
                        // Maps -1 to ERROR, 0 to SYNCED and any positive count to SYNCING; with
                        // two requests in flight the counter is 2, which shows SYNCING.
                        return cloudStateCounter.Value < 0 ? CloudState.ERROR : (cloudStateCounter.Value == 0 ? CloudState.SYNCED : CloudState.SYNCING);
                    }
                }
                catch (Exception e) { ErrorOccured(e); return CloudState.ERROR; }

            }
        }
        /// <summary>
        /// Enters the error state: it sets the counter to -1 and drops the session, so the next
        /// request goes out without a session segment. Unless Login or About is showing, it also
        /// returns to the root page; PopToRootAsync is started but not awaited.
        /// </summary>
        private void cloudStateSetError()
        {
            try
            {
                lock (cloudStateCounter)
                {
                    sessionID = null;
                    cloudStateCounter.Value = -1;
                    MVVMPropertyChanges(GarraLin.PropertyChanged.CloudState);
                    if (CurrentPage != null && CurrentPage.GetType() != typeof(PageLogin) && CurrentPage.GetType() != typeof(PageAbout))
                    {
                        PopToRootAsync();
                    }
                }
            }
            catch (Exception e) { ErrorOccured(e); }
        }
        private void cloudStateIncrease()
        {
            try
            {
                lock (cloudStateCounter)
                {
                    // From the error state a new request jumps straight to 1, so starting any
                    // request clears the ERROR display. Example: -1 becomes 1.
                    if (cloudStateCounter.Value >= 0) { cloudStateCounter.Value++; }
                    else { cloudStateCounter.Value = 1; }
                    MVVMPropertyChanges(GarraLin.PropertyChanged.CloudState);
                }
            }
            catch (Exception e) { ErrorOccured(e); }
        }
        private void cloudStateDecrease()
        {
            try
            {
                lock (cloudStateCounter)
                {
                    // The count never goes below zero, and -1 is left alone. Example: one request
                    // in flight (1) fails, the catch sets -1, and the finally block keeps -1, so
                    // ERROR stays until the next request starts.
                    if (cloudStateCounter.Value > 0) { cloudStateCounter.Value--; }
                    MVVMPropertyChanges(GarraLin.PropertyChanged.CloudState);
                }
            }
            catch (Exception e) { ErrorOccured(e); }
        }

        public string Header { 
            get
            {
                return header;
            }
            set
            {
                try
                {
                    // Null or unchanged values are ignored and raise no change notification;
                    // HeaderSub follows the same rule.
                    if (header != value && value != null)
                    {
                        header = value;
                        MVVMPropertyChanges(GarraLin.PropertyChanged.Header);
                    }
                } catch (Exception e) { ErrorOccured(e); }
            }
        }
        public string HeaderSub
        {
            get
            {
                return headerSub;
            }
            set
            {
                try
                {
                    if (headerSub != value && value != null)
                    {
                        headerSub = value;
                        MVVMPropertyChanges(GarraLin.PropertyChanged.HeaderSub);
                    }
                }
                catch (Exception e) { ErrorOccured(e); }
            }
        }


        public async Task ShowUploadview(string guid)
        {
            try
            {
                await PushAsync(new PageUpload(this, guid));
            }
            catch (Exception e) { ErrorOccured(e); }
        }


        /// <summary>
        /// Never throws on its own: it formats the exception and assigns it to Error, whose setter
        /// appends it to the persisted text that StartDeamonLogin later sends.
        /// </summary>
        public void ErrorOccured(Exception ex)
        {
            Error = VGRSCommonUtils.GetExceptionString(ex);
        }

        public void ChangeCulture(CultureInfo culture)
        {
        }


        /// <summary>
        /// Runs the action as a task on the captured scheduler and completes when the action has
        /// finished; an exception from the action lands in ErrorOccured.
        /// </summary>
        internal async Task UpdateUI(Action action)
        {
            try
            {
                await Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, scheduler);
            }
            catch (Exception e) { ErrorOccured(e); }
        }

        public async Task StartBackgroundDeamon()
        {
            try
            {
                // Uses the private overload directly, because readyToWork is still false and the
                // public one would answer NOT_CONNECTED. This state check goes to the web site
                // without a session.
                ServerResponse result = await DoRequest(MainPage.WWWURL, "api?cmd=VGRS_GETSTATE", false, "VGRS_GETSTATE", null, null, null, null);
                if (result.State == ResponseState.SERVER_MAINTENANCE)
                {
                    await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.MAINTENANCE, res.ApplicationResource.OK);
                    // Maintenance puts the page in the error state and ends startup. readyToWork
                    // stays false, so every later public request answers NOT_CONNECTED.
                    cloudStateSetError();
                    return;
                }
                // The version check does go through the server session path; any state other than
                // OK ends startup after an alert, with readyToWork still false.
                result = await DoRequest(MainPage.SERVERURL, "Api.ashx", true, "MOB_CHECK_VERSION", null, null, new JObject() { { "version", Client.VERSION } }, null);
                if (result.State == ResponseState.VERSION_OUT_OF_DATE)
                {
                    await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.MSG_VERSIONOUTOFDATE, res.ApplicationResource.OK);
                    return;
                }

                else if (result.State != ResponseState.OK)
                {
                    await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.NOT_READY_TO_WORK, res.ApplicationResource.OK);
                    return;
                }

                readyToWork = true;

                // The first client id load is awaited before the loops start, so the upload loop's
                // first pass already sees the stored id. It runs on the UI context, as it sets the
                // header and may navigate.
                await LoadClientID();

                // Both loops are started without await, so startup goes on at once. Each loop's
                // catch sits outside its while, so an exception that escapes ends that loop for
                // good.
                StartDeamonLogin();
                StartUploadDeamon();


                // Tells listeners that sessions can now be loaded.
                OnSessionListHasChanged();

            }
            catch (Exception e) { ErrorOccured(e); }
        }
        /// <summary>
        /// The first pass sends stored errors before the first 30 s delay; each later pass also
        /// refreshes the client id and header.
        /// </summary>
        private async Task StartDeamonLogin()
        {
            try
            {
                while (true)
                {

                    string error = Error;
                    // The sent error text is removed only after it was sent successfully. Errors
                    // appended through the Error setter while it was sent stay for the next pass.
                    if (!string.IsNullOrWhiteSpace(error) && await SendError(error))
                    {
                        // Example: "A" was sent, and meanwhile "B" was appended, giving "A + B";
                        // rest is " + B", so "B" is stored after cutting the separator.
                        string rest = Error.Substring(error.Length);
                        if (rest.Length == 0) { Xamarin.Essentials.Preferences.Remove("error"); }
                        else { Xamarin.Essentials.Preferences.Set("error", rest.Substring(" + ".Length)); }
                    }


                    await Task.Delay(30000);

                    // On the UI context, as it sets the header and may alert or navigate.
                    await LoadClientID();

                }
            }
            catch (Exception e) { ErrorOccured(e); }
        }
        /// <summary>
        /// PerformUpload catches its own errors, so a failed pass does not stop this loop.
        /// </summary>
        private async Task StartUploadDeamon()
        {
            try
            {
                while (true)
                {
                    await PerformUpload();
                    await Task.Delay(15000);
                }
            }
            catch (Exception e) { ErrorOccured(e); }
        }

        /// <summary>
        /// Sends an info entry under the stored client id; the reply is ignored.
        /// </summary>
        public async Task SendLog(string log)
        {
            await DoRequest("MOB_STORE_CLIENT_LOG", ClientID, null, new JObject() { 
                { "type", "info" }, 
                { "msg", log } }, null);
        }
        /// <summary>
        /// Prefixes the text with VERSION.REVISION and OS and returns the reply's Success flag. It
        /// returns false for empty text or after the alert for a thrown exception, so the caller
        /// keeps the error for the next try.
        /// </summary>
        public async Task<bool> SendError(string error)
        {

            if (!string.IsNullOrEmpty(error))
            {
                try
                {
                    return (await DoRequest("MOB_STORE_CLIENT_LOG", ClientID, null, new JObject() { 
                    { "type", "error" }, {
                        "msg", (Client == null ? "Client==null" : Client.VERSION + "." + Client.REVISION) + " - " + OS + " - " + error } }, null)).Success;
                }
                catch (Exception e)
                {
                    await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.UNHANDLED_ERROR_OCCURED + "\r\n" + error + "\r\n" + e.Message, res.ApplicationResource.OK);
                }
            }

            return false;
        }
        /// <summary>
        /// Before startup has passed the version check, it answers NOT_CONNECTED locally, and the
        /// caller's own loop simply asks again later.
        /// </summary>
        public async Task<ServerResponse> DoRequest(string command, string cid = null, string guid = null, JObject parameter = null, byte[] body = null)
        {
            if (!readyToWork)
            {
                // not except token since request will be repeated if not connected
                return new ServerResponse(new JObject() { { "st", ResponseState.NOT_CONNECTED.ToString() } });
            }

            return await DoRequest(MainPage.SERVERURL, "Api.ashx", true, command, cid, guid, parameter, body);
        }
        /// <summary>
        /// The JSON branch merges cmd, cid and guid into the caller's JObject, which is changed in
        /// place. The body branch puts them in the query string. Example: MOB_LOAD with cid X, guid
        /// G and fg/tk/md posts to base +
        /// "(S(id))/Api.ashx?cmd=MOB_LOAD&amp;cid=X&amp;guid=G&amp;fg=..&amp;tk=..&amp;md=0".
        /// </summary>
        private async Task<ServerResponse> DoRequest(string url, string target, bool includeSession, string command, string cid, string guid, JObject parameter, byte[] body)
        {
            try
            {
                // Paired with cloudStateDecrease in finally, so every return path, thrown or not,
                // lowers the count once.
                cloudStateIncrease();

                int retries = 0;
                // Repeats only while the server answers OTHER_SESSION_REQUIRED. Each such reply's
                // "si" is stored first, so the next attempt carries the new session. With retries
                // running from 0 to 5, there are at most six attempts.
                do
                {

                    using (HttpClient webClient = new HttpClient())
                    {
                        string result;

                        if (body == null)
                        {
                                
                            if (parameter == null)
                            {
                                parameter = new JObject();
                            }
                            parameter["cmd"] = command;
                            if (cid != null)
                                parameter["cid"] = cid;
                            if (guid != null)
                                parameter["guid"] = guid;
                            result = await (await webClient.PostAsync(
                                   url + (includeSession && sessionID != null ? "(S(" + sessionID + "))/" : "") + target,
                                   new StringContent(parameter.ToString()))).Content.ReadAsStringAsync();
                        }
                        else
                        {
                            command = "?cmd=" + command;
                            if (cid != null)
                                command += "&cid=" + cid;
                            if (guid != null)
                                command += "&guid=" + guid;
                            if (parameter != null)
                            {
                                foreach (KeyValuePair<string, JToken> kp in parameter)
                                {
                                    // Each parameter value is cast to string and joined as
                                    // key=value in the order the JObject holds them.
                                    command += "&" + kp.Key + "=" + (string)kp.Value;

                                }
                            }

                            result = await (await webClient.PostAsync(
                                   url + (includeSession && sessionID != null ? "(S(" + sessionID + "))/" : "") + target + command,
                                   new ByteArrayContent(body))).Content.ReadAsStringAsync();

                        }

                        // An empty reply becomes SERVER_UNKOWN_RESULT; a non-JSON reply makes
                        // JObject.Parse throw, which ends in LOCAL_EXCEPTION below.
                        if (string.IsNullOrWhiteSpace(result))
                        {
                            result = new JObject() { { "st", ResponseState.SERVER_UNKOWN_RESULT.ToString() } }.ToString();
                        }

                        ServerResponse ret = new ServerResponse(JObject.Parse(result));


                        // A server error enters the error state and shows the server's "error"
                        // text, but the reply is still returned to the caller.
                        if (ret.State == ResponseState.SERVER_ERROR)
                        {
                            cloudStateSetError();
                            await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.MSG_ERROR_OCCURED + (ret.PropertyExists("error") ? ret.Property("error") : "UNKNOWN"), res.ApplicationResource.OK);
                        }

                        if (ret.PropertyExists("si"))
                        {
                            sessionID = ret.Property("si");
                        }

                        if (ret.State != VGRecoveryServer.Common.ResponseState.OTHER_SESSION_REQUIRED)
                        {
                            return ret;
                        }
                    }


                    retries++;
                } while (retries <= 5);

                // Recorded through ErrorOccured and then caught by the catch below, so callers see
                // LOCAL_EXCEPTION rather than this exception.
                var ex = new Exception("Maximale Anzahl an Retries überschritten: " + retries);
                ErrorOccured(ex);
                throw ex;
            }
            catch (Exception e)
            {
                // Network failures, parse failures and exhausted retries all end in the error
                // state and a LOCAL_EXCEPTION reply instead of an exception.
                cloudStateSetError();

                return new ServerResponse(new JObject() { { "st", ResponseState.LOCAL_EXCEPTION.ToString() } });
            }
            finally
            {
                cloudStateDecrease();
            }

        }

        /// <summary>
        /// Resolves a usable client id by calling itself again after each change. An id the server
        /// no longer knows is cleared, and the next call requests a trial id. A "hostid" reply
        /// replaces the stored id, and a new trial id is stored and then checked. Only a successful
        /// check sets ClientType and the header.
        /// </summary>
        public async Task LoadClientID()
        {
            try
            {
                string clientID = ClientID;
                if (HasClientIDSyntax(clientID))
                {
                    ServerResponse result = await DoRequest("MOB_CHECK_CLIENT_ID", clientID, null, new JObject() { { "online", 0 } }, null);
                    if (result.State == ResponseState.CLIENT_ID_NOT_FOUND)
                    {
                        ClientID = null;
                        await LoadClientID();
                        return;
                    }
                    else if (result.Success)
                    {
                        if (result.PropertyExists("hostid") && HasClientIDSyntax(result.Property("hostid")))
                        { //cid wurde über spender auf dem client neu gesetzt (altes trial gültig/abgelaufen)
                            ClientID = result.Property("hostid");
                            await LoadClientID();
                            return;
                        }

                        // Non-trial clients show the full id with the "credits" count in brackets.
                        // Trial clients show an expired marker when "state" is 1 and only the
                        // first 6 of the 14 id characters.
                        this.ClientType = (ClientType)result.PropertyInt("type");
                        if (this.ClientType != ClientType.CUSTOMER_TRIAL)
                        {
                            Header = res.ApplicationResource.ABOUTITEM_CLIENTID + ": " + clientID;
                            HeaderSub = "[" + result.PropertyInt("credits") + "]";
                        }
                        else
                        {
                            Header = res.ApplicationResource.FREE_TRIAL + (result.PropertyInt("state") == 1 ? " [" + res.ApplicationResource.TRIAL_EXPIRED + "]" : "");
                            HeaderSub = res.ApplicationResource.ABOUTITEM_CLIENTID + ": " + clientID.Substring(0, 6);
                        }

                    }
                    else
                    {
                        cloudStateSetError();
                    }
                }
                else
                {
                    // Without a valid stored id, it asks for a trial id, sending the client's
                    // source and the two-letter UI language.
                    ServerResponse response = await DoRequest("MOB_GET_FREE_TRIAL", null, null, new JObject() { { "source", Client.SOURCE }, { "ln", GetLanguage } }, null);
                    if (response.Success && HasClientIDSyntax(response.Property("cid")))
                    {
                        ClientID = response.Property("cid");
                        await LoadClientID();
                        return;
                    }
                    else
                    {
                        cloudStateSetError();
                    }
                }
            }
            catch (Exception e)
            {
                ErrorOccured(e);
                cloudStateSetError();
            }
        }
        /// <summary>
        /// Checks only that the id is non-blank and exactly 14 characters long; the characters
        /// themselves are not checked, so "ABC" fails and any 14 letters pass.
        /// </summary>
        public bool HasClientIDSyntax(string id)
        {
            try
            {
                return (!string.IsNullOrWhiteSpace(id) && id.Length == 14);
            } catch (Exception e) { ErrorOccured(e); return false; }
        }
        /// <summary>
        /// Each MOB_LOAD round trip sends the previous chunk and gets the next one to read. The
        /// first request carries empty fg and tk, md 0 and an empty body. Each reply names the file
        /// type, the base64 file code, a token, the file guid, the chunk start and the byte count.
        /// The loop ends when a reply is not a success or the client returns null, and the token is
        /// then released.
        /// </summary>
        private async Task PerformUpload()
        {
            try
            {
                // Without a client id no upload can be asked for, so the pass waits for
                // LoadClientID to store one.
                if (ClientID == null)
                {
                    return;
                }

                ServerResponse result = await DoRequest("MOB_GET_UPLOADSESSIONS", ClientID, null, null, null);

                if (result.Success)
                {

                    // A missing or non-list "sessions" value throws here, and the outer catch ends
                    // this pass.
                    foreach (string session in result.Response["sessions"].ToObject<List<string>>())
                    {
                        if (!SessionsWithMissingFiles.Contains(session))
                        {

                            string fileguid = "";
                            string token = "";
                            int mode = 0;
                            byte[] bytes = new byte[] { };
                            while ((result = await DoRequest("MOB_LOAD", ClientID, session, new JObject()
                    {   { "fg", fileguid },
                            { "tk", token },
                        { "md", mode } }
                    , bytes)).Success)
                            {
                                int fileType = result.PropertyInt("ft");
                                string fileCode = VGRSCommonUtils.FromBase64(result.Property("fc"));
                                token = result.Property("tk");
                                fileguid = result.Property("fg");
                                // A missing or non-numeric "cr" or "ct" makes Parse throw, which
                                // ends the whole pass and skips releasing the token.
                                long chunkStart = long.Parse(result.Property("cr"));
                                int chunkCount = int.Parse(result.Property("ct"));
                                mode = 0;

                                // Drive reads are synchronous and may set mode through out; file
                                // reads are async and leave mode at the 0 set above.
                                if (fileType != (int)FileItemType.DRIVE)
                                {
                                    if ((bytes = await Client.UploadFile(session, fileCode, chunkStart, chunkCount)) == null) break;
                                }
                                else if ((bytes = Client.UploadDrive(session, fileCode, chunkStart, chunkCount, out mode)) == null) break;

                                bool isRepairwithoutZeros = false;

                                // If every byte is zero, the chunk is sent as a length only. mode
                                // carries the byte count and the body goes empty. Example: 4096
                                // zero bytes give mode=4096 with a 0-byte body.
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    if (bytes[i] != 0)
                                    {
                                        isRepairwithoutZeros = true;
                                        break;
                                    }
                                }

                                if (!isRepairwithoutZeros)
                                {
                                    mode = bytes.Length;
                                    bytes = new byte[] { };
                                }

                            }

                            // The token is non-empty only if at least one MOB_LOAD succeeded, so a
                            // session that never started is not released.
                            if (!string.IsNullOrEmpty(token))
                            {
                                await DoRequest("MOB_LEAVE_UPLOADTOKEN", null, session, new JObject() {
                    { "tk", token } }, null);
                            }

                        }
                    }
                }
            }catch(Exception e) { ErrorOccured(e); }
        }

        /// <summary>
        /// Synchronized locks the page instance, so two callers reporting the same guid cannot both
        /// add it and alert twice. The alert is started without await.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void LocalFileWasNotFound(string fileCode, string guid) //must be syncronized
        {
            try
            {
                if (!SessionsWithMissingFiles.Contains(guid))
                {
                    SessionsWithMissingFiles.Add(guid);
                    DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.FILE_NOT_FOUND + " " + fileCode, res.ApplicationResource.OK);
                    OnSessionListHasChanged();
                }
            }
            catch (Exception e) { ErrorOccured(e); }
        }


        public async Task OpenSupporteMailChecked()
        {
            try
            {
                // The subject reads APPTITLE followed by "[<client id> / <VERSION>.<REVISION>]",
                // with an empty id part when none is stored.
                string subject = MainPage.APPTITLE + " - [" + (ClientID != null ? ClientID : "") + " / " + Client.VERSION + "." + Client.REVISION + "]";

                await writeEMail(MainPage.SUPPORTMAIL, subject, "[INSERT YOUR MESSAGE]");

            }
            catch (Exception ex)
            {
                // Any exception from building the subject or composing the mail shows this alert
                // and is then recorded.
                await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.CANNOT_OPEN_MAIL, res.ApplicationResource.OK);
                ErrorOccured(ex);
            }
        }
        private async Task writeEMail(string to, string subject, string body)
        {
            await Xamarin.Essentials.Email.ComposeAsync(new EmailMessage { Subject = subject, Body = body, To = new System.Collections.Generic.List<string>() { to } });
        }
        private async Task<bool> openBrowser(string uri)
        {
            // Returns the result of Browser.OpenAsync; new Uri throws on a malformed string, and
            // OpenBrowserChecked catches that.
            return await Xamarin.Essentials.Browser.OpenAsync(new Uri(uri), new BrowserLaunchOptions() { LaunchMode = BrowserLaunchMode.SystemPreferred });
        }

        public async Task OpenBrowserChecked(string uri)
        {
            try
            {
                // A false result shows the alert and logs the address; the log task is not
                // awaited.
                if (!await openBrowser(uri))
                {
                    await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.CANNOT_OPEN_BROWSER, res.ApplicationResource.OK);
                    SendLog("Browser konnte nicht geöffnet werden: " + uri);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.CANNOT_OPEN_BROWSER, res.ApplicationResource.OK);
                ErrorOccured(ex);
            }
        }

        /// <summary>
        /// The first log is awaited before the purchase and the result log is not. A success
        /// returns to the root and reloads the client id, so the header shows the new type and
        /// credits. When the purchase could not run, a Yes answer opens the web order page, such as
        /// WWWURL + "?ln=en&amp;st=order&amp;cl=&lt;id&gt;".
        /// </summary>
        public async Task OpenPurchaseChecked(string orderId, JObject storeItems, string source)
        {
            try
            {
                await SendLog("Rufe OpenPurchase auf (" + source + ")...");

                (bool success, bool couldNotPerform, string message) purchaseEvaluation = await Client.OpenPurchase(orderId, storeItems);

                SendLog("OpenPurchase aufgerufen (" + source + "). Ergebnis: " + (purchaseEvaluation.success ? "PURCHASED: " : "NOT PURCHASED: ") + purchaseEvaluation.message);

                if (purchaseEvaluation.success)
                {
                    await PopToRootAsync(true);
                    await LoadClientID();
                }
                else if (purchaseEvaluation.couldNotPerform)
                {

                    if (await DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.PURCHASE_NOT_SUCCESSFULL, res.ApplicationResource.YES, res.ApplicationResource.NO))
                    {
                        OpenBrowserChecked(
                            WWWURL + "?ln=" + GetLanguage + "&st=order" +
                            (ClientID != null ? "&cl=" + ClientID : "") //if tried to buy with no client id (happens when result of first and second request are crossing)
                        );
                    }

                }
                
            }
            catch (Exception ex) { ErrorOccured(ex); }
        }

        /// <summary>
        /// Persisted under "cid"; LoadClientID, PerformUpload and every request that identifies the
        /// client read it fresh from Preferences each time.
        /// </summary>
        public string ClientID
        {
            get
            {
                try
                {
                    return Preferences.Get("cid", null);
                } catch (Exception e) { ErrorOccured(e); return null; }
            }
            set
            {
                try
                {
                    Preferences.Set("cid", value);
                }
                catch (Exception e) { ErrorOccured(e); }
            }
        }
        /// <summary>
        /// Failures here go to SendError, not ErrorOccured, because ErrorOccured writes through
        /// this setter and would enter it again; the SendError task is not awaited.
        /// </summary>
        public string Error
        {
            get
            {
                try
                {
                    return Preferences.Get("error", null);
                } catch(Exception e) { SendError("Error.get{}: " + e.Message); return null; }
            }
            set
            {
                try
                {
                    string oldValue = Preferences.Get("error", null);
                    // Errors add up as "old + new" until SendError succeeds and the sent text is
                    // removed, so the text grows for as long as sending keeps failing.
                    Preferences.Set("error", (oldValue != null ? oldValue + " + " : "") + value);
                }
                catch (Exception e) { SendError("Error.set{}: " + e.Message); }
            }
        }
        public string OS
        {
            get
            {
                try
                {
                    // Joins device type, idiom, model, platform and version string with hyphens;
                    // it falls back to "ERROR".
                    return DeviceInfo.DeviceType.ToString() + "-" + DeviceInfo.Idiom.ToString() + "-" + DeviceInfo.Model + "-" + DeviceInfo.Platform.ToString() + "-" + DeviceInfo.VersionString;
                }
                catch (Exception e) { ErrorOccured(e); return "ERROR"; }
            }
        }
        
        public string GetLanguage
        {
            get
            {
                try
                {
                    // Two-letter ISO code of the current UI culture, such as "de"; it falls back
                    // to "en".
                    return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                }
                catch (Exception e) { ErrorOccured(e); return "en"; }
            }
        }
        private void PageChanged(object sender, NavigationEventArgs e)
        {
            try
            {
                // While Login or About is showing, both commands are inactive, so neither page can
                // be pushed on top of itself or the other; on any other page both are active.
                if (CurrentPage != null && 
                    (CurrentPage.GetType() == typeof(PageLogin) || CurrentPage.GetType() == typeof(PageAbout)))
                {
                    ToolbarCommandLogin.Active = false;
                    ToolbarCommandAbout.Active = false;
                }
                else
                {
                    ToolbarCommandLogin.Active = true;
                    ToolbarCommandAbout.Active = true;
                }

                // When the sessions page becomes current, the event makes its list refresh.
                if (CurrentPage != null && CurrentPage.GetType() == typeof(PageSessions)) //wenn wir von PageUpload kommen und diese aktiv wird
                {
                    OnSessionListHasChanged();
                }
            }
            catch (Exception ex) { ErrorOccured(ex); }
        }


    }
}
