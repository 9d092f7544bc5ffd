using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Tries a catalog on the live composer without keeping it: every presentation, description and
    /// choice goes through the composer's own update, which is never committed, so disposing it puts
    /// controls, routing and the strength choice back as they were.
    /// </summary>
    internal sealed class ZentanorRibbonPreflightComposer : IZentanorRibbonTransactionalComposerV1
    {
        private readonly ZentanorRevitRibbonComposer live;

        public ZentanorRibbonPreflightComposer(ZentanorRevitRibbonComposer composer) { live = composer; }

        public IZentanorRibbonSurfaceTransactionV1 BeginUpdate() { return new Trial(live.BeginUpdate()); }

        private sealed class Trial : IZentanorRibbonSurfaceTransactionV1, IZentanorRibbonLongDescriptionComposerV1
        {
            private readonly IZentanorRibbonSurfaceTransactionV1 update;
            public Trial(IZentanorRibbonSurfaceTransactionV1 value) { update = value; }
            public void SetPresentation(string id, string text, string toolTip, string largeIcon, string smallIcon, bool enabled, bool visible)
            { update.SetPresentation(id, text, toolTip, largeIcon, smallIcon, enabled, visible); }
            public void SetLongDescription(string id, string value) { ((IZentanorRibbonLongDescriptionComposerV1)update).SetLongDescription(id, value); }
            public string GetChoice(string id) { return update.GetChoice(id); }
            public void SetChoice(string id, string value) { update.SetChoice(id, value); }
            /// <summary>A preflight never commits; Dispose rolls the trial back.</summary>
            public void Commit() { }
            public void Dispose() { update.Dispose(); }
        }
    }
}
