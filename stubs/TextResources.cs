// Stand-in for the string table of the licence code, which is not part of this source. The
// table is not rebuilt: no id is decoded, every lookup answers null, so that the classes that
// read a string when they are built still start.
internal static class TextResources
{
    public static string LookupString(int id)
    {
        return null;
    }
}
