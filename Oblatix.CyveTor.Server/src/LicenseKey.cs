/*
 * Holds a license key as a kind plus a code and label, with both trimmed on construction, and
 * converts it to and from one delimited string. Parse turns blank input into null, a fixed marker
 * into the shared Empty instance, and anything else into a Login key split at a separator.
 * FormatKey reverses this.
 */
#nullable enable

record LicenseKey(LicenseKind Kind, string? Code, string? Label)
{
    public string? Code { get; } = Code?.Trim();
    public string? Label { get; } = Label?.Trim();

    public static LicenseKey Create(string? code, string? label)
    {
        return new(LicenseKind.Login, code, label);
    }

    public string FormatKey()
    {
        if (Kind == LicenseKind.Empty)
            return TextResources.LookupString(5728);
        if (Kind == LicenseKind.Login && !string.IsNullOrEmpty(Code) && !string.IsNullOrEmpty(Label))
            return Code + TextResources.LookupString(5734) + Label;
        return string.Empty;
    }

    public static LicenseKey? Parse(string? infoFileUrl)
    {
        if (string.IsNullOrWhiteSpace(infoFileUrl)) 
            return null;
        if(infoFileUrl == TextResources.LookupString(5736))
            return Empty;

        // StringSplitOptions.None keeps empty pieces, so a blank code or label passes here. A
        // string with two separators gives three parts, and the third is dropped.
        var parts = infoFileUrl.Split(TextResources.LookupString(5742), StringSplitOptions.None);
        if (parts.Length < 2)
            return null;

        return new(LicenseKind.Login, parts[0], parts[1]);
    }

    public static readonly LicenseKey Empty = new LicenseKey(LicenseKind.Empty, null, null);
}
