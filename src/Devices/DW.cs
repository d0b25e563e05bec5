/*
 * Command codes for the DarkWizard board. Each request built in DarkWizard starts with one of
 * these as its first byte, and the reply must echo that byte back or the call throws.
 */
namespace GALMEZA.Hardware.Devices;

/// <summary>
/// DarkWizard Commands &amp; Other Definitions
/// </summary>
public class DW
{
    // Communication Commands
    public const int CMD_INVALID = 0x00;
    /// <summary>
    /// These values are stored straight into byte arrays, so each must stay between 0 and 255.
    /// </summary>
    public const int CMD_SET_SERVER_CONFIG = 0x01;
    public const int CMD_SEND_RECEIVE = 0x02;
    public const int CMD_GET_INFO = 0x03;
    public const int CMD_SET_NET_CONFIG = 0x04;
    public const int CMD_GET_NET_CONFIG = 0x05;
    public const int CMD_PING = 0x06;
    public const int CMD_DISCONNECT = 0x07;
    public const int CMD_READ_ADDRS = 0x08;
    public const int CMD_GET_OPERATION_STATUS = 0x09;
    public const int CMD_GET_BOARD_STATUS = 0x0A;
    public const int CMD_ARP_RESOLVE = 0x0B;
    public const int CMD_CONN_CLEAN = 0x0C;
    public const int CMD_GET_SERVER_PAYLOAD = 0x0D;
    public const int CMD_NET_RESET = 0x0E;

    public const bool DW_LINK_UP = true;
    public const bool DW_LINK_DOWN = false;
}
