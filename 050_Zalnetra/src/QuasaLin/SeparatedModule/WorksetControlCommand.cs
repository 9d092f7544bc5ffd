/*
 * Reports to the module host whether the Workset Control tool can be stopped, and encodes the
 * tool's saved state. The quiescence class asks the tool command whether it is quiescent, and
 * turns a negative answer or any exception into a busy activity with a message, so an unprovable
 * state never reads as idle. It also holds reflection helpers that read named non-public fields
 * and counts from types in this assembly, throwing when a member is missing or has the wrong type.
 * The codec exports a single version byte, and on import accepts an empty payload or exactly that
 * byte. It also has bounded readers and writers for strings, lists, integers and doubles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB.Architecture;
using System.Text;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorToolQuiescence
    {
        /// <summary>
        /// Any exception from the check becomes a busy result naming the exception type, so doubt
        /// is treated as activity rather than idleness.
        /// </summary>
        public static Zalnetra.QuasaLin.Modules.ZentanorModuleActivity GetActivity()
        {
            try
            {
                if (!Zalnetra.JalveLio.WorksetControl.WorksetControlCommand.IsQuiescent())
                {
                    return Busy(
                        "Close Workset Control after restoring any isolated view before updating it.");
                }
                return Zalnetra.QuasaLin.Modules
                    .ZentanorModuleActivity.Idle;
            }
            catch (Exception exception)
            {
                return Busy(
                    "Quiescence could not be proven: " +
                    exception.GetType().Name + ".");
            }
        }

        private static Zalnetra.QuasaLin.Modules.ZentanorModuleActivity
            Busy(string detail)
        {
            // Both flags are passed as true, and detail carries the reason text.
            return new Zalnetra.QuasaLin.Modules
                .ZentanorModuleActivity(
                true,
                true,
                detail);
        }

        /// <summary>
        /// Reads a non-public static field by name from a type in this assembly. GetField returns
        /// null for a missing field, which is turned into MissingFieldException. GetValue(null) is
        /// used because the field belongs to the type, not to an instance.
        /// </summary>
        private static object StaticField(
            string typeName,
            string fieldName)
        {
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(typeName, fieldName);
            }
            return field.GetValue(null);
        }

        /// <summary>
        /// Works like StaticField, but also rejects a field whose current value is null.
        /// </summary>
        private static object RequiredStaticField(
            string typeName,
            string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (value == null)
            {
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is unavailable.");
            }
            return value;
        }

        /// <summary>
        /// Rejects any value that is not a boxed bool, including null, because the is test is false
        /// for null.
        /// </summary>
        private static bool RequiredStaticBoolean(
            string typeName,
            string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (!(value is bool))
            {
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is not Boolean.");
            }
            return (bool)value;
        }

        /// <summary>
        /// Reads a Count property, public or not, from the runtime type of value, and requires it
        /// to be declared as int; a Queue&lt;T&gt;, for example, qualifies. A null value throws
        /// NullReferenceException from GetType.
        /// </summary>
        private static int RequiredCount(object value)
        {
            PropertyInfo property = value.GetType().GetProperty(
                "Count",
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (property == null || property.PropertyType != typeof(int))
            {
                throw new MissingMemberException(
                    value.GetType().FullName,
                    "Count");
            }
            return (int)property.GetValue(value, null);
        }

        /// <summary>
        /// Requires the instance field to hold a non-generic ICollection. A null field value also
        /// fails the as cast and is reported as "is not a collection".
        /// </summary>
        private static int RequiredCollectionCount(
            object owner,
            string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(
                    owner.GetType().FullName,
                    fieldName);
            }
            System.Collections.ICollection collection =
                field.GetValue(owner) as System.Collections.ICollection;
            if (collection == null)
            {
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName +
                    " is not a collection.");
            }
            return collection.Count;
        }

        /// <summary>
        /// Decides ownership in a fixed order. A disposed controller owns nothing, even if its form
        /// or run fields are still set. Otherwise an open form or a displayed run means it owns
        /// work. Failing both, it owns work exactly when its request queue is non-empty, and a null
        /// queue throws rather than counting as empty.
        /// </summary>
        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed"))
            {
                return false;
            }
            if (InstanceField(controller, "form") != null ||
                InstanceField(controller, "displayedRun") != null)
            {
                return true;
            }
            object requests = InstanceField(controller, "requests");
            if (requests == null)
            {
                throw new InvalidOperationException(
                    "Model Check request queue is unavailable.");
            }
            return RequiredCount(requests) != 0;
        }

        /// <summary>
        /// Instance counterpart of StaticField. Only non-public instance fields found on owner's
        /// runtime type are returned; private fields of base classes are not searched.
        /// </summary>
        private static object InstanceField(
            object owner,
            string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(
                    owner.GetType().FullName,
                    fieldName);
            }
            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(
            object owner,
            string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool))
            {
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName +
                    " is not Boolean.");
            }
            return (bool)value;
        }

        /// <summary>
        /// Looks the name up only in this module's own assembly, with throwOnError false. A missing
        /// type is then raised as TypeLoadException by this method itself.
        /// </summary>
        private static Type RequiredType(string typeName)
        {
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(
                typeName,
                false);
            if (type == null)
            {
                throw new TypeLoadException(typeName);
            }
            return type;
        }
    }

    internal static class ZentanorToolStateCodec
    {
        /// <summary>
        /// Caps applied on both write and read: at most 4096 strings per list and 64 KiB (65,536
        /// bytes) of UTF-8 per string. A corrupt length therefore cannot force a huge allocation.
        /// </summary>
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 64 * 1024;

        /// <summary>
        /// Writes only the schema version byte 1, so the exported payload is a single byte. Flush
        /// before ToArray makes sure the writer's buffered data has reached the stream.
        /// </summary>
        public static byte[] Export()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(
                stream,
                Encoding.UTF8))
            {
                writer.Write((byte)1);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null is an error, but an empty payload is accepted as no state. Otherwise the first byte
        /// must be 1, or the payload fails as unsupported. Any byte after it fails as trailing
        /// data.
        /// </summary>
        public static void Import(byte[] payload)
        {
            if (payload == null)
            {
                throw new InvalidDataException(
                    "Module state payload is missing.");
            }
            if (payload.Length == 0)
            {
                return;
            }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(
                stream,
                Encoding.UTF8))
            {
                byte version = reader.ReadByte();
                if (version != 1)
                {
                    throw new InvalidDataException(
                        "Module state schema is unsupported.");
                }
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException(
                        "Module state contains trailing data.");
                }
            }
        }

        /// <summary>
        /// Writes a 4-byte length and then the UTF-8 bytes, so "abc" becomes the length 3 followed
        /// by three bytes. Null is written as an empty string, so it reads back as "" rather than
        /// null.
        /// </summary>
        private static void WriteString(
            BinaryWriter writer,
            string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes)
            {
                throw new InvalidDataException(
                    "Module state string is too long.");
            }
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Checks the declared length against 0..65536 before allocating anything. ReadBytes
        /// returns fewer bytes at the end of the stream, and that short read is turned into
        /// EndOfStreamException instead of a truncated string.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes)
            {
                throw new InvalidDataException(
                    "Module state string length is invalid.");
            }
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// A null list is written as count 0, so it reads back as an empty list. The count is
        /// checked before any string is written, so an oversize list writes nothing.
        /// </summary>
        private static void WriteStrings(
            BinaryWriter writer,
            IList<string> values)
        {
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems)
            {
                throw new InvalidDataException(
                    "Module state list is too long.");
            }
            writer.Write(count);
            for (int i = 0; i < count; i++)
            {
                WriteString(writer, values[i]);
            }
        }

        /// <summary>
        /// Presizes the list from a count that ReadRange has already limited to 0..4096.
        /// </summary>
        private static List<string> ReadStrings(BinaryReader reader)
        {
            int count = ReadRange(
                reader,
                0,
                MaximumItems,
                "string count");
            List<string> values = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(ReadString(reader));
            }
            return values;
        }

        /// <summary>
        /// Both bounds are inclusive. With minimum 0 and maximum 4096, the values 0 and 4096 pass,
        /// while -1 and 4097 throw.
        /// </summary>
        private static int ReadRange(
            BinaryReader reader,
            int minimum,
            int maximum,
            string field)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
            {
                throw new InvalidDataException("Invalid " + field + ".");
            }
            return value;
        }

        /// <summary>
        /// NaN is tested explicitly because every comparison with NaN is false, so the range test
        /// alone would let it through. Infinities are rejected even when the bounds themselves are
        /// infinite.
        /// </summary>
        private static double ReadFinite(
            BinaryReader reader,
            double minimum,
            double maximum,
            string field)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < minimum || value > maximum)
            {
                throw new InvalidDataException("Invalid " + field + ".");
            }
            return value;
        }
    }
}
