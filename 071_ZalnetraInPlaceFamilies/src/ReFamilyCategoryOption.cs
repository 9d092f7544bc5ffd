/*
 * Holds a category id and name; ToString returns the name, so list controls display it.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.InPlaceFamilies
{
    internal sealed class ReFamilyCategoryOption { internal long Id; internal string Name; public override string ToString() { return Name; } }
}
