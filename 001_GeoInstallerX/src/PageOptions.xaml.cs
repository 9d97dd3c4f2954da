/*
 * Shows and edits the app's stored preferences on an options page. The constructor fills the
 * prefix labels and switches from Helpers.Settings. OnAppearing refreshes the environment type and
 * last-sync labels, and OnDisappearing writes every switch state back. Each tap handler changes
 * one setting at once, by flipping a switch, by asking through an action sheet or entry dialog, or
 * by handing synchronisation and database clearing to ClassSharedCode and refreshing the labels
 * when that reports success.
 */
using System;

using GeoInstallerX.Services.Photo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageOptions : ContentPage
    {
        /// <summary>
        /// Passed on to ClassSharedCode.ClearDatabase; no other member here uses it.
        /// </summary>
        private readonly IPhotoRepository _photoRepository;

        public PageOptions(IPhotoRepository photoRepository)
        {
            // This must run first, since it creates the named XAML elements that the rest of the
            // constructor writes to.
            InitializeComponent();
            _photoRepository = photoRepository;

            // SET - the address prefix label
            if (string.IsNullOrWhiteSpace(Helpers.Settings.AddressPrefixSettings))
            {
                // A null, empty or whitespace-only prefix shows the translated no-prefix text in
                // square brackets instead of a blank label.
                AddressPrefixText.Text = "[" + TranslatedText.settingsOptionNoPrefix + "]";
            }
            else
            {
                // Only the label is shortened, with 10 as the limit passed to ShortenText; the
                // stored prefix stays as it is.
                AddressPrefixText.Text = ClassSharedCode.ShortenText(Helpers.Settings.AddressPrefixSettings, 10);
            }

            // SET - the site id prefix label
            if (string.IsNullOrWhiteSpace(Helpers.Settings.SiteIdPrefixSettings))
            {
                SiteIdPrefixText.Text = "[" + TranslatedText.settingsOptionNoPrefix + "]";
            }
            else
            {
                // Unlike the address prefix, the site id prefix is shown through TextClean with no
                // length limit passed.
                SiteIdPrefixText.Text = ClassSharedCode.TextClean(Helpers.Settings.SiteIdPrefixSettings);
            }

            // SET - switches
            SetAddressAutomaticallySwitch.IsToggled = Helpers.Settings.SetAddressAutomaticallySettings;
            // The handlers below detach and reattach themselves on these switches' Toggled events,
            // so assigning IsToggled here can raise them with the switch as sender, which only
            // stores the same value back.
            SiteIdGenerateSwitch.IsToggled = Helpers.Settings.SiteIdGenerateSettings;
            UploadByMobileDataSwitch.IsToggled = Helpers.Settings.UploadByMobileDataSettings;
            UploadOnSaveSwitch.IsToggled = Helpers.Settings.UploadOnSaveSettings;
        }

        protected override void OnAppearing()
        {
            // The labels are set on each appearance, so values changed while the page was hidden
            // show again when it returns.
            base.OnAppearing();

            // ENVIRONMENT TYPE
            switch (Helpers.Settings.EnvironmentType)
            {
                // Any value outside the four cases below shows three dashes.
                default:
                    EnvironmentTypeValue.Text = "---";
                    break;
                case Helpers.Settings.EnvironmentTypes.CLEAN:
                    EnvironmentTypeValue.Text = TranslatedText.EnvironmentTypeCleanWater;
                    break;
                case Helpers.Settings.EnvironmentTypes.SEWER:
                    EnvironmentTypeValue.Text = TranslatedText.EnvironmentTypeWasteWater;
                    break;
                case Helpers.Settings.EnvironmentTypes.ENERGY:
                    EnvironmentTypeValue.Text = TranslatedText.EnvironmentTypeGas;
                    break;
                case Helpers.Settings.EnvironmentTypes.OTHER:
                    EnvironmentTypeValue.Text = TranslatedText.genericLabelOther;
                    break;
            }

            // LAST SYNCHRONISE TIME
            SetLastSyncText();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // UPLOAD ON SAVE
            Helpers.Settings.UploadOnSaveSettings = UploadOnSaveSwitch.IsToggled;
            // Every switch state is saved as the page goes away, in addition to the saves made by
            // the tap handlers.
            Helpers.Settings.UploadByMobileDataSettings = UploadByMobileDataSwitch.IsToggled;
            Helpers.Settings.SetAddressAutomaticallySettings = SetAddressAutomaticallySwitch.IsToggled;
            Helpers.Settings.SiteIdGenerateSettings = SiteIdGenerateSwitch.IsToggled;
        }

        // OPTIONS
        async void EnvironmentType_Tapped(object sender, EventArgs args)
        {
            // a safety check to ensure that the right element is tapped
            if (!(sender is ViewCell))
            {
                // Ignores senders other than a ViewCell, so the sheet opens only from the cell.
                return;
            }

            // display dialog
            string[] answers = { TranslatedText.EnvironmentTypeCleanWater, TranslatedText.EnvironmentTypeWasteWater, TranslatedText.EnvironmentTypeGas, TranslatedText.genericLabelOther };
            // No destruction button is passed (null); the result is the text of the pressed
            // button.
            string response = await DisplayActionSheet(TranslatedText.EnvironmentTypeHeader, TranslatedText.genericButtonCancel, null, answers);

            // filter if dialog is not answered
            string choice = response;
            // Equals is called on the cancel label, not on choice, so a null result cannot throw;
            // cancel, null and empty all leave the setting unchanged.
            if (TranslatedText.genericButtonCancel.Equals(choice) || string.IsNullOrEmpty(choice))
            {
                return;
            }

            // save the selection
            Device.BeginInvokeOnMainThread(() =>
            {
                // selection of the textview
                EnvironmentTypeValue.Text = choice;

                // save this preference
                if (choice.Equals(TranslatedText.EnvironmentTypeCleanWater))
                {
                    // The stored type is found by comparing the chosen text with the same
                    // translated strings offered in the sheet; for example, picking the gas label
                    // stores ENERGY.
                    Helpers.Settings.EnvironmentType = Helpers.Settings.EnvironmentTypes.CLEAN;
                }
                else if (choice.Equals(TranslatedText.EnvironmentTypeWasteWater))
                {
                    Helpers.Settings.EnvironmentType = Helpers.Settings.EnvironmentTypes.SEWER;
                }
                else if (choice.Equals(TranslatedText.EnvironmentTypeGas))
                {
                    Helpers.Settings.EnvironmentType = Helpers.Settings.EnvironmentTypes.ENERGY;
                }
                else
                {
                    // Any other text, including the generic other label, stores OTHER.
                    Helpers.Settings.EnvironmentType = Helpers.Settings.EnvironmentTypes.OTHER;
                }
            });
        }

        void SiteIdGenerate_Tapped(object sender, EventArgs args)
        {
            // The handler detaches itself before flipping IsToggled, so the Toggled event raised
            // by that change does not re-enter it.
            SiteIdGenerateSwitch.Toggled -= SiteIdGenerate_Tapped;
            // A tap on the cell flips the switch here; when the sender is the switch, its own
            // toggle has already changed IsToggled, so only the save runs. For example, with the
            // switch off, a cell tap turns it on and stores true.
            if (sender is ViewCell)
            {
                SiteIdGenerateSwitch.IsToggled = !SiteIdGenerateSwitch.IsToggled;
            }
            Helpers.Settings.SiteIdGenerateSettings = SiteIdGenerateSwitch.IsToggled;
            // Reattaching restores the link for later toggles; the next three handlers repeat this
            // pattern, each for its own switch and setting.
            SiteIdGenerateSwitch.Toggled += SiteIdGenerate_Tapped;
        }

        void SetAddressAutomatically_Tapped(object sender, EventArgs args)
        {
            SetAddressAutomaticallySwitch.Toggled -= SetAddressAutomatically_Tapped;
            if (sender is ViewCell)
            {
                SetAddressAutomaticallySwitch.IsToggled = !SetAddressAutomaticallySwitch.IsToggled;
            }
            Helpers.Settings.SetAddressAutomaticallySettings = SetAddressAutomaticallySwitch.IsToggled;
            SetAddressAutomaticallySwitch.Toggled += SetAddressAutomatically_Tapped;
        }

        void UploadByMobileData_Tapped(object sender, EventArgs args)
        {
            UploadByMobileDataSwitch.Toggled -= UploadByMobileData_Tapped;
            if (sender is ViewCell)
            {
                UploadByMobileDataSwitch.IsToggled = !UploadByMobileDataSwitch.IsToggled;
            }
            Helpers.Settings.UploadByMobileDataSettings = UploadByMobileDataSwitch.IsToggled;
            UploadByMobileDataSwitch.Toggled += UploadByMobileData_Tapped;
        }

        void UploadOnSave_Tapped(object sender, EventArgs args)
        {
            UploadOnSaveSwitch.Toggled -= UploadOnSave_Tapped;
            if (sender is ViewCell)
            {
                UploadOnSaveSwitch.IsToggled = !UploadOnSaveSwitch.IsToggled;
            }
            Helpers.Settings.UploadOnSaveSettings = UploadOnSaveSwitch.IsToggled;
            UploadOnSaveSwitch.Toggled += UploadOnSave_Tapped;
        }

        async void LastSynchronise_Tapped(object sender, EventArgs args)
        {
            // The shared routine gets this page and reports whether synchronisation finished; the
            // label is refreshed only on true.
            bool didFinish = await ClassSharedCode.SynchroniseTheDatabase(this);

            // if synchronisation finished, update last synchronisation label
            if (didFinish)
            {
                // The label refresh is queued on the main thread because it updates a view.
                Device.BeginInvokeOnMainThread(SetLastSyncText);
            }
        }

        // SET - The last synchronisation time in the settings options
        void SetLastSyncText()
        {
            // TimeOfLastServerSync holds Unix seconds, and zero or less means never synchronised.
            // For example, 86400 is shown as one day after 1970-01-01, in UTC, because
            // FromUnixTimeSeconds gives a zero offset, formatted with DATE_FORMAT_DATE_TIME.
            if (Helpers.Settings.TimeOfLastServerSync > 0)
            {
                LastSynchroniseText.Text = DateTimeOffset.FromUnixTimeSeconds(Helpers.Settings.TimeOfLastServerSync).ToString(ClassSharedCode.DATE_FORMAT_DATE_TIME);
            }
            else // invalid state time, show that it is never synchronised
            {
                LastSynchroniseText.Text = TranslatedText.settingsSyncNever;
            }
        }

        // DATABASE
        async void ClearDatabase_Tapped(object s, EventArgs args)
        {
            // Clearing gets this page and the photo repository, and returns whether it succeeded.
            bool success = await ClassSharedCode.ClearDatabase(this, _photoRepository);

            // FINISH: check if still have active loggers and reset upload date
            if (success && LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers", false).Count == 0)
            {
                // The sync time is reset only when the clear succeeded and reading the
                // DatabaseLoggers table returns no SiteDetails rows; otherwise the earlier time
                // and label remain.
                Helpers.Settings.TimeOfLastServerSync = 0;
                LastSynchroniseText.Text = TranslatedText.settingsSyncNever;
            }
        }

        // INFORMATION
        void AddressPrefix_Tapped(object sender, EventArgs args)
        {
            // The dialog opens with the current prefix. Its callback updates the label and stores
            // the text exactly as entered, so whitespace-only input is saved while the label shows
            // the no-prefix text.
            Dialogs.ShowEntryDialog(TranslatedText.settingsFieldTitleAddressPrefix, Helpers.Settings.AddressPrefixSettings, (str) =>
            {
                AddressPrefixText.Text = string.IsNullOrWhiteSpace(str) ? TranslatedText.settingsOptionNoPrefix : ClassSharedCode.ShortenText(str, 10);
                Helpers.Settings.AddressPrefixSettings = str;
            }, false);
        }

        void SiteIdPrefix_Tapped(object sender, EventArgs args)
        {
            Dialogs.ShowEntryDialog(TranslatedText.settingsFieldTitleSiteIdPrefix, Helpers.Settings.SiteIdPrefixSettings, (str) =>
            {
                // Same flow as the address prefix, with TextClean used for the label and the site
                // id prefix setting for storage.
                SiteIdPrefixText.Text = string.IsNullOrWhiteSpace(str) ? TranslatedText.settingsOptionNoPrefix : ClassSharedCode.TextClean(str);
                Helpers.Settings.SiteIdPrefixSettings = str;
            }, false);
        }

        // USER
        void LogOut_Tapped(object sender, EventArgs args)
        {
            // log out
            App.LogOut();
        }

        // HELP
        void HelpSupport_Tapped(object sender, EventArgs args)
        {
            // launch the URI
            App.LaunchUriContent(this, "https://www.supplier.example/uploads/manuals/App Support/MAN-2002-0001-UsedByMobileApp.pdf");
        }

        void AppInformation_Tapped(object sender, EventArgs args)
        {
            // The page is pushed onto this page's navigation stack from the main thread; PushAsync
            // is not awaited.
            Device.BeginInvokeOnMainThread(() =>
            {
                // go to page
                Navigation.PushAsync(new PageAppInformation());
            });
        }

        /// <summary>
        /// The link is opened through App.LaunchUriContent, which receives this page along with the
        /// address.
        /// </summary>
        void PrivacyPolicy_Tapped(object sender, EventArgs args)
        {
            // launch the URI
            App.LaunchUriContent(this, "https://www.supplier.example/privacy-policy-mobile-apps/");
        }
    }
}
