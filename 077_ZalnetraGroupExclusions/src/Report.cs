/*
 * Holds the data a scan produces for display: one ExcludedItem per excluded member, gathered in a
 * ScanReport with any issues, plus view entries for navigation.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.GroupExclusions {
public sealed class ExcludedItem {
 public string OwnerViewId,SourceGroupId,SourceGroupUniqueId;
 public string Key{get;set;}public string Name{get;set;}public string Category{get;set;}public string Family{get;set;}public string Type{get;set;}public string Level{get;set;}public string ElementId{get;set;}public string Status{get;set;}
 public List<Point3> WorldBounds=new List<Point3>();public List<ValueRow> Details=new List<ValueRow>();
}
/// <summary>
/// Complete is true exactly when no issue strings were recorded.
/// </summary>
public sealed class ScanReport {public int Examined;public List<ExcludedItem> Items=new List<ExcludedItem>();public List<string> Issues=new List<string>();public bool Complete=>Issues.Count==0;}
/// <summary>
/// ToString returns Name so list controls display the view name.
/// </summary>
public sealed class ViewChoice{public string Id,Name;public override string ToString()=>Name;}
}
