/*
 * Moves a group of staged output files into one destination folder as a single all-or-nothing
 * unit. Publish checks the whole group, resolves target names from the overwrite policy, and then
 * moves or replaces each file. For each file it records a content hash and, when an original is
 * replaced, a backup of that original. If any step fails, items are undone in reverse order, but
 * only where the target still matches the recorded hash. A successful run deletes the backups. All
 * file access goes through MixedPublicationIo, so each operation can be substituted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Rocks.ArrayFamilyByPath
{
    internal static class MixedPublication
    {
        internal static IList<string> Publish(IList<string> sources,string folder,SmartExporterOverwritePolicy policy,SmartExportSummary summary,MixedPublicationIo io=null)
        {
            io=io??new MixedPublicationIo();
            var root=MixedOutputFiles.ValidateFolder(folder);
            if(sources==null||sources.Count==0) throw new IOException("No staged output files.");
            // Targets keep only the file name, so sources with the same name in different staging
            // folders collide on one target.
            var items=sources.Select(s=>new Item{Source=s,Target=Path.Combine(root,Path.GetFileName(s))}).ToList();
            // The duplicate check ignores case, matching how Windows paths compare.
            if(items.Select(i=>i.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=items.Count) throw new IOException("Duplicate staged output names.");
            // Every source must exist and be non-empty before anything is moved, so a bad item
            // cannot leave a half-published group.
            foreach(var item in items) if(!io.Exists(item.Source)||new FileInfo(item.Source).Length==0) throw new IOException("Native output missing or empty: "+item.Source);
            // Under SkipExisting, a single existing target skips the whole group: every item is
            // recorded as skipped and an empty array is returned.
            if(policy==SmartExporterOverwritePolicy.SkipExisting&&items.Any(i=>io.Exists(i.Target))){foreach(var item in items) summary.Skipped.Add(item.Target+" — complete item skipped because an output already exists."); return new string[0];}
            // The numbered copy uses one number shared by the whole group. Number 1 keeps plain
            // names, then "name (2).ext", "name (3).ext" and so on, until no target in the group
            // exists; the search stops with an error after 9999.
            if(policy==SmartExporterOverwritePolicy.CreateNumberedCopy){int number=1;for(;number<10000;number++){foreach(var item in items){string name=Path.GetFileNameWithoutExtension(item.Source),ext=Path.GetExtension(item.Source);item.Target=Path.Combine(root,name+(number==1?"":" ("+number+")")+ext);} if(items.All(i=>!io.Exists(i.Target)))break;} if(number==10000)throw new IOException("No available numbered output group.");}
            // The hash is taken before the move so that it records what this run wrote. Backups
            // are placed beside the source, in the staging folder.
            try{foreach(var item in items){item.WrittenHash=io.Hash(item.Source); if(policy==SmartExporterOverwritePolicy.ReplaceExisting&&io.Exists(item.Target)){item.Backup=Path.Combine(Path.GetDirectoryName(item.Source),"preserved-original-"+Guid.NewGuid().ToString("N")+".backup"); io.Replace(item.Source,item.Target,item.Backup);} else io.Move(item.Source,item.Target); item.Published=true;}}
            catch(Exception exception){foreach(var item in items.AsEnumerable().Reverse()) if(item.Published||item.Backup!=null&&io.Exists(item.Backup)){ try{ if(!io.Exists(item.Target)){ if(item.Backup!=null && io.Exists(item.Backup)) io.Move(item.Backup,item.Target); continue;} if(io.Hash(item.Target)!=item.WrittenHash){ summary.Warnings.Add("Output changed externally; preserved it and retained any original backup: "+item.Target+" | "+item.Backup); continue;} if(item.Backup!=null&&io.Exists(item.Backup)){var parked=Path.Combine(Path.GetDirectoryName(item.Source),"owned-rollback-"+Guid.NewGuid().ToString("N")+".tmp"); io.Replace(item.Backup,item.Target,parked); io.Delete(parked);} else io.Delete(item.Target);}catch(Exception rollback){summary.Warnings.Add("Output rollback pending; original backup retained: "+item.Target+" | "+item.Backup+" — "+rollback.Message);}}
                throw new IOException("Complete item publication failed and owned outputs were rolled back where ownership could be confirmed. "+exception.Message,exception);}
            // A backup that cannot be deleted only produces a warning; the publication has already
            // succeeded.
            foreach(var item in items) if(item.Backup!=null&&io.Exists(item.Backup))try{io.Delete(item.Backup);}catch(Exception exception){summary.Warnings.Add("Original backup retained: "+item.Backup+" — "+exception.Message);}
            return items.Select(i=>i.Target).ToArray();
        }
        /// <summary>
        /// Published and Backup tell the rollback which items this run touched, and WrittenHash
        /// shows whether a target still holds what was written.
        /// </summary>
        private sealed class Item{internal string Source,Target,Backup,WrittenHash;internal bool Published;}
    }
}
