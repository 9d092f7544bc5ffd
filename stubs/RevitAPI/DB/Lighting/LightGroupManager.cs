// Stand-in for Revit's rendering light groups: kept in the document (LightGroups: id to name) and
// handed out as handles by LightGroupManager; names are unique.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Lighting
{
    public class LightGroupManager : IDisposable
    {
        private readonly Document doc;
        private LightGroupManager(Document doc) { this.doc = doc; }
        public static LightGroupManager GetLightGroupManager(Document document)
        {
            if (document == null || document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Light groups belong to project documents.");
            return new LightGroupManager(document);
        }
        /// <summary>
        /// Groups come back in id order, and this manager has no way to add or remove a group,
        /// unlike Revit's LightGroupManager, which also offers CreateGroup and DeleteGroup.
        /// </summary>
        public IList<LightGroup> GetGroups() => doc.lightGroups.Keys.OrderBy(k => k).Select(k => new LightGroup(doc, k)).ToList();
        public void Dispose() { }
    }

    public class LightGroup : IDisposable
    {
        private readonly Document doc;
        private readonly long id;
        private bool disposed;
        internal LightGroup(Document doc, long id) { this.doc = doc; this.id = id; }
        public ElementId Id => new ElementId(id);
        public bool IsValidObject => !disposed && doc.lightGroups.ContainsKey(id);
        public string Name
        {
            get => doc.lightGroups[id];
            set
            {
                if (string.IsNullOrEmpty(value) || doc.lightGroups.Any(g => g.Key != id && g.Value == value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The light group name \"" + value + "\" is already in use or empty.");
                doc.EnsureModifiable();
                doc.lightGroups[id] = value;
            }
        }
        public void Dispose() => disposed = true;
    }
}
