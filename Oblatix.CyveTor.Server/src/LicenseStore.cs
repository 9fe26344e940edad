/// <summary>
/// The licence that a key stands for: the key itself as the licence name, for the validator to
/// check. A blank key holds no licence.
/// </summary>
internal class LicenseStore
{
    public ProductLicense GetLicense(string storageKey, string key)
    {
        return string.IsNullOrWhiteSpace(key) ? null : new ProductLicense(storageKey, 0, key);
    }
}
