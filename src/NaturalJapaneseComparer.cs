/*
 * Compares names by alternating runs of ASCII digits and other characters, so numbered names sort
 * numerically while the text between numbers follows ja-JP collation, ignoring case.
 */
using System.Globalization;

namespace NovelEditorHomura;

/// <summary>
/// <c>1</c>と<c>01</c>を同値扱いにしつつ、本文の日本語規則を尊重して比較する不変のコンパレーター。
/// UI等価性と序数等価性が異なるため意図的にIEqualityComparerは実装しない。
/// </summary>
internal sealed class NaturalJapaneseComparer : IComparer<string>
{
    public static NaturalJapaneseComparer Instance { get; } = new();

    private static readonly CompareInfo JapaneseCompareInfo = CultureInfo.GetCultureInfo("ja-JP").CompareInfo;

    public int Compare(string? x, string? y)
    {
        x ??= "";
        y ??= "";
        var xi = 0;
        var yi = 0;
        while (xi < x.Length && yi < y.Length)
        {
            var xDigit = char.IsAsciiDigit(x[xi]);
            var yDigit = char.IsAsciiDigit(y[yi]);
            if (xDigit && yDigit)
            {
                var xs = xi;
                var ys = yi;
                while (xi < x.Length && char.IsAsciiDigit(x[xi])) { xi++; }
                while (yi < y.Length && char.IsAsciiDigit(y[yi])) { yi++; }
                // Leading zeros are dropped, then the shorter number is smaller and equal lengths
                // compare digit by digit: "file2" precedes "file10" because 1 digit is fewer than
                // 2, while "01" and "1" tie.
                var nx = x[xs..xi].TrimStart('0');
                var ny = y[ys..yi].TrimStart('0');
                var c = nx.Length.CompareTo(ny.Length);
                if (c != 0) return c;
                c = string.Compare(nx, ny, StringComparison.Ordinal);
                if (c != 0) return c;
            }
            else
            {
                var xs = xi;
                var ys = yi;
                while (xi < x.Length && !char.IsAsciiDigit(x[xi])) { xi++; }
                while (yi < y.Length && !char.IsAsciiDigit(y[yi])) { yi++; }
                // One name has a digit run where the other has text, so the name with digits sorts
                // first.
                if (xs == xi || ys == yi)
                {
                    return xDigit ? -1 : 1;
                }
                var c = JapaneseCompareInfo.Compare(
                    x[xs..xi],
                    y[ys..yi],
                    CompareOptions.IgnoreCase);
                if (c != 0) return c;
            }
        }
        // All compared runs matched, so whichever name has characters left sorts after the other.
        return (x.Length - xi).CompareTo(y.Length - yi);
    }
}
