// Stand-in for namespaces of the maker's libraries (not available) that the library imports and
// uses nothing from; each holds one internal marker so that the namespace exists in this assembly.
namespace GALMEZA.Utilities.VersionFactory { internal static class NamespaceMarker { } }
namespace GALMEZA.CommonModels.Stations { internal static class NamespaceMarker { } }
