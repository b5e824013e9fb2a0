// Stand-in for the host's licence server (CALBEREL.Atlas.License). It always refuses: no user has
// any licensed feature, and nothing here can be set to change that.
namespace CALBEREL.Atlas.License
{
    public enum ATFeature
    {
        NotificationEMail = 1,
    }

    public static class ATLicenseServices
    {
        public static bool HasUserFeature(ATGuid a_user, ATFeature a_feature) => false;
    }
}
