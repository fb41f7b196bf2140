using System.Diagnostics;
using System.Text.Json;

namespace Ixvalio.MediaEncryptor;

/// <summary>The exception part of an error event (Sentry's <c>exception</c> interface).</summary>
public static class ErrorReport
{
    /// <summary>
    /// Writes the exception and its inner exceptions, innermost first, each with its type and stack.
    /// </summary>
    /// <remarks>
    /// Messages are left out: they can name the user's files.
    /// </remarks>
    public static void WriteException(Utf8JsonWriter json, Exception ex)
    {
        var chain = new List<Exception>();
        // The chain is collected outermost first. The reverse below puts the innermost exception
        // first, as the summary states.
        for (Exception? e = ex; e is not null; e = e.InnerException) chain.Add(e);

        json.WriteStartObject("exception");
        json.WriteStartArray("values");
        foreach (var e in Enumerable.Reverse(chain))
        {
            json.WriteStartObject();
            json.WriteString("type", e.GetType().Name);
            json.WriteString("module", e.GetType().Namespace);

            json.WriteStartObject("stacktrace");
            json.WriteStartArray("frames");
            // Sentry lists frames oldest first, the reverse of .NET's order.
            foreach (var frame in Enumerable.Reverse(new StackTrace(e, true).GetFrames()))
            {
                var method = frame.GetMethod();
                var module = method?.DeclaringType?.FullName;
                json.WriteStartObject();
                // GetMethod can return null, and such frames are written with "?" as the function.
                json.WriteString("function", method?.Name ?? "?");
                if (module is not null) json.WriteString("module", module);
                // Line numbers are only present when file info is available (the true flag above);
                // zero means none, so the field is left out.
                if (frame.GetFileLineNumber() > 0) json.WriteNumber("lineno", frame.GetFileLineNumber());
                // Only frames whose declaring type is in the Ixvalio namespace count as in_app;
                // frames with no type never do.
                json.WriteBoolean("in_app", module?.StartsWith("Ixvalio.", StringComparison.Ordinal) ?? false);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }
}
