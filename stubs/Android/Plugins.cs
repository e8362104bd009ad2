// Stand-ins for the plugins CurrentActivity, FilePicker and InAppBilling (Play billing): no store and
// no file chooser here. The file picker returns the files that a caller queued as the user's choice;
// the store is unpaid: it sells nothing and lists no purchase unless a test's own call puts one in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.CurrentActivity
{
	public class CrossCurrentActivity
	{
		public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

		public void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
		{
		}

		public void Init(global::Android.App.Application application)
		{
		}
	}
}

namespace Plugin.FilePicker
{
	public class FileData
	{
		public byte[] DataArray { get; set; }
		public string FileName { get; set; }
		public string FilePath { get; set; }
	}

	public class CrossFilePicker
	{
		private static readonly ConcurrentQueue<string> choices = new ConcurrentQueue<string>();

		public static CrossFilePicker Current { get; } = new CrossFilePicker();

		/// <summary>
		/// The file the user will choose at the next PickFile.
		/// </summary>
		public static void QueueChoice(string path)
		{
			choices.Enqueue(path);
		}

		/// <summary>
		/// Null when the user cancels (nothing queued).
		/// </summary>
		public async Task<FileData> PickFile()
		{
			if (!choices.TryDequeue(out string path)) return null;
			return new FileData { DataArray = await File.ReadAllBytesAsync(path), FileName = Path.GetFileName(path), FilePath = path };
		}
	}
}

namespace Plugin.InAppBilling.Abstractions
{
	public enum ItemType
	{
		InAppPurchase
	}

	public enum ConsumptionState
	{
		NoYetConsumed,
		Consumed
	}

	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public string ProductId { get; set; }
		public string PurchaseToken { get; set; }
		public ConsumptionState ConsumptionState { get; set; }

		public override string ToString()
		{
			return Id + " " + ProductId + " " + ConsumptionState;
		}
	}

	public interface IInAppBillingVerifyPurchase
	{
		Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null);
	}
}

namespace Plugin.InAppBilling
{
	public class CrossInAppBilling
	{
		private static readonly List<InAppBillingPurchase> store = new List<InAppBillingPurchase>();

		public static CrossInAppBilling Current { get; } = new CrossInAppBilling();

		/// <summary>
		/// False: the store cannot be reached.
		/// </summary>
		public static bool Reachable { get; set; } = true;

		/// <summary>
		/// For a test's own call only: the store then holds this paid purchase.
		/// </summary>
		public static void PutPurchase(InAppBillingPurchase purchase)
		{
			lock (store) store.Add(purchase);
		}

		public Task<bool> ConnectAsync(ItemType itemType)
		{
			return Task.FromResult(Reachable);
		}

		/// <summary>
		/// Unpaid: null, unless the store holds a purchase of that product.
		/// </summary>
		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload, IInAppBillingVerifyPurchase verifyPurchase)
		{
			lock (store) return Task.FromResult(store.FirstOrDefault(p => p.ProductId == productId));
		}

		/// <summary>
		/// The purchases held, each passed through the verifier; only those it verifies are returned.
		/// </summary>
		public async Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, IInAppBillingVerifyPurchase verifyPurchase)
		{
			List<InAppBillingPurchase> held;
			lock (store) held = store.ToList();
			List<InAppBillingPurchase> verified = new List<InAppBillingPurchase>();
			foreach (InAppBillingPurchase purchase in held)
			{
				string signedData = "{\"orderId\":\"" + purchase.Id + "\",\"productId\":\"" + purchase.ProductId + "\",\"purchaseToken\":\"" + purchase.PurchaseToken + "\"}";
				if (await verifyPurchase.VerifyPurchase(signedData, "", purchase.ProductId, purchase.Id)) verified.Add(purchase);
			}
			return verified;
		}

		/// <summary>
		/// A consumed purchase leaves the store.
		/// </summary>
		public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken)
		{
			lock (store)
			{
				InAppBillingPurchase purchase = store.FirstOrDefault(p => p.ProductId == productId && p.PurchaseToken == purchaseToken);
				store.Remove(purchase);
				if (purchase != null) purchase.ConsumptionState = ConsumptionState.Consumed;
				return Task.FromResult(purchase);
			}
		}
	}

	public static class InAppBillingImplementation
	{
		public static void HandleActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent data)
		{
		}
	}
}
