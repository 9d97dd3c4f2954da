/*
 * Xamarin.Forms page whose compiled XAML binds to an upload-errors view model supplied by the
 * caller.
 */
using GeoInstallerX.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GeoInstallerX.PageUpload
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PageUploadErrors : ContentPage
	{
		public PageUploadErrors(UploadErrorsViewModel viewModel)
		{
			InitializeComponent();
			// A null view model throws here, after the layout is built but before any binding
			// context is assigned.
			var safeViewModel = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
			BindingContext = safeViewModel;
		}
	}
}
