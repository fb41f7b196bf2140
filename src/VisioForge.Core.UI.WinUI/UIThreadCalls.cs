using Microsoft.UI.Dispatching;
using System;
using System.Diagnostics;
using System.Reflection;
using VisioForge.Core.Types;

namespace VisioForge.Core.UI.WinUI;

/// <summary>
/// Runs a view's calls on the thread of its <see cref="DispatcherQueue"/>, logging what they throw.
/// </summary>
public class UIThreadCalls
{
    private readonly string _tag;

    /// <summary>
    /// Initializes a new instance of the <see cref="UIThreadCalls"/> class.
    /// </summary>
    /// <param name="tag">The tag the calls' failures are logged with.</param>
    public UIThreadCalls(string tag)
    {
        _tag = tag;
    }

    /// <summary>
    /// Invokes <paramref name="method"/> on the dispatcher's thread: at once when already on it, else enqueued.
    /// </summary>
    /// <param name="dispatcher">The dispatcher of the UI thread.</param>
    /// <param name="method">The delegate to invoke.</param>
    /// <param name="args">Arguments passed to the delegate.</param>
    /// <param name="context">The context to log a failure to; <see cref="Trace"/> when <see langword="null"/>.</param>
    /// <returns><see langword="false"/> when there is no dispatcher or it is shut down, so the call does not run.</returns>
    public bool Invoke(DispatcherQueue dispatcher, Delegate method, object[] args, BaseContext context)
    {
        if (dispatcher == null)
        {
            return false;
        }

        if (dispatcher.HasThreadAccess)
        {
            // Already on the UI thread, the call runs inline, before Invoke returns. True is
            // returned even when the delegate throws, because that failure is only logged.
            Run(method, args, context);
            return true;
        }

        // The queued call runs later, so its exceptions cannot reach the caller and are logged in
        // Run. TryEnqueue returns false once the queue is shutting down, and the call is then
        // dropped.
        return dispatcher.TryEnqueue(() => Run(method, args, context));
    }

    private void Run(Delegate method, object[] args, BaseContext context)
    {
        try
        {
            method.DynamicInvoke(args);
        }
        catch (Exception exception)
        {
            // DynamicInvoke wraps what the target throws in a TargetInvocationException, so the
            // inner exception is logged instead. Argument mismatches are not wrapped and are
            // logged as they are.
            var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
            if (context != null)
            {
                context.Error(_tag, nameof(Invoke), error.Message, error);
            }
            else
            {
                Trace.TraceError($"[{_tag}][{nameof(Invoke)}] {error}");
            }
        }
    }
}
