/*
 * Turns the in-memory, per-document filter captures into a versioned binary payload and restores
 * them from it. It reaches the live dictionary by reflection: a private static field on the
 * session, then a private field on the memory object. Export writes a magic tag, the document
 * count, and then for each document its key, its element identities in sorted order and its editor
 * state tree. Read parses the same layout under strict limits on counts, string lengths, nesting
 * depth, total nodes, enum ranges and non-finite numbers, and it rejects trailing bytes. Validate
 * only parses. Apply parses and builds every new capture before it clears and refills the live
 * dictionary, so a rejected payload leaves the current memory unchanged.
 */
using System;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorFilterMemoryStateAdapter
    {
        /// <summary>
        /// Read compares the first string exactly against this value, so it acts as the format
        /// version tag.
        /// </summary>
        private const string Magic = "ZENTANOR-FILTER-MEMORY-1";
        private const int MaximumDocuments = 128;
        private const int MaximumElements = 200000;
        /// <summary>
        /// The limit covers all nodes across the global group and every category branch together,
        /// because one counter is shared through the whole state.
        /// </summary>
        private const int MaximumNodes = 16384;
        /// <summary>
        /// The root group is at depth 0, so groups may sit at depths 0 to 16, which is 17 levels,
        /// and a group at depth 17 is rejected.
        /// </summary>
        private const int MaximumDepth = 16;
        /// <summary>
        /// Every limit is enforced by throwing rather than truncating, so an export either holds
        /// the whole memory or fails.
        /// </summary>
        public static byte[] Export()
        {
            System.Collections.IDictionary documents = RequiredDocuments();
            if (documents.Count > MaximumDocuments) throw new System.InvalidOperationException("Filter memory contains too many documents.");
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8))
            {
                // Strings go out length-prefixed as UTF-8 and counts as 4-byte integers, which is
                // the layout BinaryReader reads back in Read.
                writer.Write(Magic); writer.Write(documents.Count);
                foreach (System.Collections.DictionaryEntry entry in documents)
                {
                    WriteString(writer, entry.Key as string, 512);
                    object capture = entry.Value;
                    // Looks up the fields by name on the capture's runtime type; if either one is
                    // missing, a MissingFieldException is thrown.
                    var elements = RequiredField(capture, "Elements") as System.Collections.Generic.HashSet<string>;
                    var state = RequiredField(capture, "State") as ZENTANOR.FilterSelectionPlus.Core.FilterEditorState;
                    if (elements == null || state == null || elements.Count > MaximumElements) throw new System.InvalidOperationException("Filter memory capture is invalid.");
                    // Sorting ordinally means the element list does not depend on the hash set's
                    // enumeration order.
                    var values = new System.Collections.Generic.List<string>(elements); values.Sort(System.StringComparer.Ordinal);
                    writer.Write(values.Count); foreach (string value in values) WriteString(writer, value, 1024);
                    WriteState(writer, state);
                }
                writer.Flush();
                // 16777216 bytes is 16 × 1024 × 1024. Read enforces the same cap, so any payload
                // that Export returns passes Read's size check.
                if (stream.Length > 16777216) throw new System.InvalidOperationException("Filter memory state is too large.");
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Runs the full parse and discards the result. A bad payload throws, and a truncated
        /// stream throws from BinaryReader with an end-of-stream error.
        /// </summary>
        public static void Validate(byte[] payload) { Read(payload); }
        public static void Apply(byte[] payload)
        {
            var captures = Read(payload);
            System.Collections.IDictionary target = RequiredDocuments();
            // SavedCapture is a non-public nested type. Activator is asked to allow a non-public
            // constructor, so the type needs a parameterless one.
            System.Type captureType = typeof(ZENTANOR.FilterSelectionPlus.Core.FilterSessionMemory).GetNestedType("SavedCapture", System.Reflection.BindingFlags.NonPublic);
            if (captureType == null) throw new System.TypeLoadException("FilterSessionMemory.SavedCapture");
            System.Reflection.FieldInfo elementsField = RequiredFieldInfo(captureType, "Elements");
            System.Reflection.FieldInfo stateField = RequiredFieldInfo(captureType, "State");
            // Every capture object is built before the target is touched, so a reflection failure
            // here leaves the live memory intact.
            var created = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>(captures.Count);
            foreach (Capture capture in captures)
            {
                object value = System.Activator.CreateInstance(captureType, true);
                elementsField.SetValue(value, capture.Elements); stateField.SetValue(value, capture.State);
                created.Add(new System.Collections.Generic.KeyValuePair<string, object>(capture.DocumentKey, value));
            }
            // This replaces the memory wholesale, and documents absent from the payload are
            // dropped. Read guarantees unique keys, so Add cannot hit a duplicate.
            target.Clear();
            foreach (var pair in created) target.Add(pair.Key, pair.Value);
        }
        private static System.Collections.Generic.List<Capture> Read(byte[] payload)
        {
            // Null and oversize payloads are rejected before any reader is created.
            if (payload == null || payload.Length > 16777216) throw new System.IO.InvalidDataException("Filter memory state is invalid.");
            using (var stream = new System.IO.MemoryStream(payload, false))
            using (var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8))
            {
                if (reader.ReadString() != Magic) throw new System.IO.InvalidDataException("Filter memory state version is unsupported.");
                // Capping the count before allocating means a forged count cannot force a huge
                // list capacity.
                int count = ReadCount(reader, MaximumDocuments); var captures = new System.Collections.Generic.List<Capture>(count);
                var keys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                for (int i = 0; i < count; i++)
                {
                    // Keys must be non-empty and unique under ordinal comparison, matching the key
                    // rules of the dictionary they are restored into.
                    string key = ReadString(reader, 512); if (key.Length == 0 || !keys.Add(key)) throw new System.IO.InvalidDataException("Filter memory document key is invalid.");
                    int elementCount = ReadCount(reader, MaximumElements); var elements = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                    // A duplicate element identity rejects the payload instead of being silently
                    // merged by the set.
                    for (int j = 0; j < elementCount; j++) { string value = ReadString(reader, 1024); if (value.Length == 0 || !elements.Add(value)) throw new System.IO.InvalidDataException("Filter memory element identity is invalid."); }
                    captures.Add(new Capture { DocumentKey = key, Elements = elements, State = ReadState(reader) });
                }
                // Leftover bytes after the last document reject the payload, so it must hold
                // exactly one complete record.
                if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Filter memory state has trailing data.");
                return captures;
            }
        }
        private static void WriteState(System.IO.BinaryWriter writer, ZENTANOR.FilterSelectionPlus.Core.FilterEditorState state)
        {
            // The node counter starts here and is passed by reference through the global group and
            // every branch, enforcing one total limit.
            writer.Write((int)state.ParameterScope); writer.Write(state.AvailableToSome); int nodes = 0;
            WriteGroup(writer, state.GlobalConditions, 0, ref nodes);
            // 256 matches the ReadCount bound in ReadState, so any state written here can be read
            // back.
            if (state.CategoryBranches.Count > 256) throw new System.InvalidOperationException("Filter memory contains too many category branches.");
            // Branches are written in ascending category order, making their order independent of
            // the dictionary's enumeration order.
            var categories = new System.Collections.Generic.List<long>(state.CategoryBranches.Keys); categories.Sort();
            writer.Write(categories.Count); foreach (long category in categories) { writer.Write(category); WriteGroup(writer, state.CategoryBranches[category], 0, ref nodes); }
        }
        private static ZENTANOR.FilterSelectionPlus.Core.FilterEditorState ReadState(System.IO.BinaryReader reader)
        {
            var state = new ZENTANOR.FilterSelectionPlus.Core.FilterEditorState { ParameterScope = ReadEnum<ZENTANOR.FilterSelectionPlus.Core.ParameterScope>(reader, 0, 1), AvailableToSome = reader.ReadBoolean() };
            int nodes = 0; var root = ReadGroup(reader, 0, ref nodes);
            // The root's logic and children are copied into the GlobalConditions object the new
            // state already holds, rather than assigned over it.
            state.GlobalConditions.Logic = root.Logic; foreach (var child in root.Children) state.GlobalConditions.Children.Add(child);
            int categoryCount = ReadCount(reader, 256);
            // Duplicate category ids are rejected, and each branch keeps counting on the same node
            // counter as the global group.
            for (int i = 0; i < categoryCount; i++) { long category = reader.ReadInt64(); if (state.CategoryBranches.ContainsKey(category)) throw new System.IO.InvalidDataException("Duplicate filter category branch."); state.CategoryBranches.Add(category, ReadGroup(reader, 0, ref nodes)); }
            return state;
        }
        private static void WriteGroup(System.IO.BinaryWriter writer, ZENTANOR.FilterSelectionPlus.Core.FilterGroup group, int depth, ref int nodes)
        {
            // Rejects a null group, nesting past MaximumDepth, or a single group whose direct
            // child count alone exceeds the limit.
            if (group == null || depth > MaximumDepth || group.Children.Count > MaximumNodes) throw new System.InvalidOperationException("Filter group is invalid.");
            writer.Write((int)group.Logic); writer.Write(group.Children.Count);
            foreach (ZENTANOR.FilterSelectionPlus.Core.FilterNode node in group.Children)
            {
                // Each child counts once before any recursion into it. For example, a root holding
                // one subgroup with two conditions counts 3 nodes.
                if (++nodes > MaximumNodes) throw new System.InvalidOperationException("Filter state contains too many nodes.");
                var childGroup = node as ZENTANOR.FilterSelectionPlus.Core.FilterGroup;
                // Tag byte 1 marks a group and 2 marks a condition, and ReadGroup dispatches on
                // the same tags.
                if (childGroup != null) { writer.Write((byte)1); WriteGroup(writer, childGroup, depth + 1, ref nodes); continue; }
                var condition = node as ZENTANOR.FilterSelectionPlus.Core.FilterCondition; if (condition == null) throw new System.InvalidOperationException("Filter node type is unsupported.");
                writer.Write((byte)2); WriteCondition(writer, condition);
            }
        }
        private static ZENTANOR.FilterSelectionPlus.Core.FilterGroup ReadGroup(System.IO.BinaryReader reader, int depth, ref int nodes)
        {
            // Depth is checked before anything is read, so a deeply nested payload stops at the
            // first group past the limit.
            if (depth > MaximumDepth) throw new System.IO.InvalidDataException("Filter group nesting is too deep.");
            var group = new ZENTANOR.FilterSelectionPlus.Core.FilterGroup { Logic = ReadEnum<ZENTANOR.FilterSelectionPlus.Core.FilterLogic>(reader, 0, 1) };
            int count = ReadCount(reader, MaximumNodes);
            for (int i = 0; i < count; i++)
            {
                if (++nodes > MaximumNodes) throw new System.IO.InvalidDataException("Filter state contains too many nodes.");
                byte type = reader.ReadByte();
                if (type == 1) group.Children.Add(ReadGroup(reader, depth + 1, ref nodes));
                else if (type == 2) group.Children.Add(ReadCondition(reader));
                else throw new System.IO.InvalidDataException("Filter node type is unsupported.");
            }
            return group;
        }
        /// <summary>
        /// The write order here must match ReadCondition's initializer exactly, because the stream
        /// carries no field names.
        /// </summary>
        private static void WriteCondition(System.IO.BinaryWriter writer, ZENTANOR.FilterSelectionPlus.Core.FilterCondition value)
        {
            writer.Write((int)value.FieldKind); WriteString(writer, value.ParameterKey, 512); writer.Write((int)value.ParameterScope);
            WriteString(writer, value.DataTypeToken, 512); writer.Write(value.CategoryId); WriteString(writer, value.FieldLabel, 512);
            writer.Write((int)value.ValueKind); writer.Write((int)value.Operator); WriteString(writer, value.TextOperand, 4096); WriteString(writer, value.ReferenceOperand, 1024);
            WriteString(writer, value.DisplayOperand, 1024); WriteString(writer, value.SecondDisplayOperand, 1024); writer.Write(value.NumberOperand); writer.Write(value.SecondNumberOperand);
            writer.Write(value.IntegerOperand); writer.Write(value.NumericToleranceInternal); writer.Write(value.Locked);
        }
        private static ZENTANOR.FilterSelectionPlus.Core.FilterCondition ReadCondition(System.IO.BinaryReader reader)
        {
            // Object initializers run in textual order, so this list is the stream order. The
            // bounds 0 to 4 and 0 to 14 cover the 5 value kinds and the 15 operators.
            var condition = new ZENTANOR.FilterSelectionPlus.Core.FilterCondition
            {
                FieldKind = ReadEnum<ZENTANOR.FilterSelectionPlus.Core.FilterFieldKind>(reader, 0, 1),
                ParameterKey = ReadString(reader, 512),
                ParameterScope = ReadEnum<ZENTANOR.FilterSelectionPlus.Core.ParameterScope>(reader, 0, 1),
                DataTypeToken = ReadString(reader, 512),
                CategoryId = reader.ReadInt64(),
                FieldLabel = ReadString(reader, 512),
                ValueKind = ReadEnum<ZENTANOR.FilterSelectionPlus.Core.FilterValueKind>(reader, 0, 4),
                Operator = ReadEnum<ZENTANOR.FilterSelectionPlus.Core.FilterOperator>(reader, 0, 14),
                TextOperand = ReadString(reader, 4096),
                ReferenceOperand = ReadString(reader, 1024),
                DisplayOperand = ReadString(reader, 1024),
                SecondDisplayOperand = ReadString(reader, 1024),
                NumberOperand = reader.ReadDouble(),
                SecondNumberOperand = reader.ReadDouble(),
                IntegerOperand = reader.ReadInt32(),
                NumericToleranceInternal = reader.ReadDouble(),
                Locked = reader.ReadBoolean()
            };
            // A NaN or an infinity in any of the three doubles rejects the whole payload.
            if (double.IsNaN(condition.NumberOperand) || double.IsInfinity(condition.NumberOperand) ||
                double.IsNaN(condition.SecondNumberOperand) || double.IsInfinity(condition.SecondNumberOperand) ||
                double.IsNaN(condition.NumericToleranceInternal) || double.IsInfinity(condition.NumericToleranceInternal)) throw new System.IO.InvalidDataException("Filter numeric state is invalid.");
            return condition;
        }
        private static System.Collections.IDictionary RequiredDocuments()
        {
            // Reads the session's private static field and then the memory object's private field.
            // If either is missing, null, or not an IDictionary, a MissingFieldException is
            // thrown.
            System.Reflection.FieldInfo memoryField = typeof(ZENTANOR.FilterSelectionPlus.Revit.FilterSelectionPlusSession).GetField("memory", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            object memory = memoryField == null ? null : memoryField.GetValue(null);
            if (memory == null) throw new System.MissingFieldException("FilterSelectionPlusSession", "memory");
            System.Reflection.FieldInfo documentsField = typeof(ZENTANOR.FilterSelectionPlus.Core.FilterSessionMemory).GetField("documents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var documents = documentsField == null ? null : documentsField.GetValue(memory) as System.Collections.IDictionary;
            if (documents == null) throw new System.MissingFieldException("FilterSessionMemory", "documents");
            return documents;
        }
        private static object RequiredField(object owner, string name) { return RequiredFieldInfo(owner.GetType(), name).GetValue(owner); }
        private static System.Reflection.FieldInfo RequiredFieldInfo(System.Type type, string name)
        {
            // Matches public and non-public instance fields only, so a static field with the same
            // name is not found.
            System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (field == null) throw new System.MissingFieldException(type.FullName, name); return field;
        }
        /// <summary>
        /// Negative counts and counts above the caller's maximum are rejected before they can size
        /// any allocation.
        /// </summary>
        private static int ReadCount(System.IO.BinaryReader reader, int maximum)
        { int value = reader.ReadInt32(); if (value < 0 || value > maximum) throw new System.IO.InvalidDataException("Collection count is invalid."); return value; }
        /// <summary>
        /// Checks both the explicit range and Enum.IsDefined. For example, an operator value of 15
        /// fails the range check.
        /// </summary>
        private static T ReadEnum<T>(System.IO.BinaryReader reader, int minimum, int maximum)
        { int value = reader.ReadInt32(); if (value < minimum || value > maximum || !System.Enum.IsDefined(typeof(T), value)) throw new System.IO.InvalidDataException("Enum value is invalid."); return (T)System.Enum.ToObject(typeof(T), value); }
        /// <summary>
        /// A null string is written as an empty one. The limit counts UTF-16 characters, not
        /// encoded bytes.
        /// </summary>
        private static void WriteString(System.IO.BinaryWriter writer, string value, int maximum)
        { value = value ?? string.Empty; if (value.Length > maximum) throw new System.InvalidOperationException("String is too long."); writer.Write(value); }
        /// <summary>
        /// The length check runs after BinaryReader has decoded the string, so the payload's 16 MiB
        /// cap is what bounds how much is read first.
        /// </summary>
        private static string ReadString(System.IO.BinaryReader reader, int maximum)
        { string value = reader.ReadString(); if (value.Length > maximum) throw new System.IO.InvalidDataException("String is too long."); return value; }
        /// <summary>
        /// Holds one parsed document until Apply turns it into a SavedCapture instance.
        /// </summary>
        private sealed class Capture { public string DocumentKey; public System.Collections.Generic.HashSet<string> Elements; public ZENTANOR.FilterSelectionPlus.Core.FilterEditorState State; }
    }
}
