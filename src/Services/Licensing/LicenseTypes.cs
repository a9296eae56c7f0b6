namespace EsnafKasa.Services.Licensing
{
    public enum TrialState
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
