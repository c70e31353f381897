namespace MelveVo.Plugin.Marketplace.Cdon;

/// <summary>
/// Licence status reported by the licence client
/// </summary>
public enum LicenseStatus
{
    Active = 1,
    Trial = 2,
    TrialExpired = 3,
    Expired = 4
}
