/*
 * Holds one photo entry for a bound list and raises its own PropertyChanged instead of deriving
 * from BindableObjectBase. Unlike SetProperty, its setters assign and notify without comparing, so
 * assigning an equal value still raises the event. DoesntExist and PhotoShowPath have no setters;
 * they are refreshed by extra notifications sent from the PhotoExists and PhotoPath setters.
 * PhotoTaken is computed on each read from PhotoTime.
 */
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using Xamarin.Forms;

namespace GeoInstallerX.ViewModels
{
    public class ViewModelPhotoList : System.ComponentModel.INotifyPropertyChanged
    {
        private ImageSource _imageSrc;
        private string _smsNumber;
        private string _photoName;
        private string _photoPath;
        private bool _uploaded;
        private bool _photoExists;

        private uint _deploymentTime;
        private string _fileName;
        private PhotoImportType _importType;
        private long _photoTime;

        /// <summary>
        /// Has no setter of its own, so it is kept current only by the notification sent alongside
        /// PhotoExists.
        /// </summary>
        public bool DoesntExist => !_photoExists;

        public bool PhotoExists
        {
            get => _photoExists;
            set
            {
                // A second notification follows so bindings to the negated flag refresh too.
                _photoExists = value;
                OnPropertyChanged(nameof(PhotoExists));
                OnPropertyChanged(nameof(DoesntExist));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ImageSource ImageSrc
        {
            get => _imageSrc;
            set
            {
                _imageSrc = value;
                OnPropertyChanged(nameof(ImageSrc));
            }
        }

        public string SmsNumber
        {
            get => _smsNumber;
            set
            {
                _smsNumber = value; 
                OnPropertyChanged(nameof(SmsNumber));
            }
        }

        public string PhotoName
        {
            get => _photoName;
            set
            {
                _photoName = value;
               OnPropertyChanged(nameof(PhotoName));
            }
        }

        public string PhotoPath
        {
            get => _photoPath;
            set
            {
                _photoPath = value;
                OnPropertyChanged(nameof(PhotoPath));
                // PhotoShowPath returns PhotoPath, so its change is announced from this setter.
                OnPropertyChanged(nameof(PhotoShowPath));
            }
        }

        /// <summary>
        /// The file the photo list shows, which is the photo's own file.
        /// </summary>
        public string PhotoShowPath => PhotoPath;

        /// <summary>
        /// When the photo was taken, in local time.
        /// </summary>
        public string PhotoTaken => System.DateTimeOffset.FromUnixTimeMilliseconds(PhotoTime).LocalDateTime.ToString(ClassSharedCode.DATE_FORMAT_DATE_TIME);

        public uint DeploymentTime
        {
            get => _deploymentTime;
            set
            {
                _deploymentTime = value;
                OnPropertyChanged(nameof(DeploymentTime));
            }
        }

        /// <summary>
        /// Setting this raises no notification, so PhotoTaken, which reads it as Unix milliseconds,
        /// does not refresh bound views; a value of 0 shows midnight 1 January 1970 UTC in local
        /// time.
        /// </summary>
        public long PhotoTime
        {
            get => _photoTime;
            set => _photoTime = value;
        }

        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                OnPropertyChanged(nameof(FileName));
            }
        }



        public PhotoImportType ImportType
        {
            get => _importType;
            set
            {
                _importType = value;
                OnPropertyChanged(nameof(ImportType));
            }
        }

        public bool Uploaded
        {
            get => _uploaded;
            set
            {
                _uploaded = value;
                OnPropertyChanged(nameof(Uploaded));
            }
        }

        /// <summary>
        /// Every setter passes an explicit name, which lets one setter announce several properties.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
