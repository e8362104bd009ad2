/*
 * Header view that gets the client from the app's main page, which must be a MainPage, and turns
 * both header labels white for coloured title bars.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace GarraLin
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TitleView : ContentView
	{
        public TitleView ()
		{
			InitializeComponent();

            MainPage mainPage = (MainPage)Application.Current.MainPage;
            IClient client = mainPage.Client;

            if (client.COLOREDTitleBar) {
				LabelHeader.TextColor = Color.White;
				LabelHeaderSub.TextColor = Color.White;
			}
		}
    }
}
