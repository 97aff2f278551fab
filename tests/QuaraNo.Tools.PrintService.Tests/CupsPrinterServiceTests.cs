/*
 * Checks CupsPrinterService's parsing of lpstat and lpoptions output, its splitting of attribute
 * lines, the argument strings it builds for lp and lpr, and the pattern that reads the job id from
 * lp's answer. Two tests print: CupsPrinterToDirectoryService copies the PDF into a folder, and a
 * real lp call to an unknown printer fails with LprPrintException.
 */
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.Lpr;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class CupsPrinterServiceTests
{
    private readonly CupsPrinterService cups = new(NullLogger<CupsPrinterService>.Instance);

    [Fact]
    public void LpstatAndLpoptionsOutputIsParsed()
    {
        // Only lines starting with "printer" give a name, taken as the word after it, '@'
        // included; the "class" line yields nothing.
        Assert.Equal(new[] { "office-1", "lab@home" }, cups.ParseLpStatOutput(new()
        {
            "printer office-1 is idle.  enabled since Mon 14 Dec 2026",
            "printer lab@home disabled since Mon 14 Dec 2026 -",
            "class all-printers is idle."
        }));

        // An option line has the form Name/Description: values, with '*' marking the current
        // value; a line without that form is dropped, which leaves one key.
        var options = cups.ParseLpOptionOutput(new() { "PageSize/Media Size: *Letter A4", "no option here" });
        var pageSize = cups.LpPrinterPropertyToAttribute(options.Keys.Single(), options.Values.Single());
        Assert.Equal("PageSize", pageSize.PropertyName);
        Assert.Equal("Media Size", pageSize.Description);
        // The '*' is stripped from "Letter", and the values keep their order.
        Assert.Equal(new[] { "Letter", "A4" }, pageSize.Values);
    }

    [Fact]
    public void AttributeLinesKeepQuotedValuesAndKeysWithoutValue()
    {
        var line = "copies=2 printer-location printer-make-and-model='HP LaserJet Series' printer-state=3 printer-is-accepting-jobs=true";
        // A key without '=' maps to an empty string, and a single-quoted value keeps its inner
        // spaces but loses its quotes.
        var values = CupsPrinterService.SplitKeyValueLine(line);
        Assert.Equal("", values["printer-location"]);
        Assert.Equal("HP LaserJet Series", values["printer-make-and-model"]);

        var attributes = CupsPrinterService.LineToPrinterAttributes(line)!;
        Assert.Equal(2, attributes.Copies);
        Assert.True(attributes.PrinterIsAcceptingJobs);
        // printer-state=3 maps to Idle, and "2" and "true" become the typed Copies and
        // PrinterIsAcceptingJobs values.
        Assert.Equal(CupsPrinterAttributes.PrinterStateValue.Idle, attributes.PrinterState);
    }

    [Fact]
    public void LpAndLprArgumentsAreEscaped()
    {
        var settings = new CupsPrinterSettings
        {
            JobName = "say \"hi\" \\",
            Copies = 2,
            Raw = true,
            Options = new() { ["PageSize"] = "A4", ["Duplex"] = "" }
        };

        // Quotes and backslashes in the job name are escaped with a backslash inside double
        // quotes, and Duplex, with an empty value, is left out. lp takes the title with -t and
        // copies with -n; lpr uses -C and -#, and only lpr's string carries -l.
        Assert.Equal("-t \"say \\\"hi\\\" \\\\\" -n 2 -o scaling=100 -o \"PageSize=A4\"", cups.AsLpParameters(settings));
        Assert.Equal("-C \"say \\\"hi\\\" \\\\\" -# 2 -o scaling=100 -l -o \"PageSize=A4\"", cups.AsLprParameters(settings));
    }

    [Fact]
    public void TheJobIdIsTakenFromLpsAnswer()
    {
        // Group 1 is the id between "request id is" and the next space; a line without that phrase
        // does not match.
        Assert.Equal("office-42", CupsPrinterService.RxJob.Match("request id is office-42 (1 file(s))").Groups[1].Value);
        Assert.False(CupsPrinterService.RxJob.Match("lp: error").Success);
    }

    [Fact]
    public void PrintToFolderCopiesAJobWithoutOptions()
    {
        var pdf = new FileInfo(Path.GetTempFileName());
        // The service writes into "printfiles" under the current directory, so the test switches
        // into a fresh folder that already has it.
        var workDir = Directory.CreateTempSubdirectory().FullName;
        var cwd = Environment.CurrentDirectory;
        Directory.CreateDirectory(Path.Combine(workDir, "printfiles"));
        try
        {
            // The current directory is process-wide, so it is restored in finally even if an
            // assertion fails.
            Environment.CurrentDirectory = workDir;
            var toFolder = new CupsPrinterToDirectoryService(NullLogger<CupsPrinterService>.Instance);
            var (success, _, _) = toFolder.PrintPDF(new CupsPrinterSettingsOptions { Printer = "test" }, new CupsPrinterSettings { JobName = "f2" }, pdf);
            Assert.True(success);
            // The copy is named after the job name and a dash, matched here as "f2-*.pdf".
            Assert.Single(Directory.GetFiles(Path.Combine(workDir, "printfiles"), "f2-*.pdf"));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            Directory.Delete(workDir, true);
            pdf.Delete();
        }
    }

    [Fact]
    public void LpFailingThrowsLprPrintExceptionWithItsMessage()
    {
        var pdf = new FileInfo(Path.GetTempFileName());
        var printer = new CupsPrinterSettingsOptions { Printer = "no-such-printer" };

        // lp actually runs; its standard error lines come back in StdError, where the unknown
        // printer is reported.
        var ex = Assert.Throws<LprPrintException>(() => cups.PrintPDF(printer, new CupsPrinterSettings { JobName = "job" }, pdf));
        Assert.Contains(ex.StdError, l => l.Contains("printer or class does not exist"));
        pdf.Delete();
    }
}
