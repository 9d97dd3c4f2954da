/*
 * Hosts the install, logger swap, database and options tabs in one tabbed page, gives them one
 * shared photo repository, and prepares the SQLite schema when constructed. The toolbar is rebuilt
 * from the current tab's title each time the page appears or the tab changes. Location fixes from
 * the platform location service reach the current tab only while isAcquiringPosition is set.
 * Uploads go through UploadData, which picks an UploadManager call by argument type;
 * ProcessUploadResponses then shows the outcome and runs TabSpecificPostUploadTasks to refresh the
 * visible tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using static GeoInstallerX.Models.LoggerInfo;
using GeoInstallerX.Migrations;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Http;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;

namespace GeoInstallerX
{
	public partial class PageTabs : TabbedPage
	{
		public const int DEFAULT_MINIMUM_PHOTOS = 3;
		public enum EnvironmentType { None, CleanWater, WasteWater, Gas, Other }
		/// <summary>
		/// Static copy of the most recently constructed instance, so the static helpers
		/// InfoDialogShow and UploadFailDialog have a page to show dialogs on.
		/// </summary>
		static Page page;
		public PageInstall pageInstall;
		public PageLoggerSwap pageLoggerSwap;
		public PageDatabase pageDatabase;

		/// <summary>
		/// Each toolbar item is built once in the constructor and re-added by
		/// SetToolbarItemsForPage, so UploadData can find this same instance with
		/// ToolbarItems.Contains and remove it.
		/// </summary>
		private readonly ToolbarItem toolbarUploadAll;
		private readonly ToolbarItem toolbarShowAllSites;
		private readonly ToolbarItem toolbarShowUnsent;
		private readonly ToolbarItem toolbarClearDatabase;
		private readonly ToolbarItem toolbarLogOut;

        /// <summary>
        /// Created once and passed to every tab and to each UploadManager, so all of them work
        /// against the same repository.
        /// </summary>
        private readonly IPhotoRepository _photoRepository;

        /// <summary>
        /// Mutable static that starts at the same value as DEFAULT_MINIMUM_PHOTOS.
        /// </summary>
        public static int minNumberOfPhotosToTake = 3;

        /// <summary>
        /// Set elsewhere when a tab wants a position and cleared on every tab change; volatile so
        /// the location callback sees the latest value whatever thread raises it.
        /// </summary>
        public static volatile bool isAcquiringPosition = false;

        public struct PassFailMessage
        {
            public bool success;
            public string serverVersion;
            public string serverMessage;
            public string smsNumber;
            public string deviceAddress;
            public string translatedMessage;
        }

        /// <summary>
        /// Tracks which list the database tab shows and so which label the show-unsent option
        /// carries in OnMoreTap.
        /// </summary>
        private bool isShowingUnsent = false;

        public PageTabs()
        {
            page = this;
            _photoRepository = LibrarySQLiteDatabase.CreatePhotoRepository();

            string iconFilename = string.Empty;
            iconFilename = "SaveIcon.png";

            toolbarShowUnsent = new ToolbarItem(TranslatedText.toolbarReadShowUnsent, null, ShowUnsent, ToolbarItemOrder.Secondary);
            toolbarUploadAll = new ToolbarItem(TranslatedText.toolbarReadUploadUnsent, iconFilename, OnUploadAllTap, ToolbarItemOrder.Primary);
            toolbarClearDatabase = new ToolbarItem(TranslatedText.toolbarReadClearDatabase, null, ClearDatabase, ToolbarItemOrder.Secondary);
            toolbarLogOut = new ToolbarItem(TranslatedText.toolbarLogOut, string.Empty, OnLogoutTap, ToolbarItemOrder.Secondary);
            toolbarShowAllSites = new ToolbarItem(TranslatedText.DatabaseToolbarShowAllSites, null, ShowAllSites, ToolbarItemOrder.Secondary);

            pageInstall = new PageInstall(_photoRepository);
            pageLoggerSwap = new PageLoggerSwap(_photoRepository);
            pageDatabase = new PageDatabase(_photoRepository);
            PageOptions pageOptions = new PageOptions(_photoRepository);

            // Tabs appear in the order they are added here; the options page is held only through
            // Children.
            Children.Add(pageInstall);
            Children.Add(pageLoggerSwap);
            Children.Add(pageDatabase);
            Children.Add(pageOptions);

            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);

            // Run migrations once all resources are loaded
            MigrationRunner.Instance.Run();

            // Column upgrades run only when all four CreateTable calls return a non-negative
            // value; && stops at the first negative result, so the tables after it are not created
            // here.
            if (LibrarySQLiteDatabase.CreateTable("ScannedLoggers") >= 0 &&
                LibrarySQLiteDatabase.CreateTable("ScannedLoggersPhotos") >= 0 &&
                LibrarySQLiteDatabase.CreateTable("SwappedLoggers") >= 0 &&
                LibrarySQLiteDatabase.CreateTable("DatabaseLoggers") >= 0)
            {
                // Each call adds the column only when the table lacks it, so this list can run on
                // every launch.
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("ScannedLoggers",
                    "DmaId", "INT");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("ScannedLoggers",
                    "IsFromSwap", "BOOLEAN");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("SwappedLoggers",
                    "UpdateSite", "BOOLEAN");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("ScannedLoggers",
                    "IsFromMove", "BOOLEAN");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("ScannedLoggers",
                    "IsNewSite", "BOOLEAN");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("ScannedLoggers",
                    "SiteIdDatabase", "INT");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("SwappedLoggers",
                    "SiteIdDatabase", "INT");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("SwappedLoggers",
                    "IsOldRemoved", "BOOLEAN");
                LibrarySQLiteDatabase.AddNewColumnIfNotExist("SwappedLoggers",
                    "IsNewDeployed", "BOOLEAN");
                // Only create the new table if we don't already have a valid PK (need to this because of "IsOutdated" migration issue (2024-09) as the PK was not retained)
                // Extracting the PK list from the table is a bit long winded, but it was the quickest way to implement (it is done very rarely) in the time remaining
                var primaryKeysList = LibrarySQLiteDatabase.CheckPrimaryKeys("DatabaseLoggers");
                // index is a nullable int: a null key list skips the rebuild through the null
                // check below, while a list without SiteIdDatabase gives -1 and triggers it.
                var index = primaryKeysList?.FindIndex(item => item == "SiteIdDatabase");
                if (primaryKeysList is not null && index < 0)
                {
                    // Rebuilds DatabaseLoggers with SiteIdDatabase as its key; a table whose key
                    // list already contains that column is left alone.
                    LibrarySQLiteDatabase.CreateNewDatabaseTableWithSiteIdAsRowId();
                }
            }

            // The location handler is attached only when geolocation is enabled at construction;
            // otherwise this page never receives fixes.
            if (CrossGeolocator.Current.IsGeolocationEnabled)
            {
                var locationStatus = DependencyService.Get<ILocationStatus>();
                locationStatus.InitialiseLocationManager();
                // Removing before adding keeps this handler from being attached twice to the same
                // service object.
                locationStatus.OnLocationObtained -= Msi_locationObtained;
                locationStatus.OnLocationObtained += Msi_locationObtained;
                locationStatus.ObtainMyLocation();
            }
        }

        protected override async void OnAppearing()
        {
            // On every appearance the error log file is opened first, then the toolbar is rebuilt
            // and the app version check runs.
            await LibraryErrorLog.CreateOrOpenFile(this);
            SetToolbarItemsForPage();
            App.AppVersionCheck();
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            SetToolbarItemsForPage();
            // Drops any position request from the previous tab, so fixes are ignored until the new
            // tab asks again.
            isAcquiringPosition = false;
        }

        private void SetToolbarItemsForPage()
		{
			// Cleared first so items from the previous tab never carry over; a tab whose title
			// matches none of the cases below ends up with an empty toolbar.
			ToolbarItems.Clear();

            if (Children.IndexOf(CurrentPage) >= 0)       // Pages may not all have been loaded
            {
                // Tabs are told apart by comparing Title with translated strings, so these checks
                // rely on each tab's Title coming from the same TranslatedText values.
                if (CurrentPage.Title == TranslatedText.pageSiteDetailsTitle)
                {
                    ToolbarItems.Add(toolbarLogOut);
                }
                else if (CurrentPage.Title == TranslatedText.deviceSwapPageTitle)
                {
                    ToolbarItems.Add(toolbarLogOut);
                }
                else if (CurrentPage.Title == TranslatedText.genericTitleDatabase)
                {
                    // Upload all
                    if (LibrarySQLiteDatabase.GetLoggersFromTable(true, Credentials.installAccountNameId).ToList().Count > 0)
                    {
                        // The upload button appears only when GetLoggersFromTable(true,
                        // installAccountNameId) returns at least one row for the current install
                        // account.
                        ToolbarItems.Add(toolbarUploadAll);
                    }

                    ToolbarItems.Add(toolbarShowAllSites);
                    ToolbarItems.Add(toolbarShowUnsent);
                    ToolbarItems.Add(toolbarClearDatabase);

                    ToolbarItems.Add(toolbarLogOut);

                    // Rebuilding the database tab's toolbar resets the state to the full list.
                    isShowingUnsent = false;
                }
            }
        }

        private void Msi_locationObtained(object sender, ILocationStatusEventArgs args)
        {
            // Fixes are dropped unless a tab has asked for a position, and are passed on only when
            // the current tab implements IPageLocationListener.
            if (isAcquiringPosition)
            {
                var currentPage = CurrentPage as IPageLocationListener;
                if (currentPage != null)
                {
                    // Converts the platform event args into a Geolocator Position carrying
                    // latitude, longitude and accuracy.
                    var t1 = new Plugin.Geolocator.Abstractions.Position(args.Latitude, args.Longitude) { Accuracy = args.Accuracy };
                    currentPage.OnLocationObtained(t1);
                }
            }
        }

        public async void OnUploadAllTap()
        {
            // Wi-Fi uploads straight away; mobile data needs UploadByMobileDataSettings and a yes
            // on the warning dialog; with neither, a no-internet error is shown and nothing is
            // uploaded.
            if (ClassSharedCode.IsConnectionWifi())
            {
                // Any bool selects the upload-all-unsent branch in UploadData; the value itself is
                // not read there.
                await UploadData(false);
            }
            else if (ClassSharedCode.IsConnectionCellular() && Helpers.Settings.UploadByMobileDataSettings)
            {
                await YesNoDialogShow(TranslatedText.genericTitleWarning, TranslatedText.dialogWarningMobileDataUpload,
                    async () => await UploadData(false), () => { });
            }
            else
            {
                InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginNoInternet);
            }
        }

        async void ShowAllSites()
        {
            await pageDatabase?.ShowAllSitesAsync();
        }

        public async void OnMoreTap()
        {
            string action = "";
            // The sheet's options depend on the tab; on the options tab no sheet is shown.
            if (CurrentPage == pageInstall || CurrentPage == pageLoggerSwap)
            {
                action = await DisplayActionSheet(TranslatedText.toolbarMore, TranslatedText.genericButtonCancel, null, TranslatedText.toolbarLogOut);
            }
            else if (CurrentPage == pageDatabase)
            {
                // The second option's label follows isShowingUnsent, and either label leads to
                // ShowUnsent, which toggles.
                action = await DisplayActionSheet(TranslatedText.toolbarMore, TranslatedText.genericButtonCancel,
                    null, TranslatedText.DatabaseToolbarShowAllSites,
                    isShowingUnsent ? TranslatedText.toolbarShowAll : TranslatedText.toolbarReadShowUnsent,
                    TranslatedText.toolbarReadClearDatabase, TranslatedText.toolbarLogOut);
            }
            if (action == TranslatedText.DatabaseToolbarShowAllSites)
            {
                await pageDatabase.ShowAllSitesAsync();
            }
            else if (action == TranslatedText.toolbarReadClearDatabase)
            {
                ClearDatabase();
            }
            else if (action == TranslatedText.toolbarLogOut)
            {
                OnLogoutTap();
            }
            else if (action == TranslatedText.toolbarReadShowUnsent || action == TranslatedText.toolbarShowAll)
            {
                ShowUnsent();
            }
        }

        private void ShowUnsent()
        {
            // Toggles between the unsent-only list and the full list.
            if (!isShowingUnsent)
            {
                pageDatabase.ShowUnsent();
                // The label and isShowingUnsent change only after a 500 ms wait on a worker
                // thread, then are set back on the UI thread because ToolbarItem text is UI state.
                new Thread(new ThreadStart(() =>
                {
                    Thread.Sleep(500);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        toolbarShowUnsent.Text = TranslatedText.toolbarShowAll;
                        isShowingUnsent = true;
                    });
                })).Start();
            }
            else
            {
                pageDatabase.ShowAll();
                new Thread(new ThreadStart(() =>
                {
                    Thread.Sleep(500);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        toolbarShowUnsent.Text = TranslatedText.toolbarReadShowUnsent;
                        isShowingUnsent = false;
                    });
                })).Start();
            }
        }

        public async void ClearDatabase()
        {
            // Follow-up runs only when ClassSharedCode.ClearDatabase returns true and the database
            // tab is current; the last server sync time is then zeroed and the list redrawn.
            if (await ClassSharedCode.ClearDatabase(CurrentPage, _photoRepository) && CurrentPage == pageDatabase)
            {
                Helpers.Settings.TimeOfLastServerSync = 0;
                pageDatabase.ShowAll();
            }
        }

        private async Task YesNoDialogShow(string title, string message, System.Action yesAction, System.Action noAction)
        {
            await Dialogs.YesNoDialogShow(this, title, message, yesAction, noAction);
        }

        /// <summary>
        /// Handles the display of dialogs after trying to upload records
        /// Includes: 1) displaying success/fail messages
        /// 2) Clearing the ReadItems page (if the current page)
        /// 3) Showing the UploadErrorsPage (if there are failed uploads in the list)
        /// </summary>
        /// <param name="listOfResponses"></param>
        private void ProcessUploadResponses(IReadOnlyList<UploadResult> listOfResponses)
        {
            // True when every result succeeded; All also returns true for an empty list, which
            // then takes the success path.
            var messagesOk = listOfResponses.All(result => result.Success);
            // The item view is told the outcome only when it is the top page of the navigation
            // stack.
            if (pageDatabase.pageDatabaseItemView != null && Navigation.NavigationStack.Last() == pageDatabase.pageDatabaseItemView)
            {
                pageDatabase.pageDatabaseItemView.didUploadOk = messagesOk;
            }

            // Dialog work runs on the UI thread, starting by closing the loading dialog opened in
            // UploadData.
            Device.BeginInvokeOnMainThread(() =>
            {
                Dialogs.DismissLoadingDialog();

                if (messagesOk)
                {
                    // Cleared only when every upload succeeded, so the flag stays set after any
                    // failure.
                    PagePhotos.newPhotosToUpload = false;
                }

                if (messagesOk)
                {
                    InfoDialogShow(TranslatedText.genericTitleDeviceUpload, TranslatedText.dialogInfoSuccessfulUpload);
                    
                    TabSpecificPostUploadTasks();
                }
                else
                {
                    // A single failed result gets the detailed failure dialog; with several
                    // results and at least one failure a summary with counts is shown.
                    if (listOfResponses.Count == 1)
                    {
                        // Wraps the server message in a ServerResponse so UploadFailDialog can
                        // append it when the translated message reports an unrecognised response.
                        var response = new ServerResponse
                        {
                            Error = new ApiError()
                            {
                                Message = listOfResponses[0].ServerMessage,
                            }
                        };
                        UploadFailDialog(TranslatedText.genericTitleError, listOfResponses[0].ServerVersion, response, listOfResponses[0].TranslatedMessage, onCloseDialog: () =>
                        {
                            TabSpecificPostUploadTasks();
                        });
                    }
                    else
                    {
                        // For example, 5 results with 3 successes show 3 succeeded and 2 failed.
                        var success = listOfResponses.Count(x => x.Success);
                        var failed = listOfResponses.Count - success;
                        // OK runs the post-upload tasks directly; the view-errors button first
                        // shows the failures through UploadErrorsViewModel and then runs them.
                        Dialogs.ActionDialogShow(
                            CurrentPage,
                            TranslatedText.UploadCompleteTitle, 
                            TranslatedText.UploadErrorsMessage + "\r\n\r\n" + 
                            $"{success} {TranslatedText.UploadErrorsSucceededLabel}\r\n" + 
                            $"{failed} {TranslatedText.UploadErrorsFailedLabel}", 
                            TranslatedText.genericButtonOk, 
                            TranslatedText.UploadErrorsViewErrorsLabel,
                            () =>
                            {
                                TabSpecificPostUploadTasks();
                            },
                            async () =>
                            {
                                var viewModel = new UploadErrorsViewModel(CurrentPage);
                                await viewModel.ShowUploadErrors(listOfResponses);
                                TabSpecificPostUploadTasks();
                            });
                    }
                }
            });
        }

        private void TabSpecificPostUploadTasks()
        {
            // Only the install and database tabs have follow-up work: the install tab's list
            // values are reset or the database list is redrawn; other tabs are left as they are.
            if (CurrentPage == pageInstall)
            {
                pageInstall.ResetListItemValues();
            }
            else if (CurrentPage == pageDatabase)
            {
                pageDatabase.ShowAll();
            }
        }

		public async Task UploadData(object dataToUpload, bool processReturnMessages = true)
		{
			// The loading dialog stays up for the whole upload and is dismissed at the end of this
			// method and inside ProcessUploadResponses.
			Dialogs.LoadingDialogShow(TranslatedText.genericTitleUpload, TranslatedText.dialogLoadingUploading);

            IReadOnlyList<UploadResult> result;
            var uploadManager = new UploadManager(_photoRepository);
			// The runtime type of dataToUpload picks the upload: any bool uploads all unsent
			// records, a LoggerInfo or DatabaseItem uploads that one record, and any other type
			// returns without uploading.
			switch (dataToUpload)
			{
				case bool b:
					result = await uploadManager.UploadAllUnsent();
					break;
				case LoggerInfo loggerDetails:
					result = await uploadManager.UploadSingleAsync(loggerDetails);
					break;
				case DatabaseItem databaseItem:
					result = await uploadManager.UploadSingleAsync(databaseItem);
					break;
				default:
					return;
			}

			// Update the DMA coordinates in the Credentials list (if not already set)
			if (CurrentPage == pageInstall)
			{
				// Only on the install tab, each successful result that carries a logger fills in
				// its DMA coordinates.
				var successfulLoggers = result.Where(x => x.Success && x.Logger != null).ToList();
				if (successfulLoggers.Any())
				{
					foreach (var responseResult in successfulLoggers)
					{
						UpdateDmaCoordsIfNull(responseResult.Logger);
					}
				}
			}

            // Callers passing false get no result dialogs and no tab refresh.
            if (processReturnMessages)
            {
                ProcessUploadResponses(result);
            }

            // Once the account has no rows left from GetLoggersFromTable(true, ...), the upload
            // button is taken off the toolbar.
            if (LibrarySQLiteDatabase.GetLoggersFromTable(true, Credentials.installAccountNameId).ToList().Count == 0 && ToolbarItems.Contains(toolbarUploadAll))
            {
                ToolbarItems.Remove(toolbarUploadAll);
            }
            Dialogs.DismissLoadingDialog();
        }

        static void OnLogoutTap()
		{
			App.LogOut();
		}

		static void InfoDialogShow(string title, string message)
		{
			Dialogs.InfoDialogShow(page, title, message);
		}

		public static void UploadFailDialog(string title, string server, ServerResponse serverResponse, string description, Action onCloseDialog = null)
		{
			// Built and shown on the UI thread, so callers on any thread can use it.
			Device.BeginInvokeOnMainThread(() =>
			{
				// The message is the server version, a blank line, then the translated
				// description; the raw server error text is added only when the description
				// contains the unrecognised-response text.
				var message = server + "\r\n\r\n" + description;
				if (description.Contains(TranslatedText.serverTranslationUnrecognisedResponse))
				{
					message += "\r\n" + serverResponse.Error.Message;
				}
                InfoDialogShow(title, message);
				// Runs as soon as InfoDialogShow returns, inside the same UI-thread callback.
				onCloseDialog?.Invoke();
			});
		}

		/// <summary>
		/// Store the DMA coordinates locally for calculation of DMAs and show closest
		/// </summary>
		/// <param name="loggerDetails"></param>
		private static void UpdateDmaCoordsIfNull(LoggerInfo loggerDetails)
		{
			// Matches the DMA by comparing its string id with the logger's DmaId converted to a
			// string; with no match the list is unchanged.
			var index = Credentials.listOfDmas.FindIndex(item => item.id == loggerDetails.DmaId.ToString());
			if (index >= 0)
			{
				// Coordinates are filled only when both latitude and longitude are blank, so an
				// existing value is never overwritten; they are taken from the logger's position
				// as strings.
				if (string.IsNullOrWhiteSpace(Credentials.listOfDmas[index].latitude) &&
				    string.IsNullOrWhiteSpace(Credentials.listOfDmas[index].longitude))
				{
					var dmaRow = Credentials.listOfDmas[index];
					dmaRow.latitude = loggerDetails.Latitude.ToString();
					dmaRow.longitude = loggerDetails.Longitude.ToString();
					Credentials.listOfDmas[index] = dmaRow;
				}
			}
		}
	}
}
