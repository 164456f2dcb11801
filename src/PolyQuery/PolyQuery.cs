/*
 * Helpers that work on SQL text at a character offset. IsLastWord tests whether the text just
 * before the offset ends with a given word. AddGroupBy inserts the non-aggregate SELECT columns at
 * the offset and returns the offset moved past them.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace PridaRen.PolyQuery;

public static class PolyQuery
{
    public static bool IsLastWord(string query, int start, string word)
    {
        try
        {
            // Words longer than the offset are rejected up front; any other failure, such as an
            // offset past the end, falls to the catch and also gives false.
            if (word.Length > start)
            {
                return false;
            }

            query = query[..start];
            if (word.EndsWith(' '))
            {
                return query.EndsWith(word, StringComparison.CurrentCultureIgnoreCase);
            }

            // Without a trailing space, spaces are ignored on both sides, so "GROUP  BY" in the
            // query still matches the word "GROUP BY".
            query = query.Replace(" ", "");
            word = word.Replace(" ", "");
            return word.Length > query.Length
                ? false
                : query.EndsWith(word, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    //Used by  polyreport manager for aggregate function
    public static Tuple<string, int> AddGroupBy(string query, int startGroupBy)
    {
        List<string> func = ["SUM", "COUNT", "AVG", "MAX", "MIN", "STRING_AGG"];
        var firstPart = query[..startGroupBy];
        var lastPart = query[startGroupBy..];
        var select = firstPart[firstPart.LastIndexOf("SELECT", StringComparison.OrdinalIgnoreCase)..];
        if (!func.Any(i => Regex.IsMatch(select, $@"\b{i}\s*\(", RegexOptions.IgnoreCase)))
        {
            return Tuple.Create(query, startGroupBy);
        }

        // Segment 1 is the text between SELECT and FROM; each item keeps only its first
        // space-separated token, so "b AS x" becomes "b", and aggregate calls are dropped.
        var colList = Regex.Split(select, @"\b(?:SELECT|FROM)\b", RegexOptions.IgnoreCase)[1]
            .Trim().Split(',');
        var cols = colList.Select(c => c.Trim().Split(" ")[0].Trim())
            .ToList().Where(col => !func.Any(n =>
                Regex.IsMatch(col, $@"^{n}\s*(\(|$)", RegexOptions.IgnoreCase))).ToList();
        if (cols.Count == 0)
        {
            return Tuple.Create(query, startGroupBy);
        }

        var colsStr = string.Join(", ", cols) ?? "";
        // Example: for "SELECT a, b AS x, SUM(c) FROM t GROUP BY " with the offset at its end, "a,
        // b" is inserted and the offset grows by 4.
        return Tuple.Create($"{firstPart}{colsStr}{lastPart}", startGroupBy + colsStr.Length);
    }
}
