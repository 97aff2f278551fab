/*
 * Checks the QuaraNo.Common helpers: enum listings as dictionaries and id/label lists,
 * PropertyValueMapper's copying of registered properties, Modulus11 check digits,
 * ProgressPercentage's change reporting, and StringHelper's lenient substring and split.
 */
using QuaraNo.Common;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class ModelHelperTests
{
    public enum Tray { Upper = 1, Lower = 2 }
    public enum Bin : byte { Top = 7 }

    [Fact]
    public void EnumsAreListedByValueAndName()
    {
        // The QuaraNo.Common version keys the dictionary by numeric value and the System version
        // by name; a non-enum type throws ArgumentException.
        Assert.Equal(new Dictionary<int, string> { [1] = "Upper", [2] = "Lower" }, QuaraNo.Common.EnumExtensions.AsDictionary<Tray, int>(typeof(Tray)));
        Assert.Equal(new Dictionary<string, string> { ["Upper"] = "Upper", ["Lower"] = "Lower" }, System.EnumExtensions.AsDictionary<Tray, string>(typeof(Tray)));
        Assert.Throws<ArgumentException>(() => System.EnumExtensions.AsDictionary<Tray, int>(typeof(string)));

        // A nullable enum type is listed as its enum, a byte-backed enum works too, and a non-enum
        // type throws.
        var list = typeof(Tray?).GetEnumKeyValueList();
        Assert.Equal(new[] { (1, "Upper"), (2, "Lower") }, list.Select(e => (e.Id, e.Label)));
        Assert.Equal(7, Assert.Single(typeof(Bin).GetEnumKeyValueList()).Id);
        Assert.ThrowsAny<Exception>(() => typeof(int).GetEnumKeyValueList());
    }

    public class Source { public string Title { get; set; } = ""; public int Pages { get; set; } }
    public class Target { public string? Name { get; set; } public int Count { get; set; } }

    [Fact]
    public void PropertyValueMapperUpdatesRegisteredPropertiesAndTellsWhetherAnyChanged()
    {
        var mapper = new PropertyValueMapper<Target, Source>()
            .Register(t => t.Name, s => s.Title)
            .Register(t => t.Count, s => s.Pages);
        var target = new Target();

        // UpdateModel returns true only when at least one target value changed, so the identical
        // second update returns false.
        Assert.True(mapper.UpdateModel(target, new Source { Title = "report", Pages = 3 }));
        Assert.Equal(("report", 3), (target.Name, target.Count));
        Assert.False(mapper.UpdateModel(target, new Source { Title = "report", Pages = 3 }));
        // The target selector must name a property of Target itself; t.Name.Length does not, so
        // Register throws.
        Assert.Throws<ArgumentException>(() => mapper.Register(t => t.Name!.Length, s => 0));
    }

    [Fact]
    public void Modulus11GivesOneCheckDigit()
    {
        // The string, int and decimal forms give the same digit for 12; any non-digit character
        // throws FormatException.
        Assert.Equal(3, Modulus11.Calculate("12"));
        Assert.Equal(3, Modulus11.Calculate(12));
        Assert.Equal(3m, Modulus11.Calculate(12.00m));
        Assert.Equal(0, Modulus11.Calculate("0"));
        Assert.Equal(1, Modulus11.Calculate("6"));
        Assert.Throws<FormatException>(() => Modulus11.Calculate("1-2"));
    }

    [Fact]
    public void ProgressPercentageReportsOnlyChangedWholePercentages()
    {
        var updates = new List<int>();
        // With a total of 3: the first Increment gives 33, SetValue(1) repeats 33 and is not
        // reported, the second Increment gives 66 (rounded down), and SetValue(10) is capped at
        // 100.
        var progress = new ProgressPercentage(3) { OnUpdate = p => updates.Add(p) };

        progress.Increment();
        progress.SetValue(1);
        progress.Increment();
        progress.SetValue(10);

        Assert.Equal(new[] { 33, 66, 100 }, updates);
        Assert.Equal("100%", progress.ToString());
    }

    [Fact]
    public void StringHelperCutsAndSplitsTolerantly()
    {
        // An over-long length is cut at the string's end, and a start past the end throws
        // IndexOutOfRangeException.
        Assert.Equal("cde", StringHelper.SubString("abcdef", 5, 2));
        Assert.Equal("def", StringHelper.SubString("abcdef", 3, 99));
        Assert.Throws<IndexOutOfRangeException>(() => StringHelper.SubString("abc", 4));
        // An empty middle item is kept but the trailing one is dropped, and an empty separator
        // returns the whole string.
        Assert.Equal(new[] { "a", "", "b" }, StringHelper.Split("a,,b,", ","));
        Assert.Equal(new[] { "a::b" }, StringHelper.Split("a::b", ""));
    }
}
