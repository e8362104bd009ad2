/*
 * Fills a list of about entries and handles taps on them. The constructor sets MainPage first,
 * adds nine items to the observable collection, then calls InitializeComponent. Taps on support,
 * website or PP entries hand off to MainPage, and exceptions go to MainPage.ErrorOccured.
 */
using System;
using Xamarin.Forms;

namespace GarraLin
{
    public partial class PageAbout : ContentPage
    {
        public PageAbout(MainPage mainPage)
        {
            // Assigned before the try block so the catch can report through MainPage.
            MainPage = mainPage;

            try
            {
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Application));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Company));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Address));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Boss));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Support));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Website));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.PP));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.ClientID));
                BindingAboutItems.Add(new AboutItem(this, AboutItemType.Version));

                // Runs only after all nine items are added, so the collection is full when the
                // component initializes.
                InitializeComponent();
            }
            catch (Exception err)
            { MainPage.ErrorOccured(err); }
        }

        public MainPage MainPage { get; }

        private async void ListViewAboutItems_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Null when nothing is selected or the selection is not an AboutItem, and then the
                // tap does nothing.
                AboutItem aboutItem = (sender as ListView).SelectedItem as AboutItem;
                if (aboutItem != null)
                {
                    // Other item types fall through the switch and are ignored.
                    switch (aboutItem.Type)
                    {
                        case AboutItemType.Support:
                            MainPage.OpenSupporteMailChecked();
                            break;
                        case AboutItemType.Website:
                        case AboutItemType.PP:
                            // The item's Text is passed as the address to open.
                            MainPage.OpenBrowserChecked(aboutItem.Text);
                            break;
                    }
                }
            }
            catch (Exception err)
            { MainPage.ErrorOccured(err); }
        }

        /// <summary>
        /// Initialized at declaration, so it exists before the constructor's Add calls run.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<AboutItem> BindingAboutItems { get; } = new System.Collections.ObjectModel.ObservableCollection<AboutItem>();
    }
}
