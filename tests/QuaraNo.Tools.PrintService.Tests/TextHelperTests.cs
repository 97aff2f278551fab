/*
 * Pins the behaviour of the QuaraNo.Common.Extensions helpers for text, shell quoting, XML, dates,
 * times and dictionaries. Each test feeds fixed inputs and asserts exact outputs.
 */
using System.Globalization;
using System.Text;
using QuaraNo.Common.Extensions;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class TextHelperTests
{
    /// <summary>
    /// A local enum lets MatchEnum be checked against a member name written in a different case.
    /// </summary>
    private enum Paper { A4, Letter }

    [Fact]
    public void ListsKeepItemsOfTheRequestedTypeAndSplitByUtf8Length()
    {
        // As<string> keeps only the string items in their order and drops the int, the null and
        // the StringBuilder.
        var items = new List<object> { "a", 1, null!, new StringBuilder("b"), "c" };
        Assert.Equal(new[] { "a", "c" }, items.As<string>());
        // With a limit of 4 bytes, "a" takes 1 and the emoji 4, so 5 is over the limit and the
        // emoji starts a new piece without being split.
        Assert.Equal(new[] { "a", "\U0001F600" }, new List<string> { "a\U0001F600" }.SplitOnUtf8BytesLength(4));
    }

    [Fact]
    public void TextIsNormalizedToPlainLatinAndTidyWhitespace()
    {
        Assert.Equal("Lodz aero", "Łódź Ærø".UnicodeToLatin());
        Assert.Equal("a b c", "  a \t b\n\nc ".Slim());
        Assert.Null(" \t ".SlimOrNull());
        // Runs of whitespace are collapsed before the cut: a limit of 3 gives "ab" and a limit of
        // 5 gives "ab cd".
        Assert.Equal("ab", "ab  cd\tef".MaxAndFilter(3));
        Assert.Equal("ab cd", "ab  cd\tef".MaxAndFilter(5));
        Assert.Equal("Hello World", "hELLO   wORLD".CamelCase());
        // With true, the underscore splits words and is removed from the result.
        Assert.Equal("MyVar", "my_var".CamelCase(true));
        // The match ignores case, and A4 is a different member, so it does not match.
        Assert.True("letter".MatchEnum(Paper.Letter));
        Assert.False("A4".MatchEnum(Paper.Letter));
    }

    [Fact]
    public void EscapedTextReadsBackAndArgumentsSplitOnUnquotedSpaces()
    {
        var text = "say \"hi\"\n\tit's";
        Assert.Equal(text, text.Escape().Unescape());
        Assert.Equal("line\\nnext", "line\nnext".EscapeNewline());
        Assert.Equal("a\\uD83D\\uDE00b", "a\U0001F600b".EscapeSurrogatePairs());
        // A high surrogate with no low half is left unescaped.
        Assert.Equal("a\uD83D", "a\uD83D".EscapeSurrogatePairs());
        Assert.Equal(new[] { "lp", "-d", "office 1", "file.pdf" }, "lp -d \"office 1\" file.pdf".SplitAsArguments());
        // Empty segments between separators and after the last separator are kept.
        Assert.Equal(new[] { "a", "", "b", "" }, "a,,b,".BreakIntoSegments(','));
    }

    [Fact]
    public void FileNamesAreQuotedForTheShellOfThePlatform()
    {
        // On Unix the name is double-quoted and backslashes go before quotes, the dollar sign and
        // backslashes; on Windows only quotes are escaped; PlatformID.Other throws.
        Assert.Equal("\"a \\\"b\\\" \\$HOME\\\\x\"", new StringBuilder().AppendConsoleFileName(PlatformID.Unix, "a \"b\" $HOME\\x").ToString());
        Assert.Equal("\"a \\\"b\\\"\"", new StringBuilder().AppendConsoleFileName(PlatformID.Win32NT, "a \"b\"").ToString());
        Assert.Equal("my\\ file\\&co", "my file&co".EscapedPosix());
        Assert.Throws<PlatformNotSupportedException>(() => new StringBuilder().AppendConsoleFileName(PlatformID.Other, "x"));
    }

    [Fact]
    public void XmlTagsEncodeTheirAttributesAndContent()
    {
        // Plain attribute values and content are entity-encoded, a LiteralValue is written as is,
        // and a null value gives a bare attribute name.
        Assert.Equal("<job name=\"a&amp;b\" raw=\"<x>\" flag>1 &lt; 2</job>", SimpleXmlTagGenerator.Create("job",
            new Dictionary<string, object> { ["name"] = "a&b", ["raw"] = new LiteralValue { Value = "<x>" }, ["flag"] = null! }, "1 < 2"));
        // Null content gives a self-closing tag.
        Assert.Equal("<empty/>", SimpleXmlTagGenerator.Create("empty", (string)null!));
        Assert.Equal("<p id=\"1\"><b/></p>", new StringBuilder().AppendXmlOpen("p", new() { ["id"] = "1" }).AppendXml("b", new()).AppendXmlClose("p").ToString());
    }

    [Fact]
    public void DatesGiveWeeksTimestampsAndWorkdays()
    {
        // This date is a Thursday, so its Monday-based week starts three days earlier and ends
        // three days later, on the Sunday, in the next year.
        var date = new DateTime(2026, 12, 31, 13, 45, 30);
        // ToTimestamp packs the date as the digits yyyyMMddHHmmss into a long.
        Assert.Equal(20261231134530L, date.ToTimestamp());
        Assert.Equal(new DateTime(2026, 12, 28), date.FirstDayOfWeek(DayOfWeek.Monday));
        Assert.Equal(new DateTime(2027, 1, 3), date.LastDayOfWeek(DayOfWeek.Monday));
        // With the first-four-day-week rule and Monday as the first day, that year has a week 53,
        // and it starts on the same Monday as above.
        Assert.Equal(new DateTime(2026, 12, 28), new DateTimeFormatInfo { CalendarWeekRule = CalendarWeekRule.FirstFourDayWeek, FirstDayOfWeek = DayOfWeek.Monday }.WeekToDatetime(2026, 53));
        // Seven workdays from a Monday skip one weekend and end on the Wednesday of the next week,
        // and one workday from a Friday lands on the Monday.
        Assert.Equal(new DateTime(2026, 12, 16), new DateTime(2026, 12, 7).AddWorkDays(7));
        Assert.Equal(new DateTime(2026, 12, 21), new DateTime(2026, 12, 18).AddWorkDays(1));
        Assert.Equal(new DateTime(2026, 12, 1), date.FirstOfMonth());
        var plusTwo = TimeZoneInfo.CreateCustomTimeZone("plus two", TimeSpan.FromHours(2), "plus two", "plus two");
        // 10:00 UTC becomes 12:00 in the custom zone, written with a +02:00 offset.
        Assert.Equal("2026-12-14T12:00:00+02:00", new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc).ConvertDateToW3CTime(plusTwo));
    }

    [Fact]
    public void TimesParseFromTextAndHours()
    {
        Assert.Equal(new TimeSpan(8, 30, 0), "08:30".ToTimeSpan());
        // Text not in hh:mm form gives null, but an hour of 25 throws instead of returning null.
        Assert.Null("8h30".ToTimeSpan());
        Assert.ThrowsAny<Exception>(() => "25:00".ToTimeSpan());
        Assert.Equal("08:30", ((TimeSpan?)new TimeSpan(8, 30, 0)).AsTimestamp());
        // 8.5 hours gives 8:30, and SetAsFloat turns 8:30 back into 8.5.
        Assert.Equal(new TimeSpan(8, 30, 0), 8.5f.HoursToTimeSpan());
        Assert.Equal(8.5f, new TimeSpan(8, 30, 0).SetAsFloat());
    }

    [Fact]
    public void DictionariesAddReplaceOrConcatenate()
    {
        // AddNoneExisting leaves the existing media value alone, and the second AddOrReplace
        // overwrites the first.
        var options = new Dictionary<string, string> { ["media"] = "A4" }
            .AddNoneExisting("media", "Letter")
            .AddOrReplace("sides", "one-sided")
            .AddOrReplace("sides", "two-sided");
        // StringDictionaryExtensions holds the same AddOrConcat, so it is called by its class.
        DictionaryExtensions.AddOrConcat(options, "media", "  tray1 ");
        // AddOrConcat trims the added text and joins it to the existing value with one space, so
        // "A4" and "  tray1 " give "A4 tray1".
        Assert.Equal(new Dictionary<string, string> { ["media"] = "A4 tray1", ["sides"] = "two-sided" }, options);
    }
}
