#nullable enable

/// <summary>
/// The stored licence with its terms; Empty is the trial, with no date and no seat count.
/// </summary>
record LicenseResult(LicenseKey License, LicenseTerms TrialUsageData)
{
    public static readonly LicenseResult Empty = new(LicenseKey.Empty, new LicenseTerms(false, null, null));
}
