// Stand-in for the outside logging library (SharedUtils.Logger): writes each entry as one line
// to standard output, with the time, the type and the message.
namespace SharedUtils;

internal static class Logger
{
    internal enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
    }

    internal static void Log(string message, EventLogEntryType type, bool flag)
    {
        Console.WriteLine($"{DateTime.Now:O} {type} {message}");
    }

    internal static Task LogAsync(string message, EventLogEntryType type, bool flag)
    {
        Log(message, type, flag);
        return Task.CompletedTask;
    }
}
