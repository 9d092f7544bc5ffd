/*
 * Maps panel key strings to ordered arrays of command types, and defines each slot command as a
 * sealed subclass that fixes one panel key and one zero-based slot position.
 * ZentanorCustomSlotMap.Get picks the array by comparing the key against fixed literals. Each
 * class below holds nothing but two constant overrides on the shared ZentanorNativeSlotCommand
 * base, so whatever a slot does when run is decided by the base class reading PanelId and
 * SlotIndex. The two halves agree by position: the type at array position i in a panel's list
 * reports SlotIndex i and a PanelId equal to that list's key. For example, Slot01 sits at position
 * 0 and reports 0. Both the key strings and the positions are written out by hand on each side, so
 * the two must be edited together.
 */
using System;
using Autodesk.Revit.Attributes;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Static lookup with no fields and no cache; it only names types and never creates instances.
    /// A new slot class has to be placed in the matching array at the position equal to its
    /// SlotIndex, or the array order and the class's own index will disagree.
    /// </summary>
    internal static class ZentanorCustomSlotMap
    {
        /// <summary>
        /// Builds and returns a new array on each call, so a caller may reorder or overwrite
        /// entries without affecting later lookups. An unrecognised key falls through every check
        /// and reaches the throw at the end. That includes null and a key that differs only in case
        /// or surrounding spaces.
        /// </summary>
        public static Type[] Get(string panel)
        {
            // Copying panel into key does not change the result. Every test below uses string ==,
            // which is ordinal and case-sensitive and returns false for null without throwing, so
            // "CPT-Sheets" or " cpt-sheets" match no branch.
            string key = panel;
            // Returns 24 types in slot order, from Slot01 at position 0 to Slot24 at position 23.
            // Tracing one entry: Get("cpt-annotations")[12] is ZentanorCustomAnnotationsSlot13,
            // whose SlotIndex override below returns 12, so array position and SlotIndex agree.
            if (key == "cpt-annotations")
                return new Type[] { typeof(ZentanorCustomAnnotationsSlot01), typeof(ZentanorCustomAnnotationsSlot02), typeof(ZentanorCustomAnnotationsSlot03), typeof(ZentanorCustomAnnotationsSlot04), typeof(ZentanorCustomAnnotationsSlot05), typeof(ZentanorCustomAnnotationsSlot06), typeof(ZentanorCustomAnnotationsSlot07), typeof(ZentanorCustomAnnotationsSlot08), typeof(ZentanorCustomAnnotationsSlot09), typeof(ZentanorCustomAnnotationsSlot10), typeof(ZentanorCustomAnnotationsSlot11), typeof(ZentanorCustomAnnotationsSlot12), typeof(ZentanorCustomAnnotationsSlot13), typeof(ZentanorCustomAnnotationsSlot14), typeof(ZentanorCustomAnnotationsSlot15), typeof(ZentanorCustomAnnotationsSlot16), typeof(ZentanorCustomAnnotationsSlot17), typeof(ZentanorCustomAnnotationsSlot18), typeof(ZentanorCustomAnnotationsSlot19), typeof(ZentanorCustomAnnotationsSlot20), typeof(ZentanorCustomAnnotationsSlot21), typeof(ZentanorCustomAnnotationsSlot22), typeof(ZentanorCustomAnnotationsSlot23), typeof(ZentanorCustomAnnotationsSlot24) };
            // Same 24-entry layout for the coordination key. Get("cpt-coordination")[0] is
            // ZentanorCustomCoordinationSlot01, which reports SlotIndex 0, because slot numbering
            // restarts for each panel rather than continuing from the annotation slots.
            if (key == "cpt-coordination")
                return new Type[] { typeof(ZentanorCustomCoordinationSlot01), typeof(ZentanorCustomCoordinationSlot02), typeof(ZentanorCustomCoordinationSlot03), typeof(ZentanorCustomCoordinationSlot04), typeof(ZentanorCustomCoordinationSlot05), typeof(ZentanorCustomCoordinationSlot06), typeof(ZentanorCustomCoordinationSlot07), typeof(ZentanorCustomCoordinationSlot08), typeof(ZentanorCustomCoordinationSlot09), typeof(ZentanorCustomCoordinationSlot10), typeof(ZentanorCustomCoordinationSlot11), typeof(ZentanorCustomCoordinationSlot12), typeof(ZentanorCustomCoordinationSlot13), typeof(ZentanorCustomCoordinationSlot14), typeof(ZentanorCustomCoordinationSlot15), typeof(ZentanorCustomCoordinationSlot16), typeof(ZentanorCustomCoordinationSlot17), typeof(ZentanorCustomCoordinationSlot18), typeof(ZentanorCustomCoordinationSlot19), typeof(ZentanorCustomCoordinationSlot20), typeof(ZentanorCustomCoordinationSlot21), typeof(ZentanorCustomCoordinationSlot22), typeof(ZentanorCustomCoordinationSlot23), typeof(ZentanorCustomCoordinationSlot24) };
            // Dimension slots follow the same positional rule. For example, position 3 holds
            // ZentanorCustomDimensionsSlot04, whose class below returns "cpt-dimensions" and
            // SlotIndex 3.
            if (key == "cpt-dimensions")
                return new Type[] { typeof(ZentanorCustomDimensionsSlot01), typeof(ZentanorCustomDimensionsSlot02), typeof(ZentanorCustomDimensionsSlot03), typeof(ZentanorCustomDimensionsSlot04), typeof(ZentanorCustomDimensionsSlot05), typeof(ZentanorCustomDimensionsSlot06), typeof(ZentanorCustomDimensionsSlot07), typeof(ZentanorCustomDimensionsSlot08), typeof(ZentanorCustomDimensionsSlot09), typeof(ZentanorCustomDimensionsSlot10), typeof(ZentanorCustomDimensionsSlot11), typeof(ZentanorCustomDimensionsSlot12), typeof(ZentanorCustomDimensionsSlot13), typeof(ZentanorCustomDimensionsSlot14), typeof(ZentanorCustomDimensionsSlot15), typeof(ZentanorCustomDimensionsSlot16), typeof(ZentanorCustomDimensionsSlot17), typeof(ZentanorCustomDimensionsSlot18), typeof(ZentanorCustomDimensionsSlot19), typeof(ZentanorCustomDimensionsSlot20), typeof(ZentanorCustomDimensionsSlot21), typeof(ZentanorCustomDimensionsSlot22), typeof(ZentanorCustomDimensionsSlot23), typeof(ZentanorCustomDimensionsSlot24) };
            // The families key returns its 24 types in Slot01..Slot24 order. The literal here must
            // match the PanelId those classes return exactly, since nothing ties the two strings
            // together.
            if (key == "cpt-families")
                return new Type[] { typeof(ZentanorCustomFamiliesSlot01), typeof(ZentanorCustomFamiliesSlot02), typeof(ZentanorCustomFamiliesSlot03), typeof(ZentanorCustomFamiliesSlot04), typeof(ZentanorCustomFamiliesSlot05), typeof(ZentanorCustomFamiliesSlot06), typeof(ZentanorCustomFamiliesSlot07), typeof(ZentanorCustomFamiliesSlot08), typeof(ZentanorCustomFamiliesSlot09), typeof(ZentanorCustomFamiliesSlot10), typeof(ZentanorCustomFamiliesSlot11), typeof(ZentanorCustomFamiliesSlot12), typeof(ZentanorCustomFamiliesSlot13), typeof(ZentanorCustomFamiliesSlot14), typeof(ZentanorCustomFamiliesSlot15), typeof(ZentanorCustomFamiliesSlot16), typeof(ZentanorCustomFamiliesSlot17), typeof(ZentanorCustomFamiliesSlot18), typeof(ZentanorCustomFamiliesSlot19), typeof(ZentanorCustomFamiliesSlot20), typeof(ZentanorCustomFamiliesSlot21), typeof(ZentanorCustomFamiliesSlot22), typeof(ZentanorCustomFamiliesSlot23), typeof(ZentanorCustomFamiliesSlot24) };
            // The inspect key follows the same pattern: 24 types, and the index into the returned
            // array equals the slot number minus one.
            if (key == "cpt-inspect")
                return new Type[] { typeof(ZentanorCustomInspectSlot01), typeof(ZentanorCustomInspectSlot02), typeof(ZentanorCustomInspectSlot03), typeof(ZentanorCustomInspectSlot04), typeof(ZentanorCustomInspectSlot05), typeof(ZentanorCustomInspectSlot06), typeof(ZentanorCustomInspectSlot07), typeof(ZentanorCustomInspectSlot08), typeof(ZentanorCustomInspectSlot09), typeof(ZentanorCustomInspectSlot10), typeof(ZentanorCustomInspectSlot11), typeof(ZentanorCustomInspectSlot12), typeof(ZentanorCustomInspectSlot13), typeof(ZentanorCustomInspectSlot14), typeof(ZentanorCustomInspectSlot15), typeof(ZentanorCustomInspectSlot16), typeof(ZentanorCustomInspectSlot17), typeof(ZentanorCustomInspectSlot18), typeof(ZentanorCustomInspectSlot19), typeof(ZentanorCustomInspectSlot20), typeof(ZentanorCustomInspectSlot21), typeof(ZentanorCustomInspectSlot22), typeof(ZentanorCustomInspectSlot23), typeof(ZentanorCustomInspectSlot24) };
            // The navigation key also returns 24 types in slot order. Each branch builds its own
            // new array, so none of the panels share an array instance.
            if (key == "cpt-navigation")
                return new Type[] { typeof(ZentanorCustomNavigationSlot01), typeof(ZentanorCustomNavigationSlot02), typeof(ZentanorCustomNavigationSlot03), typeof(ZentanorCustomNavigationSlot04), typeof(ZentanorCustomNavigationSlot05), typeof(ZentanorCustomNavigationSlot06), typeof(ZentanorCustomNavigationSlot07), typeof(ZentanorCustomNavigationSlot08), typeof(ZentanorCustomNavigationSlot09), typeof(ZentanorCustomNavigationSlot10), typeof(ZentanorCustomNavigationSlot11), typeof(ZentanorCustomNavigationSlot12), typeof(ZentanorCustomNavigationSlot13), typeof(ZentanorCustomNavigationSlot14), typeof(ZentanorCustomNavigationSlot15), typeof(ZentanorCustomNavigationSlot16), typeof(ZentanorCustomNavigationSlot17), typeof(ZentanorCustomNavigationSlot18), typeof(ZentanorCustomNavigationSlot19), typeof(ZentanorCustomNavigationSlot20), typeof(ZentanorCustomNavigationSlot21), typeof(ZentanorCustomNavigationSlot22), typeof(ZentanorCustomNavigationSlot23), typeof(ZentanorCustomNavigationSlot24) };
            // The parameters key uses the same 24-slot layout. Like every other branch here, it
            // returns before any later comparison runs.
            if (key == "cpt-parameters")
                return new Type[] { typeof(ZentanorCustomParametersSlot01), typeof(ZentanorCustomParametersSlot02), typeof(ZentanorCustomParametersSlot03), typeof(ZentanorCustomParametersSlot04), typeof(ZentanorCustomParametersSlot05), typeof(ZentanorCustomParametersSlot06), typeof(ZentanorCustomParametersSlot07), typeof(ZentanorCustomParametersSlot08), typeof(ZentanorCustomParametersSlot09), typeof(ZentanorCustomParametersSlot10), typeof(ZentanorCustomParametersSlot11), typeof(ZentanorCustomParametersSlot12), typeof(ZentanorCustomParametersSlot13), typeof(ZentanorCustomParametersSlot14), typeof(ZentanorCustomParametersSlot15), typeof(ZentanorCustomParametersSlot16), typeof(ZentanorCustomParametersSlot17), typeof(ZentanorCustomParametersSlot18), typeof(ZentanorCustomParametersSlot19), typeof(ZentanorCustomParametersSlot20), typeof(ZentanorCustomParametersSlot21), typeof(ZentanorCustomParametersSlot22), typeof(ZentanorCustomParametersSlot23), typeof(ZentanorCustomParametersSlot24) };
            // The sheets key is the last one checked. Order among the branches does not affect
            // results, because the eight key literals are all different.
            if (key == "cpt-sheets")
                return new Type[] { typeof(ZentanorCustomSheetsSlot01), typeof(ZentanorCustomSheetsSlot02), typeof(ZentanorCustomSheetsSlot03), typeof(ZentanorCustomSheetsSlot04), typeof(ZentanorCustomSheetsSlot05), typeof(ZentanorCustomSheetsSlot06), typeof(ZentanorCustomSheetsSlot07), typeof(ZentanorCustomSheetsSlot08), typeof(ZentanorCustomSheetsSlot09), typeof(ZentanorCustomSheetsSlot10), typeof(ZentanorCustomSheetsSlot11), typeof(ZentanorCustomSheetsSlot12), typeof(ZentanorCustomSheetsSlot13), typeof(ZentanorCustomSheetsSlot14), typeof(ZentanorCustomSheetsSlot15), typeof(ZentanorCustomSheetsSlot16), typeof(ZentanorCustomSheetsSlot17), typeof(ZentanorCustomSheetsSlot18), typeof(ZentanorCustomSheetsSlot19), typeof(ZentanorCustomSheetsSlot20), typeof(ZentanorCustomSheetsSlot21), typeof(ZentanorCustomSheetsSlot22), typeof(ZentanorCustomSheetsSlot23), typeof(ZentanorCustomSheetsSlot24) };
            // Reached for every key not matched above, including null. InvalidOperationException
            // is not an ArgumentException, so a caller that catches only argument errors will not
            // intercept it. The message does not include the key that failed.
            throw new InvalidOperationException("Unknown custom panel.");
        }
    }
    /// <summary>
    /// TransactionMode.Manual tells Revit not to wrap the command in a transaction of its own, so
    /// any model change made when this slot runs has to happen inside a transaction that the
    /// command code starts. Every slot class in this file carries the attribute separately.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// The getter returns the same literal for every instance. It must equal the key used in
        /// ZentanorCustomSlotMap.Get character for character, because the map compares with ordinal
        /// ==.
        /// </summary>
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// Zero-based: the class named Slot01 reports 0, one less than the number in its name,
        /// which is also its position in the map's annotations array.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }
    /// <summary>
    /// Sealed, so no further subclass can override PanelId or SlotIndex again and change the slot
    /// this type stands for.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// Slot02 reports 1, matching position 1 in the annotations array. Changing this value
        /// without moving the typeof entry breaks the positional agreement.
        /// </summary>
        protected override int SlotIndex { get { return 1; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// Slot03 reports 2. The pattern of name number minus one holds for every slot class shown
        /// here.
        /// </summary>
        protected override int SlotIndex { get { return 2; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 3; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// Slot05 reports index 4, its position in the map's annotations list.
        /// </summary>
        protected override int SlotIndex { get { return 4; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 5; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 6; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 7; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 8; } }
    }
    /// <summary>
    /// The first two-digit class name, Slot10, still maps to index 9. The zero padding in the names
    /// keeps them sorting in slot order but plays no part in the value.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// Returns 9, the tenth position of the 24-entry annotations array.
        /// </summary>
        protected override int SlotIndex { get { return 9; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 10; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 11; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 12; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 13; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 14; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 15; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// Slot17 reports 16.
        /// </summary>
        protected override int SlotIndex { get { return 16; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 17; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 18; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 19; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 20; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 21; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        protected override int SlotIndex { get { return 22; } }
    }
    /// <summary>
    /// The last annotation slot. Its index is the array length minus one.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomAnnotationsSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-annotations"; } }
        /// <summary>
        /// 23 is the highest index the annotations array holds. A value of 24 or more would point
        /// past the 24 entries that Get returns.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }
    /// <summary>
    /// First coordination slot. It repeats the annotation classes' shape and differs only in its
    /// key and class name.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Returns "cpt-coordination", which must match the second branch of
        /// ZentanorCustomSlotMap.Get exactly.
        /// </summary>
        protected override string PanelId { get { return "cpt-coordination"; } }
        /// <summary>
        /// Numbering restarts at 0 for this panel, so the pair (PanelId, SlotIndex) rather than
        /// SlotIndex alone distinguishes this class from ZentanorCustomAnnotationsSlot01.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 1; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 2; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 3; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot05 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 4; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot06 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 5; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot07 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 6; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot08 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 7; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot09 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 8; } }
    }
    /// <summary>
    /// Slot10 of coordination reports 9, the same index as ZentanorCustomAnnotationsSlot10 but
    /// under a different PanelId.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot10 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 9; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot11 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 10; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot12 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 11; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot13 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 12; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot14 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 13; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot15 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 14; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot16 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 15; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot17 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 16; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot18 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 17; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot19 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 18; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot20 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 19; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot21 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 20; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot22 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 21; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot23 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        protected override int SlotIndex { get { return 22; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomCoordinationSlot24 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-coordination"; } }
        /// <summary>
        /// The last coordination slot reports 23, the final position of its 24-entry array.
        /// </summary>
        protected override int SlotIndex { get { return 23; } }
    }
    /// <summary>
    /// First dimensions slot. The same Manual transaction mode applies, so the command code must
    /// open any transaction it needs.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot01 : ZentanorNativeSlotCommand
    {
        /// <summary>
        /// Returns "cpt-dimensions", the key of the third branch in ZentanorCustomSlotMap.Get.
        /// </summary>
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Restarts at 0 for the dimensions panel and sits at position 0 of that panel's array.
        /// </summary>
        protected override int SlotIndex { get { return 0; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot02 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Slot02 of dimensions reports 1.
        /// </summary>
        protected override int SlotIndex { get { return 1; } }
    }
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot03 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Slot03 of dimensions reports 2, matching position 2 in the dimensions array.
        /// </summary>
        protected override int SlotIndex { get { return 2; } }
    }
    /// <summary>
    /// Slot04 of dimensions has the same shape as every other slot class here: sealed, Manual
    /// transaction mode and two constant overrides.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ZentanorCustomDimensionsSlot04 : ZentanorNativeSlotCommand
    {
        protected override string PanelId { get { return "cpt-dimensions"; } }
        /// <summary>
        /// Returns 3, so Get("cpt-dimensions")[3] is this type and both sides name the same slot.
        /// </summary>
        protected override int SlotIndex { get { return 3; } }
    }
}
