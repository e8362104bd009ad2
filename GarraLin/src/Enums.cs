namespace GarraLin
{
    /// <summary>
    /// State of the requests to the server, shown by the cloud image of TitleView.
    /// </summary>
    public enum CloudState
    {
        ERROR,
        SYNCED,
        SYNCING
    }

    /// <summary>
    /// Bound properties of MainPage; the names are the property names.
    /// </summary>
    public enum PropertyChanged
    {
        CloudState,
        Header,
        HeaderSub
    }

    public enum MessageCenterMessage
    {
        error
    }

    /// <summary>
    /// Rows of the about page, in display order.
    /// </summary>
    public enum AboutItemType
    {
        Application,
        Company,
        Address,
        Boss,
        Support,
        Website,
        PP,
        ClientID,
        Version
    }
}
