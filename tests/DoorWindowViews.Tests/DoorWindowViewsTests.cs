using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.DoorWindowSchedules.ViewCreator;
using View = Autodesk.Revit.DB.View;

namespace DoorWindowViews.Tests
{
    public class DoorWindowViewsTests
    {
        // stubs/models/DoorWindowViews.json: a 30 ft wall 21 on Level 1 (plan 3) hosting doors 32 and
        // 33 (type 31, mark D01) and window 42 (type 41, mark W01); plan, elevation and section types.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "models", "DoorWindowViews.json"));

        private const string Collect = "click=Collect Unique Types;wait=Next";

        /// <summary>Runs the command as the platform does; Revit idles until the wizard closes.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => { string message = ""; Assert.Equal(Result.Succeeded, new DoorWindowViewCreatorCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }, steps);

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        private static PortableProjectSettings Saved(UIApplication ui) => RevitSettingsStore.Load(Doc(ui));

        [Fact]
        public void CollectsTheTypesInUseAndKeepsThemInTheModel()
        {
            UIApplication ui = Host.Open(Model);
            Run(ui, Collect + ";close");

            PortableProjectSettings settings = Saved(ui);
            Assert.Equal(new[] { "DOORS|SINGLE-FLUSH|900 X 2100", "WINDOWS|CASEMENT|1200 X 1500" }, settings.CollectedTypeKeys.OrderBy(k => k).ToArray());
            Assert.Equal(settings.CollectedTypeKeys.OrderBy(k => k), settings.SelectedTypeKeys.OrderBy(k => k));
            Assert.Equal(15, settings.Scopes);
        }
    }
}
