// Stand-in for Revit's external events: Raise queues the handler; the host runs the queue between
// window messages (ExternalEvent.RunPending), with the active application.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : System.IDisposable
    {
        private static readonly List<ExternalEvent> pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public bool IsPending => pending.Contains(this);

        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (pending.Contains(this)) return ExternalEventRequest.Pending;
            pending.Add(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { disposed = true; pending.Remove(this); }

        /// <summary>Stand-in only: whether a raised handler waits to run.</summary>
        public static bool AnyPending => pending.Count > 0;

        /// <summary>Stand-in only: runs the raised handlers in order; returns how many ran.</summary>
        public static int RunPending(UIApplication app)
        {
            int ran = 0;
            while (pending.Count > 0)
            {
                ExternalEvent next = pending[0];
                pending.RemoveAt(0);
                next.handler.Execute(app);
                ran++;
            }
            return ran;
        }
    }

    public enum UITheme { Light }
    public static class UIThemeManager
    {
        /// <summary>Stand-in: the theme the host runs with.</summary>
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}
