using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.ModuleHost;
using Zalnetra.QuasaLin.ModuleHost.Native;

namespace Platform.Tests
{
    public class Experiment
    {
        [Fact]
        public void Compose()
        {
            UIApplication ui = Host.Open("{ \"Elements\": [] }");
            UIControlledApplication app = new UIControlledApplication(ui);
            app.CreateRibbonTab("ZENTANOR");
            RibbonPanel tools = app.CreateRibbonPanel("ZENTANOR", "Tools"), experimental = app.CreateRibbonPanel("ZENTANOR", "Experimental"), integration = app.CreateRibbonPanel("ZENTANOR", "Integration");
            Dictionary<string, RibbonPanel> custom = null;
            try { custom = ZentanorCustomToolFoundation.Register(app); } catch (Exception e) { Console.WriteLine("Register: " + e); }
            var composer = new ZentanorRevitRibbonComposer(tools, experimental, "x.dll", custom, integration);
            Console.WriteLine(ui.Ribbon.Describe().Length);
            try { using (var t = composer.BeginUpdate()) t.Commit(); Console.WriteLine("commit ok"); } catch (Exception e) { Console.WriteLine("BeginUpdate: " + e.GetType() + e.Message); }
        }
    }
}
