using System;
using GeoInstallerX.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
    /// <summary>
    /// Server settings: the server URL, the install account name(s) (a comma-separated list, the
    /// last one is used) and the storage account. They are kept in Application.Properties under
    /// Credentials.KEYS, where the login page reads them again when it reappears.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageConfigureServer : ContentPage
    {
        public PageConfigureServer()
        {
            InitializeComponent();

            FieldServerUrl.Text = Settings.GetSettingFromKey(Credentials.KEYS[Credentials.KEY_IDX_SERVER_URL], string.Empty);
            FieldInstallAccount.Text = Settings.GetSettingFromKey(Credentials.KEYS[Credentials.KEY_IDX_INSTALL_ACC], string.Empty);
            FieldStorageAccount.Text = Settings.GetSettingFromKey(Credentials.KEYS[Credentials.KEY_IDX_STORAGE_ACC], string.Empty);
        }

        /// <summary>
        /// The URL and the install account are required; a blank one shows its warning and nothing
        /// is saved. The storage account may stay blank.
        /// </summary>
        async void ToolbarSave_Clicked(object sender, EventArgs args)
        {
            var serverUrl = FieldServerUrl.Text?.Trim() ?? string.Empty;
            var installAccount = FieldInstallAccount.Text?.Trim() ?? string.Empty;
            var storageAccount = FieldStorageAccount.Text?.Trim() ?? string.Empty;

            LabelWarningBlankUrl.IsVisible = string.IsNullOrEmpty(serverUrl);
            LabelWarningBlankIan.IsVisible = string.IsNullOrEmpty(installAccount);
            if (LabelWarningBlankUrl.IsVisible || LabelWarningBlankIan.IsVisible)
            {
                return;
            }

            Settings.AddOrUpdateSettingForKey(Credentials.KEYS[Credentials.KEY_IDX_SERVER_URL], serverUrl);
            Settings.AddOrUpdateSettingForKey(Credentials.KEYS[Credentials.KEY_IDX_INSTALL_ACC], installAccount);
            Settings.AddOrUpdateSettingForKey(Credentials.KEYS[Credentials.KEY_IDX_STORAGE_ACC], storageAccount);
            await Application.Current.SavePropertiesAsync();
            await Navigation.PopAsync();
        }
    }
}
