/*
 * Combines device state handling, IO commands and light control into one controller contract, and
 * adds connect and disconnect events plus client, server and input-event setup.
 */
using System;
using GALMEZA.Hardware.Models.V32;

namespace GALMEZA.Hardware.Interfaces
{
    public interface IStateMachineController : IStateMachineDevice, IVenenoIOCmds, IVenenoLightControl
    {
        event Action<string, int> OnConnected;
        event Action<string, int> OnDisconnected;

        void SetClientProperties(string ip, int port);

        void SetServerProperties(int pcPort, string pcIP = null);

        void SetInputEvents(bool enabled);
    }
}
