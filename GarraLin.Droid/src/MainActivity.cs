/*
 * Hosts the Xamarin.Forms app on Android and acts as its IClient: it builds App with itself as the
 * client, keeps the resulting MainPage for logging, errors and requests, and starts that page's
 * background daemon. Purchases go through the in-app billing plugin: OpenPurchase connects and
 * buys, then calls ConsumeOpenPurchases, which fetches purchases with IPNSender as verifier and
 * consumes the unconsumed ones. Uploads check the storage permission, pick one file through the
 * file picker, and then read it in chunks by byte offset. MainApplication initialises the
 * current-activity plugin when the process starts.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.OS;
using Java.IO;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using Plugin.FilePicker;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VGRecoveryServer.Common;
using GarraLin;
using GarraLin.Droid;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace GarraLin.Droid
{
  [Activity(Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
  public class MainActivity : FormsAppCompatActivity, IClient
  {
    /// <summary>
    /// Set in OnCreate and null until then, which is why errorOccured checks it before reporting.
    /// </summary>
    private MainPage Main;

    //VERSION INFO----
    public string VERSION   { get { return "A2.0"; } }
    public string REVISION  { get { return "4"; } }
    public string SOURCE    { get { return "ANDROID"; } }

    public bool FEATUREDataCarrier { get { return false; } }
    public bool COLOREDTitleBar { get { return true; } }

    //HELPER METHODS----
    private void errorOccured(Exception ex)
    {
      if (Main != null)
      {
        Main.ErrorOccured(ex);
      }
    }

    //OVERRIDE A------
    protected override void OnCreate(Bundle savedInstanceState)
    {
      TabLayoutResource = Resource.Layout.Tabbar;
      ToolbarResource = Resource.Layout.Toolbar;

      base.OnCreate(savedInstanceState);

      CrossCurrentActivity.Current.Init(this, savedInstanceState);
      Xamarin.Essentials.Platform.Init(this, savedInstanceState);
      // Forms is initialised before App is constructed, as Xamarin.Forms requires, and the daemon
      // is started only after LoadApplication has run.
      global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
      App app = new App(this);
      Main = (MainPage)app.MainPage;
      LoadApplication(app);

      Main.StartBackgroundDeamon();
    }

    //PRIVATE HELPER METHODS----
    private bool filePermissionsGranted()
    {
      try
      {
        // When the read permission is missing, a request is shown and false is returned at once;
        // callers do not wait for the answer, so the user has to repeat the action after granting
        // it.
        if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Permission.Granted)
        {
          ActivityCompat.RequestPermissions(this, new String[] { Manifest.Permission.ReadExternalStorage }, 0);
          return false;
        }
        return true;
      }
      catch (Exception ex)
      {
        errorOccured(ex);
        return false;
      }
    }
    protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
    {
      base.OnActivityResult(requestCode, resultCode, data);
      // Every activity result is forwarded to the billing plugin so that a pending purchase flow
      // can finish.
      InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
    }

    //CLIENTPAGE INTERFACE----IMPLEMENTATION
    public async Task<(bool success, bool processing, string error)> OpenPurchase(string orderID, JObject storeItems)
    {
      // processing is true only for connection failures and unexpected exceptions, and false once
      // PurchaseAsync has been attempted, whether it failed or not.
      try
      {
        var context = Xamarin.Essentials.Platform.AppContext;
        var activity = Xamarin.Essentials.Platform.CurrentActivity;
        var connected = false;
        try { connected = await CrossInAppBilling.Current.ConnectAsync(ItemType.InAppPurchase); } catch (Exception ex) { return (false, true, "Android OpenPurchase: ConnectAsync() - Exp: " + ex.Message); }
        if (!connected) { return (false, true, "Android OpenPurchase: ConnectAsync() - connected == false"); }
        var productId = storeItems["playstore"].ToString();
        InAppBillingPurchase purchase;
        // The payload combines the language and the client ID, for example "l-en-i-42" for
        // language en and client 42.
        try { purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.InAppPurchase, "l-" + Main.GetLanguage + "-i-" + Main.ClientID, null); }
        catch (Exception ex) { return (false, false, "Android OpenPurchase: PurchaseAsync() - Exp: " + ex.Message); }
        if (purchase == null) { return (false, false, "Android OpenPurchase: PurchaseAsync() - purchase == null"); }
        // Success is decided by the verify-and-consume pass: the purchase counts only if its Id
        // comes back from ConsumeOpenPurchases.
        var consumedOpenPurchasesIds = await ConsumeOpenPurchases();
        if (consumedOpenPurchasesIds.Contains(purchase.Id))
        {
          return (true, false, "Android OpenPurchase: purchase created and IPN-verification successfull: " + purchase.ToString());
        }
        else
        {
          return (false, false, "Android OpenPurchase: purchase created, but IPN-verification failed: " + purchase.ToString());
        }
      }
      catch (Exception ex)
      {
        errorOccured(ex);
        return (false, true, "Android OpenPurchase error: " + VGRSCommonUtils.GetExceptionString(ex));
      }
    }
    public async Task<List<string>> ConsumeOpenPurchases()
    {
      try
      {
        var context = Xamarin.Essentials.Platform.AppContext;
        var activity = Xamarin.Essentials.Platform.CurrentActivity;
        var connected = await CrossInAppBilling.Current.ConnectAsync(ItemType.InAppPurchase);
        if (!connected) { return new List<string>(); }
        // Passing IPNSender as the verifier makes the plugin call its VerifyPurchase, which asks
        // the server about each purchase.
        var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase, new IPNSender(Main));
        if (purchases.Count() == 0) { return new List<string>(); }
        var ret = new List<string>();
        foreach (var purchase in purchases)
        {
          // Only purchases not yet consumed are consumed here, and consuming is what lets the same
          // product be bought again.
          if (purchase.ConsumptionState == ConsumptionState.NoYetConsumed)
          {
            Main.SendLog("Android ConsumeOpenPurchases " + purchase.Id + ": consuming started");
            await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.PurchaseToken);
            Main.SendLog("Android ConsumeOpenPurchases " + purchase.Id + ": consuming finished");
            ret.Add(purchase.Id);
          }
        }
        // The returned list holds the Ids of every purchase retrieved, whether or not it was
        // consumed in this pass.
        return purchases.Select(x => x.Id).ToList();
      }
      catch (Exception ex)
      {
        errorOccured(ex);
        // On error an empty list comes back, so OpenPurchase then reports that verification
        // failed.
        return new List<string>();
      }
    }
    public async Task<List<RequestTypeSessionFile>> GetFilesToUpload(FileItemType type)
    {
      try
      {
        // Requesting EXTRACTED throws here and lands in the catch, which reports the error and
        // returns null.
        if (type == FileItemType.EXTRACTED) { throw new Exception("Invalid FileItemType in GetFilesToUpload()"); }

        // A null result means there is nothing to upload: the permission is missing, the picker
        // was cancelled, or an error occurred.
        if (!filePermissionsGranted()) { return null; }
        var filedata = await CrossFilePicker.Current.PickFile();
        if (filedata == null) { return null; }

        var ret = new List<RequestTypeSessionFile>();
        // The list always holds exactly one entry, and its size is the length of the data array
        // the picker loaded.
        ret.Add(new RequestTypeSessionFile(filedata.DataArray.Length, 1, filedata.FileName, filedata.FilePath, type));
        return ret;
      }
      catch (Exception ex)
      {
        errorOccured(ex);
        return null;
      }
    }
    public Task<RequestTypeSessionFile> GetDataCarrierToUpload()
    {
      errorOccured(new Exception("Platform does not support GetDataCarrierToUpload()"));
      return null;
    }
    public async Task<byte[]> UploadFile(string guid, string fileCode, long cursor, int chunkSize)
    {
      Java.IO.FileInputStream reader = null;
      try
      {
        if (!filePermissionsGranted()) { return null; }
        Java.IO.File file = new Java.IO.File(fileCode);
        if (!file.Exists()) { Main.LocalFileWasNotFound(fileCode, guid); return null; }
        reader = new FileInputStream(file);
        // The stream is positioned at cursor on every call, so each chunk stands alone; for
        // example, cursor 4096 with chunkSize 4096 reads bytes 4096 to 8191.
        reader.Channel.Position(cursor);
        byte[] ret = new byte[chunkSize];
        int count = reader.Read(ret);
        // A read count of zero or -1 means cursor is at or past the end of the file, and null then
        // signals that no data is left.
        if (count <= 0) { return null; }
        // A short final chunk is trimmed to the bytes actually read, so a 10000-byte file read in
        // 4096-byte chunks ends with an array of 1808 bytes.
        if (count < chunkSize)
        {
          byte[] ret2 = new byte[count];
          Array.Copy(ret, 0, ret2, 0, count);
          ret = ret2;
        }
        return ret;
      }
      catch (Exception ex)
      {
        errorOccured(ex);
        return null;
      }
      finally
      {
        // Each chunk opens the file anew, so the stream is closed on every path.
        reader?.Close();
      }
    }
    /// <summary>
    /// Drives are never read on this platform: every call reports the file as not found and returns
    /// no data with mode 0.
    /// </summary>
    public byte[] UploadDrive(string guid, string fileCode, long cursor, int chunkSize, out int mode)
    {
      try
      {
        Main.LocalFileWasNotFound(fileCode, guid);
        mode = 0;
        return null;
      }
      catch (Exception ex)
      {
        errorOccured(ex);
        mode = 0;
        return null;
      }
    }
  }

  public class MainApplication : Android.App.Application
  {
    public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer) : base(handle, transer)
    {
    }

    public override void OnCreate()
    {
      base.OnCreate();
      // This runs before any activity exists, so the plugin already has the application;
      // MainActivity.OnCreate then initialises it again with the activity.
      CrossCurrentActivity.Current.Init(this);
    }
  }
}
