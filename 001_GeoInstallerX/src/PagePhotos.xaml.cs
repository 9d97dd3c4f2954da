/*
 * Runs a page where the user adds photos from the camera or gallery, renames them by tapping and
 * deletes them from a context menu, all through a DeploymentPhotoManager whose Photos collection
 * backs the list. EditPhotos pushes the page and waits on a TaskCompletionSource that OnDone
 * completes once validation passes, then pops the page. The two add flows block each other with
 * volatile flags and disable every command through _canPerformAction while they run. Picked or
 * captured files are imported one at a time on the main thread, and leaving the page or pressing
 * Done checks for duplicate paths or names.
 */
using GeoInstallerX.ViewModels;
using GeoInstallerX.Services.Photo;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PagePhotos : ContentPage
    {

        /// <summary>
        /// Upper limit on how many images the gallery multi-picker may return in one pick.
        /// </summary>
        private const byte MAX_PICK_PHOTOS = 10;
        private readonly DeploymentPhotoManager _photoManager;
        /// <summary>
        /// Set only while EditPhotos is waiting; OnDone completes it to release the caller, and
        /// EditPhotos clears it in its finally block.
        /// </summary>
        private TaskCompletionSource<bool> _showTask;
        private string _busyDescription ;

        /// <summary>
        /// Static, so it outlives the page; CheckAndFinish sets it to true when any photo in the
        /// list is not yet uploaded.
        /// </summary>
        public static bool newPhotosToUpload = false;
        public ObservableCollection<ViewModelPhotoList> Photos => _photoManager.Photos;

        public ICommand AddFromCameraCommand { get; }
        public ICommand AddFromPicturesCommand { get; }
        public ICommand DoneCommand { get; }
        public string BusyDescription
        {
            get => _busyDescription;
            private set
            {
                _busyDescription = value;
                OnPropertyChanged(nameof(BusyDescription));
            }
        }

        public PagePhotos(DeploymentPhotoManager photoManager)
        {
            _photoManager = photoManager ?? throw new ArgumentNullException(nameof(photoManager));

            this.InitializeComponent();
            NavigationPage.SetHasBackButton(this, false);

            // Each add command is enabled only while no action is running and the media plugin
            // reports the matching capability; UpdateCommands makes the bound controls re-read
            // these predicates.
            AddFromPicturesCommand = new Command(async () => await OnAddPictures(),
                () => _canPerformAction && CrossMedia.IsSupported && CrossMedia.Current.IsPickPhotoSupported);
            AddFromCameraCommand = new Command(async () => await OnAddCamera(),
                () => _canPerformAction && CrossMedia.IsSupported && CrossMedia.Current.IsTakePhotoSupported);
            DoneCommand = new Command(OnDone, () => _canPerformAction);

            // The page binds to itself, so the XAML reads Photos, the commands and BusyDescription
            // from this instance.
            BindingContext = this;
        }

        /// <summary>
        /// Returning true swallows the hardware back button, so the page is left through Done,
        /// which runs the validation.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;

        protected override async void OnAppearing()
        {
            // Plugin initialisation and re-enabling the commands are skipped while an add flow has
            // actions disabled.
            if (_canPerformAction)
            {
                await CrossMedia.Current.Initialize();
                UpdateCommands(true);
            }

            _isCameraInvoked = false;
            _isGalleryInvoked = false;
        }

        protected override void OnDisappearing()
        {
            // The check is skipped once Done has succeeded, because OnDone clears _saveDetails,
            // and also while an add flow has actions disabled.
            if (_saveDetails && _canPerformAction)
                CheckAndFinish();
        }

        /// <summary>
        /// The finally block pops the page even when the push or the wait throws, and it clears
        /// _showTask first so a late OnDone has nothing left to complete.
        /// </summary>
        public async Task EditPhotos(Page caller)
        {
            try
            {
                _showTask = new TaskCompletionSource<bool>();
                await caller.Navigation.PushAsync(this);
                await _showTask.Task;
            }
            finally
            {
                _showTask = null;
                await Navigation.PopAsync();
            }
        }

        private void ListPhotos_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = (ViewModelPhotoList)e.Item;

            // The cast lets a null item through, so this guard is what skips it.
            if (item == null) return;

            // The entry dialog starts with the current name and writes the edited text straight
            // back to the view model from its callback.
            Dialogs.ShowEntryDialog(TranslatedText.photosDialogTitlePhotoName, item.PhotoName, (stringInput) =>
            {
                item.PhotoName = stringInput;
            }, showExtraSpace: false);
        }

        private volatile bool _isCameraInvoked = false;
        private async Task OnAddCamera()
        {
            // A running flow of either kind blocks the other, so only one capture or pick happens
            // at a time.
            if (_isCameraInvoked || _isGalleryInvoked) return;
            _isCameraInvoked = true;
            UpdateCommands(false);

            var result = await ClassSharedCode.ValidatePermissionsAsync(false, false, true, false);
            // Only the camera flag of the permission result is checked; on failure the commands
            // and the flag are restored before returning.
            if (!result.HasFlag(PermissionState.CameraEnabled))
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitlePhotos, TranslatedText.loginDialogErrorPermissionsRequired);
                UpdateCommands(true);
                _isCameraInvoked = false;
                return;
            }

            SetBusyState(TranslatedText.photosDialogLoadingPhotos);

            // The photo is also saved to the device album only on Android.
            var saveToAlbum = App.Instance.IsOnAndroid;

            // The image is scaled so its width and height stay within 1024, and the file name
            // comes from the photo manager.
            var item = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                AllowCropping = false,
                CompressionQuality = 75,
                PhotoSize = PhotoSize.MaxWidthHeight,
                MaxWidthHeight = 1024,
                Directory = "LANLAVIOGeoInstaller",
                Name = _photoManager.GenerateFileName(),
                SaveToAlbum = saveToAlbum,
                RotateImage = true,
                SaveMetaData = true,
            });

            // A cancelled capture returns null, which skips the import but still clears the busy
            // state and re-enables the commands.
            if (item != null)
                await Task.Run(async () => await ProcessCapturedImages(new List<MediaFile> { item }, true));

            SetBusyState(null);
            UpdateCommands(true);
            _isCameraInvoked = false;
        }

        private volatile bool _isGalleryInvoked = false;
        private async Task OnAddPictures()
        {
            if (_isGalleryInvoked || _isCameraInvoked) return;
            _isGalleryInvoked = true;
            UpdateCommands(false);

            var result = await ClassSharedCode.ValidatePermissionsAsync(true, false, false, true);
            // HasFlag with the combined value needs both the storage and the photos flags set; if
            // either is missing the pick is aborted.
            if (!result.HasFlag(PermissionState.StorageEnabled | PermissionState.PhotosEnabled))
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitlePhotos, TranslatedText.loginDialogErrorPermissionsRequired);
                UpdateCommands(true);
                _isGalleryInvoked = false;
                return;
            }

            SetBusyState(TranslatedText.photosDialogLoadingPhotos);

            var imagesOptions = new PickMediaOptions
            {
                CompressionQuality = 75,
                PhotoSize = PhotoSize.MaxWidthHeight,
                MaxWidthHeight = 1024,
                RotateImage = true,
                SaveMetaData = true,
            };

            var multiOptions = new MultiPickerOptions { MaximumImagesCount = MAX_PICK_PHOTOS };
            var mediaFiles = await CrossMedia.Current.PickPhotosAsync(imagesOptions, multiOptions);

            // A null or empty selection skips processing.
            if (mediaFiles != null && mediaFiles.Any())
                await Task.Run(async () => await ProcessCapturedImages(mediaFiles, false));

            // Calling it with no argument clears the busy indicator.
            SetBusyState();
            UpdateCommands(true);
            _isGalleryInvoked = false;
        }

        private void OnDone()
        {
            // _saveDetails is cleared only after validation passes, so the next OnDisappearing
            // does not check again; the null-conditional call covers a page that was not opened
            // through EditPhotos.
            if (CheckAndFinish())
            {
                _saveDetails = false;
                _showTask?.TrySetResult(true);
            }
        }

        private void OnDelete(object sender, EventArgs e)
        {
            var menuItem = (MenuItem)sender;
            var viewModel = menuItem.BindingContext as ViewModelPhotoList;
            if (viewModel == null) return;

            // we must run this on the main thread
            Device.BeginInvokeOnMainThread(() =>
            {
                _photoManager.RemovePhoto(viewModel);
            });
        }

        private bool CheckAndFinish()
        {
            // The result is a bit mask: 0b01 means a duplicate path, 0b10 a duplicate name, 0b11
            // both.
            switch (CheckPhotoPathOrNameDuplicates())
            {
                case 0b01:
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.photosDialogError1);
                    return false;
                case 0b10:
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.photosDialogError2);
                    return false;
                case 0b11:
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.photosDialogError3);
                    return false;
                case 0b00:
                    newPhotosToUpload = Photos.Any(x => !x.Uploaded);

                    // Too few photos only shows a warning; the method still returns true, so Done
                    // still finishes.
                    if (Photos.Count < PageTabs.minNumberOfPhotosToTake)
                        Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, string.Format(TranslatedText.photosDialogErrorMinPhotos, PageTabs.minNumberOfPhotosToTake));
                    return true;

                default:
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.photosDialogErrorDefault);
                    return false;
            }
        }

        /// <summary>
        /// Compares every photo with every photo, itself included, so a count above 1 marks a
        /// duplicate. With names A, B, A, each A counts 2 and sets bit value 2. The work grows with
        /// the square of the list length.
        /// </summary>
        private byte CheckPhotoPathOrNameDuplicates()
        {
            byte error = 0;
            foreach (ViewModelPhotoList p in Photos)
            {
                var dupeCheckPath = 0;
                var dupeCheckName = 0;

                foreach (ViewModelPhotoList q in Photos)
                {
                    if (p.PhotoPath == q.PhotoPath)
                        dupeCheckPath += 1;
                    if (p.PhotoName == q.PhotoName)
                        dupeCheckName += 1;
                }
                if (dupeCheckPath > 1)
                    error |= 1;
                if (dupeCheckName > 1)
                    error |= 2;
            }

            return error;
        }

        /// <summary>
        /// A null description clears the busy state and any other value shows it; the change is
        /// sent to the main thread when the call comes from a Task.Run worker.
        /// </summary>
        private void SetBusyState(string description = null)
        {
            Action action = () =>
            {
                if (description == null)
                {
                    IsBusy = false;
                    BusyDescription = null;
                }
                else
                {
                    BusyDescription = description;
                    IsBusy = true;
                }
            };
            if (MainThread.IsMainThread)
                action();
            else
                MainThread.BeginInvokeOnMainThread(action);
        }

        /// <summary>
        /// _canPerformAction gates all three commands and the appearing and disappearing logic;
        /// _saveDetails turns false once Done succeeds.
        /// </summary>
        private bool _canPerformAction = true;
        private bool _saveDetails = true;
        /// <summary>
        /// Stores the flag first, so that each command re-reads its CanExecute predicate against
        /// the new value.
        /// </summary>
        private void UpdateCommands(bool canExecute)
        {
            _canPerformAction = canExecute;
            ((Command)AddFromCameraCommand).ChangeCanExecute();
            ((Command)AddFromPicturesCommand).ChangeCanExecute();
            ((Command)DoneCommand).ChangeCanExecute();
        }

        private async Task ProcessCapturedImages(List<MediaFile> mediaFiles, bool fromCamera)
        {
            // A null or empty list reports a camera or a load error, depending on where the files
            // came from.
            if (mediaFiles == null || !mediaFiles.Any())
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitlePhotos,
                    fromCamera ? TranslatedText.photosDialogErrorCamera : TranslatedText.photosDialogErrorPhotoLoad);
                return;
            }

            // Each file is imported in its own main-thread callback; counter tracks the callbacks
            // still to finish, and tcs resolves after the last one, or early with false on the
            // first invalid image.
            var tcs = new TaskCompletionSource<bool>();
            var counter = mediaFiles.Count;

            foreach (var mediaFile in mediaFiles)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The using disposes the media file after import, including on the early
                    // return.
                    using (mediaFile)
                    {
                        // The image stream is passed as a delegate, not as an opened stream.
                        var validImport = _photoManager.ImportNewPhoto(mediaFile.Path, mediaFile.GetStreamWithImageRotatedForExternalStorage,
                            fromCamera ? PhotoImportType.Camera : PhotoImportType.Gallery);
                        if (!validImport)
                        {
                            Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.photosDialogErrorInvalidImage);
                            tcs.TrySetResult(false);
                            return;
                        }
                    }
                    
                    // counter is changed only on the main thread, so it needs no locking; with
                    // three files, tcs resolves after the third callback.
                    if (--counter <= 0)
                        tcs.TrySetResult(true);
                    
                });
            }
            // Waiting here keeps the busy state and the disabled commands in place until every
            // import finishes or one fails.
            await tcs.Task;
        }
    }
}
