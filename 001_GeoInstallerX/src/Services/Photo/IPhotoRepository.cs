using GeoInstallerX.ViewModels;
using System.Collections.ObjectModel;

namespace GeoInstallerX.Services.Photo
{
    /// <summary>
    /// Storage of photo metadata; the photo files themselves are kept by the photo managers.
    /// </summary>
    public interface IPhotoRepository
    {
        bool CreateRepositoryIfNotExists();
        ObservableCollection<ViewModelPhotoList> GetAll();
        bool DeleteAll();
        ObservableCollection<ViewModelPhotoList> GetPhotosForUpload(string smsNumber = PhotoManager.SMS_OPTION_ALL);
        ObservableCollection<ViewModelPhotoList> GetPhotosForDeployment(string smsNumber, uint deploymentTime);
        int GetPhotoCountByFilename(string fileName);
        bool Add(ViewModelPhotoList photo);
        bool Update(ViewModelPhotoList photo);
        bool Delete(ViewModelPhotoList photo);
    }
}
