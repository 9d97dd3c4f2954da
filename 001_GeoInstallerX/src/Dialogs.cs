using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GeoInstallerX
{
    /// <summary>
    /// The app's popups, shown through Xamarin.Forms' own page dialogs on the main thread. A call
    /// without a page uses the page on top of the app. The loading dialog is a small modal page;
    /// only one is shown at a time, and its show, text and dismiss steps run in the order they
    /// were called.
    /// </summary>
    public static class Dialogs
    {
        private static LoadingPage _loadingPage;

        #region Alerts

        /// <summary>
        /// Returns at once; the alert stays up until the user closes it.
        /// </summary>
        public static void InfoDialogShow(Page page, string title, string message)
        {
            Device.BeginInvokeOnMainThread(async () => await GetPage(page).DisplayAlert(title, message, TranslatedText.genericButtonOk));
        }

        /// <summary>
        /// Completes once the user has answered and the matching action has run on the main thread.
        /// </summary>
        public static Task<bool> YesNoDialogShow(Page page, string title, string message, Action onCompleteTrue = null, Action onCompleteFalse = null)
        {
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                bool answer = await GetPage(page).DisplayAlert(title, message, TranslatedText.GenericLabelYes, TranslatedText.GenericLabelNo);
                (answer ? onCompleteTrue : onCompleteFalse)?.Invoke();
                return answer;
            });
        }

        /// <summary>
        /// A two-button alert with the caller's button texts. Returns at once.
        /// </summary>
        public static void ActionDialogShow(Page page, string title, string message, string positiveText, string negativeText, Action onPositive, Action onNegative)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                bool positive = await GetPage(page).DisplayAlert(title, message, positiveText, negativeText);
                (positive ? onPositive : onNegative)?.Invoke();
            });
        }

        /// <summary>
        /// Forms has no toast, so the text is shown as an untitled alert that nobody waits for.
        /// </summary>
        public static void ShowShortToast(string message)
        {
            InfoDialogShow(null, string.Empty, message);
        }

        /// <summary>
        /// A text prompt holding <paramref name="text"/>. onPositive gets the entered text on OK;
        /// cancel does nothing. isNumeric gives a numeric keyboard; showExtraSpace leaves an empty
        /// line between the title and the entry.
        /// </summary>
        public static void ShowEntryDialog(string title, string text, Action<string> onPositive, bool isNumeric = false, bool showExtraSpace = true)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                string entered = await GetPage(null).DisplayPromptAsync(title, showExtraSpace ? Environment.NewLine : null,
                    TranslatedText.genericButtonOk, TranslatedText.genericButtonCancel,
                    keyboard: isNumeric ? Keyboard.Numeric : Keyboard.Default, initialValue: text ?? string.Empty);
                if (entered != null)
                {
                    onPositive?.Invoke(entered);
                }
            });
        }

        #endregion

        #region Loading dialog

        /// <summary>
        /// Shows the loading dialog, or changes the texts of the one already shown. With onCancel a
        /// Cancel button closes the dialog and then runs onCancel.
        /// </summary>
        public static void LoadingDialogShow(string title, string message, Action onCancel = null)
        {
            ShowLoading(title, message, TranslatedText.genericButtonCancel, onCancel);
        }

        /// <summary>
        /// As LoadingDialogShow with the cancel button's text given; completes once it is shown.
        /// </summary>
        public static Task LoadingShowAsync(string title, string message, string cancelText, Action onCancel)
        {
            return ShowLoading(title, message, cancelText, onCancel);
        }

        /// <summary>
        /// Changes the message of the loading dialog shown; does nothing when none is shown.
        /// </summary>
        public static void LoadingDialogSetText(string message)
        {
            Device.BeginInvokeOnMainThread(() => _loadingPage?.SetMessage(message));
        }

        /// <summary>
        /// Closes the loading dialog; does nothing when none is shown.
        /// </summary>
        public static void DismissLoadingDialog()
        {
            DismissLoading();
        }

        /// <summary>
        /// As DismissLoadingDialog; completes once the dialog is closed.
        /// </summary>
        public static Task LoadingDismissAsync()
        {
            return DismissLoading();
        }

        private static Task ShowLoading(string title, string message, string cancelText, Action onCancel)
        {
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                if (_loadingPage != null)
                {
                    _loadingPage.Set(title, message, cancelText, onCancel);
                    return;
                }
                _loadingPage = new LoadingPage();
                _loadingPage.Set(title, message, cancelText, onCancel);
                await Application.Current.MainPage.Navigation.PushModalAsync(_loadingPage, false);
            });
        }

        private static Task DismissLoading()
        {
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                var page = _loadingPage;
                _loadingPage = null;
                if (page == null)
                {
                    return;
                }
                // A page pushed over the dialog keeps it from being popped now; it then pops
                // itself when it is uncovered.
                page.IsDismissed = true;
                var modalStack = Application.Current.MainPage.Navigation.ModalStack;
                if (modalStack.LastOrDefault() == page)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync(false);
                }
            });
        }

        #endregion

        /// <summary>
        /// The given page, or else the top page of the app that is not the loading dialog.
        /// </summary>
        private static Page GetPage(Page page)
        {
            if (page != null)
            {
                return page;
            }
            var mainPage = Application.Current.MainPage;
            return mainPage.Navigation.ModalStack.LastOrDefault(p => !(p is LoadingPage)) ?? mainPage;
        }

        /// <summary>
        /// Title, message, a running activity indicator and an optional Cancel button.
        /// </summary>
        private class LoadingPage : ContentPage
        {
            private readonly Label _title = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
            private readonly Label _message = new Label { HorizontalTextAlignment = TextAlignment.Center };
            private readonly Button _cancel = new Button();
            private Action _onCancel;

            public bool IsDismissed { get; set; }

            public LoadingPage()
            {
                _cancel.Clicked += (sender, args) =>
                {
                    var onCancel = _onCancel;
                    DismissLoadingDialog();
                    onCancel?.Invoke();
                };
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(24),
                    Spacing = 16,
                    Children = { _title, new ActivityIndicator { IsRunning = true }, _message, _cancel }
                };
            }

            public void Set(string title, string message, string cancelText, Action onCancel)
            {
                Title = title;
                _title.Text = title;
                _message.Text = message;
                _cancel.Text = cancelText;
                _cancel.IsVisible = onCancel != null;
                _onCancel = onCancel;
            }

            public void SetMessage(string message)
            {
                _message.Text = message;
            }

            protected override async void OnAppearing()
            {
                base.OnAppearing();
                if (IsDismissed && Navigation.ModalStack.LastOrDefault() == this)
                {
                    await Navigation.PopModalAsync(false);
                }
            }

            // A loading dialog is closed by the app or its Cancel button, not by the back key.
            protected override bool OnBackButtonPressed() => true;
        }
    }
}
