/*
 * Builds and shows the list of failed upload results. ShowUploadErrors keeps only failures, labels
 * each by upload type, shortens its message, extracts any error code, adds the group to ErrorItems
 * and then pushes a modal error page on the main thread. _callingPage starts as the page that
 * asked and is replaced by the pushed error page, so DoneCommand later pops that error page.
 * OnDone run before the page is shown would pop from the original caller instead.
 */
using GeoInstallerX.Models;
using GeoInstallerX.PageUpload;
using GeoInstallerX.ViewModels.List;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace GeoInstallerX.ViewModels
{
    public class UploadErrorsViewModel : ViewModelBase
    {
        private Page _callingPage;

        private ObservableCollection<GenericListGroup<UploadErrorItem>> _errorItems;

        public ObservableCollection<GenericListGroup<UploadErrorItem>> ErrorItems
        {
            get => _errorItems;
            private set => SetProperty(ref _errorItems, value);
        }

        /// <summary>
        /// Each read of this property creates a new command instance.
        /// </summary>
        public ICommand DoneCommand => new AsyncCommand(OnDone);

        public UploadErrorsViewModel(Page callingPage)
        {
            _callingPage = callingPage ?? throw new System.ArgumentNullException(nameof(callingPage));
            ErrorItems = new ObservableCollection<GenericListGroup<UploadErrorItem>>();
        }

        public async Task ShowUploadErrors(IReadOnlyList<UploadResult> listOfResponses)
        {
            // One group titled with the translated heading holds all failures; it is added even
            // when there are none, and each call adds another group.
            var errorNames = new GenericListGroup<UploadErrorItem>(TranslatedText.UploadErrorsTitle);

            foreach (var errorResult in listOfResponses.Where(x => !x.Success))
            {
                string errorType;
                // Any upload type other than the four listed gets the photo title.
                switch (errorResult.UploadType)
                {
                    case UploadResult.ItemType.NewInstall:
                        errorType = TranslatedText.labelInstallTypeNew;
                        break;
                    case UploadResult.ItemType.LiftAndShift:
                        errorType = TranslatedText.labelInstallTypeLS;
                        break;
                    case UploadResult.ItemType.Swap:
                        errorType = TranslatedText.deviceSwapPageTitle;
                        break;
                    case UploadResult.ItemType.NewSite:
                        errorType = TranslatedText.UploadTypeNewSite;
                        break;
                    default:
                        errorType = TranslatedText.titlePhoto;
                        break;
                }

                var errorResponse = errorResult.TranslatedMessage;

                // With no translated message, the server message is used, and when that is empty
                // too, the server version text.
                if (string.IsNullOrEmpty(errorResponse))
                {
                    errorResponse = !string.IsNullOrEmpty(errorResult.ServerMessage) 
                        ? errorResult.ServerMessage 
                        : errorResult.ServerVersion;
                }
                else
                {
                    // Text from the error-code label onward is cut off and shown separately as
                    // ErrorCode; if the label starts at index 20, Detail is the first 20
                    // characters, trimmed.
                    var index = errorResponse.IndexOf(TranslatedText.ErrorCodeLabel);
                    errorResponse = index == -1 ? errorResponse : errorResponse.Substring(0, index).Trim();
                }

                // ErrorCode is read from TranslatedMessage, so a row that fell back to a server
                // message gets an empty code.
                errorNames.Add(new UploadErrorItem
                {
                    Title = errorType,
                    Detail = errorResponse,
                    SmsNumber = errorResult.SmsNumber,
                    ErrorCode = GetErrorCodeFromServerResponse(errorResult.TranslatedMessage),
                });
            }

            ErrorItems.Add(errorNames);
            await ShowUploadErrorsPage();
        }

        /// <summary>
        /// Extracts the error code embedded in the server response eg
        /// Logger Already Exists. (E2154) return Success No.
        /// </summary>
        private static string GetErrorCodeFromServerResponse(string response)
        {
            var errorCode = string.Empty;
            if (string.IsNullOrEmpty(response)) return errorCode;
            // IndexOf(string) without a comparison argument matches culture-sensitively, as in the
            // Detail trimming above.
            var index = response.IndexOf(TranslatedText.ErrorCodeLabel);
            if (index > -1)
            {
                //Error code in brackets at the end of the message (E9999)
                errorCode = response.Substring(index + TranslatedText.ErrorCodeLabel.Length).Trim();
            }
            return errorCode;
        }

        private async Task ShowUploadErrorsPage()
        {
            var tcs = new TaskCompletionSource<bool>();
            // The page is created and pushed on the UI thread, and the TaskCompletionSource lets
            // the caller await until that push has finished.
            Device.BeginInvokeOnMainThread(async () =>
            {
                var errorsPage = new PageUploadErrors(this);
                await _callingPage.Navigation.PushModalAsync(errorsPage);
                // After this swap, OnDone pops the error page rather than the page that asked for
                // it.
                _callingPage = errorsPage;
                tcs.SetResult(true);
            });
            await tcs.Task;
        }

        private async Task OnDone()
        {
            await _callingPage.Navigation.PopModalAsync();
        }
    }

    /// <summary>
    /// One row of the error list; each setter raises PropertyChanged only when its value changes,
    /// and Detail can be overridden.
    /// </summary>
    public class UploadErrorItem : BindableObjectBase
    {
        private string _title;
        private string _errorCode = string.Empty;
        private string _smsNumber;
        private string _detail;
       
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string ErrorCode
        {
            get => _errorCode;
            set => SetProperty(ref _errorCode, value);
        }

        public string SmsNumber
        {
            get => _smsNumber;
            set => SetProperty(ref _smsNumber, value);
        }

        public virtual string Detail
        {
            get => _detail;
            set => SetProperty(ref _detail, value);
        }
    }
}
