/*
 * Returns the local last-write time of the file the assembly was loaded from.
 */
using System;
using System.Reflection;


namespace System.Reflection;

public static class AssemblyExtensions
{
    public static DateTime LastWriteTime(this Assembly assemblyInfo)
    {
        return new System.IO.FileInfo(assemblyInfo.Location).LastWriteTime;
    }
}
