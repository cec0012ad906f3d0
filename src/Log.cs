using System;

namespace UniLib.Logger;
/// <summary>
/// Framework log: one timestamped line per call on the console.
/// </summary>
public static class Log
{
    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Error(string message)
    {
        Write("ERROR", message);
    }

    public static void Error(Exception e)
    {
        Write("ERROR", e.ToString());
    }

    private static void Write(string level, string message)
    {
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
    }
}
