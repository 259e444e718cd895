/*
 * Turns publish stages into error-heading, mid-sentence and title texts, and runs stage work so
 * that any failure carries the stage it happened in. PublishStageRunner runs the action and leaves
 * cancellation and already-tagged PublishStageException untouched. It wraps every other exception
 * in a PublishStageException that records the stage, keeps the original message and holds the
 * original exception as its inner exception. Unlisted stage values fall back to generic "Publish"
 * wording.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class PublishStageExtensions
{
    /// <summary>
    /// Produces a heading such as "Sign Error". PublishExecutable and the default case share
    /// "Publish Error".
    /// </summary>
    internal static string ToDiagnosticPhase(this PublishStage stage)
        => stage switch
        {
            PublishStage.Compile => "Compile Error",
            PublishStage.Serialize => "Serialization Error",
            PublishStage.PublishExecutable => "Publish Error",
            PublishStage.Package => "Package Error",
            PublishStage.Sign => "Sign Error",
            PublishStage.Notarize => "Notarisation Error",
            PublishStage.Verify => "Verification Error",
            PublishStage.Manifest => "Manifest Error",
            _ => "Publish Error",
        };

    /// <summary>
    /// Returns a lowercase phrase for use inside a sentence, for example "manifest generation".
    /// </summary>
    internal static string ToFailureDescription(this PublishStage stage)
        => stage switch
        {
            PublishStage.Compile => "compilation",
            PublishStage.Serialize => "serialization",
            PublishStage.PublishExecutable => "publishing the executable",
            PublishStage.Package => "packaging",
            PublishStage.Sign => "signing",
            PublishStage.Notarize => "notarisation",
            PublishStage.Verify => "verification",
            PublishStage.Manifest => "manifest generation",
            _ => "publishing",
        };

    internal static string ToDisplayName(this PublishStage stage)
        => stage switch
        {
            PublishStage.Compile => "Compilation",
            PublishStage.Serialize => "Serialization",
            PublishStage.PublishExecutable => "Executable Publish",
            PublishStage.Package => "Packaging",
            PublishStage.Sign => "Signing",
            PublishStage.Notarize => "Notarisation",
            PublishStage.Verify => "Verification",
            PublishStage.Manifest => "Manifest",
            _ => "Publish",
        };
}

internal sealed class PublishStageException : Exception
{
    internal PublishStageException(PublishStage stage, string message, Exception innerException = null)
        : base(message, innerException)
    {
        Stage = stage;
    }

    internal PublishStage Stage { get; }
}

internal static class PublishStageRunner
{
    internal static void Run(PublishStage stage, Action action)
    {
        try
        {
            action();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (PublishStageException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The message is copied so the wrapper reads like the cause, and the cause stays
            // available as InnerException.
            throw new PublishStageException(stage, ex.Message, ex);
        }
    }

    internal static T Run<T>(PublishStage stage, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (PublishStageException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PublishStageException(stage, ex.Message, ex);
        }
    }

    internal static async Task<T> RunAsync<T>(PublishStage stage, Func<Task<T>> action)
    {
        try
        {
            // The await sits inside the try, so a synchronous throw from action() and a later
            // fault of the returned task are both caught and wrapped.
            return await action();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (PublishStageException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PublishStageException(stage, ex.Message, ex);
        }
    }
}
