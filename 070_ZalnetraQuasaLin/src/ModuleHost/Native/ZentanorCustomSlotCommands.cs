/*
 * Declares a set of sealed Revit external commands, one per slot. Each class only overrides two
 * properties of ZentanorNativeSlotCommand: a panel id string and a slot index. None of them adds
 * fields or methods, so whatever a command does comes from the base class, and the returned pair
 * is the only thing that tells one command from another. Each class is marked with Revit's manual
 * transaction mode. The pairs are all distinct: cpt-dimensions covers indices 4 through 23,
 * cpt-families and cpt-inspect each cover 0 through 23, and cpt-navigation covers 0 through 6.
 */
using Autodesk.Revit.Attributes;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Manual mode means Revit does not wrap the command in a transaction of its own. Any change to
    /// the document has to happen inside a Transaction that the command code starts and commits
    /// itself. The same attribute is repeated on every class below.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot05 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Every class of this panel returns this same literal. Within the panel, only the slot
        /// index separates the commands, so that index must stay unique among them.
        /// </summary>
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// The index is zero-based and sits one below the number in the class name. Slot05 is the
        /// fifth slot and returns 4. If the number is edited without renaming the class, the name
        /// and the index disagree, and two classes can end up returning the same pair.
        /// </summary>
        protected override int SlotIndex { get { return 4; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Slot06 returns 5, following the same name-minus-one rule as every class in this file.
        /// </summary>
        protected override int SlotIndex { get { return 5; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 6; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 7; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Single-digit suffixes are zero-padded in the class names, so Slot09 is the ninth slot
        /// and returns 8. The padding only affects the name; the index is an int with no padding.
        /// </summary>
        protected override int SlotIndex { get { return 8; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Crossing into a two-digit suffix changes nothing in the rule: Slot10 returns 9.
        /// Comparing the suffix as text with the index as a number would show a mismatch of one on
        /// every class, and that offset is deliberate and consistent.
        /// </summary>
        protected override int SlotIndex { get { return 9; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 10; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 11; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 12; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Slot14 returns 13. Each index from 4 upward in this panel appears in exactly one class,
        /// with no gaps between 4 and 23.
        /// </summary>
        protected override int SlotIndex { get { return 13; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 14; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 15; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 16; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Slot18 returns 17. The pairs are constants, so two instances of the same class always
        /// report the same slot.
        /// </summary>
        protected override int SlotIndex { get { return 17; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 18; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 19; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 20; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 21; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        protected override int SlotIndex { get { return 22; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// The last class of this panel: Slot24 returns 23, the highest index any panel here uses.
        /// The dimensions panel thus spans 20 classes, Slot05 through Slot24, indices 4 through 23.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }
    /// <summary>
    /// Same manual transaction mode as the dimensions commands. From here on, only the PanelId
    /// literal changes between panels; the class shape is identical.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Because the panel id differs from the dimensions panel, index 0 here does not collide
        /// with any dimensions slot. A slot is identified by the pair, not by the index alone.
        /// </summary>
        protected override string PanelId { get { return "cpt-families"; } }
        /// <summary>
        /// Slot01 returns 0, the first index. This panel starts at zero, unlike the dimensions
        /// classes above, which start at Slot05 with index 4.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 1; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 2; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 3; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 4; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 5; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 6; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 7; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 8; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        /// <summary>
        /// Slot10 in this panel returns 9. This is the same index as the dimensions Slot10, and it
        /// stays distinct only through the cpt-families id above it.
        /// </summary>
        protected override int SlotIndex { get { return 9; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 10; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 11; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 12; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 13; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 14; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 15; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        /// <summary>
        /// Slot17 returns 16. Every index from 0 to 23 occurs exactly once in this panel.
        /// </summary>
        protected override int SlotIndex { get { return 16; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 17; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 18; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 19; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 20; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 21; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        protected override int SlotIndex { get { return 22; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomFamiliesSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-families"; } }
        /// <summary>
        /// The last families class: Slot24 returns 23. The panel spans 24 classes, indices 0
        /// through 23, the same range as the inspect panel that follows.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }
    /// <summary>
    /// The inspect commands carry the same attribute, so they too must open their own Transaction
    /// before changing the document.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Each class from here through Slot24 returns this id. Copying a class from another panel
        /// without updating this literal would produce a pair already used there.
        /// </summary>
        protected override string PanelId { get { return "cpt-inspect"; } }
        /// <summary>
        /// Slot01 returns 0. For any inspect class, the index is its suffix minus one.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 1; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 2; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 3; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 4; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 5; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 6; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 7; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 8; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        /// <summary>
        /// Slot10 returns 9. The two-digit suffixes begin here with no change in the mapping.
        /// </summary>
        protected override int SlotIndex { get { return 9; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 10; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 11; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 12; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 13; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 14; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 15; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        /// <summary>
        /// Slot17 returns 16. Indices in this panel increase by one per class, in the same order as
        /// the class names.
        /// </summary>
        protected override int SlotIndex { get { return 16; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 17; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 18; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 19; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 20; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 21; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        protected override int SlotIndex { get { return 22; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomInspectSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-inspect"; } }
        /// <summary>
        /// The last inspect class: Slot24 returns 23, so this panel also spans 24 classes, indices
        /// 0 through 23.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }
    /// <summary>
    /// The navigation commands use the same manual transaction mode as every other panel in this
    /// file.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// This id is used only by the seven navigation classes below, so their indices cannot
        /// clash with the other panels.
        /// </summary>
        protected override string PanelId { get { return "cpt-navigation"; } }
        /// <summary>
        /// Slot01 returns 0, the first navigation slot.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 1; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 2; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        /// <summary>
        /// Slot04 returns 3, again the suffix minus one.
        /// </summary>
        protected override int SlotIndex { get { return 3; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 4; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        protected override int SlotIndex { get { return 5; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomNavigationSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-navigation"; } }
        /// <summary>
        /// The last navigation class: Slot07 returns 6. The panel therefore spans seven classes,
        /// indices 0 through 6, the smallest range among the four panels.
        /// </summary>
        protected override int SlotIndex { get { return 6; } }
    }
}
