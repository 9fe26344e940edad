// Stand-in for the number table of the licence code, which is not part of this source. The
// table is not rebuilt: every read throws, so whatever needs one of its numbers stops there.
internal static class ArrayLoader
{
    public static int GetInt(int id)
    {
        throw new NotSupportedException($"Number {id} of the licence table is not part of this code.");
    }
}
