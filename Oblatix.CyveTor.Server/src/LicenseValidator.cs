/*
 * Checks a client-supplied value against a stored license and reports the license's terms.
 * LicenseValidator fetches the license for a fixed storage key and the requested scope, parses its
 * name into a LicenseKey holding key text, expiry date and optional version, and compares that key
 * with the encoded, left-padded client value. Expiry is judged against a date read from a settings
 * snapshot. ServicesModule registers the store and validator with Autofac as shared single
 * instances.
 */
using System;
using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;

internal class LicenseValidator : IClientSettingsRepository
{
    private readonly LicenseStore licenseStore;
    private readonly GlobalAppSettings globalAppSettings;
    /// <summary>
    /// Resolved once per instance; with singleton registration that means once per container.
    /// </summary>
    private readonly string licenseStorageKey = TextResources.LookupString(4689);

    public LicenseValidator(LicenseStore licenseStore, GlobalAppSettings globalAppSettings)
    {
        this.licenseStore = licenseStore;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Returns null when no license exists for the scope or the key does not match; otherwise terms
    /// carrying an expired flag, the expiry date and the version.
    /// </summary>
    public LicenseTerms Validate(string clientValue, string licenseScope)
    {
        // The current date comes from settings, not the system clock, so expiry follows the
        // configured value.
        DateOnly currentDateOnly = globalAppSettings.GetSnapshot(null, ArrayLoader.GetInt(0) != 0).Get<DateOnly>(TextResources.LookupString(7716));
        ProductLicense license = licenseStore.GetLicense(licenseStorageKey, licenseScope);

        if (license == null)
        {
            return null;
        }

        var licenseKey = new LicenseKey(license.LicenseName);

        // Padding the encoded value on the left brings it to the key field's width before an
        // ordinal, case-sensitive comparison.
        var matches = licenseKey.Key == Encoder.Encode(clientValue).PadLeft(ArrayLoader.GetInt(20), (char)ArrayLoader.GetInt(21));
        if (!matches)
        {
            return null;
        }

        // Expired only when the expiry date is strictly earlier, so a license expiring today still
        // counts as valid.
        return new LicenseTerms(licenseKey.ExpiryDate < currentDateOnly, licenseKey.ExpiryDate, licenseKey.Version);
    }

    private class LicenseKey
    {
        private readonly string key;
        private readonly DateOnly expiryDate;
        private readonly int? version;

        public string Key
        {
            get { return key; }
        }

        public DateOnly ExpiryDate
        {
            get { return expiryDate; }
        }

        public int? Version
        {
            get { return version; }
        }

        /// <summary>
        /// Substring throws ArgumentOutOfRangeException when the serialized text is shorter than a
        /// field it reads; version stays null unless the length matches exactly.
        /// </summary>
        public LicenseKey(string serialized)
        {
            key = serialized.Substring(ArrayLoader.GetInt(0), ArrayLoader.GetInt(20));
            expiryDate = new DateOnly(ArrayLoader.GetInt(22), ArrayLoader.GetInt(3), ArrayLoader.GetInt(3)).AddDays(ReadThreeByteValue(serialized.Substring(ArrayLoader.GetInt(20), ArrayLoader.GetInt(20))));
            version = serialized.Length != ArrayLoader.GetInt(23) ? null : ReadFourByteValue(serialized.Substring(ArrayLoader.GetInt(24), ArrayLoader.GetInt(19)));
        }

        /// <summary>
        /// Hex-decodes the field and weights three bytes as positional digits of one multiplier;
        /// too few decoded bytes throws IndexOutOfRangeException.
        /// </summary>
        private static int ReadThreeByteValue(string value)
        {
            byte[] bytes = HexDecoder.Decode(value);
            return bytes[ArrayLoader.GetInt(0)] * ArrayLoader.GetInt(1) * ArrayLoader.GetInt(1) + bytes[ArrayLoader.GetInt(3)] * ArrayLoader.GetInt(1) + bytes[ArrayLoader.GetInt(18)];
        }

        /// <summary>
        /// Same scheme as ReadThreeByteValue, extended to four bytes.
        /// </summary>
        private static int ReadFourByteValue(string value)
        {
            byte[] bytes = HexDecoder.Decode(value);
            return bytes[ArrayLoader.GetInt(0)] * ArrayLoader.GetInt(1) * ArrayLoader.GetInt(1) * ArrayLoader.GetInt(1) + bytes[ArrayLoader.GetInt(3)] * ArrayLoader.GetInt(1) * ArrayLoader.GetInt(1) + bytes[ArrayLoader.GetInt(18)] * ArrayLoader.GetInt(1) + bytes[ArrayLoader.GetInt(20)];
        }
    }
}

internal class ServicesModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseStore>().SingleInstance();
        // Exposed only through IClientSettingsRepository, so consumers resolve that interface.
        builder.RegisterType<LicenseValidator>().As<IClientSettingsRepository>().SingleInstance();
    }
}

internal static class StringDefaults
{
    /// <summary>
    /// These fields are not readonly and can be reassigned at run time.
    /// </summary>
    public static string PrimaryDefault = string.Empty;
    public static string SecondaryDefault = string.Empty;
    public static string TertiaryDefault = string.Empty;
    public static string QuaternaryDefault = string.Empty;
    public static string QuinaryDefault = string.Empty;
    public static string SenaryDefault = string.Empty;
    public static string SeptenaryDefault = string.Empty;
}
