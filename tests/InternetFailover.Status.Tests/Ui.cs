using System.Windows.Forms;

namespace InternetFailover.Status.Tests;

/// <summary>
/// Runs a test's window work on one UI thread with a message loop, as Application.Run gives the
/// app, so awaits inside the window return to it. The thread lives as long as the test run.
/// </summary>
static class Ui
{
    static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        using var ready = new ManualResetEventSlim();
        SynchronizationContext? context = null;
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run(Func<Task> work, int timeoutSeconds = 120)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try { await work(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException("the window did not finish");
    }
}
