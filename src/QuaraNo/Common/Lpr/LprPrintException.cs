/*
 * Thrown when lp or lpr exits non-zero. It carries the job settings and the tool's error lines,
 * and its message names the job.
 */
using System;
using System.Collections.Generic;

namespace QuaraNo.Common.Lpr
{
    public class LprPrintException : Exception
    {
        public LprPrintException(CupsPrinterSettingsOptions printer, CupsPrinterSettings settings, List<string> stdError) :
            base($"Printing of job {settings.JobName} failed")
        {
            this.Settings = settings;
            this.StdError = stdError;


        }

        public CupsPrinterSettings Settings { set; get; }

        public List<string> StdError { set; get; }
    }
}
