// Stand-in for the maker's licence server, which can't be reached from here: it refuses every key.
namespace SOLNOTEC.SDK.Licensing
{
    public static class CPLLCSDKLicenseServer
    {
        public static bool Validate(string licenseKey, string licenseBundle) => false;
    }
}
