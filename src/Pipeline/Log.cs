/*
 * Sends all pipeline output through a replaceable Writer delegate, Console.WriteLine by default,
 * with indentation or prefixes marking details, warnings and errors.
 */
namespace Cultured.Pipeline;

public static class Log
{
    public static Action<string> Writer { get; set; } = Console.WriteLine;
    public static void Info(string message) => Writer(message);
    public static void Detail(string message) => Writer("  " + message);
    public static void Warn(string message) => Writer("  warning: " + message);
    public static void Fail(string message) => Writer("error: " + message);
}
