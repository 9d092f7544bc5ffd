/*
 * Validates a ribbon catalog described by data-contract classes, then applies it to a composer in
 * one atomic update. ValidateAndApply works in two phases. First it checks every structural rule:
 * the header, each item and command, panel capacity, the fixed Graphic Properties and publish
 * shapes, and the external package descriptors. In the same phase it resolves every icon to a
 * verified rooted path. Only after that does it begin the composer's update, check existing choice
 * selections, write presentations and default choices, and commit. Any structural or icon failure
 * throws InvalidDataException before BeginUpdate is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.ModuleHost
{
    /// <summary>
    /// The JSON key names come from the DataMember attributes, so renaming a property does not
    /// change the serialized name.
    /// </summary>
    [DataContract]
    public sealed class ZentanorRibbonCatalogV1
    {
        [DataMember(Name="contract")] public string Contract { get; set; }
        [DataMember(Name="channel")] public string Channel { get; set; }
        [DataMember(Name="revitYear")] public int RevitYear { get; set; }
        /// <summary>
        /// Must equal 24; ValidateHeader rejects any other value.
        /// </summary>
        [DataMember(Name="reservedSlotsPerPanel")] public int ReservedSlotsPerPanel { get; set; }
        [DataMember(Name="catalogSha256")] public string CatalogSha256 { get; set; }
        [DataMember(Name="items")] public ZentanorRibbonItemV1[] Items { get; set; }
        [DataMember(Name="externalFrozenPackages")] public ZentanorExternalRibbonPackageV1[] ExternalFrozenPackages { get; set; }
        /// <summary>
        /// Raises the item cap and, during validation, admits custom panels and repeated cpt-
        /// modules.
        /// </summary>
        [DataMember(Name="supportsJalveLio")] public bool SupportsJalveLio { get; set; }
    }
    [DataContract]
    public sealed class ZentanorRibbonItemV1
    {
        [DataMember(Name="moduleId")] public string ModuleId { get; set; }
        [DataMember(Name="panelId")] public string PanelId { get; set; }
        [DataMember(Name="order")] public int Order { get; set; }
        [DataMember(Name="controlKind")] public string ControlKind { get; set; }
        [DataMember(Name="controlId")] public string ControlId { get; set; }
        [DataMember(Name="text")] public string Text { get; set; }
        [DataMember(Name="toolTip")] public string ToolTip { get; set; }
        [DataMember(Name="longDescription")] public string LongDescription { get; set; }
        [DataMember(Name="largeIcon")] public string LargeIcon { get; set; }
        [DataMember(Name="largeIconSha256")] public string LargeIconSha256 { get; set; }
        [DataMember(Name="largeIconDark")] public string LargeIconDark { get; set; }
        [DataMember(Name="largeIconDarkSha256")] public string LargeIconDarkSha256 { get; set; }
        [DataMember(Name="smallIcon")] public string SmallIcon { get; set; }
        [DataMember(Name="smallIconSha256")] public string SmallIconSha256 { get; set; }
        [DataMember(Name="smallIconDark")] public string SmallIconDark { get; set; }
        [DataMember(Name="smallIconDarkSha256")] public string SmallIconDarkSha256 { get; set; }
        [DataMember(Name="origin")] public string Origin { get; set; }
        [DataMember(Name="enabled")] public bool Enabled { get; set; }
        [DataMember(Name="visible")] public bool Visible { get; set; }
        /// <summary>
        /// Must hold between 1 and 16 entries, and each command id must be unique across the whole
        /// catalog.
        /// </summary>
        [DataMember(Name="commands")] public ZentanorRibbonCommandV1[] Commands { get; set; }
        /// <summary>
        /// Read by ValidateChoice and ApplyDefaultChoice. Only the graphic-properties item has its
        /// choice shape fixed here, and the publish item must leave this null.
        /// </summary>
        [DataMember(Name="choice")] public ZentanorRibbonChoiceV1 Choice { get; set; }
    }
    [DataContract]
    public sealed class ZentanorRibbonCommandV1
    {
        [DataMember(Name="commandId")] public string CommandId { get; set; }
        [DataMember(Name="entryType")] public string EntryType { get; set; }
        [DataMember(Name="controlId")] public string ControlId { get; set; }
        [DataMember(Name="text")] public string Text { get; set; }
        /// <summary>
        /// Allowed only on a command that has its own ControlId; a command without icons reuses its
        /// item's icons.
        /// </summary>
        [DataMember(Name="icons")] public ZentanorRibbonIconsV1 Icons { get; set; }
    }
    [DataContract]
    public sealed class ZentanorRibbonIconsV1
    {
        [DataMember(Name="largeIcon")] public string LargeIcon { get; set; }
        [DataMember(Name="largeIconSha256")] public string LargeIconSha256 { get; set; }
        [DataMember(Name="largeIconDark")] public string LargeIconDark { get; set; }
        [DataMember(Name="largeIconDarkSha256")] public string LargeIconDarkSha256 { get; set; }
        [DataMember(Name="smallIcon")] public string SmallIcon { get; set; }
        [DataMember(Name="smallIconSha256")] public string SmallIconSha256 { get; set; }
        [DataMember(Name="smallIconDark")] public string SmallIconDark { get; set; }
        [DataMember(Name="smallIconDarkSha256")] public string SmallIconDarkSha256 { get; set; }
    }
    [DataContract]
    public sealed class ZentanorRibbonChoiceV1
    {
        [DataMember(Name="controlId")] public string ControlId { get; set; }
        [DataMember(Name="defaultChoiceId")] public string DefaultChoiceId { get; set; }
        [DataMember(Name="choiceIds")] public string[] ChoiceIds { get; set; }
    }
    [DataContract]
    public sealed class ZentanorExternalRibbonPackageV1
    {
        [DataMember(Name="moduleId")] public string ModuleId { get; set; }
        [DataMember(Name="release")] public string Release { get; set; }
        /// <summary>
        /// Must contain exactly one year, from 2019 to 2026.
        /// </summary>
        [DataMember(Name="revitYears")] public int[] RevitYears { get; set; }
    }

    public sealed class ZentanorRibbonSurface
    {
        /// <summary>
        /// These constants pin the fixed-publish-split item to one exact shape, which
        /// ValidatePublish enforces.
        /// </summary>
        internal const string PublishModule = "pdc-revit-exporter";
        internal const string PublishSurface = "1F3CAE3E6DFCD6CAC4ADC34E6AC406FBEDBE726AF81B9C18DC3C7646D8A36417";
        internal const string PublishControl = "ZENTANOR_PDC_IntegrationPublish";
        internal const string PublishPrimaryControl = "ZENTANOR_PDC_PublishWindow";
        internal const string PublishSettingsControl = "ZENTANOR_PDC_PublishSettings";
        internal const string PublishPrimary = "pdc-model-sync";
        internal const string PublishSettings = "pdc-publish-settings";
        internal const string PublishControlKind = "fixed-publish-split";
        /// <summary>
        /// An ASCII letter followed by up to 127 letters, digits, underscores, dots or hyphens, so
        /// an id is at most 128 characters long.
        /// </summary>
        private static readonly Regex Id=new Regex("^[A-Za-z][A-Za-z0-9_.-]{0,127}$",RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 uppercase hex digits; lowercase digests are rejected.
        /// </summary>
        private static readonly Regex Hash=new Regex("^[A-F0-9]{64}$",RegexOptions.CultureInvariant);
        private const int RequiredSlots=24;
        /// <summary>
        /// Uses the light theme by default.
        /// </summary>
        public void ValidateAndApply(ZentanorRibbonCatalogV1 catalog,IZentanorRibbonTransactionalComposerV1 composer,IZentanorRibbonResourceTrustV1 resources)
        { ValidateAndApply(catalog,composer,resources,true); }

        public void ValidateAndApply(ZentanorRibbonCatalogV1 catalog,IZentanorRibbonTransactionalComposerV1 composer,IZentanorRibbonResourceTrustV1 resources,bool useLightTheme)
        {
            if(catalog==null||composer==null||resources==null)throw new ArgumentNullException();
            ValidateHeader(catalog);
            // These sets span all items, so module, control and command ids are checked for
            // uniqueness across the catalog; item controls and command controls share the same
            // set.
            var modules=new HashSet<string>(StringComparer.Ordinal);
            var controls=new HashSet<string>(StringComparer.Ordinal);
            var commands=new HashSet<string>(StringComparer.Ordinal);
            var panelSlots=new Dictionary<string,int>(StringComparer.Ordinal);
            // Works on a copy so that sorting does not reorder the caller's array.
            var sortedItems=new List<ZentanorRibbonItemV1>(catalog.Items);
            foreach(var item in sortedItems)
            {
                ValidateItem(item,modules,controls,commands,catalog.SupportsJalveLio);
                if(item.ControlKind==PublishControlKind)
                {
                    // The fixed publish split is accepted only when all three conditions hold:
                    // year 2024, channel "Review" and jalvelio enabled.
                    if(catalog.RevitYear!=2024||catalog.Channel!="Review"||!catalog.SupportsJalveLio)
                        throw new InvalidDataException("Managed Publish is only admitted to the Revit 2024 Review catalog.");
                }
                // Graphic Properties and the publish item take no panel slot. Every other item
                // adds one to its panel's count, so the 25th counted item on the same panel
                // throws.
                if(item.ModuleId!="graphic-properties"&&item.ControlKind!=PublishControlKind)
                {
                    int count;panelSlots.TryGetValue(item.PanelId,out count);panelSlots[item.PanelId]=count+1;
                    if(panelSlots[item.PanelId]>RequiredSlots)throw new InvalidDataException("Ribbon panel exceeds its reserved capacity.");
                }
            }
            // These checks run after the loop, so every item has already passed ValidateItem; that
            // is what makes it safe for ValidateGraphicProperties to index Commands.
            ValidateGraphicProperties(sortedItems);
            ValidateFrozenOpening(catalog.ExternalFrozenPackages);
            // Orders by panel id ordinally, then by Order. List.Sort is not stable, so two items
            // on one panel with equal Order may come out in either sequence.
            sortedItems.Sort(CompareItems);
            var prepared=new List<PreparedItem>();
            foreach(var item in sortedItems)
            {
                // All four variants are resolved whichever theme is used, so an unverifiable icon
                // fails the catalog even if that icon would not be shown.
                string large=Resolve(resources,catalog.CatalogSha256,item.LargeIcon,item.LargeIconSha256);
                string largeDark=Resolve(resources,catalog.CatalogSha256,item.LargeIconDark,item.LargeIconDarkSha256);
                string small=Resolve(resources,catalog.CatalogSha256,item.SmallIcon,item.SmallIconSha256);
                string smallDark=Resolve(resources,catalog.CatalogSha256,item.SmallIconDark,item.SmallIconDarkSha256);
                var current=new PreparedItem{Item=item,Large=useLightTheme?large:largeDark,Small=useLightTheme?small:smallDark};
                // Only commands with their own icons get an entry here; the apply loop falls back
                // to the item's icons for the rest.
                if(item.Commands!=null)foreach(var command in item.Commands)
                {
                    var icons=command.Icons;if(icons==null)continue;
                    string cLarge=Resolve(resources,catalog.CatalogSha256,icons.LargeIcon,icons.LargeIconSha256);
                    string cLargeDark=Resolve(resources,catalog.CatalogSha256,icons.LargeIconDark,icons.LargeIconDarkSha256);
                    string cSmall=Resolve(resources,catalog.CatalogSha256,icons.SmallIcon,icons.SmallIconSha256);
                    string cSmallDark=Resolve(resources,catalog.CatalogSha256,icons.SmallIconDark,icons.SmallIconDarkSha256);
                    current.Commands.Add(command.CommandId,new PreparedItem{
                        Large=useLightTheme?cLarge:cLargeDark,Small=useLightTheme?cSmall:cSmallDark});
                }
                prepared.Add(current);
            }
            // Nothing is written until all validation and icon resolution above have passed. An
            // exception inside this block leaves it without Commit being called.
            using(var transaction=composer.BeginUpdate())
            {
                if(transaction==null)throw new InvalidDataException("Ribbon composer did not start an atomic update.");
                // Long descriptions are written only when the transaction also implements the
                // long-description composer.
                var longComposer=transaction as IZentanorRibbonLongDescriptionComposerV1;
                // Every existing selection is checked before any presentation is set, so a choice
                // outside the catalog aborts the update before the first write.
                foreach(var current in prepared)ValidateChoice(transaction,current.Item.Choice);
                foreach(var current in prepared)
                {
                    var item=current.Item;
                    transaction.SetPresentation(item.ControlId,item.Text,item.ToolTip??string.Empty,
                        current.Large,current.Small,item.Enabled,item.Visible);
                    if(longComposer!=null)longComposer.SetLongDescription(item.ControlId,item.LongDescription??string.Empty);
                    // Commands share the item's tooltip, long description, Enabled and Visible
                    // values; only their text, and optionally their icons, are their own.
                    foreach(var command in item.Commands)
                    {
                        // A command without a ControlId has no control of its own to present.
                        if(string.IsNullOrEmpty(command.ControlId))continue;
                        PreparedItem icons;if(!current.Commands.TryGetValue(command.CommandId,out icons))icons=current;
                        transaction.SetPresentation(command.ControlId,command.Text,item.ToolTip??string.Empty,
                            icons.Large,icons.Small,item.Enabled,item.Visible);
                        if(longComposer!=null)longComposer.SetLongDescription(command.ControlId,item.LongDescription??string.Empty);
                    }
                    ApplyDefaultChoice(transaction,item.Choice);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Besides the caps noted below, the contract string must match exactly, the channel must
        /// be Review or Production, the year must be 2019 to 2026, and at least one item is
        /// required.
        /// </summary>
        private static void ValidateHeader(ZentanorRibbonCatalogV1 value)
        {
            // The item cap is 48, or 240 when jalvelio are supported (24 slots times 2 or 10).
            // The slot count must equal 24 exactly.
            if(value.Contract!="zentanor-ribbon-catalog/v1"||(value.Channel!="Review"&&value.Channel!="Production")||
               value.RevitYear<2019||value.RevitYear>2026||value.ReservedSlotsPerPanel!=RequiredSlots||
               !Hash.IsMatch(value.CatalogSha256??"")||value.Items==null||value.Items.Length<1||
               value.Items.Length>RequiredSlots*(value.SupportsJalveLio?10:2))
                throw new InvalidDataException("Ribbon catalog header is invalid.");
        }
        /// <summary>
        /// Throws on the first rule an item or command breaks. Ids are added to the shared sets
        /// while checking, so a second occurrence fails. Panels must be tools or experimental,
        /// integration for the publish item, or a custom panel when JalveLio is on. Text, tooltip
        /// and long description are capped at 80, 512 and 1200 characters. All four item icons and
        /// their hashes are required.
        /// </summary>
        private static void ValidateItem(ZentanorRibbonItemV1 item,HashSet<string> modules,
            HashSet<string> controls,HashSet<string> commands,bool jalveLio)
        {
            bool publish=item!=null&&item.ControlKind==PublishControlKind;
            // Checked before the general rules, so the publish item can bypass the panel and
            // control-kind lists.
            if(publish)ValidatePublish(item);
            // A repeated module id is allowed only for "cpt-" modules on a custom panel, and only
            // when jalvelio are on. Any other duplicate module is rejected.
            if(item==null||!SafeId(item.ModuleId)||(!modules.Add(item.ModuleId)&&
               (!jalveLio||!item.ModuleId.StartsWith("cpt-",StringComparison.Ordinal)||!IsCustomPanel(item.PanelId)))||
               (item.PanelId!="tools"&&item.PanelId!="experimental"&&!publish&&
                (!jalveLio||!IsCustomPanel(item.PanelId)))||item.Order<0||
               (item.ControlKind!="push"&&item.ControlKind!="split-with-choice"&&!publish)||
               !SafeId(item.ControlId)||!controls.Add(item.ControlId)||!SafeText(item.Text,80)||
               !SafeText(item.ToolTip??string.Empty,512)||!SafeText(item.LongDescription??string.Empty,1200)||
               !SafeResource(item.LargeIcon)||!Hash.IsMatch(item.LargeIconSha256??"")||
               !SafeResource(item.LargeIconDark)||!Hash.IsMatch(item.LargeIconDarkSha256??"")||
               !SafeResource(item.SmallIcon)||!Hash.IsMatch(item.SmallIconSha256??"")||
               !SafeResource(item.SmallIconDark)||!Hash.IsMatch(item.SmallIconDarkSha256??"")||
               (item.Origin!="built-in"&&item.Origin!="custom-override"&&item.Origin!="frozen-package")||
               item.Commands==null||item.Commands.Length<1||item.Commands.Length>16)
                throw new InvalidDataException("Ribbon item is invalid.");
            foreach(var command in item.Commands)
            {
                // For the length check, a command without text falls back to the item's text.
                // EntryType must not be blank and may be at most 300 characters.
                if(command==null||!SafeId(command.CommandId)||!commands.Add(command.CommandId)||
                   string.IsNullOrWhiteSpace(command.EntryType)||command.EntryType.Length>300||
                   (!string.IsNullOrEmpty(command.ControlId)&&(!SafeId(command.ControlId)||
                     !controls.Add(command.ControlId)))||!SafeText(command.Text??item.Text,80))
                    throw new InvalidDataException("Ribbon command is invalid.");
                var icons=command.Icons;
                if(icons!=null&&(string.IsNullOrEmpty(command.ControlId)||!SafeResource(icons.LargeIcon)||
                   !Hash.IsMatch(icons.LargeIconSha256??"")||!SafeResource(icons.LargeIconDark)||
                   !Hash.IsMatch(icons.LargeIconDarkSha256??"")||!SafeResource(icons.SmallIcon)||
                   !Hash.IsMatch(icons.SmallIconSha256??"")||!SafeResource(icons.SmallIconDark)||
                   !Hash.IsMatch(icons.SmallIconDarkSha256??"")))throw new InvalidDataException("Ribbon command icons are invalid.");
            }
        }
        /// <summary>
        /// The publish item must match every field exactly: two commands in a fixed order, no
        /// choice and no command icons.
        /// </summary>
        private static void ValidatePublish(ZentanorRibbonItemV1 item)
        {
            if(item.ModuleId!=PublishModule||item.PanelId!="integration"||item.ControlId!=PublishControl||
               item.Text!="PDC"||item.Order!=0||item.Origin!="built-in"||!item.Enabled||!item.Visible||
               item.Choice!=null||item.Commands==null||item.Commands.Length!=2||
               !PublishCommandMatches(item.Commands[0],PublishPrimary,PublishPrimaryControl,
                 "Pdc.Revit.SyncCommand","Publish")||
               !PublishCommandMatches(item.Commands[1],PublishSettings,PublishSettingsControl,
                 "Pdc.Revit.PublishSettingsCommand","Publish Settings"))
                throw new InvalidDataException("Managed Publish ribbon surface differs from the fixed review contract.");
        }
        private static bool PublishCommandMatches(ZentanorRibbonCommandV1 value,string command,
            string control,string entry,string label)
        {
            return value!=null&&value.CommandId==command&&value.ControlId==control&&
                   value.EntryType==entry&&value.Text==label&&value.Icons==null;
        }
        /// <summary>
        /// At most one item can carry this module id, because repeated module ids are accepted only
        /// for cpt- modules. If that item is present, it must have exactly this panel, these ids,
        /// this Order and this three-choice list in this order.
        /// </summary>
        private static void ValidateGraphicProperties(List<ZentanorRibbonItemV1> items)
        {
            ZentanorRibbonItemV1 item=null;
            foreach(var current in items)if(current.ModuleId=="graphic-properties")item=current;
            if(item==null)return;
            if(item.PanelId!="experimental"||item.ControlKind!="split-with-choice"||
               item.ControlId!="ZENTANOR_GraphicProperties_Split"||item.Order!=1000||item.Commands.Length!=2||
               item.Commands[0].CommandId!="graphic-properties-load"||item.Commands[1].CommandId!="graphic-properties-save"||
               item.Choice==null||item.Choice.ControlId!="ZENTANOR_GraphicProperties_Strength"||
               item.Choice.DefaultChoiceId!="GraphicStrengthMedium"||item.Choice.ChoiceIds==null||
               item.Choice.ChoiceIds.Length!=3||item.Choice.ChoiceIds[0]!="GraphicStrengthLow"||
               item.Choice.ChoiceIds[1]!="GraphicStrengthMedium"||item.Choice.ChoiceIds[2]!="GraphicStrengthHigh")
                throw new InvalidDataException("Graphic Properties split and choice contract changed.");
        }
        private static void ValidateFrozenOpening(ZentanorExternalRibbonPackageV1[] packages)
        {
            // A missing array is rejected, while an empty array passes.
            if(packages==null)throw new InvalidDataException("External package descriptors are missing.");
            var seen=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in packages)
            {
                if(item==null||!SafeId(item.ModuleId)||!CanonicalVersion(item.Release)||!seen.Add(item.ModuleId)||
                   item.RevitYears==null||item.RevitYears.Length!=1||item.RevitYears[0]<2019||item.RevitYears[0]>2026)
                    throw new InvalidDataException("External package descriptor is invalid.");
            }
        }
        /// <summary>
        /// Requires three dot-separated parts, each 0 to 65535 and identical to its own round-trip
        /// text. For example, 1.2.3 passes; 01.2.3 fails because the text differs, and 1.2 fails
        /// because of the part count.
        /// </summary>
        private static bool CanonicalVersion(string value)
        {
            string[] parts=(value??string.Empty).Split('.');if(parts.Length!=3)return false;
            foreach(string part in parts){int number;
                if(!int.TryParse(part,out number)||number<0||number>65535||number.ToString()!=part)return false;}
            return true;
        }

        /// <summary>
        /// An empty existing selection is accepted; otherwise the selection must match one of the
        /// catalog's choice ids.
        /// </summary>
        private static void ValidateChoice(IZentanorRibbonComposerV1 composer,ZentanorRibbonChoiceV1 choice)
        {
            if(choice==null)return;
            string selected=composer.GetChoice(choice.ControlId);
            if(string.IsNullOrEmpty(selected))return;
            foreach(var candidate in choice.ChoiceIds)if(selected==candidate)return;
            throw new InvalidDataException("Existing ribbon choice is outside the signed catalog.");
        }
        /// <summary>
        /// Writes the default only when nothing is selected, so an earlier selection is kept.
        /// </summary>
        private static void ApplyDefaultChoice(IZentanorRibbonComposerV1 composer,ZentanorRibbonChoiceV1 choice)
        {
            if(choice!=null&&string.IsNullOrEmpty(composer.GetChoice(choice.ControlId)))
                composer.SetChoice(choice.ControlId,choice.DefaultChoiceId);
        }
        /// <summary>
        /// The trust must accept both the name and the hash, and must return a non-empty rooted
        /// path; the relative name is included in the error message.
        /// </summary>
        private static string Resolve(IZentanorRibbonResourceTrustV1 resources,string catalogHash,
            string relative,string hash)
        {
            string path;
            if(!resources.TryResolve(catalogHash,relative,hash,out path)||string.IsNullOrEmpty(path)||
               !Path.IsPathRooted(path))
                throw new InvalidDataException("Ribbon resource is not verified: "+relative);
            return path;
        }
        private static int CompareItems(ZentanorRibbonItemV1 left,ZentanorRibbonItemV1 right)
        {
            int panel=string.CompareOrdinal(left.PanelId,right.PanelId);
            return panel==0?left.Order.CompareTo(right.Order):panel;
        }
        private static bool SafeId(string value){return value!=null&&Id.IsMatch(value);}
        /// <summary>
        /// A fixed list of eight custom panel ids, matched exactly.
        /// </summary>
        public static bool IsCustomPanel(string value)
        {
            return value=="cpt-annotations"||value=="cpt-coordination"||value=="cpt-dimensions"||
              value=="cpt-families"||value=="cpt-inspect"||value=="cpt-navigation"||
              value=="cpt-parameters"||value=="cpt-sheets";
        }
        /// <summary>
        /// Rejects null, text longer than max, and any embedded NUL character.
        /// </summary>
        private static bool SafeText(string value,int max)
        {
            return value!=null&&value.Length<=max&&value.IndexOf('\0')<0;
        }
        /// <summary>
        /// Resource names must be relative and at most 180 characters long; names containing a
        /// parent segment (..) or a colon are rejected.
        /// </summary>
        private static bool SafeResource(string value)
        {
            return value!=null&&value.Length<=180&&!Path.IsPathRooted(value)&&value.IndexOf("..",StringComparison.Ordinal)<0&&value.IndexOf(':')<0;
        }
        /// <summary>
        /// Holds the icon paths already chosen for the active theme; Commands maps a command id to
        /// that command's own icon pair.
        /// </summary>
        private sealed class PreparedItem
        {
            public ZentanorRibbonItemV1 Item;
            public string Large,Small;
            public readonly Dictionary<string,PreparedItem> Commands=new Dictionary<string,PreparedItem>(StringComparer.Ordinal);
        }
    }
}
