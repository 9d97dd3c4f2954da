/*
 * Turns a scanned barcode or a typed SMS number into a filled-in logger record and keeps the
 * page's bound fields in step with that record. A scan enters at HandleScanResult, which sorts the
 * label into an SMS or serial case and checks the number through IsBarcodeContentValidSmsOrSerial.
 * GetLoggerDetailsFromDatabaseAndAssign then merges any saved record, the current site details,
 * the GPS position and the settings into the shared currentLoggerInfo. The Set...Text methods
 * clean their input, write the record only while isFromManualInput is true, and post the display
 * value to the bound property on the main thread. Site notes carry chamber or gas meter details:
 * the Update... methods pack them into the notes and the Set...FromSiteNotes methods unpack them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Http;
using GeoInstallerX.Services.Photo;
using LANLAVIO.DataCore.Resources;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using ZXing;

namespace GeoInstallerX
{
    public partial class PageInstall : ContentPage, IPageLocationListener
    {
        /// <summary>
        /// Stores the GPS coordinates and, when enabled, looks up the street address.
        /// </summary>
        /// <param name="latitude">GPS coordinate latitude.</param>
        /// <param name="longitude">GPS coordinate longitude.</param>
        private async Task DetermineAddress(double latitude, double longitude)
        {
            // The record may not exist yet when a position arrives, so one is created here;
            // without it the coordinate writes below would throw.
            if (currentLoggerInfo == null)
            {
                currentLoggerInfo = new LoggerInfo();
            }

            // gpsDataLatLong holds [latitude, longitude]. GetLoggerDetailsFromDatabaseAndAssign
            // later copies these two slots into the record, so they must be kept current even
            // though the record is also written here.
            gpsDataLatLong[0] = latitude;
            gpsDataLatLong[1] = longitude;
            // In manual mode SetGpsText also copies the array into the record before posting the
            // text to the label on the main thread.
            SetGpsText($@"{gpsDataLatLong[0]}, {gpsDataLatLong[1]}");

            // These run after SetGpsText, so the converted values from FloatToUniversalDouble
            // replace whatever SetGpsText wrote to the record.
            currentLoggerInfo.Latitude = ClassSharedCode.FloatToUniversalDouble(gpsDataLatLong[0]);
            currentLoggerInfo.Longitude = ClassSharedCode.FloatToUniversalDouble(gpsDataLatLong[1]);

            #region Perform Auto-Insert of Street Address based on GPS [Coordinates]
            // With the setting off, the address is left exactly as it is and only the coordinates
            // change.
            if (Settings.SetAddressAutomaticallySettings)
            {
                // Only the first element of the returned tuple is used. The address has three
                // outcomes: blank means the lookup failed, a "::" prefix marks a message to show,
                // and anything else is taken as a real street address.
                var (address, _) = ClassSharedCode.GetAddressInfo(new Position(latitude, longitude));

                if (string.IsNullOrWhiteSpace(address))
                {
                    // A blank or whitespace result is reported with the internet-failure warning,
                    // and the record's address is not touched.
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleWarning, TranslatedText.dialogErrorAddressInternetFail);
                }
                else if (address.StartsWith("::"))
                {
                    // Replace removes every "::" in the text, not only the prefix. For example
                    // "::Nothing found" is shown as "Nothing found" under the site-address title.
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleSiteAddress, address.Replace("::", ""));
                }
                else
                {
                    // When the record already holds a different, non-default address, the user is
                    // asked before it is replaced. In that branch the label is not set here. It is
                    // set directly only when the record has no address or the same one.
                    if (!ClassSharedCode.IsStringNullOrDefault(currentLoggerInfo.Address) &&
                         currentLoggerInfo.Address != address)
                    {
                        // Answering no keeps the address the record holds.
                        if (!await OverrideAddress(address)) return;
                    }
                    else
                    {
                        // SetAddressText also writes the record when isFromManualInput is true,
                        // and it completes waitForResponse.
                        SetAddressText(address);
                    }

                    // Only a found address is stored; a failed lookup or a message keeps the
                    // address the record holds.
                    currentLoggerInfo.Address = address;
                }
            }
            #endregion
        }

        /// <summary>
        /// Processes a scanned barcode and loads the matching logger details.
        /// </summary>
        /// <param name="result">Scanned result ZXing.Result to see if valid.</param>
        private async void HandleScanResult(Result result)
        {
            // The scanner page is popped on the main thread without waiting, so the processing
            // below carries on while the navigation happens.
            Device.BeginInvokeOnMainThread(async () => await Navigation.PopAsync());

            // A result is used only when scanResultAcquired was set and the text is not blank.
            // Anything else drops to the else branch and returns the page to manual input.
            if (scanResultAcquired && result != null && !string.IsNullOrWhiteSpace(result.Text))
            {
                // The parsing and database work runs on a thread-pool thread and is awaited. The
                // setters it reaches post their own UI changes through
                // Device.BeginInvokeOnMainThread.
                await Task.Run(async () =>
                {
                    // The raw scanned text is logged before any parsing, so rejected labels are
                    // recorded too.
                    LibraryErrorLog.LogEvent("InstallScanResult", new KeyValuePair<string, string>("Result", result.Text));

                    // With this flag false, setters such as SetAddressText, SetSiteIdText and
                    // SetSiteNotesText update only the display and leave the record to this scan
                    // flow.
                    isFromManualInput = false;
                    ResetListItemValues();

                    Dialogs.LoadingDialogShow(TranslatedText.genericTitleScan, TranslatedText.dialogLoadingProcessingScan);

                    // barcodeContents stays null when the text has no comma and is longer than 10
                    // characters, and that case falls into the failure branch below.
                    string[] barcodeContents = null;

                    // Comma-separated labels are read by position: slot 0 is the part number, slot
                    // 1 the serial, slot 2 the SMS number and slot 3 the network, as
                    // GetLoggerDetailsFromDatabaseAndAssign reads them.
                    if (result.Text.Contains(','))
                    {
                        barcodeContents = result.Text.Split(',');

                        // A label without the SMS slot cannot be read by position.
                        if (barcodeContents.Length < 3)
                        {
                            OnCheckFailed(TranslatedText.genericTitleScan, TranslatedText.dialogErrorScanBarcode);
                            return;
                        }

                        // For example "P1,S77,123456,N1" gives serial "S77" and SMS "123456".
                        string smsNumber = barcodeContents[2];
                        string serial = barcodeContents[1];

                        // While this setting is on, the SMS slot is forced to "NA", so a label
                        // always goes down the serial path.
                        if (Settings.SimulateCustomSimSettings)
                        {
                            // Made to handle a previous issue. Kept here so that we don't use SMS INPUTS in the future.
                            smsNumber = "NA";
                        }

                        // SMS wins when it is present and not "na" in any letter case. Otherwise
                        // the serial is used if it is present. If both are blank, currentScanType
                        // is not assigned here.
                        bool hasSms = !string.IsNullOrWhiteSpace(smsNumber);
                        bool hasSerial = !string.IsNullOrWhiteSpace(serial);

                        // For example "P1,S77,NA" and "P1,S77," both become SERIAL_NUMBER scans,
                        // while "P1,S77,123456" becomes an SMS_NUMBER scan.
                        if (!hasSms || smsNumber.ToLower() == "na")
                        {
                            if (hasSerial)
                            {
                                currentScanType = ClassSharedCode.ScanType.SERIAL_NUMBER;
                            }
                        }
                        else
                        {
                            currentScanType = ClassSharedCode.ScanType.SMS_NUMBER;
                        }
                    }
                    else if (result.Text.Length <= 10)
                    {
                        // Assume it's a serial.
                        barcodeContents = new string[4];
                        // Text with no comma and at most 10 characters is taken as a bare serial.
                        // It goes into slot 1 of a four-slot array so later code can index it like
                        // a label. Slots 0, 2 and 3 stay null.
                        barcodeContents[1] = result.Text;
                        currentScanType = ClassSharedCode.ScanType.SERIAL_NUMBER;
                    }

                    // This also catches a comma label whose SMS and serial slots are both blank,
                    // provided the scan type is still UNKNOWN.
                    if (barcodeContents == null || currentScanType == ClassSharedCode.ScanType.UNKNOWN)
                    {
                        OnCheckFailed(TranslatedText.genericTitleScan, TranslatedText.dialogErrorScanBarcode);
                    }
                    else if (currentScanType == ClassSharedCode.ScanType.SMS_NUMBER)
                    {
                        Dialogs.LoadingDialogShow(TranslatedText.genericTitleScan,
                            TranslatedText.dialogLoadingSmsCheck);

                        // The cleaned number is written back into the array, so the SMS number
                        // that is later stored in the record has no suffix.
                        barcodeContents[2] = SmsCheck(barcodeContents[2]);

                        // On failure, the validation method has already shown its message and
                        // reset the record and flags, so only the loading dialog is left to close.
                        if (!(await IsBarcodeContentValidSmsOrSerial(barcodeContents[2])))
                        {
                            Dialogs.DismissLoadingDialog();
                            return;
                        }

                        // The whole array is passed, so the string[] case in the called method
                        // keeps the part number and network slots.
                        await GetLoggerDetailsFromDatabaseAndAssign(barcodeContents);
                    }
                    else if (currentScanType == ClassSharedCode.ScanType.SERIAL_NUMBER)
                    {
                        Dialogs.LoadingDialogShow(TranslatedText.genericTitleScan,
                            TranslatedText.dialogLoadingSmsCheck);

                        // The serial is cleaned and validated with the same digits-only check as
                        // an SMS number, so a serial such as "S77" is rejected here as an invalid
                        // device.
                        barcodeContents[1] = SmsCheck(barcodeContents[1]);

                        if (!(await IsBarcodeContentValidSmsOrSerial(barcodeContents[1])))
                        {
                            Dialogs.DismissLoadingDialog();
                            return;
                        }

                        // For serial scans the called method fills slot 2 from the SMS number in
                        // the site details.
                        await GetLoggerDetailsFromDatabaseAndAssign(barcodeContents);
                    }
                    else
                    {
                        OnCheckFailed(TranslatedText.genericTitleScan,
                            TranslatedText.dialogErrorScanBarcode);
                    }

                    // Reached after every branch that does not return early, so the loading dialog
                    // is closed even after a failure message.
                    Dialogs.DismissLoadingDialog();
                });
            }
            else
            {
                // A rejected or empty result returns the page to manual input. The scanner must
                // set scanResultAcquired again before the next result counts.
                ResetListItemValues();
                isFromManualInput = true;
                scanResultAcquired = false;
            }
        }

        /// <summary>
        /// Called when serial / sms could not be validated.
        /// Sets isFromManual flag to true.
        /// Sets scanResultAcquired to false.
        /// </summary>
        /// <param name="title">Title text of dialog.</param>
        /// <param name="message">Message text of dialog</param>
        private void OnCheckFailed(string title, string message)
        {
            // Shared failure exit: the loading dialog is closed, the message is shown, and the
            // state is reset.
            Dialogs.DismissLoadingDialog();
            Dialogs.InfoDialogShow(this, title, message);

            // Replacing the record throws away anything filled in from the partial scan.
            currentLoggerInfo = new LoggerInfo();

            // Back in manual mode, later setter calls write into the new empty record again.
            isFromManualInput = true;
            scanResultAcquired = false;
        }

        /// <summary>
        /// Used to check serial and sms number on scanning.
        /// </summary>
        /// <param name="number">Either the smsNumber or serial</param>
        /// <returns>If site-id has been obtained or not</returns>
        private async Task<bool> IsBarcodeContentValidSmsOrSerial(string number)
        {
            // A blank number cannot be looked up and gets the generic scan error.
            if (String.IsNullOrWhiteSpace(number))
            {
                OnCheckFailed(TranslatedText.genericTitleError,
                    TranslatedText.dialogErrorRandomScanError);
                return false;
            }

            // The number is cleaned again here, so callers that pass raw text get the suffix
            // removed before the digit check.
            number = SmsCheck(number);
            
            // For example "123456" passes and "12A456" is rejected with the invalid-device
            // message.
            if (!ClassSharedCode.IsStringDigitsOnly(number))
            {
                OnCheckFailed(TranslatedText.genericTitleError,
                    TranslatedText.dialogErrorInvalidDevice);
                return false;
            }

            // currentSiteDetails is read after this call. There are three outcomes: true with a
            // non-zero SiteIdDatabase is accepted, true with zero shows "not on site", and false
            // shows no message here.
            var siteIdCheck = await ValidateSmsNumber(number);

            if (siteIdCheck && currentSiteDetails.SiteIdDatabase != 0)
            {
                // If sms has been found.
                // Do not wait for GPS.
                return true;
            }
            else if (siteIdCheck && currentSiteDetails.SiteIdDatabase == 0)
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError,
                TranslatedText.dialogErrorNotOnSite);
            }

            // Every rejected case falls through to this reset, which matches OnCheckFailed except
            // for the message dialog.
            Dialogs.DismissLoadingDialog();

            currentLoggerInfo = new LoggerInfo();

            isFromManualInput = true;
            scanResultAcquired = false;

            return false;
        }

        /// <summary>
        /// Gets the logger details from the Database if any - as this logger could have been saved already.
        /// </summary>
        /// <param name="contents">String array of scanned barcode contents OR String base sms number</param>
        /// <returns></returns>
        private async Task GetLoggerDetailsFromDatabaseAndAssign(object contents)
        {
            // Clears the photo selected list.
            CurrentPhotos?.Revert();
            // The previous logger's photo selection is reverted and released, and the counter
            // shows 0. A new manager keyed to this logger is built near the end of the method.
            CurrentPhotos = null;
            SetPhotosSelected(0);

            // This is set when contents is neither a string array nor a string, or when no site
            // details are loaded.
            bool hasNotFoundSiteId = false;

            string[] barcodeContents = null;
            // A string array comes from a scanned label. A string comes from manual SMS entry and
            // is placed in the slot that matches currentScanType. For any other scan type
            // barcodeContents stays null.
            switch (contents)
            {
                case string[] delimitedContents:
                    barcodeContents = delimitedContents;
                    break;

                case string scannedSmsOrSerial:
                    switch (currentScanType)
                    {
                        case ClassSharedCode.ScanType.SMS_NUMBER:
                            barcodeContents = new string[4];
                            barcodeContents[2] = scannedSmsOrSerial;
                            break;

                        case ClassSharedCode.ScanType.SERIAL_NUMBER:
                            barcodeContents = new string[4];
                            barcodeContents[1] = scannedSmsOrSerial;
                            break;
                    }
                    break;

                default:
                    hasNotFoundSiteId = true;
                    break;
            }

            // No site details means the number matched no site, which is reported as an invalid
            // SMS.
            if (currentSiteDetails == null)
            {
                hasNotFoundSiteId = true;
            }

            // After the reset, the list is refreshed so the page shows the emptied record.
            if (hasNotFoundSiteId)
            {
                OnCheckFailed(TranslatedText.genericTitleError,
                    TranslatedText.dialogErrorInvalidSms);
                Dialogs.DismissLoadingDialog();
                SetListItemValues();
                return;
            }

            // A serial scan carries no SMS number, so the site's SMS number is filled in. That
            // number is what the saved record is keyed on below.
            if (currentScanType == ClassSharedCode.ScanType.SERIAL_NUMBER && barcodeContents != null)
            {
                barcodeContents[2] = currentSiteDetails.SmsNumber;
            }

            string addressText = "";

            // A position is looked up only when the scan supplied none and the login is not
            // IsFromIdt. In every other case addressText stays "", and the record's address is
            // cleared below.
            if (scannedPosition == null && !Credentials.IsFromIdt)
            {
                await DetermineLocationAsync();

                if (scannedPosition != null)
                {
                    // The address is taken from currentLoggerInfo.Address, the field that
                    // DetermineAddress fills.
                    addressText = currentLoggerInfo.Address;
                }
                else
                {
                    // Without a position the install cannot continue. OnCheckFailed resets the
                    // record and the list is refreshed to match.
                    OnCheckFailed(TranslatedText.genericTitleSiteAddress,
                    TranslatedText.dialogErrorGps);
                    SetListItemValues();
                    return;
                }
            }

            Dialogs.DismissLoadingDialog();

            SortDmaListInOrderOfProximity();

            if (barcodeContents != null)
            {
                // With a null array, the record keeps the SMS number it already holds.
                currentLoggerInfo.SmsNumber = barcodeContents[2];
            }

            // The result is a comma-separated list whose "$" characters are stripped from each
            // entry. For example "$12$,$34$" becomes ["12", "34"]. The list is reused when it
            // already exists.
            var accountIdsString = new UploadManager(null).GetAccountIdsForDisassociation(currentLoggerInfo.SmsNumber);

            if (!string.IsNullOrEmpty(accountIdsString))
            {
                if (_associatedAccountIds == null)
                {
                    _associatedAccountIds = new List<string>();
                }
                else
                {
                    _associatedAccountIds.Clear();
                }

                var accountIdStrings = accountIdsString.Split(',');

                foreach (var accountIdString in accountIdStrings)
                {
                    _associatedAccountIds.Add(accountIdString.Replace("$", ""));
                }
            }
            else
            {
                // No accounts found means any earlier account list is emptied, so stale ids are
                // not carried over to this logger.
                _associatedAccountIds?.Clear();
            }

            // A saved record keyed by SMS number is reused only for a new install. For a move, or
            // when nothing is saved, the else branch fills in defaults and site details.
            var databasedInstall = LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(currentLoggerInfo.SmsNumber);

            if (databasedInstall != null && isNewInstall)
            {
                bool isFromSwap = false;

                // Working through the two conditions, isFromSwap ends up true only when a swap
                // item exists and its Uploaded is false. A missing swap item, or an uploaded swap
                // item, leaves it false.
                if (databasedInstall.IsFromSwap)
                {
                    var swapItem = LibrarySQLiteDatabase.GetSwapItemFromLoggerInfo(databasedInstall);

                    if (swapItem == null || (swapItem.Uploaded != false && databasedInstall.Uploaded != false))
                    {
                        isFromSwap = false;
                    }
                    else if (swapItem.Uploaded == false)
                    {
                        isFromSwap = true;
                    }
                }

                // A zero stored in the saved record is treated as unset and becomes -1. The pipe
                // setters show -1 as not applicable.
                currentLoggerInfo.ChamberType = databasedInstall.ChamberType == 0 ? -1 : databasedInstall.ChamberType;
                currentLoggerInfo.DmaId = databasedInstall.DmaId;
                currentLoggerInfo.IsFromSwap = isFromSwap;

                // The saved network is kept unless it is blank and the label has a fourth slot.
                // When both fail, the blank saved value is used.
                if (string.IsNullOrWhiteSpace(databasedInstall.Network) && barcodeContents?.Length >= 4)
                {
                    currentLoggerInfo.Network = barcodeContents[3];
                }
                else
                {
                    currentLoggerInfo.Network = databasedInstall.Network;
                }

                currentLoggerInfo.Notes = string.IsNullOrWhiteSpace(databasedInstall.Notes) ?
                    string.Empty : databasedInstall.Notes;
                currentLoggerInfo.Notes = TextClean(currentLoggerInfo.Notes);

                // The saved part number and serial win. The label slots are the fallback.
                currentLoggerInfo.PartNumber = TextClean(string.IsNullOrWhiteSpace(databasedInstall.PartNumber) ?
                    barcodeContents[0] : databasedInstall.PartNumber);
                currentLoggerInfo.PipeDiameter = databasedInstall.PipeDiameter == 0 ? -1 : databasedInstall.PipeDiameter;
                currentLoggerInfo.PipeMaterial = databasedInstall.PipeMaterial == 0 ? -1 : databasedInstall.PipeMaterial;
                currentLoggerInfo.SerialNumber = TextClean(string.IsNullOrWhiteSpace(databasedInstall.SerialNumber) ?
                    barcodeContents[1] : databasedInstall.SerialNumber);
                currentLoggerInfo.SiteIdDatabase = databasedInstall.SiteIdDatabase;

                // A saved auto marker, either the literal "$autositeid$" or the translated auto
                // tag, is regenerated. Prefix "WX" with SiteIdDatabase 57 and generation on gives
                // "WX57". SiteIdDatabase was copied from the saved record just above.
                if (databasedInstall.SiteId == "$autositeid$" ||
                               databasedInstall.SiteId == $"[{TranslatedText.siteDetailsSiteIdAuto}]")
                {
                    currentLoggerInfo.SiteId = TextClean(Settings.SiteIdPrefixSettings);
                    currentLoggerInfo.SiteId +=
                        Settings.SiteIdGenerateSettings ? currentLoggerInfo.SiteIdDatabase.ToString() : string.Empty;
                }
                else
                {
                    // Otherwise the saved site id is used, or the site's database id as text when
                    // none is saved.
                    currentLoggerInfo.SiteId = TextClean(!string.IsNullOrWhiteSpace(databasedInstall.SiteId) ? databasedInstall.SiteId :
                                                        currentSiteDetails.SiteIdDatabase.ToString());
                }
            }
            else
            {
                currentLoggerInfo.ChamberType = -1;
                currentLoggerInfo.DmaId = 0;
                currentLoggerInfo.IsFromSwap = false;
                currentLoggerInfo.Network = (barcodeContents?.Length >= 4) ? barcodeContents[3] : string.Empty;
                currentLoggerInfo.Notes = string.Empty;
                currentLoggerInfo.PartNumber = TextClean(barcodeContents[0]);
                currentLoggerInfo.PipeDiameter = -1;
                currentLoggerInfo.PipeMaterial = -1;
                currentLoggerInfo.SerialNumber = TextClean(barcodeContents[1]);

                // For a new install with no saved record, the id starts from the prefix. With an
                // empty prefix and database id 0, only "$" is appended, which SetSiteIdText shows
                // as the auto tag. Prefix "WX" with id 0 gives "WX0".
                if (isNewInstall)
                {
                    currentLoggerInfo.SiteId = TextClean(Settings.SiteIdPrefixSettings);

                    if (string.IsNullOrWhiteSpace(currentLoggerInfo.SiteId) && currentSiteDetails.SiteIdDatabase == 0)
                    {
                        currentLoggerInfo.SiteId += Settings.SiteIdGenerateSettings ? "$" : string.Empty;
                    }
                    else
                    {
                        currentLoggerInfo.SiteId +=
                            Settings.SiteIdGenerateSettings ? currentSiteDetails.SiteIdDatabase.ToString() : string.Empty;
                        // SiteIdDatabase is copied only in this branch, so it is left untouched
                        // when the "$" placeholder is used.
                        currentLoggerInfo.SiteIdDatabase = currentSiteDetails.SiteIdDatabase;
                    }
                }
                else
                {
                    // For a move, the site's existing id is used. When that is empty, prefix plus
                    // GetLargestSiteIndex is generated instead.
                    currentLoggerInfo.SiteId = currentSiteDetails.SiteId;

                    if (string.IsNullOrEmpty(currentLoggerInfo.SiteId))
                    {
                        currentLoggerInfo.SiteId = TextClean(Settings.SiteIdPrefixSettings);
                        currentLoggerInfo.SiteId += Settings.SiteIdGenerateSettings ? GetLargestSiteIndex().ToString() : string.Empty;
                    }

                    currentLoggerInfo.SiteIdDatabase = currentSiteDetails.SiteIdDatabase;
                    
                    // For a move, the site's own notes replace the empty notes set above.
                    currentLoggerInfo.Notes = currentSiteDetails.SiteNotes;
                }
            }

            // These fields are set the same way for every outcome. The coordinates come from
            // gpsDataLatLong, and IsFromMove is the inverse of isNewInstall.
            currentLoggerInfo.Address = TextClean(addressText);
            currentLoggerInfo.InstallAccountId = Credentials.installAccountNameId;
            currentLoggerInfo.Latitude = gpsDataLatLong[0];
            currentLoggerInfo.Longitude = gpsDataLatLong[1];
            currentLoggerInfo.PosixTime = ClassSharedCode.GetUtcUnixTimestamp();
            currentLoggerInfo.Uploaded = false;
            currentLoggerInfo.IsFromMove = !isNewInstall;

            // PosixTime and SiteId must already be set, because the photo manager is keyed on the
            // SMS number, the timestamp and the site id.
            CurrentPhotos = new DeploymentPhotoManager(_photoRepository, currentLoggerInfo.SmsNumber,
                currentLoggerInfo.PosixTime, currentLoggerInfo.SiteId, App.Instance.IsOnIOS);

            // This tells the photos page whether any photo of this logger still waits for upload.
            PagePhotos.newPhotosToUpload = CurrentPhotos.Photos.Any(x => x.Uploaded == false);
            SetSaveButton(CanSaveButtonBeEnabled);

            // The page returns to manual mode. Clearing scannedPosition means the next load
            // fetches a fresh location.
            isFromManualInput = true;
            scanResultAcquired = false;
            scannedPosition = null;

            SetListItemValues();
        }

        /// <summary>
        /// The count of saved site rows plus one. For example, 4 saved rows give 5.
        /// </summary>
        private static int GetLargestSiteIndex() => LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers",
                                                          forUpload: false).Count + 1;


        /// <summary>
        /// Clean up accented or non-predictive characters
        /// </summary>
        /// <param name="text">Text to clean</param>
        /// <returns>Cleaned text</returns>
        private static string TextClean(string text) => ClassSharedCode.TextClean(text);

        /// <summary>
        /// Clean up for Xamarin Forms <see cref="Label"/> and <see cref="Entry"/>
        /// </summary>
        /// <param name="text">Text to check</param>
        /// <returns>Cleaned text</returns>
        private static string TextCheck(string text) => ClassSharedCode.TextCheck(text);

        /// <summary>
        /// Cleans an sms number. Removes the the gsm suffix.
        /// </summary>
        /// <param name="sms">Sms number to clean.</param>
        /// <returns>rawNumber (i.e rawNumber.gsm would yield rawNumber).</returns>
        private static string SmsCheck(string sms) => ClassSharedCode.SmsCheck(sms);

        #region Set Text - Updated Backing Field

        /// <summary>
        /// Sets the sms backing field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text"></param>
        private void SetSmsText(string text)
        {
            // Cleaning, the label check and the suffix removal run in this order, so both the
            // record and the display get a suffix-free number.
            text = TextClean(text);
            text = TextCheck(text);
            text = SmsCheck(text);
            
            // During a scan only the display changes and waiters are released. The scan flow
            // itself validates and stores the number.
            if (!isFromManualInput)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    SmsNumber = text;
                    OnPropertyChanged(nameof(SmsNumber));
                });

                currentLoggerInfo.Uploaded = false;
                // TrySetResult releases whatever is awaiting waitForResponse. The Try form does
                // not fail if it has already been completed.
                waitForResponse.TrySetResult(true);
                return;
            }

            // The flag stays false while the background check runs and is set back to true at its
            // end. GetLoggerDetailsFromDatabaseAndAssign also sets it to true when it finishes.
            isFromManualInput = false;
            // The async lambda runs on the new thread only until its first await. The display
            // update below does not wait for validation and shows the typed text at once.
            new Thread(async () =>
            {
                LibraryErrorLog.LogEvent("InstallManualSMS", new KeyValuePair<string, string>("Text", text));

                // The loading dialog appears after a 500 ms pause on the background thread.
                Thread.Sleep(500);

                Dialogs.LoadingDialogShow(TranslatedText.GenericTitleSmsNumber,
                    TranslatedText.dialogLoadingSmsCheck);

                // The typed number is stored before validation, so a failed check still leaves it
                // in the record.
                currentLoggerInfo.SmsNumber = text;

                if (ClassSharedCode.IsStringNullOrDefault(text))
                {
                    ResetListItemValues();
                }
                else
                {
                    var result = await ValidateSmsNumber(text);
                    
                    // These are the same three outcomes as the scan check. Only a true result with
                    // a non-zero SiteIdDatabase goes on to load details, and "not on site" is
                    // reported for true with zero.
                    if (!result || currentSiteDetails.SiteIdDatabase == 0)
                    {
                        if (result && currentSiteDetails.SiteIdDatabase == 0)
                        {
                            Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError,
                                TranslatedText.dialogErrorNotOnSite);
                        }

                        text = string.Empty;
                        ResetListItemValues();
                    }
                    else
                    {
                        // Passing a string makes the called method place the number by
                        // currentScanType in a four-slot array.
                        await GetLoggerDetailsFromDatabaseAndAssign(text);
                    }
                }
                Dialogs.DismissLoadingDialog();
                isFromManualInput = true;
                
            }).Start();

            // The entered text is posted straight away, independent of the background validation.
            Device.BeginInvokeOnMainThread(() =>
            {
                SmsNumber = text;
                OnPropertyChanged(nameof(SmsNumber));
            });

            currentLoggerInfo.Uploaded = false;
            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Sets the GPS text field and updates the <see cref="Label"/> only if called from the main thread.
        /// </summary>
        /// <param name="text">Text to set GPS with</param>
        private void SetGpsText(string text)
        {
            // In manual mode the record takes its coordinates from gpsDataLatLong. The text
            // argument affects only the label.
            if (isFromManualInput)
            {
                currentLoggerInfo.Latitude = gpsDataLatLong[0];
                currentLoggerInfo.Longitude = gpsDataLatLong[1];
            }

            text = TextClean(text);
            text = TextCheck(text);

            Device.BeginInvokeOnMainThread(() =>
            {
                GpsCoordinates = text;
                OnPropertyChanged(nameof(GpsCoordinates));
            });

            currentLoggerInfo.Uploaded = false;
        }

        /// <summary>
        /// Sets the street address field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text">Text to set Street Address with</param>
        private void SetAddressText(string text)
        {
            // The record holds the cleaned text, and only the display value also goes through
            // TextCheck.
            text = TextClean(text);

            if (isFromManualInput)
            {
                currentLoggerInfo.Address = text;
            }

            text = TextCheck(text);

            Device.BeginInvokeOnMainThread(() =>
            {
                SiteAddress = text;
                OnPropertyChanged(nameof(SiteAddress));
            });

            currentLoggerInfo.Uploaded = false;
            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Sets the installation type field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text">Text to set Installation Type with</param>
        private void SetInstallTypeText(string text)
        {
            // Blank input and the Cancel button text are ignored, so dismissing the picker keeps
            // the current type.
            if (ClassSharedCode.IsStringNullOrDefault(text) || TranslatedText.genericButtonCancel.Equals(text)) { return; }

            // Only the translated "new" label counts as a new install. Any other value is treated
            // as a move, and the list is reset for the new mode.
            isNewInstall = TranslatedText.labelInstallTypeNew == text;
            ResetListItemValues();

            Device.BeginInvokeOnMainThread(() =>
            {
                InstallType = text;
                OnPropertyChanged(nameof(InstallType));
            });

            hasInstallationTypeBeenSelected = true;
            currentLoggerInfo.IsFromMove = !isNewInstall;
            currentLoggerInfo.Uploaded = false;
        }

        /// <summary>
        /// Sets the Site Id field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text">Text to set Site Id with</param>
        private void SetSiteIdText(string text)
        {
            // A site id that is too long is rejected before any change is made.
            if (ClassSharedCode.IsSiteIdTooLong(this, text)) return;

            text = TextClean(text);

            if (isFromManualInput)
            {
                // In manual mode the id is checked against every saved site row with an exact,
                // case-sensitive match. DisplayAlert is not awaited, and a duplicate leaves both
                // the record and the display unchanged.
                var urns = LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers",forUpload:false)
                    .ToList();

                var list = urns.Where(site => site.SiteId.Equals(text)).ToList();

                if (list.Any())
                {
                    DisplayAlert(TranslatedText.genericTitleError, TranslatedText.serverTranslationDuplicateSiteId,
                        TranslatedText.genericButtonOk);
                    return;
                }

                currentLoggerInfo.SiteId = text;

                if (CurrentPhotos != null)
                {
                    // The photo manager's site id is kept in step with the record.
                    CurrentPhotos.SiteId = text;
                }
            }

            // The "$" placeholder is shown as the translated auto tag. For example "WX$" becomes
            // "WX" followed by the tag. GetSiteIdText does the reverse replacement.
            if (!string.IsNullOrWhiteSpace(text) && text.Contains("$"))
            {
                text = text.Replace("$", string.Empty);
                text += $"[{TranslatedText.siteDetailsSiteIdAuto}]";
            }

            text = TextCheck(text);

            Device.BeginInvokeOnMainThread(() =>
            {
                SiteId = text;
                OnPropertyChanged(nameof(SiteId));
            });

            currentLoggerInfo.Uploaded = false;
            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Gets the site id from the <see cref="LoggerInfo"/> class.
        /// </summary>
        /// <returns>Site id text with site-id auto requested text update</returns>
        public string GetSiteIdText() => currentLoggerInfo.SiteId?.Replace($"[{TranslatedText.siteDetailsSiteIdAuto}]", "$");
        
        /// <summary>
        /// Sets the site notes field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text">Text to set Site Notes with</param>
        private void SetSiteNotesText(string text)
        {
            text = TextClean(text);

            // The record keeps the full notes, including any packed extra details, while the
            // display shows them with those details removed.
            if (isFromManualInput)
            {
                currentLoggerInfo.Notes = text;
            }

            text = SiteNotesHelper.GetSiteNotesWithoutExtraDetails(text);
            text = TextCheck(text);

            Device.BeginInvokeOnMainThread(() =>
            {
                SiteNotes = text;
                OnPropertyChanged(nameof(SiteNotes));
            });

            currentLoggerInfo.Uploaded = false;
            waitForResponse.TrySetResult(true);
        }
        #endregion

        #region Updating of Chamber details
        private void UpdateSiteNotesBackingValue()
        {
            // Notes are rebuilt only for the waste water and gas environments. Any other type
            // returns without touching or trimming them.
            switch (_environmentType)
            {
                case PageTabs.EnvironmentType.WasteWater:
                    UpdateWasteWaterSiteNotesBackingField();
                    break;

                case PageTabs.EnvironmentType.Gas:
                    UpdateGasSiteNotesBackingField();
                    break;

                default:
                    return;
            }

            currentLoggerInfo.Notes = currentLoggerInfo.Notes.Trim();
        }

        /// <summary>
        /// Take the chamber dimensions inputted by user and the pumping station selection to update the site note backing field that is to be sent with log data and stored in upload manager
        /// </summary>
        private void UpdateWasteWaterSiteNotesBackingField()
        {
            string pipediameter;
            string bracket = "";

            // A diameter label with "(" is cut to its first run of digits after the bracket. For
            // example "150 (6)" gives "6", and a label without "(" is used whole.
            pipediameter = PipeDiameter;
            if (pipediameter.Contains("("))
            {
                var x = pipediameter.IndexOf("(", StringComparison.InvariantCulture);
                string s = pipediameter[x..];
                Match match = Regex.Match(s, @"(\d+)", RegexOptions.Singleline);
                pipediameter = match.Value;
            }

            // The "---" placeholder counts as no notes, so it is not packed into the notes.
            string actualCheckedSiteNotes = "---".Equals(SiteNotes) ? string.Empty : SiteNotes;

            // The user's notes, the three chamber dimensions, the diameter digits and the
            // pumping-station flag are combined into the stored note text.
            currentLoggerInfo.Notes = SiteNotesHelper.ConstructWasteWaterSiteNotes(actualCheckedSiteNotes, ChamberLength, ChamberWidth, ChamberDepth, pipediameter, IsPumpingStation);
        }

        /// <summary>
        /// Take the gas meter values inputted by user and updates the site note backing field that is to be sent with log data and stored in upload manager
        /// </summary>
        private void UpdateGasSiteNotesBackingField()
        {
            string actualCheckedSiteNotes = "---".Equals(SiteNotes) ? string.Empty : SiteNotes;
            // The gas meter values are packed the same way, with "---" again treated as empty
            // notes.
            currentLoggerInfo.Notes = SiteNotesHelper.ConstructGasSiteNotes(actualCheckedSiteNotes, MprnValue, MeterSerialNumber, NumberBillableDials);
        }
        #endregion

        #region Processing Chamber details from Site Notes

        /// <summary>
        /// Process the construct site notes formatted string passed in from either new install or successful barcode validation
        /// This will be stored in user input properties to be displayed when returning to the install page
        /// </summary>
        /// <param name="notes"></param>
        private void SetChamberDetailsFromSiteNotes(string notes)
        {
            string chamberLength = string.Empty;
            string chamberWidth = string.Empty;
            string chamberDepth = string.Empty;
            string pipeDiameter = string.Empty;
            var isPumpingStation = false;

            // Empty notes leave every field blank and the pumping-station flag false.
            if (!string.IsNullOrWhiteSpace(notes))
            {
                (chamberLength, chamberWidth, chamberDepth, pipeDiameter, isPumpingStation) =
                    SiteNotesHelper.ExtractWasteWaterDetails(notes);
            }

            ChamberLength = TextCheck(chamberLength);
            ChamberWidth = TextCheck(chamberWidth);
            ChamberDepth = TextCheck(chamberDepth);

            pipeDiameter = TextCheck(pipeDiameter);

            // The first known diameter label that contains the extracted text is shown. When none
            // matches, "---" is shown instead.
            var knownPipeDiameter
                = Credentials.arrayOfPipeDiametersMetricImperial.Where(x => x.Contains(pipeDiameter)).ToArray();

            PipeDiameter = knownPipeDiameter.Any() ? knownPipeDiameter[0] : "---";

            IsPumpingStation = isPumpingStation;

            // The properties are assigned directly rather than through setters, so their change
            // notifications are raised together on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(ChamberLength));
                OnPropertyChanged(nameof(ChamberWidth));
                OnPropertyChanged(nameof(ChamberDepth));
                OnPropertyChanged(nameof(PipeDiameter));
                OnPropertyChanged(nameof(IsPumpingStation));
            });
        }

        private void SetGasDetailsFromSiteNotes(string notes)
        {
            string mprn = string.Empty;
            string meter = string.Empty;
            string billableDials = string.Empty;

            // As with chamber details, empty notes leave all three gas fields blank.
            if (!string.IsNullOrWhiteSpace(notes))
            {
                (mprn, meter, billableDials) =
                    SiteNotesHelper.ExtractGasMeterDetails(notes);
            }

            MprnValue = TextCheck(mprn);
            MeterSerialNumber = TextCheck(meter);
            NumberBillableDials = TextCheck(billableDials);

            Device.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(MprnValue));
                OnPropertyChanged(nameof(MeterSerialNumber));
                OnPropertyChanged(nameof(NumberBillableDials));
            });
        }

        /// <summary>
        /// Sets the DMA field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="dma">The id or value of a DMA</param>
        private void SetDmaText(string dma)
        {
            // In manual mode the value is a display name looked up in arrayOfDmaNameAndDesc.
            // Otherwise it is an id looked up in listOfDmas. The same index is then used in both
            // arrays, so they must be in the same order.
            if (!string.IsNullOrWhiteSpace(dma))
            {
                int index = -1;

                if (isFromManualInput)
                {
                    if (Credentials.arrayOfDmaNameAndDesc != null)
                    {
                        index = Array.FindIndex(Credentials.arrayOfDmaNameAndDesc, item => item == dma);
                    }
                }
                else
                {
                    if (Credentials.listOfDmas != null)
                    {
                        index = Credentials.listOfDmas.FindIndex(item => item.id == dma);
                    }
                }

                // An unknown DMA shows blank and sets DmaId to 0.
                if (index < 0)
                {
                    dma = TextCheck(string.Empty);
                    currentLoggerInfo.DmaId = 0;
                }
                else
                {
                    if (Credentials.arrayOfDmaNameAndDesc != null)
                    {
                        dma = TextCheck(Credentials.arrayOfDmaNameAndDesc[index]);
                    }

                    if (Credentials.listOfDmas != null)
                    {
                        // The record stores the numeric form of the matching DMA id.
                        currentLoggerInfo.DmaId = Convert.ToInt32(Credentials.listOfDmas[index].id);
                    }
                }
            }
            else
            {
                dma = TextCheck(dma);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                ZoneDma = dma;
                OnPropertyChanged(nameof(ZoneDma));
            });

            currentLoggerInfo.Uploaded = false;
        }

        /// <summary>
        /// Sets the Pipe Diameter field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text"></param>
        private void SetPipeDiameterText(string text = null)
        {
            // Blank input only clears the display and leaves the record's diameter as it is.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = TextCheck(text);
            }
            else
            {
                int index = -1;

                // The -1 sentinel used for unset values is shown as not applicable, and the check
                // below then stores -1.
                if ("-1".Equals(text))
                {
                    text = TranslatedText.genericEntryNotApplicable;
                }
                else if (!TranslatedText.genericEntryNotApplicable.Equals(text))
                {
                    // Manual input is matched by display label, and other input by id in
                    // arrayOfPipeDiameters. The found index is used in both arrays, so they must
                    // line up.
                    if (isFromManualInput)
                    {
                        if (Credentials.arrayOfPipeDiametersMetricImperial != null)
                        {
                            index = Array.FindIndex(Credentials.arrayOfPipeDiametersMetricImperial, item => item == text);
                        }
                    }
                    else
                    {
                        if (Credentials.arrayOfPipeDiameters != null)
                        {
                            index = Array.FindIndex(Credentials.arrayOfPipeDiameters, item => item.id == text);
                        }
                    }
                }

                // A value that is not found, or that is not applicable, is stored as -1.
                if (index < 0 || TranslatedText.genericEntryNotApplicable.Equals(text))
                {
                    text = TextCheck(text);
                    currentLoggerInfo.PipeDiameter = -1;
                }
                else
                {
                    if (Credentials.arrayOfPipeDiametersMetricImperial != null)
                    {
                        text = TextCheck(Credentials.arrayOfPipeDiametersMetricImperial[index]);
                    }

                    if (Credentials.arrayOfPipeDiameters != null)
                    {
                        currentLoggerInfo.PipeDiameter = Convert.ToInt32(Credentials.arrayOfPipeDiameters[index].id);
                    }
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                PipeDiameter = text;
                OnPropertyChanged(nameof(PipeDiameter));
                // The save button is re-evaluated after the diameter display changes, within the
                // same main-thread call.
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            currentLoggerInfo.Uploaded = false;
        }

        /// <summary>
        /// Sets the Pipe Material field and when on the main thread updates the <see cref="Label"/> text
        /// </summary>
        /// <param name="text"></param>
        private void SetPipeMaterialText(string text)
        {
            // As with the diameter, blank input only clears the display.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = TextCheck(text);
            }
            else
            {
                int index = -1;

                if ("-1".Equals(text))
                {
                    text = TranslatedText.genericEntryNotApplicable;
                }
                else if (!TranslatedText.genericEntryNotApplicable.Equals(text))
                {
                    // A single material array serves both modes: manual input matches
                    // materialName, and other input matches id.
                    if (Credentials.arrayOfPipeMaterial != null)
                    {
                        if (isFromManualInput)
                        {
                            index = Array.FindIndex(Credentials.arrayOfPipeMaterial, item => item.materialName == text);
                        }
                        else
                        {
                            index = Array.FindIndex(Credentials.arrayOfPipeMaterial, item => item.id == text);
                        }
                    }
                }

                if (index < 0 || TranslatedText.genericEntryNotApplicable.Equals(text))
                {
                    text = TextCheck(text);
                    currentLoggerInfo.PipeMaterial = -1;
                }
                else if (Credentials.arrayOfPipeMaterial != null)
                {
                    // The display always shows the material name and the record its numeric id,
                    // whichever field matched.
                    var pipeMaterial = Credentials.arrayOfPipeMaterial[index];
                    text = TextCheck(pipeMaterial.materialName);
                    currentLoggerInfo.PipeMaterial = Convert.ToInt32(pipeMaterial.id);
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                PipeMaterial = text;
                OnPropertyChanged(nameof(PipeMaterial));
            });

            currentLoggerInfo.Uploaded = false;
        }
        #endregion
    }
}
