// Stand-in for the maker's GALMEZA.Comm.Uart namespace (not available), which Alcotan.cs imports
// and uses nothing from: one internal marker so the namespace exists in this assembly.
namespace GALMEZA.Comm.Uart { internal static class IP5UartNamespaceMarker { } }
