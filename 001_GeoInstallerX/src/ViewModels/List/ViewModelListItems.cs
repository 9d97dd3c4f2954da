using System;

namespace GeoInstallerX.ViewModels.List
{
    /// <summary>
    /// Values shown by one list item cell: a header, the current value below it and an optional
    /// image. Visible shows the image, and OnClickAction runs when the image is tapped.
    /// </summary>
    public class ViewModelListItems : BindableObjectBase
    {
        private string _header;
        private string _subHeader;
        private string _imageSourceFile;
        private bool _visible;
        private EventHandler _onClickAction;

        public string Header
        {
            get => _header;
            set => SetProperty(ref _header, value);
        }

        public string SubHeader
        {
            get => _subHeader;
            set => SetProperty(ref _subHeader, value);
        }

        public string ImageSourceFile
        {
            get => _imageSourceFile;
            set => SetProperty(ref _imageSourceFile, value);
        }

        public bool Visible
        {
            get => _visible;
            set => SetProperty(ref _visible, value);
        }

        public EventHandler OnClickAction
        {
            get => _onClickAction;
            set => SetProperty(ref _onClickAction, value);
        }
    }
}
