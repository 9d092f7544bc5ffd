/*
 * Binds ribbon slots to Revit commands: each sealed class pins one panel id and one zero-based
 * slot index onto the shared ZentanorNativeSlotCommand base, and ZentanorNativeSlotCommandMap
 * lists the command types per panel in slot order. Because each class overrides only PanelId and
 * SlotIndex, those two values are all that tells one slot's command apart from another. Every
 * class here carries SlotIndex equal to its class number minus one, and that index is its position
 * in the matching map array, so a change to the name, the index or the array entry must be made in
 * all three.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.ModuleHost.Migration;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around the command, so any model change the
    /// command makes must open its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot05Command : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Every tools class returns this same literal, so within the panel only SlotIndex tells
        /// the slots apart.
        /// </summary>
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 4 is the fifth tools slot. Keep it equal to this type's position in
        /// ZentanorNativeSlotCommandMap.Tools.
        /// </summary>
        protected override int SlotIndex { get { return 4; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot06Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Slot 06 minus one gives 5, matching its place at Tools[5].
        /// </summary>
        protected override int SlotIndex { get { return 5; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot07Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 6 is the seventh tools slot and must stay at Tools[6].
        /// </summary>
        protected override int SlotIndex { get { return 6; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot08Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 7; moving this class within the map array requires changing this value too.
        /// </summary>
        protected override int SlotIndex { get { return 7; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot09Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 8 equals the class number 09 less one, as for every slot here.
        /// </summary>
        protected override int SlotIndex { get { return 8; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot10Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 9 makes this the tenth of the 24 tools slots, Tools[9].
        /// </summary>
        protected override int SlotIndex { get { return 9; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot11Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 10; reusing a value already taken by another tools class would give two classes
        /// one slot.
        /// </summary>
        protected override int SlotIndex { get { return 10; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot12Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 11, the twelfth slot, ends the first half of the tools panel.
        /// </summary>
        protected override int SlotIndex { get { return 11; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot13Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 12 opens the second half of the 24 tools slots, Tools[12].
        /// </summary>
        protected override int SlotIndex { get { return 12; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot14Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 13 equals this type's position in ZentanorNativeSlotCommandMap.Tools.
        /// </summary>
        protected override int SlotIndex { get { return 13; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot15Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 14: class number 15 minus one, zero-based like the map array.
        /// </summary>
        protected override int SlotIndex { get { return 14; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot16Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 15 points at Tools[15]; the value stays within the 0 to 23 range the array allows.
        /// </summary>
        protected override int SlotIndex { get { return 15; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot17Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 16 for the seventeenth slot; keep it one less than the number in the class name.
        /// </summary>
        protected override int SlotIndex { get { return 16; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot18Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 17 matches Tools[17], the eighteenth entry of the map.
        /// </summary>
        protected override int SlotIndex { get { return 17; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot19Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 18; Tools[18] must hold this exact type for the lookup to agree.
        /// </summary>
        protected override int SlotIndex { get { return 18; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot20Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 19, the twentieth slot, leaving four tools slots after it.
        /// </summary>
        protected override int SlotIndex { get { return 19; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot21Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 20 for slot 21; only indexes 21 to 23 follow it in the tools array.
        /// </summary>
        protected override int SlotIndex { get { return 20; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot22Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 21 selects Tools[21], ZentanorToolsSlot22Command.
        /// </summary>
        protected override int SlotIndex { get { return 21; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot23Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 22 is the second to last tools slot; Tools[22] must be this class.
        /// </summary>
        protected override int SlotIndex { get { return 22; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorToolsSlot24Command : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Same "tools" literal as the other tools classes; only the index below separates this
        /// slot.
        /// </summary>
        protected override string PanelId { get { return "tools"; } }
        /// <summary>
        /// Index 23 is the last tools slot, giving 24 in all, which matches the length of
        /// ZentanorNativeSlotCommandMap.Tools.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }

    /// <summary>
    /// Same Manual transaction mode as the tools commands; the experimental slots differ only in
    /// their panel literal and index.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot01Command : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Every experimental class returns this literal, separating these 24 slots from the tools
        /// panel.
        /// </summary>
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 0 is the first slot, Experimental[0]; numbering starts at 01 in the class name but
        /// at 0 here.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot02Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 1, one less than the class number, places it at Experimental[1].
        /// </summary>
        protected override int SlotIndex { get { return 1; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot03Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 2 selects Experimental[2]; tools and experimental indexes overlap, so the panel id
        /// is needed to tell the two panels' slots apart.
        /// </summary>
        protected override int SlotIndex { get { return 2; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot04Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 3 keeps the class-number-minus-one rule: 04 gives 3.
        /// </summary>
        protected override int SlotIndex { get { return 3; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot05Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 4, fifth in the Experimental array.
        /// </summary>
        protected override int SlotIndex { get { return 4; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot06Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 5 must equal this type's place in Experimental; a mismatch would point the lookup
        /// at another class.
        /// </summary>
        protected override int SlotIndex { get { return 5; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot07Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 6 for the seventh experimental slot.
        /// </summary>
        protected override int SlotIndex { get { return 6; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot08Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 7, Experimental[7]; valid values run 0 to 23 for either panel.
        /// </summary>
        protected override int SlotIndex { get { return 7; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot09Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 8: class number 09 minus one.
        /// </summary>
        protected override int SlotIndex { get { return 8; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot10Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 9 makes this the tenth experimental slot.
        /// </summary>
        protected override int SlotIndex { get { return 9; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot11Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 10, the eleventh entry of the Experimental array.
        /// </summary>
        protected override int SlotIndex { get { return 10; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot12Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 11 closes the first twelve experimental slots.
        /// </summary>
        protected override int SlotIndex { get { return 11; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot13Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 12 opens the second twelve, Experimental[12].
        /// </summary>
        protected override int SlotIndex { get { return 12; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot14Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 13 must stay unique among experimental classes so that each map entry has one
        /// owner.
        /// </summary>
        protected override int SlotIndex { get { return 13; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot15Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 14, the fifteenth experimental slot.
        /// </summary>
        protected override int SlotIndex { get { return 14; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot16Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 15 equals its position in ZentanorNativeSlotCommandMap.Experimental.
        /// </summary>
        protected override int SlotIndex { get { return 15; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot17Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 16 for slot 17, kept one below the class number.
        /// </summary>
        protected override int SlotIndex { get { return 16; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot18Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 17 selects Experimental[17].
        /// </summary>
        protected override int SlotIndex { get { return 17; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot19Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 18; five experimental slots, indexes 19 to 23, come after it.
        /// </summary>
        protected override int SlotIndex { get { return 18; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot20Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 19 for the twentieth slot.
        /// </summary>
        protected override int SlotIndex { get { return 19; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot21Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 20 selects Experimental[20], ZentanorExperimentalSlot21Command.
        /// </summary>
        protected override int SlotIndex { get { return 20; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot22Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 21, the third to last experimental slot.
        /// </summary>
        protected override int SlotIndex { get { return 21; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot23Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 22, second to last; Experimental[22] must be this type.
        /// </summary>
        protected override int SlotIndex { get { return 22; } }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ZentanorExperimentalSlot24Command : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "experimental"; } }
        /// <summary>
        /// Index 23 is the last experimental slot, so the Experimental array needs exactly 24
        /// entries.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }

    /// <summary>
    /// Looks up the command type for a slot. Array position equals SlotIndex, so Tools[4] is
    /// ZentanorToolsSlot05Command.
    /// </summary>
    internal static class ZentanorNativeSlotCommandMap
    {
        /// <summary>
        /// Twenty-four entries at positions 0 to 23; a tools command's SlotIndex is its position
        /// here, so Tools[SlotIndex] yields that command's own type, for example Tools[23] is
        /// ZentanorToolsSlot24Command. An index of 24 or more falls outside the array.
        /// </summary>
        internal static readonly Type[] Tools = new Type[]
        {
            typeof(ZentanorToolsSlot01Command), typeof(ZentanorToolsSlot02Command),
            typeof(ZentanorToolsSlot03Command), typeof(ZentanorToolsSlot04Command),
            typeof(ZentanorToolsSlot05Command), typeof(ZentanorToolsSlot06Command),
            typeof(ZentanorToolsSlot07Command), typeof(ZentanorToolsSlot08Command),
            typeof(ZentanorToolsSlot09Command), typeof(ZentanorToolsSlot10Command),
            typeof(ZentanorToolsSlot11Command), typeof(ZentanorToolsSlot12Command),
            typeof(ZentanorToolsSlot13Command), typeof(ZentanorToolsSlot14Command),
            typeof(ZentanorToolsSlot15Command), typeof(ZentanorToolsSlot16Command),
            typeof(ZentanorToolsSlot17Command), typeof(ZentanorToolsSlot18Command),
            typeof(ZentanorToolsSlot19Command), typeof(ZentanorToolsSlot20Command),
            typeof(ZentanorToolsSlot21Command), typeof(ZentanorToolsSlot22Command),
            typeof(ZentanorToolsSlot23Command), typeof(ZentanorToolsSlot24Command)
        };
        /// <summary>
        /// Same layout for the experimental panel: 24 entries, position equals SlotIndex, so
        /// Experimental[0] is ZentanorExperimentalSlot01Command; the two arrays are separate, so
        /// equal indexes on different panels do not clash.
        /// </summary>
        internal static readonly Type[] Experimental = new Type[]
        {
            typeof(ZentanorExperimentalSlot01Command), typeof(ZentanorExperimentalSlot02Command),
            typeof(ZentanorExperimentalSlot03Command), typeof(ZentanorExperimentalSlot04Command),
            typeof(ZentanorExperimentalSlot05Command), typeof(ZentanorExperimentalSlot06Command),
            typeof(ZentanorExperimentalSlot07Command), typeof(ZentanorExperimentalSlot08Command),
            typeof(ZentanorExperimentalSlot09Command), typeof(ZentanorExperimentalSlot10Command),
            typeof(ZentanorExperimentalSlot11Command), typeof(ZentanorExperimentalSlot12Command),
            typeof(ZentanorExperimentalSlot13Command), typeof(ZentanorExperimentalSlot14Command),
            typeof(ZentanorExperimentalSlot15Command), typeof(ZentanorExperimentalSlot16Command),
            typeof(ZentanorExperimentalSlot17Command), typeof(ZentanorExperimentalSlot18Command),
            typeof(ZentanorExperimentalSlot19Command), typeof(ZentanorExperimentalSlot20Command),
            typeof(ZentanorExperimentalSlot21Command), typeof(ZentanorExperimentalSlot22Command),
            typeof(ZentanorExperimentalSlot23Command), typeof(ZentanorExperimentalSlot24Command)
        };
    }
}
