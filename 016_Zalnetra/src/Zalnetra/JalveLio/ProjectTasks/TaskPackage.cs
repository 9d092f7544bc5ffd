using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// One task: a Python script or Dynamo graph with the files it brings, the Revit versions it
    /// supports and the entry file that runs. A bundle (.prctask) is this contract as JSON.
    /// </summary>
    [DataContract] public sealed class TaskPackage {
        internal const string Python = "IronPython", Dynamo = "Dynamo";
        [DataMember] public string Id;
        [DataMember] public string Name;
        [DataMember] public string Description;
        [DataMember] public string Version;
        [DataMember] public string Engine;
        [DataMember] public string Entry;
        [DataMember] public string DynamoVersion;
        [DataMember] public int MinimumRevit;
        [DataMember] public int MaximumRevit;
        [DataMember] public List<TaskFile> Files = new List<TaskFile>();

        /// <summary>
        /// SHA-256 of the whole task as stored, in upper-case hex. Any change to the code, the files
        /// or the details the review shows gives another digest, and so needs another approval.
        /// </summary>
        public string Digest { get { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Codec.Write(this))).Replace("-", ""); } }

        internal TaskPackage Copy() { return Codec.Read<TaskPackage>(Codec.Write(this)); }

        internal void Validate() {
            Guid id;
            if (string.IsNullOrWhiteSpace(Id) || !Guid.TryParse(Id, out id)) throw new InvalidDataException("The task id is invalid.");
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidDataException("Enter a script name.");
            System.Version version;
            if (!System.Version.TryParse(Version ?? "", out version)) throw new InvalidDataException("The task version is invalid.");
            if (Engine != Python && Engine != Dynamo) throw new InvalidDataException("Unsupported task engine: " + Engine + ".");
            if (MinimumRevit < ZentanorRuntimeCompatibility.FirstSupportedRevitYear || MaximumRevit > ZentanorRuntimeCompatibility.LastSupportedRevitYear || MinimumRevit > MaximumRevit)
                throw new InvalidDataException("The task's Revit versions are invalid.");
            if (Files == null || Files.Count == 0) throw new InvalidDataException("The task has no files.");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Files) {
                if (file == null || string.IsNullOrWhiteSpace(file.Path) || file.Content == null) throw new InvalidDataException("A task file is incomplete.");
                if (!paths.Add(file.Path)) throw new InvalidDataException("The task holds " + file.Path + " twice.");
            }
            if (Entry == null || !paths.Contains(Entry)) throw new InvalidDataException("The task's entry file is missing.");
            if (!Entry.EndsWith(Engine == Dynamo ? ".dyn" : ".py", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The entry file does not match the " + Engine + " engine.");
        }

        /// <summary>
        /// A .py or .dyn file becomes a new task named after the file, for every supported Revit
        /// version; a .prctask bundle is read as exported.
        /// </summary>
        internal static TaskPackage Import(string path) {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".py" && extension != ".dyn" && extension != ".prctask") throw new InvalidOperationException("Choose a .py, .dyn or .prctask file.");
            var content = File.ReadAllBytes(path);
            TaskPackage task;
            if (extension == ".prctask") task = Codec.Read<TaskPackage>(content);
            else {
                var name = Path.GetFileName(path);
                task = new TaskPackage {
                    Id = Guid.NewGuid().ToString(), Name = Path.GetFileNameWithoutExtension(path), Description = "", Version = "1.0.0",
                    Engine = extension == ".dyn" ? Dynamo : Python, Entry = name,
                    MinimumRevit = ZentanorRuntimeCompatibility.FirstSupportedRevitYear, MaximumRevit = ZentanorRuntimeCompatibility.LastSupportedRevitYear,
                    Files = new List<TaskFile> { new TaskFile { Path = name, Content = content } }
                };
            }
            task.Validate();
            return task;
        }
    }
}
