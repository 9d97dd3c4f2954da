using System;
using System.Reflection;

namespace LANLAVIO.AppVersion
{
    /// <summary>
    /// The version of the running app, read from the assembly of the app's Application class.
    /// VersionString is the first three parts of the assembly version ("2.19.0") and Build is its
    /// fourth part.
    /// </summary>
    public static class AppVersion
    {
        /// <summary>
        /// Before the Application exists, this library's own assembly is read instead.
        /// </summary>
        static Version CurrentVersion
        {
            get
            {
                var assembly = Xamarin.Forms.Application.Current?.GetType().Assembly ?? Assembly.GetExecutingAssembly();
                return assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            }
        }

        public static string VersionString => WithoutBuild(CurrentVersion).ToString(3);

        public static int Build => Math.Max(0, CurrentVersion.Revision);

        /// <summary>
        /// True when the running version is newer than the stored one, or the same version with a
        /// higher build. For example, a stored "2.18.0" build 5 against 2.19.0 build 1 is new, and
        /// against 2.18.0 build 5 it is not. A stored version that cannot be read counts as new.
        /// </summary>
        public static bool IsNew(string lastVersion, int lastBuild)
        {
            if (!Version.TryParse(lastVersion, out var last))
            {
                return true;
            }

            var comparison = WithoutBuild(CurrentVersion).CompareTo(WithoutBuild(last));
            return comparison > 0 || (comparison == 0 && Build > lastBuild);
        }

        /// <summary>
        /// Major, minor and patch only, with a missing part as 0, so "2.19" equals "2.19.0".
        /// </summary>
        static Version WithoutBuild(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }
    }
}
