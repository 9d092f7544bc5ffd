namespace Zalnetra.ContourDimensions {
    /// <summary>
    /// A linear dimension type offered in the settings form, shown by its name.
    /// </summary>
    internal sealed class TypeChoice {
        internal long Id;
        internal string Name;
        internal string UniqueId;

        public override string ToString() {
            return Name;
        }
    }
}
