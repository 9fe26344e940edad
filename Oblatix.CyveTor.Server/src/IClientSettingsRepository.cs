/// <summary>
/// Checks a licence: clientValue is the licence name, licenseScope the licence key. Null when
/// the key does not hold a licence for the name.
/// </summary>
internal interface IClientSettingsRepository
{
    LicenseTerms Validate(string clientValue, string licenseScope);
}
