/*
 * Holds the image types under one integer key for grouped display, and the shown name counts from
 * one, so key 0 appears as the localized group word followed by 1.
 */
namespace GarraLin
{
    public class ImageGroup : System.Collections.ObjectModel.ObservableCollection<ImageType>
    {
        public string Group { get; }

        public string GroupName { get; }
        public ImageGroup(int key)
        {
            this.Group = key.ToString();
            this.GroupName = res.ApplicationResource.IMAGE_GROUP + " " + (key+1).ToString();
        }
    }


}
