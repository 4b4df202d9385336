using System.Reflection;

namespace Relay.App.Surface.Lists;

/// <summary>Says what went wrong in plain words, for a person to read.</summary>
internal static class PlainFailure
{
    /// <summary>The first line of the exception's own message, unwrapped from aggregate and
    /// invocation wrappers.</summary>
    internal static string Of(Exception error)
    {
        while (((error as AggregateException)?.InnerException ?? (error as TargetInvocationException)?.InnerException) is { } inner)
            error = inner;
        return error.Message.Split('\n')[0].Trim();
    }
}
