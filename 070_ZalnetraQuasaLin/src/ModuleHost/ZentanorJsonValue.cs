/*
 * Holds one parsed JSON node; the strict reader sets just one of its four fields per node.
 */
using System.Collections.Generic;

namespace Zalnetra.QuasaLin.ModuleHost
{
    internal sealed class ZentanorJsonValue
    {
        public string StringValue;
        public long? IntegerValue;
        public Dictionary<string,ZentanorJsonValue> ObjectValue;
        public List<ZentanorJsonValue> ArrayValue;
    }
}
