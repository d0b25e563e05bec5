// Stand-in for the maker's GALMEZA.Driver.Interface namespace (not available), which HarrierSE.cs
// and HarrierSE2.cs import and use nothing from: one internal marker so the namespace exists here.
namespace GALMEZA.Driver.Interface { internal static class DriverInterfaceNamespaceMarker { } }
