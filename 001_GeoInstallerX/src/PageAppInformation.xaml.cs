/*
 * Shows device details and the app's permission status, re-checking permissions each time the page
 * appears and marking camera, location and media as green with a tick or red with a cross.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GeoInstallerX;
using Xamarin.Essentials;

namespace GeoInstallerX
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageAppInformation : ContentPage
    {
        /// <summary>
        /// Granted always pairs with TickPath and Denied with CrossPath.
        /// </summary>
        private static readonly Color Granted = Color.FromHex("#27ae60");
        private static readonly Color Denied = Color.FromHex("#c0392b");

        private static readonly string TickPath = ClassSharedCode.GetIconPath("TickIcon");
        private static readonly string CrossPath = ClassSharedCode.GetIconPath("CrossIcon");

        public PageAppInformation()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // These labels are filled before the await, so they do not wait on the permission
            // check.
            LabelDeviceTypeValue.Text = LibraryErrorLog.DeviceInfo;
            LabelDeviceSerialNumberValue.Text = Credentials.deviceId;

            // Ensure permissions are up to date as user may navigate away and back
            var state = await ClassSharedCode.ValidatePermissionsAsync(true, true, true, true);

            var camera   = state.HasFlag(PermissionState.CameraEnabled);
            var location = state.HasFlag(PermissionState.LocationEnabled);
            // HasFlag with a combined mask is true only when both storage and photos are set, so
            // storage alone still shows media as denied.
            var media    = state.HasFlag(PermissionState.StorageEnabled | PermissionState.PhotosEnabled);

            PermissionCamera.TintColor      = camera ? Granted : Denied;
            PermissionCameraAccess.Source   = camera ? TickPath : CrossPath;
            PermissionLocation.TintColor    = location ? Granted : Denied;
            PermissionLocationAccess.Source = location ? TickPath :  CrossPath;
            PermissionMedia.TintColor       = media ? Granted: Denied;
            PermissionMediaAccess.Source    = media ? TickPath : CrossPath;
        }
    }
}
