/*
 * Builds the main page around the injected client, then immediately pushes a sessions page onto
 * it; any exception thrown while starting that push goes to the main page's error handler instead
 * of escaping.
 */
using System;
using Xamarin.Forms;

namespace GarraLin
{
    public partial class App : Application
    {
        public App(IClient client)
        {
            InitializeComponent();
            MainPage = new MainPage(client);
            // The push treats MainPage as a NavigationPage, so it must come after MainPage is
            // assigned.
            try
            {
                (MainPage as NavigationPage).PushAsync(new PageSessions(MainPage as MainPage));
            }
            catch (Exception e)
            {
                (MainPage as MainPage).ErrorOccured(e);
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
