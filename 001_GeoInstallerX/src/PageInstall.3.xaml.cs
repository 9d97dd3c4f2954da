/*
 * Pushes the current logger's values into the page's bound display properties, resets them for a
 * new install, adds the table section for the chosen environment type, and checks required fields
 * before a save. Every display change is made on the main thread and then raised with
 * OnPropertyChanged so bindings refresh. The field setters and the two dialog helpers share the
 * waitForResponse completion source: a helper replaces it and then awaits it, and the setters for
 * dimensions, MPRN, serial number and dials complete it. isFromManualInput is saved, cleared and
 * restored around bulk loads because it decides how SetChamberTypeText looks up its input.
 */
using GeoInstallerX.Models;
using GeoInstallerX.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Plugin.Geolocator.Abstractions;
using static GeoInstallerX.PageTabs;
using static GeoInstallerX.Helpers.Settings;
using Device = Xamarin.Forms.Device;
using GeoInstallerX.Helpers;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Client;

namespace GeoInstallerX
{
    public partial class PageInstall :
        ContentPage, IPageLocationListener
    {
        /// <summary>
        /// Resolves chamber type text into a display label and the numeric
        /// currentLoggerInfo.ChamberType. Manual input is matched against the code-and-description
        /// strings; stored values are matched against ids. For example, stored text "3" with ids
        /// ["1","3"] gives index 1, which shows arrayOfChamberTypeCodeAndDesc[1] and sets
        /// ChamberType to 3.
        /// </summary>
        private void SetChamberTypeText(string text)
        {
            // Blank text only goes through TextCheck, and ChamberType is left as it was.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = TextCheck(text);
            }
            else
            {
                // Stays -1 when the text is not-applicable or the array it would search is null,
                // so those cases take the unmatched branch below.
                var edited = -1;
                if ("-1"
                    .Equals(text))
                {
                    text = TranslatedText.genericEntryNotApplicable;
                }
                else if (!TranslatedText.genericEntryNotApplicable.Equals(text))
                {
                    if (isFromManualInput)
                    {
                        if (Credentials.arrayOfChamberTypeCodeAndDesc != null)
                        {
                            edited = Array.FindIndex(
                                Credentials.arrayOfChamberTypeCodeAndDesc,
                                item => item == text);
                        }
                    }
                    else
                    {
                        if (Credentials.arrayOfChamberType != null)
                        {
                            edited = Array.FindIndex(
                                Credentials.arrayOfChamberType,
                                item => item.id == text);
                        }
                    }
                }
                // Unmatched or not-applicable text sets ChamberType to -1, so a stored 0 or -1
                // also ends up as -1.
                if (edited < 0 ||
                    TranslatedText.genericEntryNotApplicable.Equals(text))
                {
                    text = TextCheck(text);
                    currentLoggerInfo.ChamberType = -1;
                }
                else
                {
                    // The same index is used in both arrays, so they must list the same types in
                    // the same order.
                    if (Credentials.arrayOfChamberTypeCodeAndDesc != null)
                    {
                        text = TextCheck(Credentials.arrayOfChamberTypeCodeAndDesc[edited]);
                    }
                    if (Credentials.arrayOfChamberType != null)
                    {
                        // Ids are converted with Convert.ToInt32, so they must be numeric strings.
                        currentLoggerInfo.ChamberType =
                            Convert.ToInt32(Credentials.arrayOfChamberType[edited].id);
                    }
                }
            }

            Device.BeginInvokeOnMainThread(
                () =>
                {
                    ChamberType = text;
                    OnPropertyChanged("ChamberType");
                });

            // Any call marks the record as not uploaded, blank input included.
            currentLoggerInfo.Uploaded = false;
        }

	    /// <summary>
	    /// Blank input is shown as the "---" placeholder, the same value OnEnvironmentChosen writes
	    /// on reset. The save button is re-checked inside the main-thread block, after the property
	    /// changes, so CanSaveButtonBeEnabled sees the new value.
	    /// </summary>
	    private void SetChamberDepth(string depth = null)
        {
		    var waterMarkedDepth = string.IsNullOrWhiteSpace(depth) ? "---" : depth;
            Device.BeginInvokeOnMainThread(() =>
            {
                ChamberDepth = waterMarkedDepth;
                OnPropertyChanged("ChamberDepth");
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            // Releases a pending ShowEntryDialog wait. TrySetResult does not throw if the source
            // is already completed.
            waitForResponse.TrySetResult(true);
        }

	    /// <summary>
	    /// Follows the SetChamberDepth pattern: placeholder for blank, save re-check, wait
	    /// released.
	    /// </summary>
	    private void SetChamberWidth(string width = null)
        {
		    var waterMarkedWidth = string.IsNullOrWhiteSpace(width) ? "---" : width;
            Device.BeginInvokeOnMainThread(() =>
            {
                ChamberWidth = waterMarkedWidth;
                OnPropertyChanged("ChamberWidth");
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Follows the SetChamberDepth pattern for the chamber length.
        /// </summary>
        private void SetChamberLength(string length = null)
        {
		    var waterMarkedLength = string.IsNullOrWhiteSpace(length) ? "---" : length;
            Device.BeginInvokeOnMainThread(() =>
            {
                ChamberLength = waterMarkedLength;
                OnPropertyChanged("ChamberLength");
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Follows the SetChamberDepth pattern for the gas MPRN value.
        /// </summary>
        private void SetMprn(string mprn = null)
        {
		    var waterMarkedMprn = string.IsNullOrWhiteSpace(mprn) ? "---" : mprn;
            Device.BeginInvokeOnMainThread(() =>
            {
                MprnValue = waterMarkedMprn;
                OnPropertyChanged("MprnValue");
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Follows the SetChamberDepth pattern for the meter serial number.
        /// </summary>
        private void SetMeterSerialNumber(string serialNumber = null)
        {
		    var waterMarkedSerialNumber = string.IsNullOrWhiteSpace(serialNumber) ? "---" : serialNumber;
            Device.BeginInvokeOnMainThread(() =>
            {
                MeterSerialNumber = waterMarkedSerialNumber;
                OnPropertyChanged("MeterSerialNumber");
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            waitForResponse.TrySetResult(true);
        }

        /// <summary>
        /// Follows the SetChamberDepth pattern for the number of billable dials.
        /// </summary>
        private void SetBillableDials(string numberOfDials = null)
        {
		    var waterMarkeNumberOfDials = string.IsNullOrWhiteSpace(numberOfDials) ? "---" : numberOfDials;
            Device.BeginInvokeOnMainThread(() =>
            {
                NumberBillableDials = waterMarkeNumberOfDials;
                OnPropertyChanged("NumberBillableDials");
                SetSaveButton(CanSaveButtonBeEnabled);
            });

            waitForResponse.TrySetResult(true);
        }

	    private void SetPhotosSelected(int numberOfPhotos)
	    {
		    // Zero shows the subheader; otherwise the count fills the format, e.g. 3 gives
		    // labelPhotosSelected with 3 inserted. The save button is not re-checked here.
		    var text = numberOfPhotos == 0 ? TranslatedText.labelPhotosSubheader : string.Format(TranslatedText.labelPhotosSelected, numberOfPhotos);
		    text = TextCheck(text);
		    Device.BeginInvokeOnMainThread(() =>
		    {
			    PhotosLabel = text;
			    OnPropertyChanged("PhotosLabel");
		    });
	    }

	    private void SetListItemValues()
	    {
            // Clearing the flag makes SetChamberTypeText treat the stored ChamberType as an id.
            // The caller's value is restored at the end.
            var fromManualInput = isFromManualInput; 
            isFromManualInput = false;

		    SetSmsText(currentLoggerInfo.SmsNumber);

		    // Both coordinates must be non-zero, so a position with exactly 0 latitude or
		    // longitude is shown as empty.
		    if (currentLoggerInfo.Latitude != 0 &&
		        currentLoggerInfo.Longitude != 0)
		    {
			    SetGpsText($"{currentLoggerInfo.Latitude.ToString(LAT_LONG_FORMAT)}, {currentLoggerInfo.Longitude.ToString(LAT_LONG_FORMAT)}");
		    }
		    else
		    {
			    SetGpsText(string.Empty);
		    }

		    SetAddressText(currentLoggerInfo.Address);
		    SetSiteIdText(currentLoggerInfo.SiteId);
		    SetDmaText(currentLoggerInfo.DmaId.ToString());
		    SetSiteNotesText(currentLoggerInfo.Notes);

		    // Waste water and gas details are read from the site notes. Other types use the
		    // numeric fields, where 0 means not applicable.
		    switch (_environmentType)
		    {
			    case PageTabs.EnvironmentType.WasteWater:
				    SetChamberDetailsFromSiteNotes(currentLoggerInfo.Notes);
				    break;
                case PageTabs.EnvironmentType.Gas:
                    SetGasDetailsFromSiteNotes(currentLoggerInfo.Notes);
                    break;
			    default:
                    SetPipeDiameterText(currentLoggerInfo.PipeDiameter == 0 ? TranslatedText.genericEntryNotApplicable : currentLoggerInfo.PipeDiameter.ToString());
                    SetPipeMaterialText(currentLoggerInfo.PipeMaterial == 0 ? TranslatedText.genericEntryNotApplicable : currentLoggerInfo.PipeMaterial.ToString());
				    SetChamberTypeText(currentLoggerInfo.ChamberType == 0 ? TranslatedText.genericEntryNotApplicable : currentLoggerInfo.ChamberType.ToString());
				    break;
		    }

		    // With no photo set the count is 0.
		    SetPhotosSelected(CurrentPhotos?.Photos.Count ?? 0);

            isFromManualInput = fromManualInput;
        }

        /// <summary>
        /// Clears every field on the page, starts a new LoggerInfo, drops the photos and disables
        /// saving, then restores the environment's default placeholders.
        /// </summary>
        public void ResetListItemValues()
        {
            var fromManualInput = isFromManualInput; 
            isFromManualInput = false;

		    SetSmsText(string.Empty);
		    SetGpsText(string.Empty);
		    SetAddressText(string.Empty);

		    SetSiteIdText(string.Empty);
		    SetDmaText(string.Empty);
		    SetSiteNotesText(string.Empty);

		    switch (_environmentType)
		    {
			    case PageTabs.EnvironmentType.WasteWater:
				    // Each null setter shows "---" and also completes waitForResponse.
				    SetChamberLength(null);
				    SetChamberWidth(null);
				    SetChamberDepth(null);
				    SetPipeDiameterText(null);
		            IsPumpingStation = false;
                    OnPropertyChanged("IsPumpingStation");
				    break;
                case PageTabs.EnvironmentType.Gas:
                    SetMprn(null);
                    SetMeterSerialNumber(null);
                    SetBillableDials(null);
                    break;
			    default:
				    SetPipeMaterialText(TranslatedText.genericEntryNotApplicable);
				    SetPipeDiameterText(TranslatedText.genericEntryNotApplicable);
				    SetChamberTypeText(TranslatedText.genericEntryNotApplicable);
				    break;
		    }

		    SetPhotosSelected(0);
			// Replaced only after the setters have run, so writes such as ChamberType = -1 and
			// Uploaded = false land on the discarded object.
			currentLoggerInfo = new LoggerInfo();
		    // Revert is called on the old photo set before the reference is dropped.
		    CurrentPhotos?.Revert();
		    CurrentPhotos = null;
		    scannedPosition = null;
            SetSaveButton(false);
            isFromManualInput = fromManualInput;

            // Prefills the received phone number once. The validated flag stops later resets from
            // doing it again, and isFromManualInput stays true afterwards.
            if (Credentials.IsFromIdt && !hasIdtSmsBeenValidated)
            {
                isFromManualInput = true;
                hasIdtSmsBeenValidated = true;
                SetSmsText(Credentials.receivedPhoneNumber);
            }

		    // The reset path only rewrites placeholder values; it does not insert table sections.
		    OnEnvironmentChosen(true);
		}

	    /// <summary>
	    /// Each call replaces waitForResponse, shows the action sheet on the main thread, and waits
	    /// for its result. The callback gets the raw result, so it must handle the cancel label
	    /// itself.
	    /// </summary>
	    private async Task ShowSelectionDialog(string title, string[] inputOptions, Action<string> onOptionSelected)
	    {
		    var response = string.Empty;
		    waitForResponse = new TaskCompletionSource<bool>();

		    Device.BeginInvokeOnMainThread(async () =>
		    {
			    response = await DisplayActionSheet(title, TranslatedText.genericButtonCancel, null, inputOptions);
			    waitForResponse.TrySetResult(true);
		    });

		    await waitForResponse.Task;
		    onOptionSelected?.Invoke(response);
	    }

	    /// <summary>
	    /// Returns only when something completes waitForResponse. Showing the dialog does not, so
	    /// it relies on the callback, such as one of the setters above, or on another caller
	    /// completing it.
	    /// </summary>
	    private async Task ShowEntryDialog(string title, string inputText, Action<string> onPositiveResponse, bool isNumeric = true)
	    {
		    waitForResponse = new TaskCompletionSource<bool>();

		    Device.BeginInvokeOnMainThread(() =>
		    {
			    Dialogs.ShowEntryDialog(title, inputText, onPositiveResponse, isNumeric);
		    });

		    await waitForResponse.Task;
	    }

		/// <summary>
		/// ChangeCanExecute makes the save command query its can-execute state again, on the main
		/// thread.
		/// </summary>
		private void SetSaveButton(bool enable)
		{
			_canSave = enable;
			Device.BeginInvokeOnMainThread(((Command)SaveCommand).ChangeCanExecute);
	    }

	    /// <summary>
	    /// With reset, it writes each environment's placeholders to the backing properties. Without
	    /// reset, it inserts the environment's section at index 1 of the table root.
	    /// </summary>
	    private void OnEnvironmentChosen(
	        bool reset = false)
	    {
            #region reseting fields to their defaults for this environment
            if (reset)
            {
                switch (_environmentType)
                {
                    case PageTabs.EnvironmentType.WasteWater:
                        ChamberDepth = "---";
                        ChamberLength = "---";
                        ChamberWidth = "---";
                        PipeDiameter = "---";
                        break;
                    case PageTabs.EnvironmentType.Gas:
                        MprnValue = "---";
                        MeterSerialNumber = "---";
                        NumberBillableDials = "---";
                        break;
                    default:
                        PipeDiameter = TranslatedText.genericEntryNotApplicable;
                        PipeMaterial = TranslatedText.genericEntryNotApplicable;
                        ChamberType = TranslatedText.genericEntryNotApplicable;
                        break;
                }
            }
            #endregion
            #region fields relevant to this particular environment
            else
            {
                switch (_environmentType)
                {
                    case PageTabs.EnvironmentType.WasteWater:
                        PipeDiameter = "---";
                        var root = InstallTableView.Root;
                        // The pumping station cell is appended to the end of the first section.
                        root[0].Insert(root[0].Count, PumpingStationCell);
                        root.Insert(1, WasteWaterPipeAndChamberDetails);
                        break;
                    case PageTabs.EnvironmentType.Gas:
                        InstallTableView.Root.Insert(1, GasMeterDetails);
                        break;
                    default:
                        PipeDiameter = TranslatedText.genericEntryNotApplicable;
                        InstallTableView.Root.Insert(1, DefaultPipeAndChamberDetails);
                        break;
                }
            }
            #endregion

            // The DMA heading is recomputed because it depends on the environment.
            DmaHeading = GetDmaItemHeader();

            Device.BeginInvokeOnMainThread(() =>
            {
                // Only these three are raised here; the other values written in the reset branch
                // raise no notification in this method.
                OnPropertyChanged("IsEnvironmentWarningVisible");
                OnPropertyChanged("DmaHeading");
                OnPropertyChanged("PipeDiameter");
            });
        }

        /// <summary>
        /// Checks run in a fixed order: SMS, GPS, address, site id, DMA, environment fields,
        /// photos. The first failure shows one dialog and returns false. Clean water and other
        /// types have no environment field checks.
        /// </summary>
        private bool EnforcementCheckPassed()
	    {
		    if (DefaultValues.Contains(SmsNumber) || string.IsNullOrEmpty(SmsNumber))
		    {
			    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.dialogErrorSmsEmpty);
		    }
            else if (DefaultValues.Contains(GpsCoordinates) ||
                     currentLoggerInfo.Latitude == 0 ||
                     currentLoggerInfo.Longitude == 0)
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.dialogErrorEmptyGps);
            }
            else if (DefaultValues.Contains(SiteAddress) || string.IsNullOrEmpty(SiteAddress))
			{
				Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.dialogErrorAddressEmpty);
			}
		    else if (DefaultValues.Contains(GetSiteIdText()) || string.IsNullOrEmpty(currentLoggerInfo.SiteId))
		    {
			    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.dialogErrorEmptySiteId);
            }
            else if (DefaultValues.Contains(ZoneDma) || currentLoggerInfo.DmaId == 0)
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.dialogErrorDmaEmpty);
            }
            else
		    {
			    #region environment types checks
                switch (_environmentType)
                {
                    case PageTabs.EnvironmentType.WasteWater:
                        if (AreAnyMandatoryWasteWaterFieldsDefault())
                        {
                            return false;
                        }
                        break;
                    case PageTabs.EnvironmentType.Gas:
                        if (AreAnyMandatoryGasFieldsDefault())
                        {
                            return false;
                        }
                        break;
                }
                #endregion

                #region take photos check
                var minNumberOfPhotos = PageTabs.minNumberOfPhotosToTake;
                // A missing photo set counts as 0. For example, a minimum of 2 with one photo
                // shows the message with 2 filled in.
                if ((CurrentPhotos?.Photos.Count ?? 0) < minNumberOfPhotos)
			    {
				    Dialogs.InfoDialogShow(
					    this,
					    TranslatedText.genericTitleOops,
					    string.Format(TranslatedText.dialogErrorMinPhotos, minNumberOfPhotos));
				    return false;
			    }
			    #endregion

			    return true;
		    }

		    return false;
		}

        /// <summary>
        /// Returns true after showing a dialog for the first placeholder field, checked in the
        /// order length, width, depth, pipe diameter. Returns false when none are placeholders.
        /// </summary>
        private bool AreAnyMandatoryWasteWaterFieldsDefault()
        {
            if (DefaultValues.Contains(ChamberLength))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorChamberLengthEmpty);
            }
            else if (DefaultValues.Contains(ChamberWidth))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorChamberWidthEmpty);
            }
            else if (DefaultValues.Contains(ChamberDepth))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorChamberDepthEmpty);
            }
            else if (DefaultValues.Contains(PipeDiameter))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorPipeDiameterEmpty);
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same scheme for gas, checked in the order MPRN, meter serial number, billable dials.
        /// </summary>
        private bool AreAnyMandatoryGasFieldsDefault()
        {
            if (DefaultValues.Contains(MprnValue))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorMprnEmpty);
            }
            else if (DefaultValues.Contains(MeterSerialNumber))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorMeterSnEmpty);
            }
            else if (DefaultValues.Contains(NumberBillableDials))
            {
                Dialogs.InfoDialogShow(
                    this,
                    TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorBillableDialsEmpty);
            }
            else
            {
                return false;
            }

            return true;
        }

        private async void NoEnvironmentWarning_OnTapped(
            object sender,
            EventArgs e)
        {
            var choices = new[]
            {
                TranslatedText.EnvironmentTypeCleanWater,
                TranslatedText.EnvironmentTypeWasteWater,
                TranslatedText.EnvironmentTypeGas,
                TranslatedText.genericLabelOther
            };
            var choice = await DisplayActionSheet(
                TranslatedText.EnvironmentTypeHeader,
                TranslatedText.genericButtonCancel,
                null,
                choices);

            // Cancel or an empty result leaves the environment unchanged.
            if (string.IsNullOrEmpty(choice) ||
                TranslatedText.genericButtonCancel.Equals(choice))
            {
                return;
            }
            
            // The environment is set, saved in Settings, and the default section removed before
            // OnEnvironmentChosen inserts the section for the new type. For other types that is
            // the default section again.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (TranslatedText.EnvironmentTypeCleanWater.Equals(choice))
                {
                    _environmentType = PageTabs.EnvironmentType.CleanWater;
                }
                else if (TranslatedText.EnvironmentTypeWasteWater.Equals(choice))
                {
                    _environmentType = PageTabs.EnvironmentType.WasteWater;
                }
                else if (TranslatedText.EnvironmentTypeGas.Equals(choice))
                {
                    _environmentType = PageTabs.EnvironmentType.Gas;
                }
                else
                {
                    // The "other" label and any unmatched text both map to Other.
                    _environmentType = PageTabs.EnvironmentType.Other;
                }

                Settings.EnvironmentType = (int)_environmentType;
                InstallTableView.Root.Remove(DefaultPipeAndChamberDetails);
                OnEnvironmentChosen();
            });

        }
    }
}
