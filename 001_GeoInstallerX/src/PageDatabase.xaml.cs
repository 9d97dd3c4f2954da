/*
 * Lists the deployments stored in the local SQLite table for the current install account, grouped
 * by local calendar day with the newest first, and lets the user search, open, delete, upload and
 * map them. Loading runs DownloadFromDatabase, which fills the logger and photo lists, then
 * CheckListAndDisplay, which sets the empty-state flags on the main thread and, when there are
 * entries, calls PopulateDatabaseList and GroupDevices to build the grouped rows and the map pins.
 * ShowAll runs this on a background thread each time the page appears and after a delete or
 * upload. ShowUnsent and HandleSearchText filter the freshly read logger list before it is shown.
 * The page is also a location listener: ShowAllSitesAsync waits on a TaskCompletionSource that
 * OnLocationObtained completes or CancelAcquiringPosition cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using GeoInstallerX.Models;
using GeoInstallerX.ViewModels;
using GeoInstallerX.Services.Photo;
using System.Threading.Tasks;

namespace GeoInstallerX
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PageDatabase : ContentPage, IPageLocationListener
	{
        /// <summary>
        /// Holds the last item viewer opened; DisplayDeployment replaces it on every tap.
        /// </summary>
        public PageDatabaseItemViewer pageDatabaseItemView;

        private readonly IPhotoRepository _photoRepository;

        /// <summary>
        /// Loggers read for the account, sorted newest first by PosixTime; it stays null when the
        /// table read returns null, and CheckListAndDisplay reports that as a load error.
        /// </summary>
        List<LoggerInfo> listOfDatabaseItemsLoggers;
        /// <summary>
        /// Day groups built by GroupDevices and bound to the list view.
        /// </summary>
        List<ListGroup> listOfDatabaseItemsLoggersGrouped;
        /// <summary>
        /// Photos from the repository, used to find the unuploaded photos for each SMS number.
        /// </summary>
        List<ViewModelPhotoList> listOfDatabaseItemsPhotos;
        /// <summary>
        /// Set on a tap and cleared by a background thread one second later, so taps in that window
        /// are ignored.
        /// </summary>
        bool isItemTapped = false;
        /// <summary>
        /// Starts true while IsListVisible starts false, so the pair begins as opposites.
        /// </summary>
        bool _isListEmpty = true;
        public bool IsListEmpty
        {
            get { return _isListEmpty; }
            private set
            {
                // Notifications are raised only on a real change, and both properties are raised
                // together so bindings on either one stay consistent.
                if (_isListEmpty != value)
                {
                    _isListEmpty = value;
                    IsListVisible = !value;
                    OnPropertyChanged(nameof(IsListEmpty));
                    OnPropertyChanged(nameof(IsListVisible));
                }
            }
        }
        /// <summary>
        /// Written only through the IsListEmpty setter, which keeps it the inverse of that flag.
        /// </summary>
        public bool IsListVisible { get; private set; }

        /// <summary>
        /// ShowAllSitesAsync replaces this with a fresh source before each wait, because a source
        /// that has already completed or been cancelled cannot be reused.
        /// </summary>
        TaskCompletionSource<Plugin.Geolocator.Abstractions.Position> _tcs = new TaskCompletionSource<Plugin.Geolocator.Abstractions.Position>();


        public PageDatabase(IPhotoRepository photoRepository)
		{
            _photoRepository = photoRepository;

            InitializeComponent ();

            // The page binds to itself so the XAML can read IsListEmpty and IsListVisible.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reloads on every appearance, so returning from the item viewer or a map shows any
            // deletes and uploads made meanwhile.
            ShowAll();
        }


        /// <summary>
        /// If either list is null, a read failed: an error dialog is shown and the list view keeps
        /// whatever it showed before. Otherwise the UI changes are posted to the main thread,
        /// because ShowAll calls this from a worker thread.
        /// </summary>
        private void CheckListAndDisplay()
        {
            if (listOfDatabaseItemsLoggers == null || listOfDatabaseItemsPhotos == null)
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleDatabase, TranslatedText.dialogErrorDatabaseLoad);
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                // With zero loggers the list view is not rebound; setting the empty flag hides it
                // instead.
                if (listOfDatabaseItemsLoggers.Count == 0) //None found
                {
                    ShowMapButton.IsVisible = false;
                    IsListEmpty = true;
                }
                else
                {
                    //Found entries
                    ShowMapButton.IsVisible = true;
                    IsListEmpty = false;
                    PopulateDatabaseList();
                }
            });
        }

        /// <summary>
        /// Reads and filters on the calling thread, unlike ShowAll, which uses a worker thread.
        /// </summary>
        public void ShowUnsent()
        {
            //Display loading dialog
            Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.dialogLoadDatabaseLoading);

            DownloadFromDatabase();

            if (listOfDatabaseItemsLoggers != null)
            {
                List<LoggerInfo> auxList = listOfDatabaseItemsLoggers.ToList();
                // Keeps only loggers whose own Uploaded flag is false, so a logger marked uploaded
                // that still has pending photos is left out here.
                auxList = auxList.FindAll(item => item.Uploaded == false);


                listOfDatabaseItemsLoggers = auxList.OrderByDescending(item => item.PosixTime).ToList();
            }
            
            CheckListAndDisplay();

            Dialogs.DismissLoadingDialog();
        }

        //Load data based off settings page
        public void ShowAll()
        {
            //Display loading dialog
            Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.dialogLoadDatabaseLoading);

            //Reset list
            listOfDatabaseItemsLoggers?.Clear();

            //Start thread
            new Thread(() =>
            {
                // The read and the grouping both run off the main thread; CheckListAndDisplay only
                // posts its UI work to the main thread.
                DownloadFromDatabase();

                CheckListAndDisplay();


                //Wait for a bit, then dismiss display
                Thread.Sleep(1000);
                // The dialog is dismissed after a fixed one-second pause, not when the queued UI
                // update finishes.
                Dialogs.DismissLoadingDialog();

            }).Start();
        }

        /// <summary>
        /// Groups the current logger list and binds the result to the list view; when the logger
        /// list is null, the previous groups are bound again.
        /// </summary>
        public void PopulateDatabaseList()
        {
            //Convert Loggers to DB stuff
            if (listOfDatabaseItemsLoggers != null)
            {
                // GroupDevices also clears and refills the map pins, so the pins follow the
                // current list, including a filtered one.
                GroupDevices();
            }

            //Populate list
            listOfDataBaseItems.ItemsSource = null;
            // The source is set to null first so the list view drops its old rows before the new
            // groups are bound.
            listOfDataBaseItems.ItemsSource = listOfDatabaseItemsLoggersGrouped;
        }

        //Result when a row is tapped
        void ListOfDataBaseItems_ItemTapped(object sender, ItemTappedEventArgs args)
        {
            // Stops a double tap from pushing two viewer pages.
            if (isItemTapped)
            {
                return;
            }
            isItemTapped = true;

            // Rows are the DatabaseItem objects built in GroupDevices.
            DatabaseItem inputDBItem = (DatabaseItem)args.Item;

            if (inputDBItem.associatedLoggerInfo == null)
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleDatabase, TranslatedText.dialogErrorNoSiteDetails);
            }
            else
            {
                //Go to view page showing site info and photos
                DisplayDeployment(inputDBItem);
            }

            (sender as ListView).SelectedItem = null;

            // Re-enables taps after one second on a separate thread.
            new Thread(() =>
            {
                Thread.Sleep(1000);
                isItemTapped = false;
            }).Start();
        }


        //When deleting an individual entry
        async void OnDelete(object sender, EventArgs args)
        {
            // The delete runs only if the user answers yes.
            await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleDatabase, TranslatedText.dialogWarningDatabaseDeleteEntry, () =>
            {
                DeleteDeployment((DatabaseItem)((MenuItem)sender).CommandParameter);
            });
        }

        //Delete from "ScannedLoggers" table and SwapScannedLoggers
        void DeleteDeployment(DatabaseItem item)
        {
            // Row labels carry a bracketed swap or move suffix added in GroupDevices; the suffix
            // is removed to get back the raw SMS number used as the table key.
            string smsItemStr = item.SmsNumber;

            //Delete from swap if it exists there
            int rowsDeletedInSwap = -1;
            // For a label built as the number plus " [" + labelSwap + "]", removing the bracketed
            // text and trimming leaves just the number.
            if (smsItemStr.Contains(TranslatedText.labelSwap))
            {
                //Remove from string
                smsItemStr = smsItemStr.Replace("[" + TranslatedText.labelSwap + "]", "").Trim();

                //See if it exists in swaps
                LoggerSwapItem swapItem = LibrarySQLiteDatabase.GetSwapItemFromLoggerInfo(item.associatedLoggerInfo);
                // A swap record is looked up only for swap rows; for every other row
                // rowsDeletedInSwap stays -1.
                if (swapItem != null)
                {
                    //Delete from there as well
                    rowsDeletedInSwap = LibrarySQLiteDatabase.DeleteSwapFromTable(swapItem);
                }
            }
            else
            {
                //Remove from string
                smsItemStr = smsItemStr.Replace("[" + TranslatedText.labelMove + "]", "").Trim();
            }

            //Remove
            int rowsDeleted = LibrarySQLiteDatabase.DeleteDeploymentFromTable(smsItemStr);
            //Delete associated photos
            var photoMgr = new DeploymentPhotoManager(_photoRepository, smsItemStr, item.associatedLoggerInfo.PosixTime, item.associatedLoggerInfo.SiteId, App.Instance.IsOnIOS);
            // Iterates over a copy because RemovePhoto changes photoMgr.Photos.
            foreach (var photo in new List<ViewModelPhotoList>(photoMgr.Photos))
            {
                photoMgr.RemovePhoto(photo);
            }
            // Read after the removals, so it counts the photos still held by the manager; a failed
            // commit replaces it with -1.
            var photoRowsDeleted = photoMgr.Photos.Count;
            var photoDeletionSuccess = photoMgr.Commit();
            //if deletion fails, set to -1, so the check below reports it;
            if (!photoDeletionSuccess) { photoRowsDeleted = -1; }

            //Check
            if ((rowsDeleted > 0 && photoRowsDeleted >= 0) || (rowsDeletedInSwap >= 0))
            {
                // Reached when the deployment row was deleted and the photo commit did not fail,
                // or when a swap record was found and its delete returned zero or more rows.
                ShowAll();
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleDatabase, TranslatedText.dialogInfoEntryDeleted);
                // Logs the SMS number with the suffix removed.
                LibraryErrorLog.LogEvent("DatabaseDeleted", new[] { new KeyValuePair<string, string>("SMS", smsItemStr) });
            }
            else
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleDatabase, TranslatedText.dialogErrorDatabaseLoad);
            }
        }

        //When clicking the "Upload" button on an individual row, try to upload that
        async void OnUploadSelect(object sender, EventArgs args)
        {
            // The row comes from the menu item's BindingContext here, while OnDelete reads it from
            // CommandParameter.
            var databaseItem = ((MenuItem)sender).BindingContext as DatabaseItem;
            if (databaseItem == null)
            {
                return;
            }

            // Returns when the logger itself is marked uploaded, whatever the state of its photos.
            if (databaseItem.associatedLoggerInfo.Uploaded)
            {
                return;
            }
            // Awaited so that the reload below shows the result of the upload.
            await App.tabbedPage.UploadData(databaseItem, true);

            ShowAll();
        }




        //Show all deployment details and photos
        void DisplayDeployment(DatabaseItem item)
        {
            // The page title shows the row label, including any swap or move suffix.
            pageDatabaseItemView = new PageDatabaseItemViewer(item, _photoRepository);
            pageDatabaseItemView.Title = item.SmsNumber;
            Navigation.PushAsync(pageDatabaseItemView);
        }

        void DownloadFromDatabase()
        {
            listOfDatabaseItemsPhotos = _photoRepository.GetPhotosForUpload("all").ToList();
            // The null-conditional keeps a null table result as null instead of throwing;
            // CheckListAndDisplay and HandleSearchText treat that as a failed load.
            listOfDatabaseItemsLoggers = LibrarySQLiteDatabase.GetLoggersFromTable("ScannedLoggers", Credentials.installAccountNameId)?.OrderByDescending(item => item.PosixTime).ToList();
        }

        //Organize database entries by date in GeoInstaller's format
        void GroupDevices()
        {
            // Builds one DatabaseItem per logger and a pin on PageMap for each one. A row is
            // labelled sent only when the logger is marked uploaded and no photo with the same SMS
            // number is still unuploaded; otherwise it is labelled unsent and marked with "!".
            // Because the loggers arrive newest first, the rows inside each day group are also
            // newest first.
            List<ListGroup> groupedDevices = new List<ListGroup>();

            //Clear list
            PageMap.ListOfDatabaseItems.Clear();

            //Take logger info and convert to data ready for list
            foreach (LoggerInfo device in listOfDatabaseItemsLoggers)
            {
                // The timestamp is converted to local time before the date is taken, so loggers
                // are grouped by the device's calendar day.
                uint localTime = ClassSharedCode.GetUtcTimestampAsLocal(device.PosixTime);
                //Get the date
                string dateString = DateTimeOffset.FromUnixTimeSeconds(localTime).ToString(ClassSharedCode.DATE_FORMAT_JUST_DATE, System.Globalization.CultureInfo.InvariantCulture);

                // DateTimeInt comes from the first logger placed in the group, which is its newest
                // one, and it is used only to order the groups.
                ListGroup groupItem = new ListGroup()
                {
                    Title = dateString,
                    DateTimeInt = localTime
                };

                //See if we need to create a new group
                int groupIndex = groupedDevices.FindIndex(item => item.Title == dateString);
                // The first logger with a given date creates that group and later ones join it;
                // for example, two loggers at 10:00 and 18:00 on the same local day share one
                // group titled with that date.
                if (groupIndex < 0)
                {
                    groupedDevices.Add(groupItem);
                    // Right after the Add, this is the last index.
                    groupIndex = groupedDevices.IndexOf(groupItem);
                }

                string labelStr = device.SmsNumber;
                // If a logger has both flags set, the swap label wins over the move label.
                if (device.IsFromSwap)
                {
                    labelStr += " [" + TranslatedText.labelSwap + "]";
                }
                else if (device.IsFromMove)
                {
                    labelStr += " [" + TranslatedText.labelMove + "]";
                }

                //See how many photos associated and uploaded
                var unuploadedPhotos = listOfDatabaseItemsPhotos.FindAll(item => item.SmsNumber == device.SmsNumber && item.Uploaded == false);
                //Check upload status and override if all photos are uploaded
                bool isUploadedAll = device.Uploaded && unuploadedPhotos.Count == 0;
                    
                //setup item for list
                DatabaseItem itemDB = new DatabaseItem()
                {
                    SmsNumber = labelStr,
                    Address = device.Address,
                    UploadStatus = isUploadedAll ? TranslatedText.StatusLabelSent : TranslatedText.statusUnsent,
                    Warning = isUploadedAll ? "" : "!",
                    associatedLoggerInfo = device
                };

                //ad to group
                groupedDevices[groupIndex].Add(itemDB);

                //Add location to map page
                PageMap.AddNewPin(
                    device.Latitude,
                    device.Longitude,
                    device.SiteId,
                    device.Address?.Replace(",", "\n"));
            }


            //Sort groups because adding them doesn't care about order
            listOfDatabaseItemsLoggersGrouped = groupedDevices.OrderByDescending(item => item.DateTimeInt).ToList();
        }


        /// <summary>
        /// Each text change reads the database again and reapplies the filter; clearing the text
        /// shows every entry.
        /// </summary>
        void SearchBar_TextChanged(Object sender, TextChangedEventArgs args)
        {
            HandleSearchText(args.NewTextValue);
        }
        /// <summary>
        /// A blank search from the button shows an error, while blank text from TextChanged shows
        /// the full list.
        /// </summary>
        void SearchBar_SearchButtonPressed(Object sender, EventArgs args)
        {
            //Handle blank case
            if (string.IsNullOrWhiteSpace(DatabaseSearchBar.Text))
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.scanSearchDialogErrorBlankSearch);
                return;
            }

            string currentText = DatabaseSearchBar.Text;
            HandleSearchText(currentText);
        }

        /// <summary>
        /// Matches the text, ignoring case, as a substring of the address, serial number, SMS
        /// number, site id or notes; for example "ab" matches an address containing "Lab".
        /// </summary>
        void HandleSearchText(string text)
        {
            //Display loading dialog
            Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.scanSearchDialogLoadingSearching);

            //Get latest data
            DownloadFromDatabase();

            // A failed read shows the load error instead of a list.
            if (listOfDatabaseItemsLoggers == null)
            {
                // A null read goes through CheckListAndDisplay so the usual load error appears.
                CheckListAndDisplay();
                Dialogs.DismissLoadingDialog();
                return;
            }

            //Copy list
            List<LoggerInfo> matchedLoggers = listOfDatabaseItemsLoggers.ToList();

            //Search form matching
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Both the query and each field are lowercased, which makes the match ignore case.
                text = text.ToLower();

                //Override list
                matchedLoggers = matchedLoggers.FindAll(item =>
                      (!string.IsNullOrEmpty(item.Address)         && item.Address.ToLower().Contains(text)) ||
                      (!string.IsNullOrEmpty(item.SerialNumber)    && item.SerialNumber.ToLower().Contains(text)) ||
                      (!string.IsNullOrEmpty(item.SmsNumber)       && item.SmsNumber.ToLower().Contains(text)) ||
                      (!string.IsNullOrEmpty(item.SiteId)          && item.SiteId.ToLower().Contains(text)) ||
                      (!string.IsNullOrEmpty(item.Notes)           && item.Notes.ToLower().Contains(text))
                );
            }

            // Sorted again so the day groups and their rows come out newest first.
            listOfDatabaseItemsLoggers = matchedLoggers.OrderByDescending(item => item.PosixTime).ToList();
            //Set lists
            CheckListAndDisplay();


            //Dismiss loading screen
            Dialogs.DismissLoadingDialog();
        }


        //Show all previously scanned sites
        internal async Task ShowAllSitesAsync()
        {
            // Does nothing while another position request is in progress (a flag shared through
            // PageTabs), when the location permission is missing, or when there is no Wi-Fi or
            // cellular connection.
            if (!PageTabs.isAcquiringPosition)
            {
                //First, check permissions
                var haveLocationPermission = await ClassSharedCode.ValidatePermissionsAsync(false, true, false, false);
                // Without the location flag, the user is told permissions are required and the
                // method returns.
                if (!haveLocationPermission.HasFlag(PermissionState.LocationEnabled))
                {
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleLocation, TranslatedText.loginDialogErrorPermissionsRequired);
                    return;
                }

                //Permissions are good
                if (ClassSharedCode.IsConnectionWifiOrCellular())
                {
                    //Start getting location
                    _tcs = new TaskCompletionSource<Plugin.Geolocator.Abstractions.Position>();

                    //Start loading dialog with cancel button
                    Dialogs.LoadingDialogShow(TranslatedText.genericTitleLocation, TranslatedText.dialogLoadingLocation, CancelAcquiringPosition);

                    // The flag is set before the await, so a second call returns at the guard
                    // above.
                    PageTabs.isAcquiringPosition = true;
                    //Wait for position
                    Plugin.Geolocator.Abstractions.Position position;
                    try
                    {
                        // Completes when OnLocationObtained supplies a position, and throws
                        // TaskCanceledException when CancelAcquiringPosition cancels the source.
                        position = await _tcs.Task;
                    }
                    catch (TaskCanceledException ex)
                    {
                        System.Console.WriteLine("Acquiring location - " + ex.Message);
                        //Canceled, simply stop
                        PageTabs.isAcquiringPosition = false;
                        Dialogs.DismissLoadingDialog();
                        return;
                    }

                    //If successful, dismiss loader, and move forward
                    Dialogs.DismissLoadingDialog();

                    PageTabs.isAcquiringPosition = false;
                    // The all-sites map is centred on the position just obtained.
                    PageMap pageMap = new PageMap(false, false)
                    {
                        CenterPosition = new Position(position.Latitude, position.Longitude),
                        MapDescription = TranslatedText.MapDescriptionAllSites,
                        MapInteractionType = PageMap.InteractionType.SHOW_ALL_SITES
                    };

                    await Navigation.PushAsync(pageMap);
                }
            }
        }


        /// <summary>
        /// Opens a map of the deployment pins that GroupDevices added to PageMap.
        /// </summary>
        void ButtonShowMap_Clicked(object sender, EventArgs args)
        {

            var pageMap = new PageMap(false, false)
            {
                MapDescription = TranslatedText.mapDescriptionDatabaseItems,
                MapInteractionType = PageMap.InteractionType.SHOW_ALL_DEPLOYMENTS
            };

            // The navigation is posted to the main thread.
            Device.BeginInvokeOnMainThread(() => Navigation.PushAsync(pageMap));
        }

        public void OnLocationObtained(Plugin.Geolocator.Abstractions.Position position)
        {
            // TrySetResult has no effect once the source has completed or been cancelled, so later
            // fixes are ignored until ShowAllSitesAsync creates a new source.
            _tcs?.TrySetResult(position);
        }

        void CancelAcquiringPosition()
        {
            // Cancelling ends the wait in ShowAllSitesAsync, whose catch block clears the
            // acquiring flag.
            _tcs.TrySetCanceled();
            Dialogs.DismissLoadingDialog();
        }
    }
}
