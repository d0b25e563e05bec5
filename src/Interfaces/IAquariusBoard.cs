namespace GALMEZA.Hardware.Interfaces
{
    /// <summary>
    /// Board presence check used to probe a bus address.
    /// </summary>
    public interface IAquariusBoard
    {
        /// <summary>
        /// Comprueba si hay conectada una placa que responda al address indicado
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        bool IsBoardConnected(byte address);
    }
}
