/*
 * Gets a position for the logger being set up, lets the user adjust it on a map when a network is
 * available, then stores the coordinates and, if the setting is on, a looked-up address on the
 * page's logger record. It also fills the summary tile from an earlier site's details.
 * SetLocationAsync guards against overlapping runs with the shared PageTabs.isAcquiringPosition
 * flag and clears it on every exit path. It waits on _locationTaskCompletionSource, which
 * CancelLocationAcquisition cancels when the user cancels the loading dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

using GeoInstallerX.Helpers;

using System.Threading.Tasks;
using Xamarin.Essentials;
using Plugin.Geolocator.Abstractions;

namespace GeoInstallerX
{
    public partial class PageLoggerSwap : ContentPage, IPageLocationListener
    {
        /// <summary>
        /// Cancel callback for the loading dialog; TrySetCanceled returns false instead of throwing
        /// if the source has already completed.
        /// </summary>
        private void CancelLocationAcquisition()
        {
            _locationTaskCompletionSource.TrySetCanceled();
            Dialogs.DismissLoadingDialog();
        }



        async Task SetLocationAsync()
        {
            // A run is already in progress, so return without touching the flag, which still
            // belongs to that run.
            if (PageTabs.isAcquiringPosition)
            {
                return;
            }
            // Set before the permission check is awaited, so a second call made meanwhile
            // returns above.
            PageTabs.isAcquiringPosition = true;

            var status = await ClassSharedCode.ValidatePermissionsAsync(false, true, false, false);
            // The flag is cleared before returning so that a later tap can try again once
            // permission is granted.
            if (!status.HasFlag(PermissionState.LocationEnabled))
            {
                PageTabs.isAcquiringPosition = false;
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleLocation, TranslatedText.loginDialogErrorPermissionsRequired);
                return;
            }

            // A fresh source for each attempt, so a source cancelled in an earlier attempt cannot
            // end this wait.
            _locationTaskCompletionSource = new TaskCompletionSource<Position>();

            Dialogs.LoadingDialogShow(TranslatedText.genericTitleLocation, TranslatedText.dialogLoadingLocation, CancelLocationAcquisition);

            Position position = null;
            try
            {
                // Awaiting a cancelled source throws TaskCanceledException, which is how a cancel
                // from the dialog ends the run here.
                position = await _locationTaskCompletionSource.Task;
            }
            catch (TaskCanceledException ex)
            {
                Console.WriteLine("Acquiring location - " + ex.Message);
                PageTabs.isAcquiringPosition = false;
                return;
            }

            if (ClassSharedCode.IsConnectionWifiOrCellular())
            {
                if (!ClassSharedCode.IsInChinaArea(position))
                {
                    // The map's result replaces the position and may be null.
                    position = (Position)await ClassSharedCode.DisplayMap(this, position);
                }
                LoadingDialogShow(TranslatedText.genericTitleLocation, TranslatedText.dialogLoadingEstimatingAddress);
            }
            else
            {
                LoadingDialogShow(TranslatedText.genericTitleLocation, TranslatedText.dialogLoadingEstimatingAddress);
                InfoDialogShow(TranslatedText.mapPageTitle, TranslatedText.mapDialogWarningMapOffline);
            }

            // A null position ends the attempt without changing the logger's coordinates.
            if (position == null)
            {
                DismissLoadingDialog();
                PageTabs.isAcquiringPosition = false;
                return;
            }

            // The converted values are the ones shared with the view model and shown in TextGps.
            _newLoggerInfo.Latitude = ClassSharedCode.FloatToUniversalDouble(position.Latitude);
            _newLoggerInfo.Longitude = ClassSharedCode.FloatToUniversalDouble(position.Longitude);
            viewModel.SetSiteCoordinates(_newLoggerInfo.Latitude, _newLoggerInfo.Longitude);

            TextGps = string.Format("{0}, {1}", _newLoggerInfo.Latitude, _newLoggerInfo.Longitude);
            if (Settings.SetAddressAutomaticallySettings) //Set address automatically settings is on
            {
                var result = ClassSharedCode.GetAddressInfo(position);
                var address = result.Item1;

                if (string.IsNullOrWhiteSpace(address))
                {
                    InfoDialogShow(TranslatedText.genericTitleWarning, TranslatedText.dialogErrorAddressInternetFail);
                }
                else
                {
                    // An address beginning with "::" is only shown as a message with the marker
                    // removed, and is not stored. For example, "::abc" is shown as "abc".
                    if (address.StartsWith("::"))
                    {
                        InfoDialogShow(TranslatedText.genericTitleSiteAddress, address.Replace("::", string.Empty));
                    }
                    else if (_newLoggerInfo.Address != address)
                    {
                        // The loading dialog is closed before the yes/no prompt. TextAddress
                        // changes only through SetAddress, while _newLoggerInfo.Address is
                        // assigned after the prompt whatever the answer.
                        DismissLoadingDialog();

                        void SetAddress()
                        {
                            TextAddress = address;
                        }
                        await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleSiteAddress, TranslatedText.dialogWarningOverwriteAddress, SetAddress);

                        _newLoggerInfo.Address = address;
                    }
                    else
                    {
                        TextAddress = address;
                        _newLoggerInfo.Address = address;
                    }


                }
            }

            DismissLoadingDialog();
            PageTabs.isAcquiringPosition = false;
        }

        void GetTileSummaryInfo(string text)
        {
            // Shows 0 when there is no photo manager.
            TextPhotos = _photoManager?.Photos.Count ?? 0;
            // Null or default text marks a new logger, so a blank SiteDetails is created and the
            // summary grid is hidden.
            if (ClassSharedCode.IsStringNullOrDefault(text)) //This is a new logger, create a new SiteDetails file to hold the site details information
            {
                _oldSiteSummary = new SiteDetails();
                viewModel.SiteId = 0;
                GridOfSummary.IsVisible = false;
            }
            else
            {
                viewModel.OldSms = _oldSiteSummary.SmsNumber;
                viewModel.SiteAddress = Address.Text = _oldSiteSummary.SiteAddress;
                viewModel.SiteName = SiteId.Text = _oldSiteSummary.SiteId;

                viewModel.LastCallIn = _oldSiteSummary.LastCallIn;
                if (string.IsNullOrWhiteSpace(_oldSiteSummary.LastCallIn))
                {
                    LastCallIn.Text = TranslatedText.settingsSyncNever;
                }
                else
                {
                // DateTime.Parse uses the current culture and throws FormatException for text it
                // cannot parse.
                DateTime lastDate = DateTime.Parse(_oldSiteSummary.LastCallIn);
                LastCallIn.Text = lastDate.ToString(ClassSharedCode.DATE_FORMAT_DATE_TIME_WITH_SECS);

                }                
                GridOfSummary.IsVisible = true;
            }

            // Whitespace-only text is shown as the "---" placeholder in the subheader.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = "---";
            }

            _viewModelOldNumber.SubHeader = text;
        }
    }
}
