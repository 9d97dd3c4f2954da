/*
 * Shows one database item's details and photos, with toolbar actions to upload it, show it on a
 * map or open it in DataGate. The constructor builds the view model and toolbar items. On first
 * appearance the page loads the view model, then appends rows to DetailsGrid: extra detail rows
 * for one utility type, then a photo-count row. It then fills PhotoGrid three photos per row. Each
 * grid change is posted to the main thread and awaited through a TaskCompletionSource, so the
 * steps finish in order even though they start on a background task.
 */
using GeoInstallerX.Helpers;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageDatabaseItemViewer : ContentPage
    {
        /// <summary>
        /// Width of the photo grid, used both for the row count and for mapping a photo index to a
        /// cell.
        /// </summary>
        private const int NUMBER_OF_PHOTO_COLUMNS = 3;
        /// <summary>
        /// UploadData reads this after the tabbed page upload returns; nothing in this page sets
        /// it, so it stays false unless other code sets it.
        /// </summary>
        public bool didUploadOk = false;
        /// <summary>
        /// Created in the constructor but not added to ToolbarItems there; AddUploadToolbar adds or
        /// removes it.
        /// </summary>
        private readonly ToolbarItem toolbarUpload;
        private readonly ToolbarItem toolbarShowOnMap;
        private readonly ToolbarItem toolbarShowInDataGate;
        private readonly ViewModelDbItemViewer viewModel;
        /// <summary>
        /// Lets the grids be built only on the first OnAppearing, so returning from the photo
        /// viewer does not append the same rows again.
        /// </summary>
        bool navigatedFromDatabasePage = true;

        // ***** INITIALISATION

        public PageDatabaseItemViewer(Models.DatabaseItem passedDatabaseItem, IPhotoRepository photoRepository)
        {
            InitializeComponent();
            viewModel = new ViewModelDbItemViewer(this, passedDatabaseItem, photoRepository);
            BindingContext = viewModel;

            // Create the upload toolbar control
            toolbarUpload = new ToolbarItem
            {
                Text = TranslatedText.ToolbarLabelUpload,
                IconImageSource = (ImageSource)ClassSharedCode.GetIconPath("SaveIcon"),
                Order = ToolbarItemOrder.Primary,
            };
            // Wi-Fi uploads at once, while cellular needs both the mobile data setting and a Yes
            // in the confirmation dialog. Any other case, including cellular with the setting off,
            // shows the no-internet error.
            toolbarUpload.Clicked += async (o,e) =>
            {
                if (ClassSharedCode.IsConnectionWifi())
                {
                    await UploadData(passedDatabaseItem);
                }
                else if (ClassSharedCode.IsConnectionCellular() && Settings.UploadByMobileDataSettings)
                {
                    await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleWarning, TranslatedText.dialogWarningMobileDataUpload, async () => await UploadData(passedDatabaseItem));
                }
                else
                {
                    ShowInfoDialog(TranslatedText.genericTitleError, TranslatedText.loginNoInternet);
                }
            };

            // Create the map toolbar control
            toolbarShowOnMap = new ToolbarItem
            {
                Text = TranslatedText.toolbarMap,
                // Make it only appear in the popup menu:
                Order = ToolbarItemOrder.Secondary,
            };
            toolbarShowOnMap.Clicked += (o, e) => viewModel.ShowOnMap();
            // Only the map and DataGate items are added here, both to the secondary menu; the
            // upload item waits for AddUploadToolbar.
            ToolbarItems.Add(toolbarShowOnMap);

            // Create the Datagate toolbar control
            toolbarShowInDataGate = new ToolbarItem
            {
                Text = TranslatedText.toolbarDatagate,
                // Make it only appear in the popup menu:
                Order = ToolbarItemOrder.Secondary,
            };
            toolbarShowInDataGate.Clicked += (o, e) => ShowOnDataGate();
            ToolbarItems.Add(toolbarShowInDataGate);
        }

        // ***** ASYNC METHODS

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (!navigatedFromDatabasePage)
            {
                return;
            }

            // Cleared before any await, so a second OnAppearing during loading returns early
            // instead of starting another load.
            navigatedFromDatabasePage = false;
            Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.loadDatabaseLoadingEntry);
            var startTime = DateTime.Now;

            // Initialise helper values from Model
            await viewModel.OnAppearing();

            // Populate the details and photo grid
            await AddExtraDetailsToGrid();
            await CreateGridForPhotos();

            // Keeps the loading dialog from only flashing: a 0.3 s load is held about 0.5 s
            // longer, about 0.8 s in all. A load of one second or more adds no delay. Sleep blocks
            // the thread that runs this continuation.
            if (DateTime.Now - startTime < TimeSpan.FromSeconds(1))
            {
                System.Threading.Thread.Sleep(500);
            }

            Dialogs.DismissLoadingDialog();
        }

        // ***** PAGE DETAILS GRID FUNCTIONS

        private async Task AddExtraDetailsToGrid()
        {
            // Only the first non-empty list is shown, checked in the order clean water, waste
            // water, gas. A null list gives a null Count, the comparison is false, and the next
            // list is checked.
            await Task.Run(async () =>
            {
                if (viewModel.CleanWaterExtras?.Count > 0)
                {
                    await AddCleanWaterRowsToGrid();
                }
                else if (viewModel.WasteWaterExtras?.Count > 0)
                {
                    await AddWasteWaterRowsToGrid();
                }
                else if (viewModel.GasExtras?.Count > 0)
                {
                    await AddGasRowsToGrid();
                }
            });
        }

        private async Task AddCleanWaterRowsToGrid()
        {
            // New rows start after the rows already in the grid. With 4 existing rows, the first
            // category/value pair goes in row 4.
            var numberOfRows = DetailsGrid.RowDefinitions.Count;
            // Completed from the main-thread callback, so the awaiting caller resumes only after
            // every row is in the grid.
            var taskCompletion = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var (category, value) in viewModel.CleanWaterExtras)
                {
                    AddNewGridRow(DetailsGrid);
                    AddNewGridLabel(DetailsGrid, category, numberOfRows, false);
                    // The post-increment puts the value in the same row as its category, then
                    // moves on to the next row.
                    AddNewGridLabel(DetailsGrid, value, numberOfRows++, true);
                }

                taskCompletion.TrySetResult(true);
            });

            await taskCompletion.Task;
        }

        /// <summary>
        /// Same row-appending pattern as the clean water method, reading the waste water extras.
        /// </summary>
        private async Task AddWasteWaterRowsToGrid()
        {
            var numberOfRows = DetailsGrid.RowDefinitions.Count;
            var taskCompletion = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var (category, value) in viewModel.WasteWaterExtras)
                {
                    AddNewGridRow(DetailsGrid);
                    AddNewGridLabel(DetailsGrid, category, numberOfRows, false);
                    AddNewGridLabel(DetailsGrid, value, numberOfRows++, true);
                }

                taskCompletion.TrySetResult(true);
            });

            await taskCompletion.Task;
        }

        /// <summary>
        /// Same row-appending pattern as the clean water method, reading the gas extras.
        /// </summary>
        private async Task AddGasRowsToGrid()
        {
            var numberOfRows = DetailsGrid.RowDefinitions.Count;
            var taskCompletion = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var (category, value) in viewModel.GasExtras)
                {
                    AddNewGridRow(DetailsGrid);
                    AddNewGridLabel(DetailsGrid, category, numberOfRows, false);
                    AddNewGridLabel(DetailsGrid, value, numberOfRows++, true);
                }

                taskCompletion.TrySetResult(true);
            });

            await taskCompletion.Task;
        }

        // ***** PHOTO GRID FUNCTIONS

        private async Task CreateGridForPhotos()
        {
            await Task.Run(async () =>
            {
                var listOfPhotos = viewModel.ListOfPhotos;
                var havePhotos  = listOfPhotos?.Count > 0;
                var taskCompletion = new TaskCompletionSource<bool>();
                // Read before the photo-count row is added, so that row goes below the detail rows
                // added earlier.
                var numberOfDetailsGridRows = DetailsGrid.RowDefinitions.Count;

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Add a row to the top grid
                    AddNewGridRow(DetailsGrid);

                    // Add a label with the number of photos
                    AddNewGridLabel(DetailsGrid, $"{TranslatedText.labelPhotos}:", numberOfDetailsGridRows, false);
                    // Shows "0" when the list is null or empty, so a null list never has its Count
                    // read here.
                    AddNewGridLabel(DetailsGrid, havePhotos ? listOfPhotos.Count.ToString() : "0", numberOfDetailsGridRows, true);

                    taskCompletion.TrySetResult(true);
                });

                await taskCompletion.Task;

                // With no photos the count row is the only addition, and PhotoGrid keeps no rows.
                if (!havePhotos) return;

                // Float division is needed for rounding up: 7 photos gives 7/3 = 2.33, and Ceiling
                // makes 3 rows. Integer division would give 2 rows and leave the seventh photo
                // without a row.
                var numberOfPhotos = listOfPhotos.Count / (float)NUMBER_OF_PHOTO_COLUMNS;
                var numberOfRows = Math.Ceiling(numberOfPhotos);
                taskCompletion = new TaskCompletionSource<bool>();

                Device.BeginInvokeOnMainThread(() =>
                {
                    for (var i = 0; i < numberOfRows; i++)
                    {
                        // On Android the row height fits its content; on other platforms each row
                        // is a fixed 150.
                        PhotoGrid.RowDefinitions.Add(new RowDefinition { Height = App.Instance.IsOnAndroid ? GridLength.Auto : 150 });
                    }

                    taskCompletion.TrySetResult(true);
                });

                await taskCompletion.Task;
                taskCompletion = new TaskCompletionSource<bool>();

                var photoIndex = 0;
                var missingPhotos = 0;

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Every photo, found or missing, takes the next cell through the shared index,
                    // so the grid has no gaps.
                    foreach (var photo in listOfPhotos)
                    {
                        if (photo.PhotoExists)
                        {
                            AddPhotoToGrid(ref photoIndex, photo);
                        }
                        else
                        {
                            AddPhotoToGrid(ref photoIndex, photo, true);
                            missingPhotos++;
                        }
                    }

                    // Makes the scroll view lay out again after many children were added at once.
                    DbItemViewerScrollView.ForceLayout();

                    // One warning covers all missing photos, however many there are.
                    if (missingPhotos > 0)
                    {
                        Dialogs.InfoDialogShow(this, TranslatedText.genericTitleWarning, TranslatedText.photosDialogInfoDeletedPhotos);
                    }

                    taskCompletion.TrySetResult(true);
                });

                await taskCompletion.Task;
            });
        }

        /// <summary>
        /// Maps the running index to a cell: index 4 goes to row 4/3 = 1, column 4%3 = 1. The index
        /// advances only after the child is added and the header image is set. Any exception is
        /// swallowed.
        /// </summary>
        private void AddPhotoToGrid(ref int photoIndex, ViewModelPhotoList photo, bool isMissing = false)
        {
            try
            {
                var rowNumber = photoIndex / NUMBER_OF_PHOTO_COLUMNS;
                var columnNumber = photoIndex % NUMBER_OF_PHOTO_COLUMNS;
                var tapGestureRecogniser = new TapGestureRecognizer();
                // The tap captures this photo and its missing flag, so the viewer opens in the
                // matching mode.
                tapGestureRecogniser.Tapped += (sender, e) => DisplayPhoto(photo, isMissing);

                if (isMissing)
                {
                    var missingPhotoPlaceholder = new Label
                    {
                        BackgroundColor = Color.Gray,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        TextColor = Color.White,
                        Text = $"[{TranslatedText.labelMissing}]",
                        GestureRecognizers = { tapGestureRecogniser }
                    };

                    PhotoGrid.Children.Add(missingPhotoPlaceholder, columnNumber, rowNumber);
                }
                else
                {
                    // The source is stored on the photo model as well as set on the Image, so the
                    // viewer page can read it from the model.
                    photo.ImageSrc = ImageSource.FromFile(photo.PhotoPath);

                    var newPhoto = new Image
                    {
                        Source = photo.ImageSrc,
                        Aspect = Aspect.AspectFit,
                        VerticalOptions = LayoutOptions.Start,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        GestureRecognizers = { tapGestureRecogniser },
                    };

                    PhotoGrid.Children.Add(newPhoto, columnNumber, rowNumber);
                }

                // Called for every placed photo, missing ones included; the view model decides
                // which one becomes the header.
                viewModel.SetPhotoAsHeaderImage(photo);
                photoIndex++;
            }
            catch { }
        }

        // ***** GRID HELPERS

        private static void AddNewGridRow(Grid grid)
        {
            var newRow = new RowDefinition() { Height = GridLength.Auto };
            grid.RowDefinitions.Add(newRow);
        }

        private static void AddNewGridLabel(Grid grid, string text, int rowNumber, bool isValue = false)
        {
            var newLabel = new Label()
            {
                Text = text,
            };

            // Column 0 holds the category or caption, and column 1 holds its value.
            var columnNumber = isValue ? 1 : 0;
            grid.Children.Add(newLabel, columnNumber, rowNumber);
        }

        // ***** PHOTO HANDLERS

        private void DisplayPhoto(ViewModelPhotoList photo, bool isMissing)
        {
            // The viewer page is built on the caller's thread, but navigation is posted to the
            // main thread because callers may be on background threads.
            var photoViewer = new PageDatabasePhotoViewer(photo, isMissing);

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PushAsync(photoViewer);
            });
        }

        // ***** EVENT HANDLERS

        void DatabaseItemPhoto_Tapped(object sender, EventArgs args)
        {
            // Returns null when there is no photo to show, and then the tap does nothing.
            var firstPhoto = viewModel.HandleTopImageTapped();

            if (firstPhoto != null)
            {
                DisplayPhoto(firstPhoto, false);
            }
        }

        /// <summary>
        /// Offers the same two actions as the secondary toolbar items. Cancel or dismissing the
        /// sheet returns something that matches neither title, so nothing happens.
        /// </summary>
        private async void OnMoreTap()
        {
            var result = await DisplayActionSheet(TranslatedText.toolbarMore, TranslatedText.genericButtonCancel, null, TranslatedText.toolbarMap, TranslatedText.toolbarDatagate);
           
            if (result == TranslatedText.toolbarMap)
            {
                viewModel.ShowOnMap();
            }
            else if (result == TranslatedText.toolbarDatagate)
            {
                ShowOnDataGate();
            }
        }

        private void ShowOnDataGate()
        {
            // The view model supplies the URL, and App opens it from this page.
            var loggerUrl = viewModel.GetLoggerUrl();
            App.LaunchUriContent(this, loggerUrl);
        }

        // ***** HELPERS

        public void AddUploadToolbar(bool enable)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var currentIndexOfToolbarUpload = ToolbarItems.IndexOf(toolbarUpload);

                // IndexOf returns -1 when the item is absent. It is added only when absent and
                // removed only when present, so repeated calls never duplicate it. The single &
                // works like && here, since both operands are plain bools.
                if (currentIndexOfToolbarUpload < 0 & enable)
                {
                    ToolbarItems.Add(toolbarUpload);
                }
                else if (currentIndexOfToolbarUpload >= 0 && !enable)
                {
                    ToolbarItems.Remove(toolbarUpload);
                }
            });
        }

        public async Task UploadData(object dataToUpload)
        {
            // The page passes the item to the tabbed page's upload with the flag set to true, then
            // checks didUploadOk for the result.
            await App.tabbedPage.UploadData(dataToUpload, true);

            if (didUploadOk)
            {
                // Update this item's label
                viewModel.ShowNewDataWarningMessage(false);
            }
        }

        private void ShowInfoDialog(string title, string message)
        {
            // Wraps the shared dialog helper with this page as the host.
            Dialogs.InfoDialogShow(this, title, message);
        }
    }
}
