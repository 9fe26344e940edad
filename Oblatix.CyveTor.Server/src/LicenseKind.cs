/// <summary>
/// Empty, the default, is the trial; Login is a licence name and key.
/// </summary>
enum LicenseKind
{
    Empty,
    Login
}
