/*
 * Translates between filter condition strings and a structured form of columns, operator and
 * operands. GetColumns builds the label-to-token map of selectable columns. GetSelectedIndices and
 * GetSelectionsList parse a condition string into positions in that map plus an operator number.
 * ReadCondition and GetCondition build the string back from tuples, and ParseConditions produces
 * those tuples from raw string rows. Column operands are wrapped in percent signs, literal
 * operands are not, and terms are joined by " AND " or " OR ".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;

namespace Mivanix.EslControl;

public class Condition
{
    public enum MatchConditions { [Display(Name = "NotEmpty")] NOT_EMPTY, [Display(Name = "Empty")] EMPTY, [Display(Name = "ComboBoxEquals")] EQUALS, [Display(Name = "ComboBoxContains")] CONTAINS, [Display(Name = "StartsWith")] START_WITH, [Display(Name = "Smaller")] SMALLER, [Display(Name = "Bigger")] BIGGER, [Display(Name = "SmallerOrEqual")] SMALLER_OR_EQUAL, [Display(Name = "BiggerOrEqual")] BIGGER_OR_EQUAL }

    /// <summary>
    /// Holds one prefix/suffix pair per MatchConditions value in enum order, so value m uses
    /// entries m*2 and m*2+1. EMPTY and EQUALS both write "=", CONTAINS writes "=*" before and "*"
    /// after the operand, START_WITH writes "=" and "*", and the comparisons write only their
    /// operator.
    /// </summary>
    private static readonly string[] MatchConditionTexts = ["", "", "=", "", "=", "", "=*", "*", "=", "*", "<", "", ">", "", "<=", "", ">=", ""];

    /// <summary>
    /// Maps display label to token, and the last five slots always hold the fixed Variant, Battery,
    /// Layer, ID and MAC entries, so a background map holds only those five. Calendar maps read
    /// CalendarWords as value/label pairs. Product maps use each column name with its index as
    /// token, e.g. column 3 "Price" gives "Price" → "3".
    /// </summary>
    public static Dictionary<string, string> GetColumns(bool calendar = false, bool background = false)
    {
        string[] keys = null, values = null;
        if (!background)
        {
            try
            {
                if (calendar)
                {
                    keys = new string[EslImgLayout.CalendarWords.Length / 2 + 5];
                    values = new string[EslImgLayout.CalendarWords.Length / 2 + 5];
                    for (var i = 0; i < EslImgLayout.CalendarWords.Length / 2; i++)
                    {
                        keys[i] = EslImgLayout.CalendarWords[i * 2 + 1];
                        values[i] = EslImgLayout.CalendarWords[i * 2];
                    }
                }
                else
                {
                    var products = TableHelper.Products;
                    if (products != null && products.Columns.Count != 0)
                    {
                        keys = new string[products.Columns.Count + 5];
                        values = new string[products.Columns.Count + 5];
                        for (var i = 0; i < products.Columns.Count; i++)
                        {
                            keys[i] = products.Columns[i].ColumnName;
                            values[i] = i.ToString() ?? "";
                        }
                    }
                }
            }
            catch (Exception ex) { Trace.WriteLine(ex.Message); }
            // When no calendar or product columns were read (null products, zero columns or a
            // caught exception), "Column 0" to "Column 15" are used with tokens "0" to "15". The
            // 21 slots leave room for the five fixed entries.
            if (keys == null)
            {
                keys = new string[21];
                values = new string[21];
                for (var i = 0; i < 16; i++)
                {
                    keys[i] = "Column " + i;
                    values[i] = i.ToString() ?? "";
                }
            }
        }
        else
        {
            keys = new string[5];
            values = new string[5];
        }
        keys[keys.Length - 5] = "Variant";
        keys[keys.Length - 4] = "Battery";
        keys[keys.Length - 3] = "Layer";
        keys[keys.Length - 2] = "ID (Link)";
        keys[keys.Length - 1] = "MAC 8-digit";
        values[keys.Length - 5] = "VARIANT";
        values[keys.Length - 4] = "BATTERY";
        values[keys.Length - 3] = "L";
        values[keys.Length - 2] = "ID";
        values[keys.Length - 1] = "MAC";
        // On duplicate keys the first entry is kept, so a product column named like one of the
        // fixed labels hides that fixed entry.
        var columns = new Dictionary<string, string>();
        for (var i = 0; i < keys.Length; i++)
            columns.TryAdd(keys[i], values[i]);
        return columns;
    }

    /// <summary>
    /// Returns the positions of the two operands among the map's values (−1 for a literal or
    /// unknown operand) and the operator number. For "%2%=*abc*", c1 is the position of token "2",
    /// "=" selects START_WITH, the stars turn it into CONTAINS (3), and the literal "abc" leaves c2
    /// at −1.
    /// </summary>
    public static (int Column1, int Column2, int Match) GetSelectedIndices
        (string Condition, bool Calendar = false)
    {
        var cols = GetColumns(Calendar);
        var a = cols.Keys.ToArray();
        var b = cols.Values.ToArray();
        int c1 = -1, c2 = -1;
        var match = 0;

        if (Condition is not null)
        {
            var help = Condition.Split(['=', '<', '>'], StringSplitOptions.RemoveEmptyEntries);
            if (help.Length >= 1)
            {
                if (help[0].StartsWith('%') && help[0].EndsWith('%'))
                {
                    help[0] = help[0].Trim('%');
                    if (b is null)
                        c1 = Array.IndexOf(a, help[0]);
                    else
                        for (var i = 0; i < b.Length; i++)
                            if (help[0].Equals(b[i]))
                            {
                                c1 = i;
                                break;
                            }
                }
                // Scans from the last pair down, so ">=" and "<=" are tested before ">" and "<",
                // and any "=" stops at START_WITH to be refined from the stars. Every string
                // contains NOT_EMPTY's empty prefix, so a condition without an operator ends at
                // NOT_EMPTY.
                for (var i = MatchConditionTexts.Length - 2; i >= 0; i -= 2)
                    if (Condition.Contains(MatchConditionTexts[i]))
                    {
                        var m = (MatchConditions)(i / 2);
                        if (m == MatchConditions.START_WITH)
                        {
                            // An "=" with nothing after it, as in "%2%=", means the first operand
                            // must be empty.
                            if (help.Length == 1)
                                m = MatchConditions.EMPTY;
                            else
                            {
                                if (help[1].StartsWith('*') && help[1].EndsWith('*'))
                                    m = MatchConditions.CONTAINS;
                                else if (help[1].EndsWith('*'))
                                    m = MatchConditions.START_WITH;
                                else
                                    m = MatchConditions.EQUALS;
                                help[1] = help[1].Trim('*');
                            }
                        }
                        match = (int)m;
                        break;
                    }
                if (help.Length >= 2 && help[1].StartsWith('%') && help[1].EndsWith('%'))
                {
                    help[1] = help[1].Trim('%');
                    if (b is null)
                        c2 = Array.IndexOf(b, help[1]);
                    else
                        for (var i = 0; i < b.Length; i++)
                            if (help[1].Equals(b[i]))
                            {
                                c2 = i;
                                break;
                            }
                }
            }
        }
        return (c1, c2, match);
    }

    /// <summary>
    /// Each row is literal flag, first operand, literal flag, second operand, match number. Any of
    /// the following makes the whole call throw with no partial list: a wrong length, an unparsable
    /// flag or number, an empty first operand, or an empty second operand when the match is 2 or
    /// more.
    /// </summary>
    public static List<(bool, string, bool, string, int)> ParseConditions(ICollection<string[]> conditions)
    {
        List<(bool, string, bool, string, int)> newConditions = [];
        foreach (var c in conditions)
        {
            var ch1 = true;
            var ch2 = true;
            var m = -1;
            if (c.Length != 5 ||
                !bool.TryParse(c[0], out ch1) ||
                !int.TryParse(c[4], out m) ||
                !bool.TryParse(c[2], out ch2) ||
                (string.IsNullOrEmpty(c[3]) && m >= 2) ||
                string.IsNullOrEmpty(c[1]))
                throw new ArgumentException("Could not parse the arguments to a condition");
            newConditions.Add(new(ch1, c[1], ch2, c[3], m));
        }
        return newConditions;
    }

    /// <summary>
    /// Keeps whichever split gives more terms, and a tie keeps AND, so "a AND b OR c" becomes "a"
    /// and "b OR c". A null or empty condition yields one null element, which later parsing treats
    /// as no selection.
    /// </summary>
    public static string[] SplitCondition(string Condition)
    {
        var split = new string[1];
        if (!string.IsNullOrEmpty(Condition))
        {
            split = Condition.Split([" AND "], StringSplitOptions.RemoveEmptyEntries);
            var Or = Condition.Split([" OR "], StringSplitOptions.RemoveEmptyEntries);
            if (split.Length < Or.Length)
                split = Or;
        }
        return split;
    }

    /// <summary>
    /// Builds operand, prefix, operand, suffix. A negative match gives "", match 0 only the first
    /// operand, match 1 adds "=", and higher matches use both operands. For example (false, "2",
    /// true, "abc", 3) gives "%2%=*abc*".
    /// </summary>
    public static string ReadCondition(bool text1, string column1Value, bool text2, string column2Value, int match)
    {
        var condition = "";
        if (match >= 0)
            condition += text1 ? column1Value : @"%" + column1Value + @"%";
        if (match >= 0)
        {
            if (match > 0)
                condition += MatchConditionTexts[match * 2];
            if (match > 1)
            {
                condition += text2 ? column2Value : @"%" + column2Value + @"%";
                condition += MatchConditionTexts[match * 2 + 1];
            }
        }
        return condition;
    }

    public static string GetCondition(bool or, List<(bool, string, bool, string, int)> conditions)
    {
        System.Text.StringBuilder sb = new();
        foreach (var c in conditions)
        {
            var term = ReadCondition(c.Item1, c.Item2, c.Item3, c.Item4, c.Item5);
            // A separator goes only between non-empty terms, so skipped terms leave no doubled or
            // leading AND/OR.
            if (sb.Length > 0 && term.Length > 0)
                sb.Append(or ? " OR " : " AND ");
            sb.Append(term);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps the operand texts, stripped of percent and star markers, alongside the column
    /// positions, so the caller has both.
    /// </summary>
    public static List<(int, string, int, string, int)> GetSelectionsList(string condition, bool calendar = false)
    {
        List<(int, string, int, string, int)> conditions = [];
        foreach (var s in Condition.SplitCondition(condition))
        {
            var match = Condition.GetSelectedIndices(s, calendar);
            var a = match.Column1;
            var b = match.Column2;
            var c = match.Match;
            var text1 = "";
            var text2 = "";
            if (s is not null)
            {
                var help = s.Split(['=', '<', '>'], StringSplitOptions.RemoveEmptyEntries);
                if (help.Length != 0)
                    text1 = help[0].Trim('%', '*');
                if (help.Length > 1)
                    text2 = help[1].Trim('%', '*');
            }
            conditions.Add((a, text1, b, text2, c));
        }
        return conditions;
    }
}
