// Stand-in for Dynamo for Revit (DynamoRevitDS), written from Project Tasks' reflection: ExecuteCommand opens the
// graph the journal's dynPath names (a .dyn JSON file) as the current workspace, its nodes as the file lists them
// (named as its view names them); a node whose type is in no node library Dynamo installs is the placeholder
// DummyNode. It evaluates nothing: the workspace has run without a crash once its run was asked (dynPathExecute).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Newtonsoft.Json.Linq;

namespace Dynamo.Applications
{
    public class DynamoRevitCommandData
    {
        public UIApplication Application { get; set; }
        public IDictionary<string, string> JournalData { get; set; }
    }

    public class DynamoRevit
    {
        private static readonly string[] Libraries = { "DynamoCore", "CoreNodeModels", "DSRevitNodesUI", "PythonNodeModels" };

        public static Models.RevitDynamoModel RevitDynamoModel { get; set; }

        public Result ExecuteCommand(DynamoRevitCommandData commandData)
        {
            JObject graph = JObject.Parse(File.ReadAllText(commandData.JournalData["dynPath"]));
            var workspace = new HomeWorkspaceModel { HasRunWithoutCrash = commandData.JournalData["dynPathExecute"] == "true" };
            foreach (JToken node in graph["Nodes"])
            {
                string type = (string)node["ConcreteType"];
                NodeModel model = Libraries.Contains(type.Split(',').Last().Trim()) ? new NodeModel() : new DummyNode();
                model.Name = (string)graph.SelectToken("View.NodeViews[?(@.Id == '" + node["Id"] + "')].Name");
                workspace.Nodes.Add(model);
            }
            RevitDynamoModel = new Models.RevitDynamoModel { CurrentWorkspace = workspace };
            return Result.Succeeded;
        }
    }
}

namespace Dynamo.Applications.Models
{
    public class RevitDynamoModel
    {
        public bool ShutdownRequested { get; private set; }
        public HomeWorkspaceModel CurrentWorkspace { get; internal set; }
        public void ShutDown(bool shutdownHost) { ShutdownRequested = true; }
    }
}

namespace Dynamo.Graph.Workspaces
{
    public class HomeWorkspaceModel
    {
        public bool HasRunWithoutCrash { get; internal set; }
        public List<NodeModel> Nodes { get; } = new List<NodeModel>();
    }
}

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Active, Warning }

    public class NodeModel
    {
        public string Name { get; set; }
        public virtual ElementState State => ElementState.Active;
    }

    public class DummyNode : NodeModel
    {
        public override ElementState State => ElementState.Warning;
    }
}
