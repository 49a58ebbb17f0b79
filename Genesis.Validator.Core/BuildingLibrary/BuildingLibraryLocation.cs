/*
 * Builds the per-user storage root for version 1 of the building library under local application
 * data, recomputed on each access.
 */
namespace Genesis.Validator.Core.BuildingLibrary;

public static class BuildingLibraryLocation
{
    public static string Version1Root
    {
        get
        {
            // DoNotVerify yields the path even if the folder is absent; only an empty result
            // throws.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrWhiteSpace(localAppData)) throw new PlatformNotSupportedException("The current platform does not provide a LocalApplicationData directory.");
            return Path.Combine(localAppData, "Genesis", "ValidatorV2", "BuildingLibrary", "v1");
        }
    }
}
