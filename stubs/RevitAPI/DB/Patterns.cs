// Stand-in for Revit's fill and line patterns: named elements; a fill pattern may be solid.
using System;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget { Drafting }

    public class FillPatternElement : Element
    {
        [JsonProperty("IsSolidFill")] internal bool solid;
        [JsonProperty("Target")] internal FillPatternTarget target = FillPatternTarget.Drafting;
        public FillPattern GetFillPattern() => new FillPattern(name, target, solid);
        /// <summary>Takes the pattern's data; its name names the element.</summary>
        public void SetFillPattern(FillPattern fillPattern) { Name = fillPattern.Name; solid = fillPattern.IsSolidFill; }
        internal override string NameScope => "fill-pattern:" + target;
    }

    public class FillPattern : IDisposable
    {
        internal FillPattern(string name, FillPatternTarget target, bool solid) { Name = name; Target = target; IsSolidFill = solid; }
        public string Name { get; set; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
        public void Dispose() { }
    }

    public class LinePatternElement : Element
    {
        internal override string NameScope => "line-pattern";
    }
}
