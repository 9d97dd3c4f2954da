/*
 * Picks the first page at startup: the login page when the stored token expiry is missing or
 * already past, or while Credentials.NeedLoginAtStartup is set; otherwise the main page.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageStartup : ContentPage
    {
        public PageStartup()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (await Credentials.NeedStartupLoginAsync())
            {
                await App.GoToLoginPage();
            }
            else
            {
                await App.GoToMainPage();
            }
        }
    }
}
