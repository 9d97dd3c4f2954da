using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using LANLAVIO.MobileStorage;

using Plugin.CrossPlatformTintedImage.Abstractions;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static GeoInstallerX.ClassSharedCode;


namespace GeoInstallerX
{
    public partial class PageInstall : ContentPage, IPageLocationListener
    {
        /// <summary>
        /// Values matching the English translations used by the Geo app
        /// </summary>
        private static readonly List<string> DefaultValues = new List<string>
        {
            "---",
            TranslatedText.genericEntryNotApplicable
        };

        /// <summary>
        /// Dropdown menu items
        /// </summary>
        private static readonly string[] InstallTypes = new string[]
        {
            TranslatedText.labelInstallTypeNew,
            TranslatedText.labelInstallTypeLS,
        };

        /// <summary>
        /// Bool value to determine whether this page was loaded from manual input. Used in map
        /// </summary>
        public static bool isFromManualInput = true;

        /// <summary>
        /// Previously scanned position data, used to generate new QR code
        /// </summary>
        public static double[] gpsDataLatLong = new double[2];

        /// <summary>
        /// Enumerated value representing each installation details row
        /// </summary>
        private enum DetailsItemId
        {
            /// <summary>
            /// Values are implicit and follow declaration order, so inserting or reordering a
            /// member shifts every later value.
            /// </summary>
            InstallType,
            SmsNumber,
            GpsData,
            Address,
            SiteId,
            ZoneDma,
            SiteNotes,
            PumpingStation,
            PipeMaterial,
            PipeDiameter,
            ChamberType,
            ChamberLength,
            ChamberWidth,
            ChamberDepth,
            Mprn,
            MeterSerialNumber,
            BillableDials,
            Photos,
        }

        public enum LatitudeLongitudeReferences
        {
            /// <summary>
            /// Set explicitly to 0 and 1 so they stay fixed if members are reordered or added.
            /// </summary>
            Latitude = 0,
            Longitude = 1,
        }

        /// <summary>
        /// Validates that permissions are granted, any missing permissions are requested, then location determined
        /// </summary>
        private async Task DetermineLocationAsync()
        {
            // No point in trying if we are already running
            if (PageTabs.isAcquiringPosition) return;

            // Only the LocationEnabled flag of the result decides whether a position is acquired.
            PermissionState initialPermsState = await ValidatePermissionsAsync(false, true, false, false);
            // Note that position-permission is required and data may be invalid if this isn't enabled
            if (!initialPermsState.HasFlag(PermissionState.LocationEnabled))
            {
                // The acquiring lock is never set on this path, so a later call can retry.
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleLocation,
                    TranslatedText.loginDialogErrorPermissionsRequired);
            }
            else
            {
                // A fresh source is needed for each attempt because a completed source cannot
                // complete again. The cancel callback reads this field when invoked, so it always
                // targets the latest attempt.
                _tcs = new TaskCompletionSource<Position>();

                // The loading dialog's cancel action cancels the pending position task.
                Dialogs.LoadingDialogShow(
                    TranslatedText.genericTitleLocation,
                    TranslatedText.dialogLoadingLocation,
                    () =>
                 {
                     // Cancelling this dialog invokes the task cancel
                     _tcs.TrySetCanceled();
                     Dialogs.DismissLoadingDialog();
                 }
                );

                // Locked plugin from being called more than once - unlocked via cancel dialogue
                PageTabs.isAcquiringPosition = true;

                Position currentLocation;
                // Awaiting a cancelled source throws TaskCanceledException. This is the only exit
                // taken on user cancel, and the lock is released there.
                try
                {
                    // Task will terminate when position determined or user explicitly cancels via the dialog
                    currentLocation = await _tcs.Task;
                }
                catch (TaskCanceledException ex)
                {
                    Console.WriteLine($"Acquiring location - {ex.Message}");
                    // Unlock plugin for being called again on next screen
                    PageTabs.isAcquiringPosition = false;
                    // The loading dialog was already dismissed by the cancel callback.
                    return;
                }

                // To enable usage of map even when no deployed internet with unusable cellular connection
                if (IsConnectionWifiOrCellular())
                {
                    // When the map is not shown, the acquired position is used as it is.
                    object mapData = currentLocation;
                    // The loading dialog is closed while the map is up and reopened afterwards for
                    // the address lookup.
                    Dialogs.DismissLoadingDialog();
                    // Bypass if in China as API is NOT supported
                    if (!IsInChinaArea(currentLocation))
                    {
                        mapData = await DisplayMap(currentLocation);
                    }
                    // MAP: Position returned (user resolved position)
                    if (mapData is Position userResolvedPosition)
                    {
                        currentLocation = userResolvedPosition;
                    }
                    // MAP: Site is assigned (user selected site)
                    else if (mapData is SiteDetails userSelectedSiteDetails)
                    {
                        // The selected site is recorded only when a site, not a bare position,
                        // comes back from the map.
                        currentSiteDetails = userSelectedSiteDetails;
                        // update currentLocation to correctly show the data in install/metering page
                        currentLocation = new Position(userSelectedSiteDetails.SiteLatitude, userSelectedSiteDetails.SiteLongitude);
                    }
                    // MAP: User abort (i.e. no data returned from map
                    else
                    {
                        // These stay null because the assignments after this block copy
                        // currentLocation.
                        currentLocation = null;
                        currentPosition = null;
                        scannedPosition = null;
                    }
                    Dialogs.LoadingDialogShow(
                        TranslatedText.genericTitleLocation,
                        TranslatedText.dialogLoadingEstimatingAddress,
                        null
                    );
                }
                else
                {
                    Dialogs.LoadingDialogShow(
                        TranslatedText.genericTitleLocation,
                        TranslatedText.dialogLoadingEstimatingAddress,
                        null
                    );
                    // When offline, the acquired position is used without map confirmation.
                    Dialogs.InfoDialogShow(
                        this, TranslatedText.mapPageTitle,
                        TranslatedText.mapDialogWarningMapOffline
                    );
                }

                currentPosition = currentLocation;
                scannedPosition = currentPosition;

                // Null only when the map returned neither a position nor a site, so no address
                // lookup runs.
                if(currentLocation != null)
                {
                    // Determine address from coordinates
                    await DetermineAddress(currentLocation.Latitude, currentLocation.Longitude);
                }
                // Reached on every path except cancellation.
                Dialogs.DismissLoadingDialog();
                // Unlock plugin for being called again on next screen
                PageTabs.isAcquiringPosition = false;
            }
        }

        /// <summary>
        /// TrySetCanceled does nothing if the position already arrived, so a late cancel is
        /// harmless.
        /// </summary>
        private void OnCancelLocationDialogue()
        {
            // Just cancel it since DetermineLocation subscribes to cancellation to abort
            _tcs.TrySetCanceled();
            Dialogs.DismissLoadingDialog();
        }
    }
}
