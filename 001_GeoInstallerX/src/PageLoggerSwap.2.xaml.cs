using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using GeoInstallerX.ViewModels.List;
using Plugin.Geolocator;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace GeoInstallerX
{
	/// <inheritdoc cref="ContentPage" />
	/// <inheritdoc cref="IPageLocationListener" />
	public partial class PageLoggerSwap : IPageLocationListener
	{
		/// <summary>
		/// Validates a scanned or typed value for whichever slot is being filled, old or new by
		/// _isFromOldSmsTap. A blank value or one that is not all digits after SmsCheck fails at
		/// once through CheckFailed, and the stored details are left as they are. Any later failure
		/// ends at the reset below.
		/// </summary>
		private async Task<bool> IsBarcodeContentValidSmsOrSerial(string number)
		{
			if (string.IsNullOrWhiteSpace(number))
			{
				CheckFailed(TranslatedText.genericTitleError, TranslatedText.dialogErrorRandomScanError);
				return false;
			}
			number = ClassSharedCode.SmsCheck(number);

			if (!ClassSharedCode.IsStringDigitsOnly(number))
			{
				CheckFailed(TranslatedText.genericTitleError, TranslatedText.dialogErrorInvalidDevice);
				return false;
			}

			var isValid = await ValidateSmsNumber(number);
			if (isValid)
			{
				// An old device that resolves but has a SiteIdDatabase of 0 is not attached to a
				// site, so it falls through and is rejected.
				if (!_isFromOldSmsTap || _oldSiteSummary.SiteIdDatabase != 0)
					return true;
			}

			// A number that failed validation has had its own message already.
			if (isValid && _isFromOldSmsTap && _oldSiteSummary.SiteIdDatabase == 0)
				InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.dialogErrorNotOnSite);

			// Clears the current slot with an empty SiteDetails. For the old slot,
			// UpdateSiteDetails also blanks every site field on the view model.
			DismissLoadingDialog();
			UpdateSiteDetails(new SiteDetails());
			return false;
		}

		/// <summary>
		/// Stores the details in the slot chosen by _isFromOldSmsTap. Only the old slot is mirrored
		/// into the view model. New-device details are kept solely in _newSiteSummary.
		/// </summary>
		private void UpdateSiteDetails(SiteDetails details)
		{
			if (_isFromOldSmsTap)
			{
				_oldSiteSummary = details;
				viewModel.OldSms = _oldSiteSummary.SmsNumber;
				viewModel.SiteId = _oldSiteSummary.SiteIdDatabase;
				viewModel.SetSiteCoordinates(_oldSiteSummary.SiteLatitude, _oldSiteSummary.SiteLongitude);
				viewModel.SiteName = _oldSiteSummary.SiteId;
				viewModel.SiteAddress = _oldSiteSummary.SiteAddress;
				viewModel.SiteNotes = _oldSiteSummary.SiteNotes;
				viewModel.LastCallIn = _oldSiteSummary.LastCallIn;
			}
			else
			{
				_newSiteSummary = details;
			}
		}

		/// <summary>
		/// Looks up the number as an SMS number or a serial and stores the resolved details in the
		/// active slot. It returns true only when a site was found and ClassSharedCode.CanAccess
		/// accepted it. _currentScannedSiteSummary starts as the active slot's details because the
		/// lookups fill it by ref.
		/// </summary>
		private async Task<bool> ValidateSmsNumber(string smsNumber)
		{
			ClassSharedCode.ScanType scanType;
			if (_isFromOldSmsTap)
			{
				_currentScannedSiteSummary = _oldSiteSummary;
				scanType = _oldSiteScanType;
			}
			else
			{
				_currentScannedSiteSummary = _newSiteSummary;
				scanType = _newSiteScanType;
			}

			// With no preset scan type the length decides, as on the install page: "123456789" (9
			// or more) is looked up as an SMS number, "12345678" (8 digits) as a serial number.
			if (scanType == ClassSharedCode.ScanType.UNKNOWN)
				scanType = ClassSharedCode.IsSmsNumber(smsNumber)
					? ClassSharedCode.ScanType.SMS_NUMBER
					: ClassSharedCode.ScanType.SERIAL_NUMBER;

			switch (scanType)
			{
				case ClassSharedCode.ScanType.SMS_NUMBER:
				{
					// This failure uses InfoDialogShow directly, so the loading dialog is not
					// dismissed here and the scan flags are not reset, unlike CheckFailed.
					if (!ClassSharedCode.GetSiteDetails(this, smsNumber, ref _currentScannedSiteSummary))
					{
						InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.dialogErrorInvalidSms);
						return false;
					}

					// if we can't access the device then it should be treated the same as not being able to access site.
					if (!ClassSharedCode.CanAccess(this, ref _currentScannedSiteSummary,
						() =>
						{
							CheckFailed(TranslatedText.genericTitleError, TranslatedText.ServerXmlParseGenericError);
						}))
						return false;
					// The slot is written only after the access check passes, so a rejected device
					// never replaces the stored details.
					UpdateSiteDetails(_currentScannedSiteSummary);
					return true;
				}
				case ClassSharedCode.ScanType.SERIAL_NUMBER:
				{
					var listOfSiteDetails = new List<SiteDetails>();
					// A serial can match several devices. A failed lookup and an empty result are
					// reported with the same invalid-number message.
					if (!ClassSharedCode.GetSiteDetailsBySerialNumber(this, smsNumber, ref listOfSiteDetails) || listOfSiteDetails.Count == 0)
					{
						InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.dialogErrorInvalidSms);
						return false;
					}

					if (listOfSiteDetails != null && listOfSiteDetails.Count > 1)
					{
						// With more than one match, the user picks one. Sorting by product name
						// and then SMS number makes the numbered menu order independent of the
						// lookup order.
						var listOfDeviceTypes = new List<ListItemDeviceType>();
						ClassSharedCode.AddSiteDeviceTypesToList(listOfSiteDetails, ref listOfDeviceTypes);
						listOfDeviceTypes = listOfDeviceTypes
							.OrderBy(item => item.productName)
							.ThenBy(item => item.smsNumber)
							.ToList();

						// One slot more than the device count holds the "none" entry at the end.
						// For two devices the entries are "1. A (111)", "2. B (222)" and then the
						// none text, so the length is 3.
						var choiceList = new string[listOfDeviceTypes.Count + 1];
						for (var i = 0; i < listOfDeviceTypes.Count; i++)
							choiceList[i] =
								string.Format("{0}. {1} ", i + 1, listOfDeviceTypes[i].productName) + "(" + listOfDeviceTypes[i]
									.smsNumber + ")";

						choiceList[listOfDeviceTypes.Count] = TranslatedText.transmitterNone;
						DismissLoadingDialog();

						// Turns the callback-driven drop-down page into something awaitable.
						// TrySetResult is used so that a second callback cannot throw. If the page
						// never calls back, the await below never completes.
						var tcs = new TaskCompletionSource<SiteDetails>();

						ShowDropDown(TranslatedText.dialogTitleDeviceType, choiceList, selection =>
						{
							// A choice is mapped back by its trailing "(sms)" text. A null
							// selection, or one that matches no device suffix, gives null, and the
							// method then returns false.
							var selectedType = listOfDeviceTypes.FirstOrDefault(item =>
								selection != null && selection.EndsWith("(" + item.smsNumber + ")"));
							if (selectedType == null)
								tcs.TrySetResult(null);
							else
								tcs.TrySetResult(listOfSiteDetails.FirstOrDefault(site => site.SmsNumber == selectedType.smsNumber));
						});

						var selectedSite = await tcs.Task;
						if (selectedSite == null)
							return false;
						_currentScannedSiteSummary = selectedSite;

						// if we can't access the device then it should be treated the same as not being able to access site.
						if (!ClassSharedCode.CanAccess(this, ref _currentScannedSiteSummary,
							() =>
							{
								CheckFailed(TranslatedText.genericTitleError, TranslatedText.ServerXmlParseGenericError);
							}))
							return false;
						UpdateSiteDetails(_currentScannedSiteSummary);
					}
					else
					{
						if (listOfSiteDetails == null)
							return false;
						// A single match is taken without asking the user.
						_currentScannedSiteSummary = listOfSiteDetails[0];
						// if we can't access the device then it should be treated the same as not being able to access site.
						if (!ClassSharedCode.CanAccess(this, ref _currentScannedSiteSummary,
							() =>
							{
								CheckFailed(TranslatedText.genericTitleError, TranslatedText.ServerXmlParseGenericError);
							}))
							return false;
						UpdateSiteDetails(_currentScannedSiteSummary);
					}

					return true;
				}
				// ReSharper disable once RedundantCaseLabel
				case ClassSharedCode.ScanType.UNKNOWN:
				// ReSharper disable once RedundantCaseLabel
				default:
					return false;
			}
		}

		/// <summary>
		/// Besides showing the error, resets _scanResultAcquired and _hasBeenClicked so another
		/// scan or tap can start.
		/// </summary>
		private void CheckFailed(string title, string message)
		{
			DismissLoadingDialog();
			InfoDialogShow(title, message);
			_scanResultAcquired = false;
			_hasBeenClicked = false;
		}

		/// <summary>
		/// The page receives the raw choice strings and reports the picked string through
		/// onSelectAction. The push is marshalled to the UI thread because this can run from a
		/// background task.
		/// </summary>
		private void ShowDropDown(string title, string[] listArray, System.Action<string> onSelectAction)
		{
			var pageDropDown = new PageDropDown(listArray)
			{
				Title = title,
				OnItemSelected = onSelectAction
			};

			Device.BeginInvokeOnMainThread(() => Navigation.PushAsync(pageDropDown));
		}

		/// <summary>
		/// Normalises the entered text, then validates it off the UI thread. On failure the text
		/// becomes empty so the slot shows no number. Afterwards it clears _scanResultAcquired,
		/// routes the text to the old or new setter, re-enables the switch and swap button, and
		/// closes the loading dialog. This is async void, so callers cannot await it or catch its
		/// exceptions.
		/// </summary>
		private async void SetSmsText(string text)
		{
			text = ClassSharedCode.TextClean(text);
			text = ClassSharedCode.TextCheck(text);
			text = ClassSharedCode.SmsCheck(text);
			LoadingDialogShow(TranslatedText.GenericTitleSmsNumber, TranslatedText.dialogLoadingSmsCheck);

			await Task.Run(async () =>
			{
				// When the text is empty or a scan result is already in hand, validation is
				// skipped and the text is passed on unchanged.
				if (!ClassSharedCode.IsStringNullOrDefault(text) && !_scanResultAcquired)
				{
					// if valid format
					var canAccessDevice = await ValidateSmsNumber(text);
					if (_isFromOldSmsTap)
					{
						if (!canAccessDevice || _oldSiteSummary.SiteIdDatabase == 0)
						{
							if (canAccessDevice &&
							    _oldSiteSummary.SiteIdDatabase == 0)
							{
								InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.dialogErrorNotOnSite);
								// Only the case of a device that is reachable but not on a site is
								// logged. Lookup failures have already shown their own dialogs.
								LibraryErrorLog.LogEvent("SwapDeviceNotOnSite", new KeyValuePair<string, string>("SMS", text));
							}

							// don't let the getting error prevent the person from continuing they can ignore it
							// and scan the other device
							text = string.Empty;
						}
					}
					else if (!canAccessDevice)
					{
						text = string.Empty;
					}
				}

				_scanResultAcquired = false;

				if (_isFromOldSmsTap)
					SetOldSmsText(text);
				else
					SetNewSmsText(text);

				// Both calls marshal to the main thread themselves, which is required because this
				// code runs inside Task.Run.
				EnableSiteUpdateSwitch(true);
				SetSwapButton(true);
				DismissLoadingDialog();
			});
		}

		/// <summary>
		/// "---" is the placeholder SubHeader that SetNewSmsText writes for a blank number, so it
		/// is read back as empty.
		/// </summary>
		private string GetOldSmsText()
		{
			return "---".Equals(_viewModelOldNumber.SubHeader) ? string.Empty : _viewModelOldNumber.SubHeader;
		}

		private string GetNewSmsText()
		{
			return "---".Equals(_viewModelNewNumber.SubHeader) ? string.Empty : _viewModelNewNumber.SubHeader;
		}

		/// <summary>
		/// The swap button is enabled only when enable is true and both the old and new numbers are
		/// set. Passing true after clearing either number therefore still disables it.
		/// </summary>
		public void SetSwapButton(bool enable)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (enable && !ClassSharedCode.IsStringNullOrDefault(GetOldSmsText()) &&
				    !ClassSharedCode.IsStringNullOrDefault(GetNewSmsText()))
				{
					SwapButton.IsEnabled = true;
				}
				else
				{
					SwapButton.IsEnabled = false;
				}
			});
		}

		public void EnableSiteUpdateSwitch(bool enable)
		{
			Device.BeginInvokeOnMainThread(() => { SwitchUpdateSite.IsEnabled = enable; });
		}

		/// <summary>
		/// Builds a photo manager keyed by SMS number, POSIX time and site id, and gives each photo
		/// it exposes an ImageSource loaded from its file path.
		/// </summary>
		private void ConfigurePhotoManager(string sms, uint time, string siteId)
		{
			_photoManager = new DeploymentPhotoManager(_photoRepository, sms, time, siteId, App.Instance.IsOnIOS);
			foreach (var photo in _photoManager.Photos)
			{
				photo.ImageSrc = ImageSource.FromFile(photo.PhotoPath);
			}
		}

		/// <summary>
		/// Any photo manager for the previous old device has Revert called on it before it is
		/// dropped. A new one is built only when the local database holds a LoggerInfo for this
		/// number. A blank text leaves no manager.
		/// </summary>
		private void SetOldSmsText(string text)
		{
			_photoManager?.Revert();
			_photoManager = null;
			if (!string.IsNullOrWhiteSpace(text))
			{
				var logger = LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(text);
				if (logger != null)
					ConfigurePhotoManager(logger.SmsNumber, logger.PosixTime, logger.SiteId);
			}

			Device.BeginInvokeOnMainThread(() => GetTileSummaryInfo(text));
		}

		/// <summary>
		/// NewSms is taken from _newSiteSummary, not from text, so it reflects the last details
		/// stored for the new slot. A blank text is shown as "---".
		/// </summary>
		private void SetNewSmsText(string text)
		{
			viewModel.NewSms = _newSiteSummary.SmsNumber;

			Device.BeginInvokeOnMainThread(() =>
			{
				if (string.IsNullOrWhiteSpace(text)) text = "---";
				_viewModelNewNumber.SubHeader = text;
			});
		}

		private static void ShowEntryDialog(string title, string inputText, System.Action<string> onPositiveResponse, bool isNumeric = false)
		{
			Dialogs.ShowEntryDialog(title, inputText, onPositiveResponse, isNumeric);
		}

		/// <summary>
		/// Unlike the static wrappers, this one passes this page to Dialogs.InfoDialogShow.
		/// </summary>
		private void InfoDialogShow(string title, string message)
		{
			Dialogs.InfoDialogShow(this, title, message);
		}

		private static void LoadingDialogShow(string title, string message)
		{
			Dialogs.LoadingDialogShow(title, message);
		}

		private static void DismissLoadingDialog()
		{
			Dialogs.DismissLoadingDialog();
		}
	}
}
