using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX
{
    /// <summary>
    /// Page listing items to pick from.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageDropDown : ContentPage
	{
        #region Page Variables

        /// <summary>
        /// Called with the tapped text before the page pops, so it must be set before the list can
        /// be tapped.
        /// </summary>
        public Action<string> OnItemSelected { get; set; }

        #endregion Page Variables

        #region Constructors

        /// <summary>
        /// Constructor for the drop down.
        /// </summary>
        /// <param name="arrayToDisplay">Elements to display, or null for empty</param>
        public PageDropDown(string[] arrayToDisplay = null)
		{
			InitializeComponent();

            // create an empty array, if null
			if (arrayToDisplay == null)
			{
				// A null list shows one placeholder row; tapping it passes that placeholder text
				// to OnItemSelected.
				arrayToDisplay = new string[] { TranslatedText.genericLabelEmpty };
			}

			// populate the table view
			listOfDropDownItems.ItemsSource = arrayToDisplay;
		}

		#endregion Constructors

		#region Event Handlers

		private void ListOfDropDownItems_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// ItemsSource holds only strings, so the cast yields the tapped text.
			string item = e.Item as string;

            // pass the item to the caller
			OnItemSelected(item);

            // close the view
			Navigation.PopAsync();
		}

		#endregion Event Handlers
	}
}
