// Stand-in for Revit's AnalysisDisplayStyle: a named style element renamed by SetName.
namespace Autodesk.Revit.DB.Analysis
{
    public class AnalysisDisplayStyle : Element
    {
        public void SetName(string name) => Name = name;
        internal override string NameScope => "analysis-display-style";
    }
}
