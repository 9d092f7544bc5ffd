/*
 * Gates idle-time work for a capture session: Start arms it, ObserveDrawing notes drawing, and
 * OnIdle returns true only while active and not asked to close.
 */
namespace Rocks.ArrayFamilyByPath;

internal sealed class SmartInsulationCaptureLifecycle
{
    private bool observedDrawing;
    private bool idleBarrier;

    public bool Active { get; private set; }

    public bool CloseRequested { get; private set; }

    public void Start()
    {
        Active = true;
        observedDrawing = false;
        idleBarrier = false;
    }

    public void ObserveDrawing()
    {
        if (Active)
            observedDrawing = true;
    }

    public bool OnIdle()
    {
        if (!Active || CloseRequested)
            return false;

        // With no drawing seen, the first idle after Start only sets the barrier and returns
        // false; later calls return true.
        if (!observedDrawing && !idleBarrier)
        {
            idleBarrier = true;
            return false;
        }

        return true;
    }

    public void Stop()
    {
        Active = false;
        observedDrawing = false;
        idleBarrier = false;
    }

    public void RequestClose()
    {
        CloseRequested = true;
    }
}
