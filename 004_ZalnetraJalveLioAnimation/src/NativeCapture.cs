/*
 * Collects the model elements to record from a view over many short Step calls, then reads each
 * one into an ElementState. Phase 0 takes elements visible in the view. Phase 1, only on the
 * initial frame, adds hidden elements in visible categories that are not hidden by a filter. Phase
 * 2 adds previously recorded elements and emits fade-out states for deleted ones. Phase 3 adds
 * displacement-group members with their offsets, and phase 4 captures each collected id. A shared
 * id set removes duplicates across phases, and the scene's CompleteCapture runs once when the last
 * id is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.Animation
{
    /// <summary>
    /// Reads a view as a sequence of bounded steps, so that control returns
    /// to Revit between them while the capture is in progress.
    /// </summary>
    sealed class NativeCapture : IDisposable
    {
        private readonly NativeScene native;
        /// <summary>
        /// Previous states keyed by UniqueId; only read, in phase 2.
        /// </summary>
        private readonly Dictionary<String, ElementState> known;
        private readonly bool initial;
        /// <summary>
        /// Temporary hide/isolate mode and the disabled filters are both read once, at
        /// construction.
        /// </summary>
        private readonly Boolean temporary;
        private readonly List<ElementId> hiddenFilters;
        /// <summary>
        /// Gathers ids from phases 0 to 3; a set, so an element found by several phases is captured
        /// once.
        /// </summary>
        readonly HashSet<ElementId> identities = new HashSet<ElementId>();
        /// <summary>
        /// Displacement per element; an element in several groups keeps the offset of the group
        /// drained last.
        /// </summary>
        readonly Dictionary<ElementId, XYZ> offsets = new Dictionary<ElementId, XYZ>();
        readonly Queue<ElementId> visible;
        readonly Queue<ElementId> hidden;
        readonly Queue<String> previous;
        readonly Queue<ElementId> groups;
        /// <summary>
        /// Members of the group currently being drained, and that group's absolute displacement.
        /// </summary>
        Queue<ElementId> members;
        XYZ memberOffset;
        Queue<ElementId> toRead;
        /// <summary>
        /// 0 visible, 1 hidden, 2 previous, 3 groups, 4 capture.
        /// </summary>
        Int32 phase;
        Boolean disposed;

        /// <summary>
        /// Counts every successful ProcessOne call, including phase changes and skipped elements,
        /// so it exceeds the number of states.
        /// </summary>
        internal Int32 Processed { get; private set; }
        internal Boolean Complete { get; private set; }
        internal List<ElementState> States { get; private set; }

        internal NativeCapture(NativeScene scene, Dictionary<String, ElementState> previousStates, Boolean isInitial, Boolean scanVisible = true)
        {
            native = scene;
            known = previousStates;
            initial = isInitial;
            temporary = native.View.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            hiddenFilters = (from id in native.View.GetFilters() where !native.View.GetFilterVisibility(id) select id).ToList();

            // The element ids are only collected here; the elements themselves are
            // read one at a time by the steps. The initial frame also examines every
            // model element that is hidden in the view.
            if (scanVisible)
            {
                using (FilteredElementCollector collector = new FilteredElementCollector(native.Document, native.View.Id))
                {
                    visible = new Queue<ElementId>(collector.WhereElementIsNotElementType().ToElementIds());
                }
            }
            else
            {
                visible = new Queue<ElementId>();
            }
            if (initial)
            {
                using (FilteredElementCollector collector = new FilteredElementCollector(native.Document))
                {
                    hidden = new Queue<ElementId>(collector.WhereElementIsNotElementType().ToElementIds());
                }
            }
            else
            {
                hidden = new Queue<ElementId>();
            }
            // A snapshot of the keys; later changes to the dictionary do not reach the queue.
            previous = new Queue<String>(known.Keys);
            groups = new Queue<ElementId>(DisplacementElement.GetDisplacementElementIds(native.View));
            States = new List<ElementState>();
        }

        /// <summary>
        /// Returns true once the capture is finished, and true again on any later call.
        /// Cancellation throws before an id is dequeued, so a later Step resumes without losing
        /// work.
        /// </summary>
        internal Boolean Step(CancellationToken cancellation)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("NativeCapture");
            }
            if (Complete)
            {
                return true;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            Int32 count = 0;

            // A step stops after 20 ms; the count cap also keeps it bounded
            // if the clock fails.
            while (count++ < 128 && stopwatch.ElapsedMilliseconds < 20L)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!ProcessOne())
                {
                    Complete = true;
                    // Complete guards this, so CompleteCapture runs only once.
                    native.CompleteCapture();
                    return true;
                }
                Processed++;
            }
            return false;
        }

        /// <summary>
        /// States is left intact so the results stay readable; any later Step throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            visible.Clear();
            hidden.Clear();
            previous.Clear();
            groups.Clear();
            identities.Clear();
            offsets.Clear();
            if (members != null)
            {
                members.Clear();
            }
            if (toRead != null)
            {
                toRead.Clear();
            }
        }

        private Boolean ProcessOne()
        {
            if (phase == 0)
            {
                // A phase change uses one call without reading an element.
                if (0 == visible.Count)
                {
                    phase++;
                    return true;
                }
                Element element = native.Document.GetElement(visible.Dequeue());
                if (NativeScene.IsModelElement(element))
                {
                    identities.Add(element.Id);
                }
                return true;
            }
            if (phase == 1)
            {
                if (0 == hidden.Count)
                {
                    phase++;
                    return true;
                }
                Element element = native.Document.GetElement(hidden.Dequeue());
                if (!NativeScene.IsModelElement(element) || !native.CategoryVisible(element.Category))
                {
                    return true;
                }
                Boolean directHidden = element.IsHidden(native.View);
                Boolean temporarilyHidden = temporary && !native.View.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id);
                // Only elements that are actually hidden and still have a bounding box in the view
                // are kept.
                if ((!directHidden && !temporarilyHidden) || null == element.get_BoundingBox(native.View))
                {
                    return true;
                }
                if (!native.HiddenByFilter(element, hiddenFilters))
                {
                    identities.Add(element.Id);
                }
                return true;
            }
            if (phase == 2)
            {
                if (0 == previous.Count)
                {
                    phase++;
                    return true;
                }

                String uniqueId = previous.Dequeue();
                Element element = native.Document.GetElement(uniqueId);
                if (null == element)
                {
                    // Deleted elements can no longer be read, so their previous
                    // state is used for the exit.
                    ElementState deleted = known[uniqueId].Copy();
                    deleted.Opacity = 0.0;
                    deleted.Deleted = true;
                    States.Add(deleted);
                    return true;
                }
                if (element is View)
                {
                    return true;
                }
                if (!NativeScene.IsModelElement(element))
                {
                    // Throwing here ends the capture; the exception leaves Step to its caller.
                    throw new InvalidOperationException("Recorded element is no longer supported: " + uniqueId);
                }
                identities.Add(element.Id);
                return true;
            }
            if (phase == 3)
            {
                ElementId nextId;
                // The current group's members are drained before the next group is opened.
                if (null != members && members.Count > 0)
                {
                    nextId = members.Dequeue();
                    identities.Add(nextId);
                    offsets[nextId] = memberOffset;
                    return true;
                }
                if (0 == groups.Count)
                {
                    // Capture order follows the set's enumeration order.
                    toRead = new Queue<ElementId>(identities);
                    phase++;
                    return true;
                }
                // An id that no longer resolves gives null and throws below; an element of another
                // type would fail the cast.
                DisplacementElement group = (DisplacementElement)native.Document.GetElement(groups.Dequeue());
                if (null == group)
                {
                    throw new InvalidOperationException("A displacement group changed during capture.");
                }
                members = new Queue<ElementId>(group.GetDisplacedElementIds());
                memberOffset = group.GetAbsoluteDisplacement();
                return true;
            }
            if (0 == toRead.Count)
            {
                return false;
            }
            CaptureState(toRead.Dequeue());
            return true;
        }

        /// <summary>
        /// Displaced elements get their group offset as translation, others zero. Hidden elements
        /// get opacity 0; otherwise opacity is 1 - transparency/100, so 40 gives 0.6. The state is
        /// added even when GeometryArchive records no geometry.
        /// </summary>
        private void CaptureState(ElementId id)
        {
            Element element = native.Document.GetElement(id);
            if (!NativeScene.IsModelElement(element))
            {
                return;
            }
            XYZ translation;
            if (!offsets.TryGetValue(id, out translation))
            {
                translation = XYZ.Zero;
            }
            Boolean directHidden = element.IsHidden(native.View);
            Boolean temporarilyHidden = temporary && !native.View.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, id);
            ElementState state = new ElementState
            {
                UniqueId = element.UniqueId,
                X = translation.X,
                Y = translation.Y,
                Z = translation.Z,
                Opacity = (directHidden || temporarilyHidden) ? 0.0 : 1.0 - native.View.GetElementOverrides(id).Transparency / 100.0,
                Label = element.Name + " [" + element.Id + "]"
            };
            GeometryArchive.Capture(element, state);
            States.Add(state);
            native.SetLabel(element);
        }

    }
}
