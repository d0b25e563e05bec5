// The CAN command validators' namespaces, which CanCommands.cs imports; nothing in them is used.
namespace GALMEZA.Hardware.Helpers.CommandValidators.AP5 { }
