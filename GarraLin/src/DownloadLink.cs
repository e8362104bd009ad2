/*
 * Builds, for one numbered download of a result identified by a guid, the server API address that
 * fetches it and a localized caption that ends in the same number.
 */
namespace GarraLin
{
    public class DownloadLink
    {
        private string guid;
        private int index;

        public DownloadLink(string guid, int index)
        {
            this.guid = guid;
            this.index = index;
        }

        public string Link
        {
            get
            {
                return MainPage.SERVERURL + "Api.ashx?cmd=MOB_GETDOWNLOAD&guid=" + guid + "&i=" + index.ToString();
            }
        }
        public string Label
        {
            get
            {
                return res.ApplicationResource.DOWNLOAD + " "+index.ToString();
            }
        }
    }
}
