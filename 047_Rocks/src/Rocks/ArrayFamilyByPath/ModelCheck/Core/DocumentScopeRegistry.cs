/*
 * Keeps at most one value per document, using caller-supplied functions for document equality and
 * liveness. Every public operation takes one lock, and all except Clear first drop entries whose
 * document is no longer live. Stale values are therefore discarded on the next access rather than
 * on a timer. GetOrCreate creates a value on first request and returns the same instance
 * afterwards, while TryGet and Remove work on the same list.
 */
using System;
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    /// <summary>
    /// Small just-in-time opened-document registry. It never applies a global timeout.
    /// Values are only returned or created while both the document and the requested document are live.
    /// </summary>
    internal sealed class DocumentScopeRegistry<TDocument, TValue> where TDocument : class
    {
        /// <summary>
        /// Decides whether a stored entry matches a document; FindLocked returns the first matching
        /// entry.
        /// </summary>
        private readonly Func<TDocument, TDocument, bool> areSame;
        /// <summary>
        /// Called on both stored and requested documents. A false result removes a stored entry or
        /// rejects a request.
        /// </summary>
        private readonly Func<TDocument, bool> isLive;
        private readonly object syncRoot = new object();
        private readonly List<Entry> entries = new List<Entry>();

        public DocumentScopeRegistry(
            Func<TDocument, TDocument, bool> areSame,
            Func<TDocument, bool> isLive)
        {
            if (areSame == null)
            {
                throw new ArgumentNullException("areSame");
            }

            if (isLive == null)
            {
                throw new ArgumentNullException("isLive");
            }

            this.areSame = areSame;
            this.isLive = isLive;
        }

        public TValue GetOrCreate(TDocument document, Func<TValue> factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            lock (syncRoot)
            {
                // Pruning first means a dead document's value is never returned, and a stale entry
                // cannot block a new value for an equal document.
                RemoveInvalidLocked();
                if (!isLive(document))
                {
                    throw new InvalidOperationException("The document is not live.");
                }

                Entry existing = FindLocked(document);
                if (existing != null)
                {
                    return existing.Value;
                }

                // The factory runs inside the lock, so concurrent callers for one document receive
                // a single value. If the factory throws, nothing is added and the exception
                // reaches the caller.
                Entry entry = new Entry { Document = document, Value = factory() };
                entries.Add(entry);
                return entry.Value;
            }
        }

        public bool TryGet(TDocument document, out TValue value)
        {
            lock (syncRoot)
            {
                RemoveInvalidLocked();
                // A document that is not live gives false here instead of the exception
                // GetOrCreate throws.
                Entry entry = isLive(document) ? FindLocked(document) : null;
                if (entry == null)
                {
                    value = default(TValue);
                    return false;
                }

                value = entry.Value;
                return true;
            }
        }

        public void Remove(TDocument document)
        {
            lock (syncRoot)
            {
                // Walks backward so RemoveAt does not shift entries still to be visited. Dead
                // entries go in the same pass. Entries equal to the given document are removed
                // only if that document is still live.
                for (int index = entries.Count - 1; index >= 0; index--)
                {
                    if (!isLive(entries[index].Document)
                        || (isLive(document) && areSame(entries[index].Document, document)))
                    {
                        entries.RemoveAt(index);
                    }
                }
            }
        }

        public void RemoveInvalid()
        {
            lock (syncRoot)
            {
                RemoveInvalidLocked();
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                entries.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (syncRoot)
                {
                    // Prunes before counting, so dead documents are never included.
                    RemoveInvalidLocked();
                    return entries.Count;
                }
            }
        }

        private Entry FindLocked(TDocument document)
        {
            foreach (Entry entry in entries)
            {
                if (areSame(entry.Document, document))
                {
                    return entry;
                }
            }

            return null;
        }

        private void RemoveInvalidLocked()
        {
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                if (!isLive(entries[index].Document))
                {
                    entries.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// The registry sets Document and Value once, when the entry is created.
        /// </summary>
        private sealed class Entry
        {
            public TDocument Document;
            public TValue Value;
        }
    }
}
