/*
 * Adds a Title and an overridable IsBusy flag to BindableObjectBase, each raising change
 * notification only when its value differs.
 */
namespace GeoInstallerX.ViewModels
{
    public abstract class ViewModelBase : BindableObjectBase
    {
        private string title;
        private bool isBusy;

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public virtual bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }
    }
}
