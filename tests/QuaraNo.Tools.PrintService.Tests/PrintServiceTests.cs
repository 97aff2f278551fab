/*
 * Runs the real service through ServiceHost against CmsStandIn, the printer "test", lp, lpstat and
 * gs, and checks both what the service posts back and what it logs. Each test sends JSON through
 * cms.Send and reads the service's reply with cms.Posted, or polls service.Log when nothing is
 * posted.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using QuaraNo.Cms.Cups.PrintService.Common;
using QuaraNo.Common.Lpr;
using QuaraNo.Services.Cups.PrintService.Common;
using QuaraNo.Tools.PrintService.Tests.Support;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

/// <summary>
/// The capabilities and print jobs through the running service, the stand-in, CUPS' test printer
/// "test" (on file:///dev/null) and Ghostscript, as .ci/run sets them up.
/// </summary>
public class PrintServiceTests
{
    /// <summary>
    /// Arguments go through ArgumentList, so no shell quoting applies; standard output is read to
    /// the end before WaitForExit so a full pipe cannot block the child.
    /// </summary>
    private static string Run(string command, params string[] arguments)
    {
        var start = new ProcessStartInfo(command) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Ghostscript writes a one-page PDF showing "Hello".
    /// </summary>
    private static void MakePdf(string path) =>
        Run("gs", "-q", "-dBATCH", "-dNOPAUSE", "-sDEVICE=pdfwrite", "-o", path, "-c", "72 700 moveto (Hello) show showpage");

    /// <summary>
    /// The job JSON is built by concatenation, so printer and file names must not contain quotes or
    /// backslashes.
    /// </summary>
    private static string PrintJob(CmsStandIn cms, string printer, string file, int copies = 2) =>
        "{\"PrinterName\":\"" + printer + "\",\"Settings\":{\"JobName\":\"letter\",\"Copies\":" + copies
        + ",\"Options\":{\"PageSize\":\"A4\"}},\"DownloadUrl\":\"" + cms.Url + "/" + file
        + "\",\"ResultCallback\":\"" + cms.Url + "/reply/print\"}";

    [Fact]
    public void CapabilitiesArePostedToTheReplyAddress()
    {
        using var cms = new CmsStandIn();
        using var service = new ServiceHost(cms);
        // The request's UID and ReplyAddress decide where the capabilities are posted and which
        // uid they echo.
        cms.Send("{\"UID\":\"u1\",\"ReplyAddress\":\"" + cms.Url + "/reply/caps\"}");

        var capabilities = JsonConvert.DeserializeObject<CapabilitiesModel>(cms.Posted("/reply/caps")!)!;
        Assert.Equal("u1", capabilities.uid);
        Assert.Equal("test-client", capabilities.ClientID);
        var printer = Assert.Single(capabilities.Printers, p => p.Printer == "test");
        // The printer's state and its PageSize values come from the parsed lpstat and lpoptions
        // output.
        Assert.Equal(CupsPrinterAttributes.PrinterStateValue.Idle, printer.Details!.PrinterState);
        Assert.Contains("A4", printer.Settings!.Single(s => s.PropertyName == "PageSize").Values!);
    }

    [Fact]
    public void APrintJobIsQueuedWithLpAndItsResultPosted()
    {
        using var cms = new CmsStandIn();
        MakePdf(Path.Combine(cms.Files, "letter.pdf"));
        using var service = new ServiceHost(cms);
        cms.Send(PrintJob(cms, "test", "letter.pdf", copies: 3));

        var result = JsonConvert.DeserializeObject<PrintJobResponseModel>(cms.Posted("/reply/print")!)!;
        Assert.True(result.Succes);
        // The job id has the form printer-number, like lp's request id.
        Assert.Matches("^test-[0-9]+$", result.Data.JobId);
        // The trailing space keeps a shorter id such as test-1 from matching test-12.
        Assert.Contains(result.Data.JobId + " ", Run("lpstat", "-W", "all", "-o", "test"));
        // The log must show the lp call with 3 copies, the PageSize option and the quoted
        // temporary file, and that file must be gone afterwards.
        var lp = Regex.Match(service.Log, "/lp .*-n 3 .*-o \"PageSize=A4\" \"(?<file>[^\"]+)\"");
        Assert.True(lp.Success, service.Log);
        Assert.False(File.Exists(lp.Groups["file"].Value));
    }

    [Fact]
    public void WithPrintToFolderThePdfIsCopiedAndNotPrinted()
    {
        var folder = Directory.CreateTempSubdirectory("printservice").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "printfiles"));
        // appsettings.json in the working folder switches the service to print-to-folder.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), "{\"printservice\":{\"print-to-folder\":true}}");
        var workingFolder = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            using var cms = new CmsStandIn();
            MakePdf(Path.Combine(cms.Files, "letter.pdf"));
            var jobs = Run("lpstat", "-W", "all", "-o", "test");
            using var service = new ServiceHost(cms);
            cms.Send(PrintJob(cms, "test", "letter.pdf"));

            var result = JsonConvert.DeserializeObject<PrintJobResponseModel>(cms.Posted("/reply/print")!)!;
            Assert.True(result.Succes);
            var copy = Assert.Single(Directory.GetFiles(Path.Combine(folder, "printfiles")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(cms.Files, "letter.pdf")), File.ReadAllBytes(copy));
            // The job list is the same before and after, so nothing was queued in CUPS.
            Assert.Equal(jobs, Run("lpstat", "-W", "all", "-o", "test"));
        }
        finally
        {
            Environment.CurrentDirectory = workingFolder;
        }
    }

    [Fact]
    public void APdfThatGhostscriptRejectsIsLoggedAndTheJobGoesOn()
    {
        using var cms = new CmsStandIn();
        // This PDF holds only a catalog object, which Ghostscript rejects, yet the job is still
        // reported as successful.
        File.WriteAllText(Path.Combine(cms.Files, "broken.pdf"), "%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\n%%EOF\n");
        using var service = new ServiceHost(cms);
        cms.Send(PrintJob(cms, "test", "broken.pdf"));

        Assert.True(JsonConvert.DeserializeObject<PrintJobResponseModel>(cms.Posted("/reply/print")!)!.Succes);
        Assert.Contains("Ghostscript rejected", service.Log);
    }

    [Fact]
    public void AnUnknownPrinterAndAnInvalidDownloadUrlAreLoggedAndNothingIsPosted()
    {
        using var cms = new CmsStandIn();
        MakePdf(Path.Combine(cms.Files, "letter.pdf"));
        using var service = new ServiceHost(cms);
        cms.Send(PrintJob(cms, "no-such-printer", "letter.pdf"));
        cms.Send("{\"PrinterName\":\"test\",\"DownloadUrl\":\"not a url\",\"ResultCallback\":\"" + cms.Url + "/reply/print\"}");

        // Nothing is posted for these jobs, so the test polls the log for up to 30 seconds.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!service.Log.Contains("Download url is invalid") && DateTime.UtcNow < until) Thread.Sleep(100);
        Assert.Contains("Couldn't find printer no-such-printer", service.Log);
        Assert.Contains("Download url is invalid: not a url", service.Log);
        Assert.Equal(0, cms.Count("posted /reply/print"));
    }
}
