using Toolbox.Core;

namespace Toolbox.Core.Tests;

public class TextTests
{
    [Fact]
    public void TextCompareHighlightsChangedWordsAndReportsSourceLines()
    {
        var comparison = TextComparison.Compare("Support\nReview requests within two business days.\nReply.\nEmail the weekly status reminder.\nClose.",
            "Support\nReview requests within one business day.\nReply.\nClose.\nAdd a support link to the download page.");
        Assert.Equal("1 added · 1 removed · 1 changed", comparison.Summary);
        var (before, after) = Assert.Single(comparison.Changed);
        Assert.Equal(["two", "days", "one", "day"], before.Spans!.Concat(after.Spans!).Where(span => span.Changed).Select(span => span.Text));
        Assert.Contains("Changed\nBefore 2: Review requests within two business days.\nAfter 2: Review requests within one business day.\n\nRemoved\n" +
            "Before 4: Email the weekly status reminder.\n\nAdded\nAfter 5: Add a support link to the download page.", comparison.Report().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void TextComparePairsRunsInOrderAndFindsNothingInIdenticalDrafts()
    {
        Assert.Equal("0 added · 0 removed · 0 changed", TextComparison.Compare("a\nb", "a\nb").Summary);
        var comparison = TextComparison.Compare("a\nb\nc\nd", "a\nB\nd");
        Assert.Equal(("b", "B", 3), (comparison.Changed[0].Before.Text, comparison.Changed[0].After.Text, Assert.Single(comparison.Removed).Number));
    }

    [Fact]
    public void LocalActionsTakeOwnerAndDueAndExportMarkdown()
    {
        var action = Assert.Single(ActionExtractor.Extract("Notes\n- TODO: send   draft owner=Mia due=2026-12-24"));
        Assert.Equal("# Actions\n\n- [ ] send draft — owner: Mia — due: 2026-12-24\n  > - TODO: send   draft owner=Mia due=2026-12-24\n", ActionExtractor.Markdown([action]));
    }

    [Fact]
    public void ActionsNeedAMarkerATaskAndARealDueDate()
    {
        var actions = ActionExtractor.Extract("Todos are fine\nactionable\nTODO owner=Mia\n1. [ ] call Leo due=2026-02-30").ToArray();
        Assert.Equal(new ActionItem("call Leo due=2026-02-30", null, null, "1. [ ] call Leo due=2026-02-30"), Assert.Single(actions));
    }

    [Fact]
    public void TextCleanerNormalisesSpacingQuotesAndBlankLines() => Assert.Equal("\"Hi\" 'there' a b\n\nnext".ReplaceLineEndings(),
        TextTools.Clean("\n\uFEFF“Hi”\u00A0‘there’\t a\u200B   b  \n\n\n\n  next  \n"));

    [Fact]
    public void ScreenshotScoreWeighsFileNamesAboveRecognisedText()
    {
        Assert.Equal(3 + 2 + 2, ScreenshotIndex.Score("Invoice invoice 2026 x", "Total invoice 2026", "/shots/Invoice-march.png"));
        Assert.Equal(0, ScreenshotIndex.Score("receipt", "Total invoice", "/shots/receipts/shot.png"));
    }
}
