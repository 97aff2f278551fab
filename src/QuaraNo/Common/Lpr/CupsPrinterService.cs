/*
 * Runs the CUPS tools (lpstat, lpoptions, lp, lpr and which) as child processes through Execute
 * and parses their text output. For discovery, lpstat -p gives the printer names. For each
 * printer, lpoptions -p gives a key=value line that becomes CupsPrinterAttributes, and lpoptions
 * -p -l gives the option list that becomes CupsPrinterAttribute entries; GetPrinterSettings joins
 * the two. For printing, the path to lp or lpr is found with which, an argument string is built
 * from CupsPrinterSettings with values passed through EscapeArgument, and the tool runs with a 60
 * second timeout; a non-zero exit throws LprPrintException.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Common.Lpr
{
    public class CupsPrinterService : ICupsPrinterService
    {
        /// <summary>
        /// Takes the job id from lp's first output line. For example, "request id is Office-42 (1
        /// file(s))" yields "Office-42", and the trailing ".*" absorbs the rest of the line.
        /// </summary>
        public static Regex RxJob = new Regex("^request id is ([0-9a-zA-Z_\\-@\\.]+).*", 
                                                    RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        public readonly ILogger? Logger;
        public CupsPrinterService(ILogger<CupsPrinterService> logger)
        {
            this.Logger = logger;
        }

        /// <summary>
        /// Matches lpstat -p lines of the form "printer &lt;name&gt; ...". For example, "printer
        /// Office_1 is idle." yields "Office_1". A name holding a character outside letters,
        /// digits, _, -, @ and . gives no match, so that printer is left out.
        /// </summary>
        private Regex rxPrinter = new("^printer\\ ([a-zA-Z0-9_\\-@\\.]+)\\ .*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Prepares a value to sit between double quotes in a Process argument string. Backslashes
        /// before a quote are doubled and the quote itself is escaped, so a"b becomes a\"b. A run
        /// of backslashes at the end is doubled, so dir\ becomes dir\\ and cannot escape the
        /// closing quote that the caller adds.
        /// </summary>
        protected static string EscapeArgument(string? value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
            var escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// Returns null when lpstat exits non-zero. Execute gives it up to 10 seconds.
        /// </summary>
        public virtual List<string>? GetPrinters()
        {
            var result = Execute("lpstat", "-p", 10000, null);
            if(result.ExitCode != 0)
            {
                return null;
            }
            return ParseLpStatOutput(result.StdOut);
            
        }

        /// <summary>
        /// Returns null only when the input is null. If no line matches, the result is an empty
        /// list.
        /// </summary>
        public virtual List<string>? ParseLpStatOutput(List<string>? stdout)
        {
            if (stdout is null) return null;
            return stdout.Select(l=>rxPrinter.Match(l))
                         .Where(m=>m.Success)
                         .Select(m=>m.Groups[1].Value)
                         .ToList();
        }

        /// <summary>
        /// Returns null when lpstat fails or finds no printers. Otherwise the list has one entry
        /// per printer, and each entry costs two lpoptions runs.
        /// </summary>
        public virtual List<CupsPrinterSettingsOptions>? GetPrintersWithDetails()
        {
            var result = new List<CupsPrinterSettingsOptions>();
            var printers = GetPrinters();
            if (printers?.Any() != true) return null;
            foreach (var printer in printers)
            {
                result.Add(GetPrinterSettings(printer));

                
            }
            return result;


        }

        /// <summary>
        /// lpoptions -l prints one line per option, such as "PageSize/Media Size: Letter *A4", and
        /// the line's default choice is marked with an asterisk.
        /// </summary>
        public virtual Dictionary<string, string>? GetPrinterProperties(string printer)
        {
            var result = Execute("lpoptions", $"-p \"{EscapeArgument(printer)}\" -l", 10000, null);
            if (result.ExitCode != 0)
            {
                return null;
            }
            return ParseLpOptionOutput(result.StdOut);

       }

        /// <summary>
        /// Each line is split at its first ": ", and lines without one are skipped. For example,
        /// "Duplex/2-Sided Printing: *None DuplexNoTumble" becomes the key "Duplex/2-Sided
        /// Printing" with the value "*None DuplexNoTumble". A repeated key makes Dictionary.Add
        /// throw.
        /// </summary>
        public virtual Dictionary<string,string> ParseLpOptionOutput(List<string> output)
        {
            var result = new Dictionary<string,string>();

            foreach (var o in output)
            {
                var splitIndex = o.IndexOf(": ");
                if (splitIndex >= 0)
                {
                    result.Add(o.Substring(0, splitIndex), o.Substring(splitIndex + 2));
                }
            }
            return result;
        }

        /// <summary>
        /// Without -l, lpoptions prints the printer's settings as key=value pairs. Only the first
        /// output line is parsed.
        /// </summary>
        public virtual CupsPrinterAttributes? GetPrinterAttributes(string printer)
        {
            var result = Execute("lpoptions", $"-p \"{EscapeArgument(printer)}\"", 10000, null);

            if (result.ExitCode != 0)
            {
                return null;
            }
            return LineToPrinterAttributes(result.StdOut.FirstOrDefault());
        }

        /// <summary>
        /// For each parsed pair, every public property's attribute names are checked, and a match
        /// sets that property. The break leaves only the loop over the current property's names, so
        /// a second property with the same name would also be set. Keys with no match are ignored.
        /// </summary>
        public static CupsPrinterAttributes? LineToPrinterAttributes(string? line)
        {
            CupsPrinterAttributes ret = new ();

            foreach (var kv in SplitKeyValueLine(line))
            {
                foreach (var prop in typeof(CupsPrinterAttributes).GetProperties())
                {
                    foreach (var cupsPropAttribs in prop.GetCustomAttributes<CupsPropertyAttribute>())
                    {
                        if (String.Equals(cupsPropAttribs.Name, kv.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            prop.SetValue(ret, ConvertValue.ConvertTo(prop.PropertyType, kv.Value));
                            break;
                        }
                    }
                }
                
            }

            return ret;
        }

        /// <summary>
        /// Scans the line one character at a time. Text before the first '=' is the key and text
        /// after it is the value. Unquoted whitespace ends a pair, and single quotes let a value
        /// hold spaces; the quote marks themselves are dropped. For example, "copies=1
        /// printer-info='Front Desk'" gives copies→"1" and printer-info→"Front Desk". A word
        /// without '=' that is followed by whitespace is stored with an empty value. The line must
        /// not be null.
        /// </summary>
        public static Dictionary<string, string> SplitKeyValueLine(string? line)
        {
            List<KeyValueModel<string>> result = new List<KeyValueModel<string>>();
            KeyValueModel<string> lastModel = new();
            StringBuilder sb = new();
            bool isPropertyName = true;
            bool isQuoted = false;

            foreach (var c in line!)
            {
                if (char.IsWhiteSpace(c) && !isQuoted)
                {
                    if (isPropertyName)
                    {
                        lastModel.Id = sb.ToString();
                        lastModel.Label = String.Empty;
                    }
                    else
                    {
                        lastModel.Label = sb.ToString();
                    }

                    result.Add(lastModel);
                    sb.Clear();
                    isPropertyName = true;
                    lastModel = new KeyValueModel<string>();

                }
                else if (c == '=' && isPropertyName)
                {
                    // Only the first '=' in a pair separates key from value, so "a=b=c" gives key
                    // a and value "b=c".
                    isPropertyName = false;
                    lastModel.Id = sb.ToString();
                    sb.Clear();
                }
                else
                if (c == '\'')
                {

                    if (isQuoted)
                    {
                        //end quote
                        isQuoted = false;
                    }
                    else
                    {
                        // A quote opens quoting only at the start of a value. Anywhere else it is
                        // dropped, so it's becomes its.
                        if (sb.Length == 0)
                        {
                            //start quote
                            isQuoted = true;
                        }
                    }

                }
                else
                {
                    sb.Append(c);
                }

            }

            // Flushes the last value at the end of the line. A final word without '=' never
            // reaches Id, so it is not added.
            if (sb.Length > 0 && !isPropertyName)
            {
                lastModel.Label = sb.ToString();

            }

            if (!String.IsNullOrEmpty(lastModel.Id))
            {
                result.Add(lastModel);
            }
            // A repeated key makes ToDictionary throw.
            return result.ToDictionary(k=>k.Id, v=>v.Label);

        }

        public virtual CupsPrinterSettingsOptions GetPrinterSettings(string printerName)
        {

            CupsPrinterSettingsOptions result = new();

            result.Printer = printerName;
            result.Details = GetPrinterAttributes(printerName);
            result.Settings = new List<CupsPrinterAttribute>();

            var settings = GetPrinterProperties(printerName);

            // If lpoptions -l fails, settings is null and this loop throws NullReferenceException.
            foreach (var setting in settings!)
            {
                result.Settings.Add(LpPrinterPropertyToAttribute(setting.Key, setting.Value));

            }

            return result;
        }

        /// <summary>
        /// The key must contain '/', or s[1] throws. The key "PageSize/Media Size" with the value
        /// "Letter *A4" gives PropertyName "PageSize", Description "Media Size" and Values
        /// ["Letter", "A4"]. Stripping the asterisk means the default choice is no longer marked.
        /// </summary>
        public virtual CupsPrinterAttribute LpPrinterPropertyToAttribute(string key, string value)
        {
            CupsPrinterAttribute attr = new CupsPrinterAttribute();
            var s = key.Split("/");
            attr.PropertyName = s[0];
            attr.Description = s[1];
            attr.Values = (value ?? "").Split(" ").Select(v =>(v.StartsWith("*")) ? v.Substring(1) : v).ToList();
            return attr;

        }

        /// <summary>
        /// Builds lpr flags. For example, JobName "Inv", Copies null, Scaling 100, Raw true and
        /// Options {sides: two-sided-long-edge} give -C "Inv" -# 1 -o scaling=100 -l -o
        /// "sides=two-sided-long-edge".
        /// </summary>
        public virtual string AsLprParameters(CupsPrinterSettings s)
        {
            var parameters = new List<string>();

            if (!String.IsNullOrEmpty(s.JobName))
            {
                parameters.Add($"-C \"{EscapeArgument(s.JobName)}\"");
            }


            parameters.Add($"-# {s.Copies.GetValueOrDefault(1)}");
            if (s.Scaling != null) parameters.Add($"-o scaling={s.Scaling}");
            if (s.Raw == true) parameters.Add("-l");
            if (!s.Options.IsEmpty())
            {
                foreach (var opt in s.Options!)
                {
                    // An option with an empty value is left out, so setting a key to "" removes it
                    // from the command.
                    if (!String.IsNullOrEmpty(opt.Value))
                    {
                        parameters.Add($"-o \"{EscapeArgument(opt.Key)}={EscapeArgument(opt.Value)}\"");
                    }
                }
            }


            return parameters.Combine(" ");
        }

        /// <summary>
        /// Builds the lp equivalents: -t for the title and -n for copies. Raw is not read here.
        /// </summary>
        public virtual string AsLpParameters(CupsPrinterSettings s)
        {
            var parameters = new List<string>();

            if (!String.IsNullOrEmpty(s.JobName))
            {
                parameters.Add($"-t \"{EscapeArgument(s.JobName)}\"");
            }


            parameters.Add($"-n {s.Copies.GetValueOrDefault(1)}");
            if (s.Scaling != null) parameters.Add($"-o scaling={s.Scaling}");
            
            if (!s.Options.IsEmpty())
            {
                foreach (var opt in s.Options!)
                {
                    if (!String.IsNullOrEmpty(opt.Value))
                    {
                        parameters.Add($"-o \"{EscapeArgument(opt.Key)}={EscapeArgument(opt.Value)}\"");
                    }
                }
            }


            return parameters.Combine(" ");
        }

        /// <summary>
        /// Finds lp with which, allowing 1 second, and throws if lp is missing. It then runs lp
        /// with -d for the printer, the settings flags and the file name, and gives lp 60 seconds.
        /// </summary>
        public virtual (bool, string?, string?) PrintPdfUsingLP(CupsPrinterSettingsOptions printer, CupsPrinterSettings settings, FileInfo pdf)
        {
            var checkLp = Execute("which", "lp", 1000, null);
            if (checkLp.ExitCode != 0)
            {
                throw new Exception("Can't find lp");
            }

            var lpExe = checkLp.StdOut.FirstOrDefault() ?? throw new Exception("Can't find lp");
            if (File.Exists(lpExe) == false)
            {
                throw new Exception($"{lpExe} doesn't seem to be available");
            }


            StringBuilder sb = new();



            sb.Append($" -d \"{EscapeArgument(printer.Printer)}\" ");
            sb.Append(AsLpParameters(settings));


            //printfile
            sb.Append(" ").AppendConsoleFileName(pdf.FullName);


            var result = Execute(lpExe, sb.ToString(), 60000, null);

            if (result.ExitCode == 0)
            {
                Logger?.LogInformation($"{lpExe} {sb}");
            }
            else
            {
                Logger?.LogError($"{result.ExitCode}\n{result.StdError?.Combine("\n")}");

            }

            // A failure throws here, so whenever the method returns, the first item of its tuple
            // is true.
            if (result.ExitCode != 0)
            {
                throw new LprPrintException(printer, settings, result.StdError);

            }

            // The job id is null when lp printed nothing. If the first line does not match RxJob,
            // Groups[1].Value is an empty string.
            var job = result.ExitCode == 0 && !result.StdOut.IsEmpty() ? RxJob.Match(result.StdOut.First())?.Groups[1].Value : null;


            return (result.ExitCode == 0, result.StdError?.Combine("\n"), job);


        }


        public virtual (bool, string?, string?) PrintPDF(CupsPrinterSettingsOptions printer, CupsPrinterSettings settings, FileInfo pdf)
        {
            return PrintPdfUsingLP(printer,settings, pdf);
        }

        /// <summary>
        /// Unlike the lp path, this one needs a non-empty JobName. The flags come before -P and the
        /// file name, and no job id is returned.
        /// </summary>
        public virtual (bool, string?, string?) PrintPDFWithLpr(CupsPrinterSettingsOptions printer, CupsPrinterSettings settings, FileInfo pdf)
        {
            var check = Execute("which", "lpr", 1000, null);

            if (check.ExitCode != 0)
            {
                throw new Exception("Can't find lpr");
            }

            var lprexe = check.StdOut.FirstOrDefault() ?? throw new Exception("Can't find lpr");


            if (File.Exists(lprexe) == false)
            {
                throw new Exception($"{lprexe} doesn't seem to be available");
            }

            if(string.IsNullOrEmpty(settings.JobName))
            {
                throw new Exception("Print job is missing its job name");
            }

            StringBuilder sb = new();
            sb.Append(AsLprParameters(settings));
            sb.Append($" -P \"{EscapeArgument(printer.Printer)}\"");

            //printfile
            sb.Append(" ").AppendConsoleFileName(pdf.FullName);


            var result = Execute(lprexe, sb.ToString(), 60000, null);

            if (result.ExitCode == 0)
            {
                Logger?.LogInformation($"{lprexe} {sb}");
            }
            else
            {
                Logger?.LogError($"{result.ExitCode}\n{result.StdError?.Combine("\n")}");

            }

            if(result.ExitCode != 0)
            {
                throw new LprPrintException(printer, settings, result.StdError);

            }

            return (result.ExitCode == 0, result.StdError?.Combine("\n"), null);


        }


        /// <summary>
        /// Starts the command directly, without a shell, with output and error redirected, and adds
        /// any entries from env. It waits up to timeout milliseconds, or without limit when timeout
        /// is null, and kills the process if it is still running. Both streams are read only after
        /// the process has ended.
        /// </summary>
        public virtual (int ExitCode, List<string> StdOut, List<string> StdError) Execute(string command, string parameters, int? timeout, Dictionary<string, string>? env)
        {
            using var currentProcess = new System.Diagnostics.Process()
            {
                EnableRaisingEvents = false
            };
            currentProcess.StartInfo.FileName = command;
            if(!String.IsNullOrEmpty(parameters))
            {
                currentProcess.StartInfo.Arguments = parameters;
            }

            currentProcess.StartInfo.CreateNoWindow = true;
            currentProcess.StartInfo.UseShellExecute = false;
            currentProcess.StartInfo.RedirectStandardOutput = true;
            currentProcess.StartInfo.RedirectStandardError = true;

            if (!env.IsEmpty())
            {
                foreach (var e in env!.Keys)
                {
                    currentProcess.StartInfo.Environment.Add(e, env[e]);
                }
            }

            currentProcess.Start();

            if (timeout != null) currentProcess.WaitForExit(timeout.Value);
            else currentProcess.WaitForExit();

            // Reading ExitCode on a running process throws, so it is killed and waited for first.
            if (!currentProcess.HasExited)
            {
                currentProcess.Kill();
                currentProcess.WaitForExit();
            }

            var exitCode = currentProcess.ExitCode;

            var stdoutlines = new List<string>();
            var stderrlines = new List<string>();

            string? line = null;
            // Standard output is read to its end before standard error is read.
            while ((line = currentProcess.StandardOutput.ReadLine()) != null)
            {
                stdoutlines.Add(line);
            }

            while ((line = currentProcess.StandardError.ReadLine()) != null)
            {
                stderrlines.Add(line);
            }

            return (exitCode, stdoutlines, stderrlines);
        }
    }
}
