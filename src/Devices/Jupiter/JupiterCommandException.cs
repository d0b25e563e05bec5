/*
 * Signals failed Jupiter commands; any handler for VenenoCommandException also catches it.
 */
using System;
using GALMEZA.Hardware.Devices.VenenoPro;

namespace GALMEZA.Hardware.Devices.Jupiter;

public class JupiterCommandException : VenenoCommandException
{
	public JupiterCommandException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
