using System;
using System.Threading.Tasks;

/// <summary>
/// Reads suggestions off the UI thread. The preview is opened on the first read, and an opening
/// or read that throws faults that read's task only, so the next read tries again.
/// </summary>
internal sealed class KeyboardPreviewWorker : IDisposable
{
    private readonly Func<IKeyboardPreview> openPreview;
    private readonly object gate = new object();
    private IKeyboardPreview preview;

    internal KeyboardPreviewWorker(Func<IKeyboardPreview> openPreview)
    {
        this.openPreview = openPreview;
    }

    internal Task<string[]> Read(string value)
    {
        return Task.Run(() =>
        {
            lock (gate)
            {
                if (preview == null) { preview = openPreview(); }
                return preview.Suggestions(value);
            }
        });
    }

    public void Dispose()
    {
        // Waits for a read that is still finishing, then lets the preview go.
        lock (gate) { preview = null; }
    }
}
