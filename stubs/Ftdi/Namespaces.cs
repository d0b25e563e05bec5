// Stand-in for namespaces that the FTDI device files import and use nothing from (the maker's
// GALMEZA.CommonModels.Tools.Entities, and a GALMEZA.Hardware.Configuration.Sensors that nobody
// serves); each holds one internal marker so that the namespace exists in this assembly.
namespace GALMEZA.CommonModels.Tools.Entities { internal static class FtdiNamespaceMarker { } }
namespace GALMEZA.Hardware.Configuration.Sensors { internal static class FtdiNamespaceMarker { } }
