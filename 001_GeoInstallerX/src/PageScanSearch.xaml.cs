using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PageScanSearch : ContentPage
	{
		List<SiteDetails> listOfSites = new List<SiteDetails>();
		public Action<ZXing.Result> OnItemSelected { get; set; }
		static readonly double OneWeekInSeconds = TimeSpan.FromDays(7).TotalSeconds;
		bool isSearchAllowed;

		public PageScanSearch()
		{
			InitializeComponent();
			ListOfSearchItems.ItemsSource = listOfSites;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// Casting to uint makes a device clock earlier than the last sync wrap to a huge
			// value, so it counts as stale. A zero timestamp (never synced) also fails this
			// one-week check.
			if ((uint)(ClassSharedCode.GetLocalUnixTimestamp() - Helpers.Settings.TimeOfLastServerSync) < OneWeekInSeconds)
			{
				isSearchAllowed = true;				
			}
			else
			{
				TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

				if (Helpers.Settings.TimeOfLastServerSync == 0)
				{
					await Dialogs.YesNoDialogShow
					(
						this,
						TranslatedText.scanSearchDialogTitleSearch,
						TranslatedText.scanSearchDialogPromptNoSyncData,
						() => { tcs.TrySetResult(true); },
						() => { tcs.TrySetResult(false); }
					);
				}
				else
				{
					await Dialogs.YesNoDialogShow
					(
						this,
						TranslatedText.scanSearchDialogTitleSearch,
						TranslatedText.scanSearchDialogPromptSyncDataOutOfDate,
						() => { tcs.TrySetResult(true); },
						() => { tcs.TrySetResult(false); }
					);

					// With old data on the device, searching stays allowed even if the user
					// declines to sync.
					isSearchAllowed = true;
				}

				if (await tcs.Task)
				{
					// The sync result replaces the flag, so a failed sync blocks searching even
					// when old data exists.
					isSearchAllowed = await ClassSharedCode.SynchroniseTheDatabase(this);
				}
				else
				{
					Dialogs.InfoDialogShow(this, TranslatedText.scanSearchDialogTitleSearch, TranslatedText.scanSearchDialogInfoSyncLater);
				}
			}
		}

		void ListOfSearchItems_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			SiteDetails item = (SiteDetails)e.Item;

			// Clears the row highlight after the tap.
			ListOfSearchItems.SelectedItem = null;
			Navigation.PopToRootAsync();

			// Serial and SMS number go in the second and third comma-separated fields, with the
			// first and last fields empty. It is shaped as a PDF417 scan so the caller handles it
			// like a scanned label.
			ZXing.Result newResult = new ZXing.Result("," + item.SerialNumber + "," + item.SmsNumber + ",", null, null, ZXing.BarcodeFormat.PDF_417);
			OnItemSelected?.Invoke(newResult);
		}

		void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			if ((string.IsNullOrWhiteSpace(e.NewTextValue)) && (isSearchAllowed))
			{
				// Search is empty so return to the full list of sites
				HandleSearchText(e.NewTextValue);
			}
		}

		void SearchBar_SearchButtonPressed(object sender, EventArgs e)
		{
			if (!isSearchAllowed)
			{
				Dialogs.InfoDialogShow(this, TranslatedText.genericTitleWarning, TranslatedText.scanSearchDialogWarningSyncData);
			}
			else
			{
				if (string.IsNullOrWhiteSpace(DatabaseSearchBar.Text))
				{
					Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops, TranslatedText.scanSearchDialogErrorBlankSearch);
				}
				else
				{
					// Search text not null so Process the text even if not showing
					string tempString = DatabaseSearchBar.Text;
					HandleSearchText(tempString);
				}
			}
		}

		private async void HandleSearchText(string text)
		{
			Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.scanSearchDialogLoadingSearching);

			// This body runs on a worker thread, so every UI change below goes through
			// BeginInvokeOnMainThread.
			await Task.Run(async () =>
			{
				listOfSites = LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers", false, 0);

				if (listOfSites != null)
				{
					if (!string.IsNullOrWhiteSpace(text))
					{
						text = text.ToLower();

						// Case-insensitive substring match on either serial or SMS number.
						listOfSites = listOfSites.FindAll(item => item.SerialNumber.ToLower().Contains(text) || item.SmsNumber.ToLower().Contains(text));
					}

					// Newest records first, by PosixTime.
					listOfSites = listOfSites.OrderByDescending(item => item.PosixTime).ToList();

					if (listOfSites != null)
					{
						foreach (SiteDetails item in listOfSites)
						{
							// Addresses are cut to 30 characters to fit one row.
							item.SiteAddress = ClassSharedCode.ShortenText(item.SiteAddress, 30);
						}
					}

					if ((listOfSites == null) || (listOfSites.Count == 0))
					{
						await Dialogs.YesNoDialogShow
						(
							this,
							TranslatedText.scanSearchDialogTitleSearch,
							TranslatedText.scanSearchDialogPromptSearchOnline,
							() =>
							{
								Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.scanSearchDialogLoadingSearchingOnline);
								// Server results replace the local ones. A null result from an
								// unreachable server shows the database load error.
								listOfSites = SearchOnServer();
							},
							() =>
							{
							}
						);
					}

					// CheckListAndDisplay returns at its first await, so the loading dialog closes
					// while the many-results prompt may still be open.
					CheckListAndDisplay();
					Dialogs.DismissLoadingDialog();
				}
				else
				{
					CheckListAndDisplay();
					Dialogs.DismissLoadingDialog();
				}
			});
		}

		/// <summary>
		/// Check the List and Display relevant message/buttons
		/// </summary>
		private async void CheckListAndDisplay()
		{
			// Set up a blank list of sites
			if (listOfSites == null)
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					LabelEmptyListText.Text = TranslatedText.dialogErrorDatabaseLoad;
					LabelEmptyList.IsVisible = true;
					ListOfSearchItems.IsVisible = false;
				});

				Dialogs.InfoDialogShow(this, TranslatedText.genericTitleDatabase, TranslatedText.dialogErrorDatabaseLoad);
			}
			// See if the List is empty
			else if (listOfSites.Count == 0)
			{
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					LabelEmptyListText.Text = TranslatedText.dialogInfoDatabaseEmpty;
					LabelEmptyList.IsVisible = true;
					ListOfSearchItems.IsVisible = false;
				});
			}
			// If more than 20 records display warning to user
			else if (listOfSites.Count > 20)
			{
				// Over 20 results, the user confirms before the list is shown. Declining shows
				// only the count.
				TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

				await Dialogs.YesNoDialogShow
				(
					this,
					TranslatedText.scanSearchDialogTitleSearch,
					string.Format(TranslatedText.scanSearchDialogPromptResultsFound, listOfSites.Count),
					() => { tcs.TrySetResult(true); },
					() => { tcs.TrySetResult(false); }
				);

				if (await tcs.Task)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						LabelEmptyList.IsVisible = false;
						ListOfSearchItems.IsVisible = true;
					});

					PopulateDatabaseList();
				}
				else
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						LabelEmptyListText.Text = string.Format(TranslatedText.scanSearchDialogPromptResultsFoundNoDisplay, listOfSites.Count);
						LabelEmptyList.IsVisible = true;
						ListOfSearchItems.IsVisible = false;
					});
				}
			}
			// Result is okay so populate the database list
			else
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					LabelEmptyList.IsVisible = false;
					ListOfSearchItems.IsVisible = true;
				});

				PopulateDatabaseList();
			}
		}

		/// <summary>
		/// Populates the Database list of sites after the search has taken place.
		/// </summary>
		private void PopulateDatabaseList()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				// Clearing first makes the ListView drop its old rows before binding the new list.
				ListOfSearchItems.ItemsSource = null;
				ListOfSearchItems.ItemsSource = listOfSites;

				// Removing before adding leaves exactly one handler, including the one wired in
				// XAML, however many searches run.
				ListOfSearchItems.ItemTapped -= ListOfSearchItems_ItemTapped;
				ListOfSearchItems.ItemTapped += ListOfSearchItems_ItemTapped;
			});
		}

		/// <summary>
		/// Searches the server for sites matching the search text.
		/// </summary>
		/// <returns>The sites found, or null if the server could not be reached.</returns>
		private List<SiteDetails> SearchOnServer()
		{
			// The full list of current sites and search found sites
			List<SiteDetails> fullListOfSites = new List<SiteDetails>();
			List<SiteDetails> listOfSitesBySite = new List<SiteDetails>();
			List<SiteDetails> listOfSitesBySerial = new List<SiteDetails>();

			string searchText = DatabaseSearchBar.Text;

			// Search the server for the site details. Doesn't matter if the response is 
			// null as we just want to add results
			listOfSitesBySite = ClassSharedCode.GetSiteDetailsFromServer(this, searchText);

			// Error so no result returned (No internet)
			// A serial that matches nothing also gives false, so the search fails only when the
			// number found no site either.
			if (!ClassSharedCode.GetSiteDetailsBySerialNumber(this, searchText, ref listOfSitesBySerial) && listOfSitesBySite == null)
			{
				return null;
			}

			// Add the site details found by site
			if (listOfSitesBySite != null)
			{
				fullListOfSites.AddRange(listOfSitesBySite);
			}

			if (listOfSitesBySerial != null)
			{
				// Add the site details found by serial number that are not already in the list
				for (int i = 0; i < listOfSitesBySerial.Count; i++)
				{
					// Duplicates are matched on SMS number. The copy found by the site lookup is
					// the one kept.
					if (fullListOfSites.FindIndex(item => item.SmsNumber == listOfSitesBySerial[i].SmsNumber) < 0)
					{
						fullListOfSites.Add(listOfSitesBySerial[i]);
					}
				}
			}

			// Now order the found items by SMS number
			return fullListOfSites.OrderBy(item => item.SmsNumber).ToList();
		}
	}
}
