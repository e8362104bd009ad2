/*
 * Verifies an in-app billing purchase by sending the store's signed data and signature, both
 * Base64-encoded, to the server as an IPN_PLAYSTORE request through MainPage, and returns true
 * only when that request succeeds.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Plugin.InAppBilling.Abstractions;
using VGRecoveryServer.Common;

namespace GarraLin.Droid
{
  internal class IPNSender : IInAppBillingVerifyPurchase
  {
    MainPage main;

    //CONSTRUCTOR----
    public IPNSender(MainPage mainPage)
    {
      main = mainPage;
    }

    //PUBLIC METHODS----
    public async Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null)
    {
      try
      {
        main.SendLog("Android VerifyPurchase " + transactionId + ": server verification started");
        var dataBase64 = VGRSCommonUtils.ToBase64(signedData);
        var sigBase64 = VGRSCommonUtils.ToBase64(signature);
        var ret = await main.DoRequest("IPN_PLAYSTORE", main.ClientID, null, new JObject() { { "data", dataBase64 }, { "signature", sigBase64 } }, null);
        if (ret.Success)
        {
          main.SendLog("Android VerifyPurchase " + transactionId + ": server successfully verified");
          return true;
        }
        else
        {
          main.SendLog("Android VerifyPurchase " + transactionId + ": server did not verify");
          return false;
        }
      }
      catch (Exception ex)
      {
        // Any exception is handed to MainPage and turned into false, so a failing request looks
        // the same as a purchase the server rejected.
        main.ErrorOccured(ex);
        return false;
      }
    }
  }
}
