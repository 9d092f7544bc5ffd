using System;
using System.Collections.Generic;

namespace Zalnetra.PdfPro
{
    /// <summary>One page of the edited copy: which source page it shows, turned how far, with which marks.</summary>
    public sealed class PdfEditPage
    {
        internal PdfEditPage(IPdfDocument source, int sourcePage) { Source = source; SourcePage = sourcePage; }
        public IPdfDocument Source { get; private set; }
        public int SourcePage { get; private set; }
        /// <summary>Quarter turns added on top of the page's own rotation, 0..3.</summary>
        public int AdditionalQuarterTurns { get; internal set; }
        public List<PdfMark> Marks { get; } = new List<PdfMark>();
    }

    /// <summary>
    /// The unsaved copy being edited: its pages in order, drawn from one or more opened sources.
    /// Sources are never changed; the copy is written only by a writer (Save As). The session owns
    /// its sources and disposes them.
    /// </summary>
    public sealed class PdfEditSession : IDisposable
    {
        private readonly List<IPdfDocument> sources = new List<IPdfDocument>();
        private readonly List<PdfEditPage> pages = new List<PdfEditPage>();

        public PdfEditSession(IPdfDocument document)
        {
            Add(document);
        }

        public IList<PdfEditPage> Pages { get { return pages.AsReadOnly(); } }
        public IList<IPdfDocument> Sources { get { return sources.AsReadOnly(); } }
        /// <summary>True once the copy differs from what was opened or last saved.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>Appends every page of another opened PDF (merge); the session then owns it.</summary>
        public void Append(IPdfDocument document)
        {
            Add(document);
            IsDirty = true;
        }

        public void Rotate(int index, int quarterTurns)
        {
            PdfEditPage page = Page(index);
            page.AdditionalQuarterTurns = ((page.AdditionalQuarterTurns + quarterTurns) % 4 + 4) % 4;
            IsDirty = true;
        }

        public void Delete(int index)
        {
            Page(index);
            if (pages.Count == 1) throw new InvalidOperationException("A PDF keeps at least one page. Close the file instead.");
            pages.RemoveAt(index);
            IsDirty = true;
        }

        /// <summary>Moves the page at from so that it stands at to; other pages close up around it.</summary>
        public void Move(int from, int to)
        {
            PdfEditPage page = Page(from);
            Page(to);
            if (from == to) return;
            pages.RemoveAt(from);
            pages.Insert(to, page);
            IsDirty = true;
        }

        public void AddMark(int index, PdfMark mark)
        {
            if (mark == null) throw new ArgumentNullException("mark");
            PdfEditPage page = Page(index);
            if (!page.Source.CanEdit) throw new InvalidOperationException(page.Source.EditRestriction);
            page.Marks.Add(mark);
            IsDirty = true;
        }

        /// <summary>Removes the page's newest review mark.</summary>
        public void UndoLastMark(int index)
        {
            PdfEditPage page = Page(index);
            if (page.Marks.Count == 0) throw new InvalidOperationException("This page has no review mark to undo.");
            page.Marks.RemoveAt(page.Marks.Count - 1);
            IsDirty = true;
        }

        /// <summary>Called after a writer has saved the copy.</summary>
        public void MarkSaved() { IsDirty = false; }

        public void Dispose()
        {
            foreach (IPdfDocument source in sources) source.Dispose();
            sources.Clear();
            pages.Clear();
        }

        private void Add(IPdfDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");
            sources.Add(document);
            for (int i = 0; i < document.PageCount; i++) pages.Add(new PdfEditPage(document, i));
        }

        private PdfEditPage Page(int index)
        {
            if (index < 0 || index >= pages.Count) throw new ArgumentOutOfRangeException("index", "The page is not in this document.");
            return pages[index];
        }
    }
}
