/*
 * Status values for a trial period and for a license.
 */
namespace EsnafKasa.Services.Licensing
{
    public enum TrialStatus
    {
        Active,
        Expired
    }

    public enum LicenseStatus
    {
        NotActivated,
        Valid,
        Expired,
        Invalid
    }
}
