/*
 * Shows a session's images in groups in a grid, where the user can mark images for checkout,
 * preview them, reset the selection and download. The constructor builds the commands, sets a
 * starting span of two columns and starts loading groups from the server one awaited request at a
 * time, keyed by GUID. The download command's Execute flag is a gate that the loader, the toggle
 * command and the reset command write and the download command reads. Every server call goes
 * through MainPage.DoRequest, and each handler passes exceptions to MainPage.ErrorOccured.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VGRecoveryServer.Common;
using Newtonsoft.Json.Linq;
using GarraLin.res;

namespace GarraLin
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class PageImages : ContentPage
  {
    /// <summary>
    /// Session key sent with every request this page makes.
    /// </summary>
    internal string GUID;
    //*******************************************************************************************
    //*** Properties                                                                           ***
    //*******************************************************************************************
    public int BindingGridSpan { get; private set; } = 0;
    /// <summary>
    /// Filled only by loadImages, with one entry per group whose info request succeeded, in
    /// group-index order.
    /// </summary>
    public ObservableCollection<ImageGroup> BindingImages { get; } = new ObservableCollection<ImageGroup>();
    public MainPage MainPage
    {
      get;
    }
    //*******************************************************************************************
    //*** Callback if page height or width has changed                                         ***
    //*******************************************************************************************
    protected override void OnSizeAllocated(double width, double height)
    {
      base.OnSizeAllocated(width, height);
      // The cast applies to width before the integer division. For example, a width of 500 gives
      // 500 / 180 = 2 columns, and a width of 100 gives 0, which the next line raises to 1.
      int newColumns = (int)width / 180;
      if (newColumns < 1) newColumns = 1;
      // Only a real change raises a notification, so repeated size callbacks at the same column
      // count leave bindings alone.
      if (this.BindingGridSpan != newColumns)
      {
        this.BindingGridSpan = newColumns;
        // The setter is private and raises nothing itself, so bound views learn of the new span
        // only through this call.
        this.OnPropertyChanged("BindingGridSpan");
      }
    }
    //*******************************************************************************************
    //*** Initializer                                                                          ***
    //*******************************************************************************************
    public PageImages(MainPage mainPage, string guid)
    {
      // GUID and MainPage are set before the try, so the catch below and every command can use
      // them.
      this.GUID = guid;
      this.MainPage = mainPage;
      try
      {
        // commands
        this.CommandToggleCheckout = new Command(async (args) =>
        {
          try
          {
            ImageType image = args as ImageType;
            // Bought images are never toggled, so they stay marked. The new state comes from
            // the server reply, not from flipping the state locally.
            if (image != null && image.Checkout != CheckoutState.BOUGHT)
            {
              // The image's Index is sent as i. A successful reply gives this image's new state
              // and an active flag that becomes the download command's Execute gate.
              var response = await this.MainPage.DoRequest("MOB_TOGGLECHECKOUT", null, this.GUID, new JObject { { "i", image.Index } });
              if (response.Success)
              {
                image.Checkout = (CheckoutState)response.PropertyInt("checkout");
                this.ToolbarCommandDownloadImages.Execute = (response.PropertyInt("active") == 1);
              }
            }
          }
          catch (Exception e)
          {
            this.MainPage.ErrorOccured(e);
          }
        });

        this.CommandPreviewImage = new Command(async (args) =>
        {
          try
          {
            ImageType image = args as ImageType;
            // Null or non-image arguments are ignored.
            if (image != null)
              this.MainPage.OpenBrowserChecked(image.Preview);
          }
          catch (Exception e)
          {
            this.MainPage.ErrorOccured(e);
          }
        });

        // toolbar
        this.ToolbarCommandDownloadImages = new ToolbarCommand(this.MainPage, true, async () =>
        {
          try
          {
            // When Execute is false, no request is made and only an info alert is shown.
            if (this.ToolbarCommandDownloadImages.Execute)
            {
              // The currency is fixed to EUR. The reply carries the image count and the available
              // and needed values compared below.
              var response = await this.MainPage.DoRequest("MOB_GETCHECKOUT", null, this.GUID, new JObject { { "cur", "EUR" } });
              // A failed reply or a count of zero images ends the command silently.
              if (response.Success && response.PropertyInt("images") > 0)
              {
                // For example, available 3 and needed 5 opens the purchase flow with the order id
                // and the full reply, and no checkout is attempted.
                if (response.PropertyInt("available") < response.PropertyInt("needed"))
                {
                  this.MainPage.OpenPurchaseChecked(response.Property("orderid"), response.Response, "Downloadmenu");
                  return;
                }
                // The needed value is appended to the confirmation text, so the user sees it
                // before agreeing. Answering No ends the command with no further request.
                if (await this.DisplayAlert(ApplicationResource.MSG_INFO, ApplicationResource.DOWNLOAD_CONFIRMATION + " " + response.PropertyInt("needed").ToString(), ApplicationResource.YES, ApplicationResource.NO))
                {                  
                  // The reply variable is reused for the checkout call, which sends no extra
                  // parameters.
                  response = await this.MainPage.DoRequest("MOB_DOCHECKOUT", null, this.GUID);
                  if (response.Success)
                  {
                    // If Download accepted, process
                    this.MainPage.PopAsync();
                    // After a successful checkout, this page is popped and MainPage is told that
                    // the session list changed. A failed checkout leaves the page open.
                    this.MainPage.OnSessionListHasChanged();
                    return;
                  }
                }
              }
            }
            else
            {
              this.DisplayAlert(ApplicationResource.MSG_INFO, ApplicationResource.DOWNLOAD_NOT_POSSIBLE, ApplicationResource.OK);
            }
          }
          catch (Exception e)
          {
            this.MainPage.ErrorOccured(e);
          }
        });
        this.ToolbarCommandDownloadImages.Active = true;

        this.ToolbarCommandResetSelection = new ToolbarCommand(this.MainPage, true, async () =>
        {
          try
          {
            // The reset happens on the server first, and local states change only if it reports
            // success.
            var response = await this.MainPage.DoRequest("MOB_RESETCHECKOUT", null, this.GUID);
            if (response.Success)
            {
              // Disabling the download first matches the reset. Only images in the cart are cleared,
              // so bought images and other states stay as they are.
              this.ToolbarCommandDownloadImages.Execute = false;
              foreach(ImageGroup group in this.BindingImages)
              {
                foreach (ImageType image in group)
                {
                  if (image.Checkout == CheckoutState.CART)
                    image.Checkout = CheckoutState.NONE;
                }
              }
            }
          }
          catch (Exception e)
          {
            this.MainPage.ErrorOccured(e);
          }
        });
        this.ToolbarCommandResetSelection.Active = true;

        // Two columns apply until the first size callback. The value is set before
        // InitializeComponent, so bindings created there read it.
        this.BindingGridSpan = 2;
        this.InitializeComponent();
        // The returned task is not awaited, so the page appears while groups are still arriving,
        // each showing up as it is added.
        this.loadImages();
      }
      catch(Exception e)
      {
        // Failures while building the commands or the XAML land here, and the page may then be
        // left partly set up.
        this.MainPage.ErrorOccured(e);
      }
    }
    //*******************************************************************************************
    //*** Commands                                                                             ***
    //*******************************************************************************************
    public ToolbarCommand ToolbarCommandDownloadImages { get; }
    public ToolbarCommand ToolbarCommandResetSelection { get; }
    public ICommand CommandToggleCheckout { get; }
    public ICommand CommandPreviewImage { get; }
    //*******************************************************************************************
    //*** Load image groups and images                                                         ***
    //*******************************************************************************************
    private async Task loadImages()
    {
      try
      {
        var response = await this.MainPage.DoRequest("MOB_GETGROUPCOUNT", null, this.GUID);
        // Stays false if the group count request fails, so the download gate ends up closed.
        bool checkoutActive = false;
        if (response.Success)
        {
          int count = response.PropertyInt("count");
          // count is the number of groups, so indices 0 through count - 1 are requested. A group
          // whose info request fails is skipped, so its index leaves a gap in BindingImages.
          for (int groupIndex = 0; groupIndex < count; groupIndex++)
          {
            ImageGroup group = new ImageGroup(groupIndex);

            response = await this.MainPage.DoRequest("MOB_GETGROUPINFO", null, this.GUID, new JObject { { "group", groupIndex } });
            if (response.Success)
            {
              // The reply's images array is converted to ResponseTypeImage objects in one step.
              foreach (ResponseTypeImage image in response.Response["images"].ToObject<List<ResponseTypeImage>>())
              {
                // Any image the server reports as in the cart turns the download command on after
                // loading. No selected image leaves it off.
                checkoutActive |= image.ch == CheckoutState.CART; // in progress condition
                // The lowest bit of md becomes a bool, and width and height are joined as text.
                // For example, wd 1920 and ht 1080 give 1920x1080.
                group.Add(new ImageType(this, groupIndex, image.id, image.ch, (image.md & 1) > 0, image.gr, image.wd.ToString() + "x" + image.ht.ToString(), image.hth));
              }
              // Groups are added one at a time, so the bound grid grows while loading continues.
              this.BindingImages.Add(group);
            }
          }
        }
        // Written once, after every group has been processed, so the gate reflects the cart state
        // of all loaded images.
        this.ToolbarCommandDownloadImages.Execute = checkoutActive;
      }
      catch (Exception e)
      {
        this.MainPage.ErrorOccured(e);
      }
    }
  }
}
