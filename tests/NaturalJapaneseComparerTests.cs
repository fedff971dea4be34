/*
 * Checks that NaturalJapaneseComparer orders digit runs by numeric value, not character by
 * character, so 第2話 comes before 第10話.
 */
using NovelEditorHomura;
using Xunit;

public class NaturalJapaneseComparerTests
{
    [Fact]
    public void SortsFileNamesAsTheFolderListShowsThem()
    {
        string[] names = ["第10話.txt", "第2話.txt", "あとがき.txt", "第1話.txt"];

        var sorted = names.OrderBy(name => name, NaturalJapaneseComparer.Instance).ToArray();

        Assert.Equal(["あとがき.txt", "第1話.txt", "第2話.txt", "第10話.txt"], sorted);
    }

    [Fact]
    public void AppliesNumberTextAndCaseRules()
    {
        var comparer = NaturalJapaneseComparer.Instance;

        // Leading zeros are ignored, a digit sorts before 序, and Latin letter case is ignored.
        Assert.Equal(0, comparer.Compare("第01話", "第1話"));
        Assert.True(comparer.Compare("1章", "序章") < 0);
        Assert.True(comparer.Compare("序章", "1章") > 0);
        Assert.Equal(0, comparer.Compare("Chapter", "chapter"));
    }
}
