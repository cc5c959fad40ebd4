using Toolbox.Core;

namespace Toolbox.Core.Tests;

public class TextTests
{
    private const string Original = "Support checklist\nReview requests within two business days.\nReply to every customer by name.\nEmail the weekly status reminder.\nClose solved tickets.";
    private const string Revised = "Support checklist\nReview requests within one business day.\nReply to every customer by name.\nClose solved tickets.\nAdd a support link to the download page.";

    [Fact]
    public void TextCompareFindsTheChangedWordsAndReportsEachSourceLine()
    {
        var comparison = TextComparison.Compare(Original, Revised);
        Assert.Equal("1 added · 1 removed · 1 changed", comparison.Summary);
        var (before, after) = Assert.Single(comparison.Changed);
        Assert.Equal(["two", "days"], before.Spans!.Where(span => span.Changed).Select(span => span.Text));
        Assert.Equal(["one", "day"], after.Spans!.Where(span => span.Changed).Select(span => span.Text));
        var report = comparison.Report().ReplaceLineEndings("\n");
        Assert.Contains("Changed\nBefore 2: Review requests within two business days.\nAfter 2: Review requests within one business day.\n", report);
        Assert.Contains("Removed\nBefore 4: Email the weekly status reminder.\n", report);
        Assert.Contains("Added\nAfter 5: Add a support link to the download page.", report);
    }

    [Fact]
    public void TextComparePairsRunsInOrderAndIgnoresIdenticalDrafts()
    {
        Assert.Equal("0 added · 0 removed · 0 changed", TextComparison.Compare(Original, Original).Summary);
        var comparison = TextComparison.Compare("a\nb\nc\nd", "a\nB\nd");
        Assert.Equal(("b", "B"), (comparison.Changed[0].Before.Text, comparison.Changed[0].After.Text));
        Assert.Equal(3, Assert.Single(comparison.Removed).Number);
        Assert.Empty(comparison.Added);
    }

    [Fact]
    public void LocalActionsTakeOwnerAndDueAndExportMarkdown()
    {
        var actions = ActionExtractor.Extract("Meeting notes\n- TODO: send   the draft owner=Mia due=2026-12-24\n1. [ ] book room\nAction item: call Leo due=2026-02-30").ToArray();
        Assert.Equal(new ActionItem("send the draft", "Mia", "2026-12-24", "- TODO: send   the draft owner=Mia due=2026-12-24"), actions[0]);
        Assert.Equal(new ActionItem("book room", null, null, "1. [ ] book room"), actions[1]);
        Assert.Equal(("item: call Leo due=2026-02-30", null), (actions[2].Task, actions[2].Due));
        Assert.Equal(3, actions.Length);
        Assert.Equal("# Actions\n\n- [ ] send the draft — owner: Mia — due: 2026-12-24\n  > - TODO: send   the draft owner=Mia due=2026-12-24\n",
            ActionExtractor.Markdown(actions.Take(1)));
    }

    [Fact]
    public void UnmarkedLinesAndEmptyTasksAreNotActions() =>
        Assert.Empty(ActionExtractor.Extract("Todos are fine\nactionable notes\nTODO: owner=Mia\n* remember this"));

    [Fact]
    public void TextCleanerNormalisesSpacingQuotesAndBlankLines() =>
        Assert.Equal("\"Hi\" 'there' a b\n\nnext line".ReplaceLineEndings(),
            TextTools.Clean("\n\uFEFF“Hi”\u00A0‘there’\t a\u200B   b  \n\n\n\n  next line  \n\n"));

    [Fact]
    public void ScreenshotScoreWeighsFileNamesAboveRecognisedText()
    {
        Assert.Equal(3 + 2 + 2, ScreenshotIndex.Score("Invoice invoice 2026 x", "Total invoice 2026", "/shots/Invoice-march.png"));
        Assert.Equal(0, ScreenshotIndex.Score("receipt", "Total invoice", "/shots/shot.png"));
    }
}
