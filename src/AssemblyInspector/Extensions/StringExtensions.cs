namespace GenerativeDesign.AssemblyInspector.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Every piece of text between an occurrence of <paramref name="start"/> and the next
    /// <paramref name="end"/> after it, in order.
    /// </summary>
    public static IEnumerable<string> GetAllTextBetweenValues(this string text, string start, string end)
    {
        var pieces = new List<string>();
        var index = text.IndexOf(start, StringComparison.Ordinal);
        while (index >= 0)
        {
            var from = index + start.Length;
            var to = text.IndexOf(end, from, StringComparison.Ordinal);
            if (to < 0) break;

            pieces.Add(text[from..to]);
            index = text.IndexOf(start, to + end.Length, StringComparison.Ordinal);
        }
        return pieces;
    }
}
