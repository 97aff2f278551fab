/*
 * Choice enums for colour, stapling, duplex and media. Only the colour values are numbered
 * explicitly; the others start at zero.
 */
using System;

namespace QuaraNo.Common.Lpr
{
    public enum CupsSettingsColor
    {
        Color = 1,
        Grayscale = 2
    }

    public enum CupsSettingsStapleLocation
    {
        None,
        Single
    }
    public enum CupsSettingDuplex
    {
        Single,
        DuplexLongEdge,
        DuplexShortEdge
    }


    public enum CupsSettingsMedia
    {
        A4,
        A3,
    }

}
