/// <summary>
/// The table of the program's hidden strings. It decodes nothing: each id stands for itself as text, so each
/// lookup still gives a distinct key.
/// </summary>
internal static class StringTable
{
    internal static string Lookup(int id) => id.ToString();
}
