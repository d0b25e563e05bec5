/*
 * An exception that carries the payload sent and the response received, as strings, next to its
 * message.
 */
namespace GALMEZA.Hardware.Devices;

public class SpectrumOperationException : Exception
{
  public string Payload { get; }
  public string Response { get; }

  public SpectrumOperationException(string message, string payload, string response) : base(message)
  {
    Payload = payload;
    Response = response;
  }
}
