using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Zalnetra.ViewHistoryNavigation
{
    /// <summary>
    /// View History: per open document, the views activated in it, oldest first, and the place
    /// Back (-1) and Next (+1) move to, activating that view. A view activated by hand after going
    /// back drops the views ahead, as a browser does. The wrapper module starts and stops it,
    /// binds its two ribbon buttons (enabled while there is a view to move to) and carries the
    /// session across a module reload as host tokens for the documents and views.
    /// </summary>
    public static class ViewHistoryApplication
    {
        private const int MaximumViews = 50;
        private const int MaximumDocuments = 128;
        private const int MaximumStringBytes = 64 * 1024;

        private static readonly Dictionary<Document, History> histories = new Dictionary<Document, History>();
        private static readonly Dictionary<int, RibbonItem> buttons = new Dictionary<int, RibbonItem>();
        private static UIControlledApplication attached;
        private static bool navigating;

        public static void StartAttached(UIControlledApplication application)
        {
            if (application == null) throw new ArgumentNullException("application");
            StopInApiContext();
            application.ViewActivated += OnViewActivated;
            attached = application;
        }

        public static bool StopInApiContext()
        {
            if (attached != null) attached.ViewActivated -= OnViewActivated;
            attached = null;
            return true;
        }

        /// <summary>Busy only while a view it asked for is being activated.</summary>
        public static bool IsQuiescent() { return !navigating; }

        public static void BindDirection(int direction, object control)
        {
            RibbonItem button = control as RibbonItem;
            if (button == null) return;
            buttons[direction] = button;
            button.Enabled = false;
        }

        public static void NavigateFromScript(UIApplication application, int direction)
        {
            UIDocument ui = application == null ? null : application.ActiveUIDocument;
            if (ui == null) return;
            History history = Find(ui.Document);
            int target = history == null ? -1 : history.Index + direction;
            if (target >= 0 && target < history.Views.Count)
            {
                navigating = true;
                try { ui.ActiveView = history.Views[target]; }
                finally { navigating = false; }
                history.Index = target;
            }
            Refresh(ui.Document);
        }

        private static void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            View current = e.CurrentActiveView;
            if (current == null) return;
            Document document = current.Document;
            if (!navigating)
            {
                History history = Find(document);
                if (history == null) histories[document] = history = new History();
                // The view left is the first entry when this document's history starts here (it was
                // active before the tool started).
                View previous = e.PreviousActiveView;
                if (history.Views.Count == 0 && previous != null && previous.IsValidObject && previous.Document == document) history.Add(previous);
                history.Add(current);
            }
            Refresh(document);
        }

        /// <summary>The document's history, without views deleted since; closed documents are dropped.</summary>
        private static History Find(Document document)
        {
            foreach (Document closed in histories.Keys.Where(d => !d.IsValidObject).ToList()) histories.Remove(closed);
            History history;
            if (!histories.TryGetValue(document, out history)) return null;
            history.Prune(document);
            return history;
        }

        private static void Refresh(Document document)
        {
            History history = Find(document);
            foreach (KeyValuePair<int, RibbonItem> button in buttons)
            {
                int target = history == null ? -1 : history.Index + button.Key;
                button.Value.Enabled = target >= 0 && target < history.Views.Count;
            }
        }

        /// <summary>
        /// Layout: schema byte 1, an Int32 document count, then per document its token, an Int32
        /// place, an Int32 view count and the views' tokens; each string is an Int32 byte length
        /// and UTF-8 bytes. Closed documents are left out.
        /// </summary>
        public static byte[] ExportSession(Func<object, string> token)
        {
            List<Document> documents = histories.Keys.Where(d => d.IsValidObject).ToList();
            if (documents.Count > MaximumDocuments) throw new InvalidDataException("View history contains too many documents.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)1);
                writer.Write(documents.Count);
                foreach (Document document in documents)
                {
                    History history = Find(document);
                    WriteString(writer, token(document));
                    writer.Write(history.Index);
                    writer.Write(history.Views.Count);
                    foreach (View view in history.Views) WriteString(writer, token(view));
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Replaces the history with the exported one once all of it has been read; documents and
        /// views that no longer resolve to open ones are left out.
        /// </summary>
        public static void ImportSession(byte[] session, Func<string, object> resolve)
        {
            if (session == null || resolve == null) throw new InvalidDataException("View history session is missing.");
            Dictionary<Document, History> imported = new Dictionary<Document, History>();
            using (MemoryStream stream = new MemoryStream(session, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != 1) throw new InvalidDataException("View history schema is unsupported.");
                int documents = ReadCount(reader, MaximumDocuments);
                for (int row = 0; row < documents; row++)
                {
                    Document document = resolve(ReadString(reader)) as Document;
                    History history = new History { Index = reader.ReadInt32() };
                    int count = ReadCount(reader, MaximumViews);
                    for (int item = 0; item < count; item++) history.Views.Add(resolve(ReadString(reader)) as View);
                    if (document == null || !document.IsValidObject) continue;
                    if (imported.ContainsKey(document)) throw new InvalidDataException("View history names a document twice.");
                    history.Prune(document);
                    imported[document] = history;
                }
                if (stream.Position != stream.Length) throw new InvalidDataException("View history contains trailing data.");
            }
            histories.Clear();
            foreach (KeyValuePair<Document, History> entry in imported) histories.Add(entry.Key, entry.Value);
        }

        private static int ReadCount(BinaryReader reader, int maximum)
        {
            int value = reader.ReadInt32();
            if (value < 0 || value > maximum) throw new InvalidDataException("Invalid view history count.");
            return value;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes) throw new InvalidDataException("View history string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes) throw new InvalidDataException("View history string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private sealed class History
        {
            internal List<View> Views = new List<View>();
            internal int Index = -1;

            /// <summary>
            /// A view activated at the current place: the views ahead are dropped, the same view
            /// twice in a row is kept once, and past MaximumViews the oldest goes.
            /// </summary>
            internal void Add(View view)
            {
                if (Index >= 0 && Views[Index] == view) return;
                Views.RemoveRange(Index + 1, Views.Count - Index - 1);
                Views.Add(view);
                if (Views.Count > MaximumViews) Views.RemoveAt(0);
                Index = Views.Count - 1;
            }

            /// <summary>
            /// Keeps the views that are still this document's, once where they came twice in a row;
            /// the place moves back to the nearest view kept.
            /// </summary>
            internal void Prune(Document document)
            {
                List<View> kept = new List<View>();
                int place = -1;
                for (int index = 0; index < Views.Count; index++)
                {
                    View view = Views[index];
                    if (view != null && view.IsValidObject && view.Document == document && (kept.Count == 0 || kept[kept.Count - 1] != view)) kept.Add(view);
                    if (index == Index || (index == Views.Count - 1 && Index >= Views.Count)) place = kept.Count - 1;
                }
                Views = kept;
                Index = kept.Count == 0 ? -1 : Math.Max(0, place);
            }
        }
    }
}
