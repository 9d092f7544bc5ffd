/*
 * Builds the Graphic Properties ribbon controls on a given Revit panel. These are a split button
 * holding the Load and Save commands, and a Low, Medium or High combo box whose choice is written
 * to GraphicPropertiesSession.Strength. Both commands share one availability class and take their
 * icons from the add-in assembly's folder, preferring a "Dark" variant of each file when the theme
 * is not light. Register adds items to the panel, so calling it twice would try to add controls
 * with the same internal names again.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using System.Reflection;

namespace ZENTANOR.Tools.GraphicProperties
{
    internal static class GraphicPropertiesRibbonRegistrar
    {
        public static void Register(RibbonPanel panel, string assemblyPath)
        {
            if (panel == null) throw new ArgumentNullException("panel");
            if (string.IsNullOrWhiteSpace(assemblyPath)) throw new ArgumentException("Assembly path is required.", "assemblyPath");

            var splitData = new SplitButtonData(
                "ZENTANOR_GraphicProperties_Split",
                "Graphic Properties");
            // The as-cast yields null if Revit returns a different item type. That is turned into
            // an exception instead of failing later on a null split.
            var split = panel.AddItem(splitData) as SplitButton;
            if (split == null)
                throw new InvalidOperationException("Revit did not create the Graphic Properties split button.");

            // The Load button is kept so it can become the split's face button below, even though
            // Save is added after it.
            var load = split.AddPushButton(CreateCommand(
                "ZENTANOR_GraphicProperties_Load",
                "Load Graphic\nProperties",
                assemblyPath,
                typeof(LoadGraphicPropertiesCommand).FullName,
                "Load a saved graphic-properties preset onto selected or interactively picked elements.",
                "Choose a project preset, then load it immediately using the remembered Low, Medium, or High strength.",
                "ZalnetraLauncherSmall.png", "ZalnetraLauncherLarge.png"));

            split.AddPushButton(CreateCommand(
                "ZENTANOR_GraphicProperties_Save",
                "Save Graphic\nProperties",
                assemblyPath,
                typeof(SaveGraphicPropertiesCommand).FullName,
                "Save an element's complete view-specific graphic state as a named project preset.",
                "Pick one source element and name the preset. Saving the same name replaces it without another confirmation.",
                "ZalnetraLauncherSmall.png", "ZalnetraLauncherLarge.png"));

            split.CurrentButton = load;

            var strengthData = new ComboBoxData("ZENTANOR_GraphicProperties_Strength")
            {
                ToolTip = "Graphic load strength",
                LongDescription = "Low protects existing target overrides. Medium replaces matching saved overrides. High matches the complete saved source state."
            };
            var combo = panel.AddItem(strengthData) as ComboBox;
            if (combo == null)
                throw new InvalidOperationException("Revit did not create the Graphic Properties strength selector.");

            // These member names are the keys that OnStrengthChanged matches ordinally. Renaming
            // one here without changing the handler makes that choice fall through to Medium.
            combo.AddItem(new ComboBoxMemberData("GraphicStrengthLow", "Low"));
            ComboBoxMember medium = combo.AddItem(new ComboBoxMemberData(
                "GraphicStrengthMedium",
                "Medium"));
            combo.AddItem(new ComboBoxMemberData("GraphicStrengthHigh", "High"));
            combo.Current = medium;
            // The handler is attached after Medium is made current, so that initial assignment is
            // not routed to the handler.
            combo.CurrentChanged += OnStrengthChanged;
        }

        /// <summary>
        /// Maps the combo's current member name to a strength. Low and High need an exact ordinal
        /// match, and any other name, or a null combo or member, sets Medium.
        /// </summary>
        private static void OnStrengthChanged(object sender, Autodesk.Revit.UI.Events.ComboBoxCurrentChangedEventArgs args)
        {
            var combo = sender as ComboBox;
            string name = combo == null || combo.Current == null ? null : combo.Current.Name;
            if (string.Equals(name, "GraphicStrengthLow", StringComparison.Ordinal))
            {
                GraphicPropertiesSession.Strength = GraphicLoadStrength.Low;
                return;
            }

            if (string.Equals(name, "GraphicStrengthHigh", StringComparison.Ordinal))
            {
                GraphicPropertiesSession.Strength = GraphicLoadStrength.High;
                return;
            }

            GraphicPropertiesSession.Strength = GraphicLoadStrength.Medium;
        }

        private static PushButtonData CreateCommand(
            string internalName,
            string text,
            string assemblyPath,
            string className,
            string toolTip,
            string longDescription,
            string smallIcon,
            string largeIcon)
        {
            // The class name must be the full type name of a command in the assembly at
            // assemblyPath.
            var data = new PushButtonData(internalName, text, assemblyPath, className)
            {
                ToolTip = toolTip,
                LongDescription = longDescription,
                AvailabilityClassName = typeof(GraphicPropertiesAvailability).FullName,
                Image = LoadImage(assemblyPath, smallIcon),
                LargeImage = LoadImage(assemblyPath, largeIcon)
            };

            return data;
        }

        private static System.Windows.Media.Imaging.BitmapSource LoadImage(string assemblyPath, string fileName)
        {
            string directory = Path.GetDirectoryName(assemblyPath);
            string effectiveFileName = fileName;

            // In a dark theme a file with "Dark" before the extension is preferred, e.g.
            // ZalnetraLauncherSmall.png becomes ZalnetraLauncherSmallDark.png, but only if that
            // file exists.
            if (!ZalnetraUi.IsLightTheme)
            {
                string extension = Path.GetExtension(fileName);
                string darkFileName = Path.GetFileNameWithoutExtension(fileName) + "Dark" + extension;

                if (File.Exists(Path.Combine(directory, darkFileName)))
                    effectiveFileName = darkFileName;
            }

            string path = Path.Combine(directory, effectiveFileName);

            // A missing icon returns null instead of throwing, so a missing image file does not
            // stop the ribbon from registering.
            if (!File.Exists(path)) return null;

            var image = new System.Windows.Media.Imaging.BitmapImage();

            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image does not keep the file open
            // afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Freezing makes the bitmap read-only, which lets WPF use it from threads other than
            // the one that created it.
            image.Freeze();

            return image;
        }
    }
}
