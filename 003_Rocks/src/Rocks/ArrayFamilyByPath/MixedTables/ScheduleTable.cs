/*
 * A schedule's title and its rows of cell text, which may differ in length, plus a seam of virtual
 * file operations for tests. OpenNew creates the file exclusively and opens it read-write, so a
 * written PNG can be checked through the same stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Rocks.ArrayFamilyByPath.MixedTables {
 internal sealed class ScheduleTable { internal string Title; internal readonly List<string[]> Rows = new List<string[]>(); }
 internal class ScheduleFileIo { internal virtual string Token() { return Guid.NewGuid().ToString("N"); } internal virtual Stream OpenNew(string path) { return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None); } internal virtual void Move(string source, string target) { File.Move(source, target); } internal virtual void Delete(string path) { File.Delete(path); } }
}
