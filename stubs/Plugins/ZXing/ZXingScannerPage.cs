// Stand-in for ZXing.Net.Mobile.Forms (ZXingScannerPage, ZXingDefaultOverlay) and
// ZXing.Mobile.MobileBarcodeScanningOptions, written from the app's caller (ClassSharedCode.OpenScanPage).
// The result type is ZXing.Result of the served ZXing.Net. There is no camera: the label in front of it
// is given by the setting below.
// Setting: GEOX_SCAN, the text the scanner reads each time its page appears (unset: nothing is read).
using System;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        /// <summary>
        /// The page shows the overlay; the options only tune a camera, which is absent here.
        /// </summary>
        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Content = customOverlay;
        }

        public event ScanResultDelegate OnScanResult;

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var text = Environment.GetEnvironmentVariable("GEOX_SCAN");
            if (string.IsNullOrEmpty(text))
                return;

            // Raised after the page has finished appearing, as a decoded frame would be.
            Device.BeginInvokeOnMainThread(() =>
                OnScanResult?.Invoke(new Result(text, null, null, BarcodeFormat.PDF_417)));
        }
    }

    /// <summary>
    /// The scanner's default overlay: a text above and a text below the scanning window.
    /// </summary>
    public class ZXingDefaultOverlay : Grid
    {
        private readonly Label _topText;
        private readonly Label _bottomText;

        public ZXingDefaultOverlay()
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _topText = new Label { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            _bottomText = new Label { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            Children.Add(_topText, 0, 0);
            Children.Add(_bottomText, 0, 2);
        }

        public string TopText
        {
            get => _topText.Text;
            set => _topText.Text = value;
        }

        public string BottomText
        {
            get => _bottomText.Text;
            set => _bottomText.Text = value;
        }
    }
}

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? AutoRotate { get; set; }
    }
}
