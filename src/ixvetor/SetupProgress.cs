/*
 * Turns a verbose Windows Installer log into a German status text for the user. ReadPhase reads at
 * most the last 65536 bytes of the log, detects UTF-16 by its byte-order mark, drops a possibly
 * cut first line, and hands the text to Phase. Phase scans English or German action-start lines
 * and keeps the text for the last recognized action. Both return null when nothing matches, and
 * ReadPhase also returns null when the file is absent, stale or unreadable.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Maps Windows setup action names to German user-facing phase texts.
/// </summary>
internal static class SetupProgress
{
    /// <summary>
    /// Later matches overwrite current, so the result reflects the latest known action. Unknown
    /// actions keep the previous value, and text with no known action returns null.
    /// </summary>
    public static string Phase(string text)
    {
        string current = null;
        // In multiline mode, a line such as "Action start 12:03:44: InstallFiles." captures
        // InstallFiles.
        foreach (Match action in Regex.Matches(text, @"(?m)^(?:Aktion gestartet um|Action start) \d\d:\d\d:\d\d: ([A-Za-z0-9_]+)\."))
        {
            switch (action.Groups[1].Value)
            {
                case "FindRelatedProducts":
                case "AppSearch":
                case "LaunchConditions":
                    current = "Windows prüft die vorhandene Installation und die Voraussetzungen …";
                    break;
                case "CostInitialize":
                case "FileCost":
                case "CostFinalize":
                    current = "Windows prüft Speicherplatz und benötigte Programmdateien …";
                    break;
                case "InstallValidate":
                    current = "Windows prüft vorhandene Dateien und deren Verwendung. Dieser Schritt kann mehrere Minuten dauern …";
                    break;
                case "RemoveExistingProducts":
                case "RemoveFiles":
                    current = "Die bisherige Programmversion wird geordnet ersetzt …";
                    break;
                case "InstallInitialize":
                case "ProcessComponents":
                    current = "Windows bereitet die Programmdateien vor …";
                    break;
                case "InstallFiles":
                    current = "Neue Programmdateien werden kopiert …";
                    break;
                case "WriteRegistryValues":
                case "RegisterProduct":
                case "PublishFeatures":
                case "PublishProduct":
                    current = "Windows registriert die neue Programmversion …";
                    break;
                case "InstallServices":
                case "ExecServiceConfig":
                    current = "Der Client-Dienst wird eingerichtet …";
                    break;
                case "StartServices":
                    current = "Der Client-Dienst wird gestartet …";
                    break;
                case "InstallFinalize":
                    current = "Windows schließt die Installation ab und bestätigt die Änderungen …";
                    break;
            }
        }
        return current;
    }

    /// <summary>Reads only the bounded tail of a verbose MSI log.</summary>
    public static string ReadPhase(string path, DateTime started)
    {
        try
        {
            string directory = Path.GetDirectoryName(path);
            // A missing directory or file, a directory that is a reparse point, or a log last
            // written before started returns null. The last case keeps an earlier run's log from
            // being shown.
            if (!Directory.Exists(directory)
                || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0
                || !File.Exists(path) || File.GetLastWriteTimeUtc(path) < started) return null;
            // Sharing write and delete access lets the log be read while the installer still
            // writes it.
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // For a file shorter than two bytes, ReadByte returns -1, so utf16 stays false.
                int firstByte = stream.ReadByte();
                int secondByte = stream.ReadByte();
                bool utf16 = firstByte == 0xFF && secondByte == 0xFE;
                // For a 100000-byte UTF-8 log the offset is 34464. For a 1000-byte UTF-16 log it
                // is 2, just past the byte-order mark.
                long offset = Math.Max(utf16 ? 2 : 0, stream.Length - 65536);
                // UTF-16 code units start at even offsets after the 2-byte mark, so an odd offset
                // such as 34465 becomes 34466.
                if (utf16 && offset % 2 != 0) offset++;
                stream.Position = offset;
                byte[] bytes = new byte[Math.Max(0, stream.Length - offset)];
                int count = 0, read;
                while (count < bytes.Length && (read = stream.Read(bytes, count, bytes.Length - count)) > 0) count += read;
                string chunk = (utf16 ? Encoding.Unicode : Encoding.UTF8).GetString(bytes, 0, count);
                // A read that began past the file's start can land mid-line, so text up to the
                // first newline is dropped.
                if (offset > (utf16 ? 2 : 0)) {
                    int linebreak = chunk.IndexOf('\n');
                    if (linebreak >= 0) chunk = chunk.Substring(linebreak + 1);
                }
                return Phase(chunk);
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
