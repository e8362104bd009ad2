/*
 * A contract the platform head fulfils for the shared code: three version and source strings, two
 * feature flags, and calls for purchases and for the file data that gets uploaded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common;

namespace GarraLin
{
    /// <summary>
    /// The platform head (MainActivity on Android) that the shared app runs in.
    /// </summary>
    public interface IClient
    {
        string VERSION { get; }
        string REVISION { get; }
        string SOURCE { get; }

        bool FEATUREDataCarrier { get; }
        bool COLOREDTitleBar { get; }

        Task<(bool success, bool processing, string error)> OpenPurchase(string orderID, JObject storeItems);
        Task<List<string>> ConsumeOpenPurchases();
        Task<List<RequestTypeSessionFile>> GetFilesToUpload(FileItemType type);
        Task<RequestTypeSessionFile> GetDataCarrierToUpload();
        Task<byte[]> UploadFile(string guid, string fileCode, long cursor, int chunkSize);
        /// <summary>
        /// This is the one synchronous member besides the properties; besides the bytes, it hands
        /// back an extra int through mode.
        /// </summary>
        byte[] UploadDrive(string guid, string fileCode, long cursor, int chunkSize, out int mode);
    }
}
