using System;

namespace GeoInstallerX
{
    /// <summary>
    /// What ValidatePermissionsAsync asked for and what was granted, one bit each, so callers test
    /// the result with HasFlag.
    /// </summary>
    [Flags]
    public enum PermissionState
    {
        None = 0,
        StorageRequested = 1,
        StorageEnabled = 2,
        LocationRequested = 4,
        LocationEnabled = 8,
        CameraRequested = 16,
        CameraEnabled = 32,
        PhotosRequested = 64,
        PhotosEnabled = 128
    }
}
