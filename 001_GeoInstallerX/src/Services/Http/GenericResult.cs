/*
 * Immutable wrapper for one value of any type, so that value fits where a class is required.
 */
namespace GeoInstallerX.Services.Http
{
    public sealed class GenericResult<T>
    {
        #region Constructors

        public GenericResult(T result)
        {
            Result = result;
        }

        #endregion

        #region Properties

        public T Result { get; }

        #endregion
    }
}
