/*
 * Contract for listing CUPS printers, reading their options and printing a PDF. In
 * CupsPrinterService, PrintPDF returns a success flag, the joined error text and the job id, which
 * may be null.
 */
using System.Collections.Generic;
using System.IO;

namespace QuaraNo.Common.Lpr
{
    public interface ICupsPrinterService
    {
        List<string>? GetPrinters();

        List<CupsPrinterSettingsOptions>? GetPrintersWithDetails();

        Dictionary<string, string>? GetPrinterProperties(string printer);
        CupsPrinterAttributes? GetPrinterAttributes(string printer);

        CupsPrinterSettingsOptions GetPrinterSettings(string printer);


        (bool, string?, string?) PrintPDF(CupsPrinterSettingsOptions printer, CupsPrinterSettings settings, FileInfo pdf);

    }
}
