using System;
using System.IO;

namespace Astra.Core;

/// <summary>Appends timestamped lines to astra.log in the user's application-data folder for Astra.</summary>
public static class AppLogger
{
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Astra", "astra.log");

    public static void Log(string source, string message)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{source}] {message}{Environment.NewLine}");
    }
}
