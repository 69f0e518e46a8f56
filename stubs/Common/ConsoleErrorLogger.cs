// Stand-in for the maker's log sink (a server the host hands in): writes each entry as one line to a writer.
namespace TELTATRO.Common.Logging;

/// <summary>
/// Writes each system entry as one line starting with "SYSTEM" and each error entry as one line
/// starting with "ERROR", to the given writer or the console.
/// </summary>
public class ConsoleErrorLogger : IErrorLogger
{
    private readonly TextWriter _writer;

    public ConsoleErrorLogger(TextWriter? writer = null)
    {
        _writer = writer ?? Console.Out;
    }

    public void AddToSystemLog(string message, LogMetaData logMetaData) => Write("SYSTEM", message, logMetaData);

    public void AddToErrorLog(Exception exception, LogMetaData logMetaData) => Write("ERROR", Describe(exception), logMetaData);

    public void AddToErrorLog(Exception exception, IDictionary<string, object> context, LogMetaData logMetaData) =>
        Write("ERROR", $"{Describe(exception)} Context: {string.Join(", ", context.Select(x => $"{x.Key}={x.Value}"))}", logMetaData);

    public void AddToErrorLog(Exception exception, string message) => Write("ERROR", $"{message} {Describe(exception)}", LogMetaData.None);

    public void AddToErrorLog(string message, string resolution, Exception? exception, string tenantCode) =>
        Write("ERROR", $"{message} Resolution: {resolution}{(exception is null ? "" : " " + Describe(exception))}", LogMetaData.Create(tenantCode));

    private static string Describe(Exception exception) => $"{exception.GetType().Name}: {exception.Message}";

    private void Write(string kind, string text, LogMetaData logMetaData)
    {
        lock (_writer)
        {
            _writer.WriteLine($"{kind} [{logMetaData}] {text.ReplaceLineEndings(" ")}");
        }
    }
}
