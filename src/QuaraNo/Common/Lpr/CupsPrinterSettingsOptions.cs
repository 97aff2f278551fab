/*
 * Discovery results. CupsPrinterSettingsOptions holds a printer name, its parsed attribute line in
 * Details, and its lpoptions -l options in Settings. Each option is a CupsPrinterAttribute made of
 * a keyword, a label and a list of choices. The subclass adds the nullable uint FkEbiPrinter.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.Lpr
{
    public class EbiCupsPrinterSettingsOptions : CupsPrinterSettingsOptions
    {
        public uint? FkEbiPrinter { set; get; }
    }


    public class CupsPrinterAttribute
    {
        public string PropertyName { set; get; }
        public string Description { set; get; }

        public List<string>? Values { set; get; }

    }

    public class CupsPrinterSettingsOptions
    {
        public CupsPrinterSettingsOptions()
        {
        }

        public string Printer { set; get; }
        public bool Offline { set; get; }
        public CupsPrinterAttributes? Details { set; get; }
        public List<CupsPrinterAttribute>? Settings { set; get; }

    }


}
