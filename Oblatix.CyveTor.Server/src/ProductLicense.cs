/*
 * Minimal ComponentModel License carrying a key, seat quantity and name fixed at construction;
 * Dispose does nothing because it holds only those values.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private string _licenseKey;
    private int _quantity;
    private string _licenseName;

    public ProductLicense(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    public override string LicenseKey => _licenseKey;

    public string LicenseName => _licenseName;

    public int Quantity => _quantity;

    public override void Dispose()
    {
    }
}
