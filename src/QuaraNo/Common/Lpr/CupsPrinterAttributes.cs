/*
 * Plain data holders for printer information read from the CUPS command-line tools. Each property
 * carries one or more CupsPropertyAttribute names. CupsPrinterService.LineToPrinterAttributes
 * fills CupsPrinterAttributes by reflection: it compares each key of the lpoptions line with these
 * names, ignoring case, and converts the text value to the property's type through
 * ConvertValue.ConvertTo.
 */
using System;
using System.Collections.Generic;

namespace QuaraNo.Common.Lpr
{
    /// <summary>
    /// Every property is nullable, so a key that is missing from the lpoptions line leaves its
    /// property null.
    /// </summary>
    public class CupsPrinterAttributes
    {
        [CupsPropertyAttribute(Name = "copies")]
        public int? Copies { set; get;}

        [CupsPropertyAttribute(Name = "device-uri")]
        public string? DeviceUri { set; get;}

        [CupsPropertyAttribute(Name = "printer-is-accepting-jobs")]
        public bool? PrinterIsAcceptingJobs { set; get;}

        [CupsPropertyAttribute(Name = "printer-info")]
        public string? PrinterInfo { set; get;}

        /// <summary>
        /// The enum's numbers are the IPP printer-state codes 3, 4 and 5.
        /// </summary>
        [CupsPropertyAttribute(Name = "printer-state")]
        public PrinterStateValue? PrinterState { set; get; }

        public enum PrinterStateValue
        {
            Idle = 3,
            Printing = 4,
            Stoppend = 5
        }



    }

    public class CupsPrinterProperties
    {

         /// <summary>
         /// Each property here has two names. The first is the option keyword and the second is its
         /// human-readable label, the two halves that LpPrinterPropertyToAttribute gets by
         /// splitting an lpoptions -l key such as "PageSize/Media Size" at the slash.
         /// </summary>
         [CupsPropertyAttribute(Name = "PageSize")]
         [CupsPropertyAttribute(Name = "Media Size")]
         public List<string>? PageSizes { set; get; }

        [CupsPropertyAttribute(Name = "InputSlot")]
        [CupsPropertyAttribute(Name = "Media Source")]
        public List<string>? MediaSource { set; get; }

        [CupsPropertyAttribute(Name = "MediaType")]
        [CupsPropertyAttribute(Name = "Media Type")]
        public List<string>? MediaType { set; get; }

        [CupsPropertyAttribute(Name = "ColorModel")]
        [CupsPropertyAttribute(Name = "Color Mode")]
        public List<string>? ColorModel { set; get; }

        [CupsPropertyAttribute(Name = "Duplex")]
        [CupsPropertyAttribute(Name = "2-Sided Printing")]
        public List<string>? Duplex { set; get; }

        [CupsPropertyAttribute(Name = "OutputBin")]
        [CupsPropertyAttribute(Name = "Output Bin")]
        public List<string>? OutputBin { set; get; }

        [CupsPropertyAttribute(Name = "StapleLocation")]
        [CupsPropertyAttribute(Name = "Staple")]
        public List<string>? StapleLocation { set; get; }

        [CupsPropertyAttribute(Name = "PunchMedia")]
        [CupsPropertyAttribute(Name = "Punch")]
        public List<string>? PunchMedia { set; get; }

        [CupsPropertyAttribute(Name = "cupsPrintQuality")]
        [CupsPropertyAttribute(Name = "Print Quality")]
        public List<string>? PrintQuality { set; get; }

        [CupsPropertyAttribute(Name = "print-content-optimize")]
        [CupsPropertyAttribute(Name = "Print Optimization")]
        public List<string>? PrintOptimization { set; get; }

        [CupsPropertyAttribute(Name = "print-scaling")]
        [CupsPropertyAttribute(Name = "Print Scaling")]
        public List<string>? PrintScaling { set; get; }


        [CupsPropertyAttribute(Name = "Resolution")]
        [CupsPropertyAttribute(Name = "Output Resolution")]
        public List<string>? Resolution { set; get;}

    }
}
