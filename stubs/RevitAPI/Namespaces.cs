// Stand-in: Revit API namespaces that built code names in `using` lines but whose types it does not
// call yet. An empty namespace is not written to the assembly, so each holds one internal marker;
// types added later go in their own files under these namespaces.
namespace Autodesk.Revit.DB.Architecture { internal static class NamespaceStandIn { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal static class NamespaceStandIn { } }
namespace Autodesk.Revit.DB.Visual { internal static class NamespaceStandIn { } }
namespace Autodesk.Revit.DB.PointClouds { internal static class NamespaceStandIn { } }
namespace Autodesk.Revit.DB.DirectContext3D { internal static class NamespaceStandIn { } }
