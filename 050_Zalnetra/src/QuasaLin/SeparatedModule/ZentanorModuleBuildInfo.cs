/*
 * Compile-time constants that identify this module: its id, release, runtime family, a schema
 * digest, host year, command id, and the entry type given by its full name as a string.
 */
namespace Zalnetra.QuasaLin.SeparatedModule
{
  internal static class ZentanorModuleBuildInfo
  {
    public const string ModuleId = "workset-control";
    public const string Release = "0.1.4";
    public const string RuntimeFamily = "netfx";
    public const string SurfaceSchemaSha256 = "BAFBBA439A75FE0A2E42667D19AA1DD6CBD5AF43B2829580446E407AE91F7BF4";
    public const int RevitYear = 2019;
    public const string CommandId = "workset-control";
    public const string EntryType = "Zalnetra.JalveLio.WorksetControl.WorksetControlCommand";
  }
}
