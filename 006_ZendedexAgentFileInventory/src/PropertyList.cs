/*
 * Loads macOS property lists, typically a bundle's Contents/Info.plist. XML lists open directly.
 * When opening throws InvalidPropertyListFileException, the file is first checked with plutil; a
 * valid file is converted to XML in a temporary file, which is opened and then deleted. File paths
 * are embedded in shell command text, so EscapeForDoubleQuotes prepares them for a double-quoted
 * argument.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.PropertyLists;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        internal static class PropertyList
        {
            /// <summary>
            /// Returns null for a blank path or a missing directory; otherwise the result is
            /// whatever LoadPropertyListFile returns for Contents/Info.plist.
            /// </summary>
            public static Zendedex.Agent.Common.PropertyLists.PropertyList GetPropertyListForApplicationBundlePath(this string applicationBundlePath)
            {
                if (string.IsNullOrWhiteSpace(applicationBundlePath))
                {
                    return null;
                }

                if (!Directory.Exists(applicationBundlePath))
                {
                    return null;
                }

                var contentsInfoPropertyListFile = Path.Combine(applicationBundlePath, "Contents", "Info.plist");
                return LoadPropertyListFile(contentsInfoPropertyListFile);
            }

            /// <summary>
            /// A missing file gives null with a verbose log. A non-XML file gives null when plutil
            /// rejects it, or the converted list when it accepts it. Exceptions other than
            /// InvalidPropertyListFileException propagate, as do conversion failures, which are
            /// rethrown.
            /// </summary>
            public static Zendedex.Agent.Common.PropertyLists.PropertyList LoadPropertyListFile(string propertyListFile)
            {
                try
                {
                    // There is some strangeness going on where we know the file exists but
                    // PropertyList.Open doesn't see the file. Because of the exception below,
                    // We don't want to log every time we don't see the file.
                    if (File.Exists(propertyListFile))
                    {
                        return Zendedex.Agent.Common.PropertyLists.PropertyList.Open(propertyListFile, false);
                    }
                    else
                    {
                        Logger.Verbose("Unable to load property list file. File '" + propertyListFile + "' does not exist.");
                        return null;
                    }
                }
                catch (InvalidPropertyListFileException)
                {
                    // Valid Property lists that are not XML based will throw this exception.
                    // Let's check the file for validity, and only if valid we can convert the file.
                    if (!IsFileValidPList(propertyListFile))
                    {
                        return null;
                    }
                    else
                    {
                        return ConvertAndLoadNonXmlPropertyList(propertyListFile);
                    }
                }
            }

            /// <summary>
            /// Runs plutil on the file and collects stdout and stderr lines into one buffer for the
            /// log; exit code 0 means valid. Any exception, for example plutil being unavailable,
            /// is logged as a warning and treated as invalid.
            /// </summary>
            public static bool IsFileValidPList(string filePath)
            {
                try
                {
                    var outputs = new StringBuilder();
                    using (var process = Script.RunAsync($"plutil \"{EscapeForDoubleQuotes(filePath)}\"", o => outputs.AppendLine(o), e => outputs.AppendLine(e)))
                    {
                        process.WaitForExit();

                        var exitCode = process.ExitCode;
                        if (exitCode != 0)
                        {
                            Logger.Verbose($"File '{filePath}' is not a valid plist file: " + outputs.ToString());    
                        }                        

                        return exitCode == 0;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warning($"Unable to determine if file '{filePath}' is a valid .plist file: {e.Message}.");
                    return false;
                }                
            }

            /// <summary>
            /// Path.GetTempFileName creates an empty file, plutil writes the XML conversion into it
            /// with -o, and the result is opened from there. The finally block deletes the
            /// temporary file whether the load succeeds or the exception is logged and rethrown.
            /// </summary>
            private static Zendedex.Agent.Common.PropertyLists.PropertyList ConvertAndLoadNonXmlPropertyList(string filePath)
            {
                var tempFile = Path.GetTempFileName();
                try
                {
                    Script.Run($"plutil -convert xml1 -o \"{EscapeForDoubleQuotes(tempFile)}\" \"{EscapeForDoubleQuotes(filePath)}\"", 2000, CancellationToken.None);

                    return Zendedex.Agent.Common.PropertyLists.PropertyList.Open(tempFile, false);
                }
                catch (Exception)
                {
                    Logger.Verbose($"Unable to convert file '{filePath}'.");
                    throw;
                }
                finally
                {
                    File.Delete(tempFile);
                }
            }

            /// <summary>
            /// Backslashes are escaped first so the backslashes added for the other characters are
            /// not doubled again. Inside shell double quotes, $, `, " and \ keep their special
            /// meaning, so a"b$c becomes a\"b\$c. Null becomes an empty string.
            /// </summary>
            private static string EscapeForDoubleQuotes(string value)
            {
                return (value ?? string.Empty)
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("$", "\\$")
                    .Replace("`", "\\`");
            }
        }
    }
}
