// Stand-in for the string table that the program's own strings are hidden behind. The table is not
// part of these sources and is not decoded here: every number gives an empty string, so a format
// string falls back to the default format and log lines show only their values.
internal static class Strings
{
    internal static string bnw(int number)
    {
        return string.Empty;
    }
}
