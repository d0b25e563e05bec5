/*
 * Exception type that carries a message together with the exception that caused it.
 */
using System;

namespace GALMEZA.Hardware.Devices.VenenoPro
{
    public class VenenoCommandException : Exception
    {
        public VenenoCommandException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
