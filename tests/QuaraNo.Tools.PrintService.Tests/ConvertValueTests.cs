/*
 * Checks ConvertValue.To<T> across types: yes/no words to booleans, culture-dependent dates and
 * numbers, enums by name, number, alternative name or fallback member, and Guids from text or
 * bytes. Unreadable input gives null for a nullable target and the type's default for a
 * non-nullable one, except for enums, which throw or fall back.
 */
using System.Globalization;
using QuaraNo.Common;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class ConvertValueTests
{
    [Theory]
    [InlineData("yes", true)]
    [InlineData("off", false)]
    public void YesNoWordsGiveTheirBoolean(string word, bool expected)
    {
        Assert.Equal(expected, ConvertValue.To<bool>(word));
    }

    [Fact]
    public void AnUnknownWordGivesFalse()
    {
        // An unrecognised word converts to false instead of throwing.
        Assert.False(ConvertValue.To<bool>("perhaps"));
    }

    [Fact]
    public void DateTextParsesByCulture()
    {
        // In de-DE, "01.03.2024" is day.month.year, so it gives 1 March.
        Assert.Equal(new DateTime(2024, 3, 1), ConvertValue.To<DateTime>("01.03.2024", new CultureInfo("de-DE")));
        Assert.Null(ConvertValue.To<DateTime?>("no date", CultureInfo.InvariantCulture));
        // The non-nullable target falls back to default(DateTime), which is 1 January of year 1.
        Assert.Equal(new DateTime(1, 1, 1), ConvertValue.To<DateTime>("no date", CultureInfo.InvariantCulture));
    }

    private enum Color { Red = 1, Green = 2 }

    [Fact]
    public void AnUndeclaredEnumValueThrows()
    {
        // Color has no member marked EnumDefaultValue, so an unknown name throws, and the message
        // carries the rejected value.
        var ex = Assert.Throws<ConvertValue.RequestedEnumValueNotDeclaredException>(() => ConvertValue.To<Color>("Blue"));
        Assert.Contains("Blue", ex.Message);
    }

    private enum State
    {
        Idle = 3,
        /// <summary>
        /// Either alternative name converts to Printing, as the "working" case below shows.
        /// </summary>
        [EnumAlternativeNames(new[] { "busy", "working" })]
        Printing = 4,
        /// <summary>
        /// The marked member is the fallback for unmatched text, but only when the target is not
        /// nullable.
        /// </summary>
        [EnumDefaultValue]
        Other = 9
    }

    [Fact]
    public void EnumsParseByNameNumberAndAlternativeName()
    {
        // Name matching ignores case, and "3" matches by numeric value.
        Assert.Equal(State.Idle, ConvertValue.To<State>("IDLE"));
        Assert.Equal(State.Idle, ConvertValue.To<State?>("idle"));
        Assert.Equal(State.Idle, ConvertValue.To<State?>("3"));
        Assert.Equal(State.Printing, ConvertValue.To<State>("working"));
    }

    [Fact]
    public void AnUnmatchedEnumValueGivesTheDefaultMemberOrNullWhenNullable()
    {
        Assert.Equal(State.Other, ConvertValue.To<State>("jammed"));
        // A nullable enum target gives null for unmatched text, ignoring the default member.
        Assert.Null(ConvertValue.To<State?>("jammed"));
    }

    [Fact]
    public void NumbersFollowTheCultureAndUnreadableTextGivesTheDefault()
    {
        Assert.Equal(1.5m, ConvertValue.To<decimal>("1,5", new CultureInfo("de-DE")));
        // Under the invariant culture the comma is a group separator, so "1,500" reads as 1500,
        // not 1.5.
        Assert.Equal(1500m, ConvertValue.To<decimal>("1,500", CultureInfo.InvariantCulture));
        // "true" converts to 1, so booleans are accepted as numeric text.
        Assert.Equal(1, ConvertValue.To<int>("true", CultureInfo.InvariantCulture));
        Assert.Equal(0, ConvertValue.To<int>("abc", CultureInfo.InvariantCulture));
        Assert.Null(ConvertValue.To<int?>(null));
    }

    [Fact]
    public void GuidsComeFromTextOrBytes()
    {
        var guid = Guid.NewGuid();
        Assert.Equal(guid, ConvertValue.To<Guid>(guid.ToString()));
        // The 16 bytes from ToByteArray convert back to the same Guid.
        Assert.Equal(guid, ConvertValue.To<Guid?>(guid.ToByteArray()));
        Assert.Null(ConvertValue.To<Guid?>("no guid"));
    }
}
