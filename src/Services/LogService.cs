/*
 * Appends timestamped lines to one fixed file, silently ignoring any write failure so logging
 * never throws.
 */
using System;
using System.IO;

namespace TaxAutoDown;

public sealed class LogService : ILogService
{
    private readonly string _filePath;
    public LogService(string filePath) { _filePath = filePath; }

    public void Log(string message)
    {
        // Only the time of day is stamped, for example "[14:05:09] message".
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        try
        {
            File.AppendAllText(_filePath, line + Environment.NewLine);
        }
        catch (Exception) { }
    }
}
