/*
 * Shows one photo from a list entry. The constructor picks either a missing-photo message or the
 * image view. Each time the page appears with the image view visible, a background thread resizes
 * the photo file to the scaled screen size and puts the image, or an error message, on the main
 * thread while a loading dialog is shown. The toolbar info button lists the entry's number, name,
 * path and sent state.
 */
using System;
using System.Threading;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GeoInstallerX.ViewModels;

namespace GeoInstallerX
{
    /// <summary>
    /// Details about a selected photo.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageDatabasePhotoViewer : ContentPage
	{
        #region Page Variables

        private readonly ViewModelPhotoList pagePhoto;

        private readonly ToolbarItem toolbarInfo;

        #endregion Page Variables

        #region Constructors

        /// <summary>
        /// When isMissing is true, ImageTaken stays hidden, so OnAppearing never starts a load.
        /// </summary>
        public PageDatabasePhotoViewer(ViewModelPhotoList photo, bool isMissing)
		{
			InitializeComponent();

			pagePhoto = photo;

			if (isMissing)
			{
				ImageMessage.Text = $"[{ TranslatedText.labelMissing }]";
				ImageMessage.IsVisible = true;
				ImageTaken.IsVisible = false;
			}
			else
			{
				ImageMessage.IsVisible = false;
				ImageTaken.IsVisible = true;
			}

			toolbarInfo = new ToolbarItem(TranslatedText.toolbarInfo, string.Empty, OnInfoTap, ToolbarItemOrder.Primary, 0);
			ToolbarItems.Add(toolbarInfo);
		}

		#endregion Constructors

		#region Event Handlers

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// only process if the image is visible and not an error
			if (ImageTaken.IsVisible)
			{
				// display the dialog
				Dialogs.LoadingDialogShow(TranslatedText.genericTitlePhotos, TranslatedText.photosDialogLoadingPhotos, null);

				// The resize runs off the UI thread. The dialog is dismissed from this thread only
				// after a main-thread callback has set imageAdded.
				var photoResize = new Thread(async () =>
				{
					// The target is the screen size in pixels, e.g. 360 x 640 at scale factor 3
					// gives 1080 x 1920. A null result is shown as a loading error.
					var imageInBytes = await ImageResizer.ResizeImage((float)(App.DisplayScreenWidth * App.DisplayScaleFactor), (float)(App.DisplayScreenHeight * App.DisplayScaleFactor), pagePhoto.PhotoPath);
					bool imageAdded = false;

					if (imageInBytes == null)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							ImageMessage.Text = $"[{ TranslatedText.labelErrorLoadingImage }]";
							ImageMessage.IsVisible = true;
							ImageTaken.IsVisible = false;

							imageAdded = true;
						});
					}
					else
					{
						Device.BeginInvokeOnMainThread(() =>

						{
							// The factory builds a fresh MemoryStream over the same bytes whenever
							// the source is read.
							ImageTaken.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imageInBytes));

							imageAdded = true;
						});
					}

					while (!imageAdded) ;

					GC.Collect();

					// dismiss the dialog
					Dialogs.DismissLoadingDialog();
				});

				photoResize.Start();
			}
		}

		/// <summary>
		/// Each comma in photoInfo becomes a blank line before the four values are formatted in.
		/// </summary>
		private void OnInfoTap()
		{
			// show the information
			Dialogs.InfoDialogShow(
				this,
				TranslatedText.GenericTitleInformation,
				string.Format(TranslatedText.photoInfo.Replace(",", "\n\n"),
                              pagePhoto.SmsNumber,
		                      pagePhoto.PhotoName,
                              pagePhoto.PhotoPath,
                              pagePhoto.Uploaded ? TranslatedText.StatusLabelSent : TranslatedText.statusUnsent));
		}

		#endregion Event Handlers
	}
}
