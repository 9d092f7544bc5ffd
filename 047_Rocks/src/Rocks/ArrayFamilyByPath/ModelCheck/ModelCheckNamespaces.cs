// Namespaces that the tool's files name in `using` lines (ZalnetraCheckExternalAction.cs) but whose
// types no built file calls; declared here so those lines resolve.
namespace Rocks.ArrayFamilyByPath.ModelCheck.Application { }
namespace Rocks.ArrayFamilyByPath.ModelCheck.Localization { }
