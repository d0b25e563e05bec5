// Stand-in for the maker's GALMEZA.Comm.Interfaces namespace (not available): imported and otherwise
// unused, so it holds one internal marker so that the namespace exists in this assembly.
namespace GALMEZA.Comm.Interfaces { internal static class NamespaceMarker { } }
