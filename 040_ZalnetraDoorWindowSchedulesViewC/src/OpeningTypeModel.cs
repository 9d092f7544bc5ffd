/*
 * Plain data types for choosing opening types and view settings; the two portable classes carry
 * data contract names for serialization.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;

namespace Zalnetra.DoorWindowSchedules.ViewCreator;

internal sealed class TypeParameterOption
{
    internal string Key;
    internal string Label;
    /// <summary>
    /// Lets list controls show the label.
    /// </summary>
    public override string ToString() { return Label; }
}

[global::System.Runtime.Serialization.DataContract]
public sealed class PortableTypeIdentity
{
    [global::System.Runtime.Serialization.DataMember(Name = "category", Order = 1)] public string Category;
    [global::System.Runtime.Serialization.DataMember(Name = "family", Order = 2)] public string Family;
    [global::System.Runtime.Serialization.DataMember(Name = "type", Order = 3)] public string Type;
    /// <summary>
    /// Trimmed, upper-cased and null-safe, so " door " and "DOOR" give the same key.
    /// OpeningCheckedList.SetTypes matches rows on this key using ordinal sets.
    /// </summary>
    public string Key { get { return Normalize(Category) + "|" + Normalize(Family) + "|" + Normalize(Type); } }
    /// <summary>
    /// Left unnormalised for display.
    /// </summary>
    public string Label { get { return Category + " | " + Family + " | " + Type; } }
    internal static string Normalize(string value) { return (value ?? "").Trim().ToUpperInvariant(); }
}

[global::System.Runtime.Serialization.DataContract]
public sealed class PortableViewChoice
{
    [global::System.Runtime.Serialization.DataMember(Name="enabled", Order=1)] public bool Enabled;
    [global::System.Runtime.Serialization.DataMember(Name="viewFamily", Order=2)] public string ViewFamily;
    [global::System.Runtime.Serialization.DataMember(Name="viewType", Order=3)] public string ViewType;
    /// <summary>
    /// EmitDefaultValue=false leaves these members out of the output when they are null.
    /// </summary>
    [global::System.Runtime.Serialization.DataMember(Name="template", Order=4, EmitDefaultValue=false)] public string Template;
    [global::System.Runtime.Serialization.DataMember(Name="nameParameter", Order=5, EmitDefaultValue=false)] public string NameParameter;
    [global::System.Runtime.Serialization.DataMember(Name="nameSuffix", Order=6, EmitDefaultValue=false)] public string NameSuffix;
    /// <summary>
    /// Member-wise copy; every member is a bool or an immutable string, so the copy shares no
    /// mutable state.
    /// </summary>
    public PortableViewChoice Clone() { return new PortableViewChoice { Enabled=Enabled, ViewFamily=ViewFamily, ViewType=ViewType, Template=Template, NameParameter=NameParameter, NameSuffix=NameSuffix }; }
}
