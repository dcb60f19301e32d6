/*
 * Holds records for drafted changes, per-change progress and execution state, plus a grading
 * verdict record and a queue that runs work on one STA thread. The queue's constructor starts a
 * background STA thread that drains a blocking collection in order. RunAsync enqueues a wrapper
 * that completes a task with the action's result or exception. Dispose stops new additions, so the
 * thread finishes queued work and then disposes the collection.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ValsaNix;
using ValsaNix.Views;

namespace ValsaNix.Services;

public sealed record OriginalFormDraft(
    string Id,
    string TargetId,
    string Mode,
    string ExpectedText,
    string Text,
    string? SelectedChoice,
    string Status,
    string? Reason,
    OriginalFormChange Change);

public sealed record OriginalFormItemProgress(
    string ChangeId,
    string State,
    string? Error = null);

public sealed record OriginalFormExecution(
    string Id,
    string Variant,
    string OutputPath,
    string[] ChangeIds,
    string State,
    string? Error,
    OriginalFormResult? Result,
    // Optional per-change outcomes.
    OriginalFormItemProgress[]? Items = null);

public sealed class OriginalFormStaQueue : IDisposable
{
    // `RunAsync` runs every action on this one STA thread, in order.
    // Do not call `Task.Wait` or `Task.Result` inside an action;
    // callers await the returned task.
    readonly BlockingCollection<Action> _queue = new();
    /// <summary>
    /// Set to 1 by the first Dispose, so CompleteAdding runs only once.
    /// </summary>
    int _disposed;

    public OriginalFormStaQueue()
    {
        var thread = new Thread(() =>
        {
            try
            {
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            }
            finally
            {
                // The loop ends only after CompleteAdding is called and the queue is empty, so the
                // worker thread disposes the collection itself.
                _queue.Dispose();
            }
        })
        {
            IsBackground = true,
            Name = "OriginalFormReviewSta",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<T> RunAsync<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                try { completion.SetResult(action()); }
                catch (Exception e) { completion.SetException(e); }
            });
        }
        catch (Exception e) { completion.TrySetException(e); }
        return completion.Task;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _queue.CompleteAdding();
    }
}

public sealed record GradeVerdict(
    string Verdict,
    int Page,
    string Where,
    double Dy,
    double Dx,
    string Text,
    string Other,
    double Left,
    double Top,
    double Width,
    double Height)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Fails => OutlineGrader.Failing.Contains(Verdict);
}
