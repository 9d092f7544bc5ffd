/*
 * Holds one bundled file's path and raw bytes, and stores the content as Base64 in the data
 * contract; decoding refuses text above a fixed length.
 */
using System;
using System.Runtime.Serialization;

namespace Zalnetra.JalveLio.ProjectTasks {
  [DataContract] public sealed class TaskFile { [DataMember] public string Path; [IgnoreDataMember] public byte[] Content; [DataMember(Name="contentBase64")] public string EncodedContent { get { return Content == null ? null : Convert.ToBase64String(Content); } set { if (value != null && value.Length > 29360128) throw new SerializationException("Task file exceeds bounds."); Content = value == null ? null : Convert.FromBase64String(value); } } }
}
