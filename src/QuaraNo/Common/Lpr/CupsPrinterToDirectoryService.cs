/*
 * Replaces printing with a file copy. PrintPDF copies the PDF into ./printfiles under a name built
 * from the job name, a timestamp and a per-instance counter, then logs the printer and the
 * options. When the copy succeeds it reports success with no job id. The folder must already
 * exist.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using QuaraNo.Common.IO;

namespace QuaraNo.Common.Lpr
{
    public class CupsPrinterToDirectoryService : CupsPrinterService
    {
        public CupsPrinterToDirectoryService(ILogger<CupsPrinterService> logger) : base(logger)
        {
        }

        int printCount = 0;

        public override (bool, string?, string?) PrintPDF(CupsPrinterSettingsOptions printer, CupsPrinterSettings settings, FileInfo pdf)
        {
            // Interlocked keeps ids distinct across threads that share this instance. This matters
            // because File.Copy without overwrite throws when the target name already exists.
            var id = Interlocked.Increment(ref printCount);
            // The relative path is resolved against the process's current working directory.
            var dir = "./printfiles";
            if (PathHelpers.DirectoryExists(dir) == false)
            {
                throw new Exception("Output directory does not exist");
            }


            var filename = PathHelpers.Normalize(dir, $"{settings.JobName}-{DateTime.Now.ToTimestamp()}-{id}.pdf");
            File.Copy(pdf.FullName, filename);


            Logger?.LogInformation($"File saved as {filename}");
            Logger?.LogInformation($"Selected printer: {printer.Printer}");
            if (!settings.Options.IsEmpty())
            {
                foreach(var s in settings.Options!)
                {
                    Logger?.LogInformation($"{s.Key}: {s.Value}");
                }
            }
            

            return (true, null, null);

        }

    }
}
