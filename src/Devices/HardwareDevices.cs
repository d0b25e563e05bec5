using System;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Board bus addresses. Several boards share 0xE0, so two of those boards cannot be told apart by
/// address on the same bus.
/// </summary>
internal static class AquariusAddresses
{
    internal const int MilvusAddress = 0x00;
    internal const int SparrowhawkAddress = 0x10;
    internal const int GavilanAddress = 0x20;
    internal const int FalconAddress = 0x30;
    internal const int CernicaloAddress = 0x40;
    internal const int OwlAddress = 0xB0;
    internal const int SnowOwlAddress = 0xD0;
    internal const int BlackhawkAddress = 0xE0;
    internal const int HarrierSEAddress = 0xE0;
    internal const int HarrierSE2Address = 0xE0;
    internal const int HazardAddress = 0xE0;
    internal const int AlcotanAddress = 0xF0;
}

/// <summary>
/// Result codes for an exchange with the board.
/// </summary>
public enum AurigaError
{
    None,
    Busy,
    RXtimeout,
    RXdata,
    NACK,
    TXtimeout,
    TXdata,
    Done
}

/// <summary>
/// Values follow on from their predecessor; FwInfo is pinned to 4, which equals the implicit value,
/// so inserting a member above it would clash.
/// </summary>
public enum AurigaRev3Commands
{
    EraseTarget = 0,
    ProgramTarget,
    VerifyTarget,
    ReadTarget,
    FwInfo = 4,
    SetSDAccess,
    Reset,
    EnterDFUMode,
    GetAddress,
    ToggleRelay,
    ReadBoardConfig,
    SaveBoardConfig,
    /*
     * AuxFlags are Aux OutPuts
     */
    SetRelayLatch,      //AuxFlags = Final Aux flags states
    /// <summary>
    /// Each bit of AuxFlags selects one output; a set bit turns it on and a clear bit leaves it as
    /// it is, unlike SetRelayLatch which writes the full final state.
    /// </summary>
    SetRelayBit         //AuxFlags = 0bit1(+ON|-IGNORE):Aux1|bit2:Aux2|bit3:Aux3|bit4:Led|bit5:CAN1_MSGLED|bit6:CAN2|bit7:CAN2_MSGLED|bit8:LIN
}

/// <summary>
/// Bit flags combined with OR; NONE means no option set.
/// </summary>
[Flags]
public enum CONFIG_FLAGS : int
{
    NONE = 0,
    USE_DHCP = 0x01,
    IS_VLAN = 0x40,
    USE_NVM = 0x80
}

[Flags]
public enum CONFIG_ARP_FLAGS
{
    Default = 0,
    CustomIP = 0x01,
    CustomMAC = 0x02
}

public enum ChromaColor
{
    Red,
    Green,
    Blue,
    Amber,
    White,
    Off,
    Other
}

public enum ChromaDevices
{
    NotDefined,
    Hyperion
}

/// <summary>
/// Byte opcodes sent to the device; values are not contiguous, so each must match the firmware
/// exactly.
/// </summary>
public enum Commands : byte
{
    ReadAddress = 0x10,
    SaveConfig = 0x22,
    WriteConfig = 0x25,
    ReadConfig = 0x26,
    LoadConfig = 0x28,
    Reset = 0x30,
    EnableColor = 0x35,
    EnableColumn = 0x37,
    ReadSensors = 0X39
}
public enum ConnectionMode
{
    ByAddress,
    BySerialNumber
}

public enum E2ULFixtureCmds
{
    LedsOn = 0x01,
    LedsOff,
    FirmwareInfo,
    SetLedPattern,
    /// <summary>
    /// Pinned to 8 so the value matches GetAddress on the other USB boards.
    /// </summary>
    GetAddress = 8
}

public enum HarrierSE2PwmChannel : byte
{
    Channel0,
    Channel1,
    Channel2,
}

public enum HarrierSERelay : byte
{
    CAN0,
    CAN1,
    GMLAN,
    LIN,
    Aux1,
    Aux2,
    Aux3,
    Aux4,
    Aux5,
    Aux6,
    Aux7,
    Aux8
}

/// <summary>
/// Enumeracion del estado de los LINs
/// </summary>
[Flags]
public enum HeliosLinChannel
{
    Lin0 = 0x01,
    Lin1 = 0x02,
    Lin2 = 0x04,
    Lin3 = 0x08,
    All = 0x0F
}

[Flags]
public enum HeliosLinChannelError
{
    None = 0x00,
    TimeoutRX = 0x01,
    TimeoutTX = 0x02,
    /// <summary>
    /// Equals TimeoutRX | TimeoutTX, so a flag test for either timeout also matches it.
    /// </summary>
    NullErr = 0x03,
}

public static class HyperionConstants
{
    /// <summary>
    /// Fixed device memory offsets; changing them addresses different device registers.
    /// </summary>
    public const uint ScaleMemoryAddress = 0xFD6;
    public const uint ExposureMemoryAddress = 0xFD2;
    public const uint ColumnsMemoryAddress = 0xFD0;
    public const uint RowEnableMemoryAddress = 0xFCE;
    public const uint MaxRows = 32;
    public const uint MaxCols = 32;
}

/// <summary>
/// Finished is a low state value while the error codes are separate high bits, so errors can be
/// tested with a mask.
/// </summary>
public enum JobResult
{
    InProgress = 0x0000,
    Finished = 0x0001,
    HandleError = 0x1000,
    NonExistant = 0x2000,
    DataError = 0x4000,
    Timeout = 0x8000
}

/// <summary>
/// Lista de los comandos de la pseudo API del iPower
/// </summary>
public enum LeviathanCMD
{
    GET_LINE_VOLTAGE = 0x00,
    GET_FREQUENCY,
    GET_OUTLET_CURRENT,
    /// <summary>
    /// Explicit values leave gaps in the numbering, so members after each pinned value count up
    /// from it and must not be reordered.
    /// </summary>
    GET_VERSION = 0x04,
    GET_START_BUTTON,
    RESET_DEVICE,
    GET_STOP_BUTTON,
    GET_USB_ADDRESS,
    GET_OUTLET_STATE,
    SET_OUTLET_STATE,
    GET_OUTLET_CURRENT_LIMIT,
    SET_OUTLET_CURRENT_LIMIT,
    OVERCURRENT,
    SET_CALIBRATION,
    PROGRAM_FLASH = 0x10,
    ERASE_FLASH = 0x12,
    SET_OFFSET = 0x20,
    SET_DATE_TIME,
    GET_DATE_TIME,
    GET_TEMPERATURE,
    ENABLE_EVENTS = 0x25,
    DISABLE_EVENTS,
    GET_ALL_CURRENT,
    GET_ALL_POWER,
    GET_ALL_MEASUREMENT,
    // Not part of the user API
    STOP_ALL_CONNECTIONS = 0xF0,
    SET_CLIENT_PARAMETERS = 0xFB,
    /// <summary>
    /// Implicitly 0xFC, one after SET_CLIENT_PARAMETERS.
    /// </summary>
    CLIENT_STOP
}

/// <summary>
/// Eventos disponibles del Iluminador de Soldadura
/// </summary>
public enum LeviathanEvent
{
    EventNone,
    EventOvercurrent,
    EventCurrentBackToNormal,
    EventStopInput,
    EventStartInput,
    EventUserOutletChange
}

public enum MantisCommands
{
    EraseTarget = 0,
    ProgramTarget,
    VerifyTarget,
    ReadTarget,
    FwInfo = 4,
    SetSDAccess,
    Reset,
    EnterDFUMode,
    GetAddress,
    SetRelaysState, // Set Relays Flag States
    ReadBoardConfig,
    SaveBoardConfig,
    SetResetOutput,
    SetSpareOutput,
    SetOutputState,
    ReadInput,
}

public enum MetSwitch
{
    Up,
    Down
}

public enum Motor
{
    Speedo,
    Tacho,
    Fuel,
    Temp,
    Battery,
    Oil,
    NotDefined = 99
}

public enum NET_INTERFACE
{
    Ethernet_0,         //Acceso a la red, Ethernet normal
    VLAN                //Acceso a la red, VLAN
}

public enum OwlType
{
    Owl,
    GrayOwl,
    BorealOwl
}

public enum RGBColorMode
{
    RGB,
    Random,
    Flash,
    FadeInOut, 
    FadeIn,
    FadeOut
}

public enum RigelLcdRotation
{
    DefaultLandscape,
    InvertedLandscape,
    Portrait,
    InvertedPortrait,
    LandscapeMirrored,
    LandscapeMirroredInverted,
    PortraitMirrored,
    PortraitMirroredInverted
}

/// <summary>
/// Enum con los posibles valores de retorno del byte de estado de una recepción UART
/// </summary>
public enum RxStatus
{
    /*
     * GALMEZA PORT comm status byte defines.
     * Exactly same values as in uart_status.h on HW
     */

    OK = 0x38,      //OK
    ACK = 0x02,     //ACKNOWLEDGE: Success
    NACK = 0xC6     //NOT ACKNOWLEDGE: FAIL
}

/// <summary>
/// Numeric codes match the device stack error numbers, grouped by hundreds per area; values must
/// not be renumbered.
/// </summary>
public enum STACK_ERROR
{
    /**
   * @defgroup nos_errors Reason codes
   * @ingroup nos_core
   * @{
   */

    /**
     * @brief No error
     **/

    ERROR_NONE = (0),

    /**
     * @brief General failure
     **/

    ERROR_FAILURE = (1),

    /**
     * @brief Invalid parameter
     **/

    ERROR_INVALID_PARAMETER_ = (2),

    /**
     * @brief Parameter out of range
     **/

    ERROR_PARAMETER_OUT_OF_RANGE = (3),

    /**
     * @brief Bad checksum
     **/

    ERROR_BAD_CRC = (4),

    /**
     * @brief Bad block number
     **/

    ERROR_BAD_BLOCK = (5),

    /**
     * @brief Invalid recipient
     **/

    ERROR_INVALID_RECIPIENT = (6),

    /**
     * @brief Invalid interface
     **/

    ERROR_INVALID_INTERFACE = (7),

    /**
     * @brief Invalid endpoint
     **/

    ERROR_INVALID_ENDPOINT = (8),

    /**
     * @brief Invalid alternate setting
     **/

    ERROR_INVALID_ALT_SETTING = (9),

    /**
     * @brief Unsupported request
     **/

    ERROR_UNSUPPORTED_REQUEST = (10),

    /**
     * @brief Unsupported configuration
     **/

    ERROR_UNSUPPORTED_CONFIGURATION = (11),

    /**
     * @brief Unsupported feature
     **/

    ERROR_UNSUPPORTED_FEATURE = (12),

    /**
     * @brief Transmitter is busy
     **/

    ERROR_ENDPOINT_BUSY = (13),

    /**
     * @brief USB reset
     **/

    ERROR_USB_RESET = (14),

    /**
     * @brief Operation aborted
     **/

    ERROR_ABORTED = (15),

    /**
     * @brief Out of memory
     **/

    ERROR_OUT_OF_MEMORY = (100),

    /**
     * @brief Out of resources
     **/

    ERROR_OUT_OF_RESOURCES = (101),

    /**
     * @brief Invalid request
     **/

    ERROR_INVALID_REQUEST = (102),

    /**
     * @brief Feature not implemented
     **/

    ERROR_NOT_IMPLEMENTED = (103),

    /**
     * @brief Version not supported
     **/

    ERROR_VERSION_NOT_SUPPORTED = (104),

    /**
     * @brief Invalid syntax
     **/

    ERROR_INVALID_SYNTAX = (105),

    /**
     * @brief Authentication failed
     **/

    ERROR_AUTHENTICATION_FAILED = (106),

    /**
     * @brief Unexpected response
     **/

    ERROR_UNEXPECTED_RESPONSE = (107),

    /**
     * @brief Invalid response
     **/

    ERROR_INVALID_RESPONSE = (108),

    /**
     * @brief Unexpected value
     **/

    ERROR_UNEXPECTED_VALUE = (109),

    /**
     * @brief Opening failed
     **/

    ERROR_OPEN_FAILED_ = (200),

    /**
     * @brief Connection failed
     **/

    ERROR_CONNECTION_FAILED = (201),

    /**
     * @brief Connection refused
     **/

    ERROR_CONNECTION_REFUSED_ = (202),

    /**
     * @brief Connection closing
     **/

    ERROR_CONNECTION_CLOSING = (203),

    /**
     * @brief Connection reset
     **/

    ERROR_CONNECTION_RESET = (204),

    /**
     * @brief Not connected
     **/

    ERROR_NOT_CONNECTED_ = (205),

    /**
     * @brief Already closed
     **/

    ERROR_ALREADY_CLOSED = (206),

    /**
     * @brief Already connected
     **/

    ERROR_ALREADY_CONNECTED = (207),

    /**
     * @brief Invalid socket
     **/

    ERROR_INVALID_SOCKET = (208),

    /**
     * @brief Protocol unreachable
     **/

    ERROR_PROTOCOL_UNREACHABLE_ = (209),

    /**
     * @brief Port unreachable
     **/

    ERROR_PORT_UNREACHABLE_ = (210),

    /**
     * @brief Invalid frame
     **/

    ERROR_INVALID_FRAME = (211),

    /**
     * @brief Invalid header
     **/

    ERROR_INVALID_HEADER = (212),

    /**
     * @brief Wrong checksum
     **/

    ERROR_WRONG_CHECKSUM = (213),

    /**
     * @brief Wrong identifier
     **/

    ERROR_WRONG_IDENTIFIER = (214),

    /**
     * @brief Wrong client identifier
     **/

    ERROR_WRONG_CLIENT_ID = (215),

    /**
     * @brief Wrong server identifier
     **/

    ERROR_WRONG_SERVER_ID = (216),

    /**
     * @brief Wrong cookie
     **/

    ERROR_WRONG_COOKIE = (217),

    /**
     * @brief No response
     **/

    ERROR_NO_RESPONSE = (218),

    /**
     * @brief Receive queue full
     **/

    ERROR_RECEIVE_QUEUE_FULL = (219),

    /**
     * @brief Timeout
     **/

    ERROR_TIMEOUT_ = (220),

    /**
     * @brief Operation would block
     **/

    ERROR_WOULD_BLOCK = (221),

    /**
     * @brief Invalid name
     **/

    ERROR_INVALID_NAME_ = (222),

    /**
     * @brief Invalid option
     **/

    ERROR_INVALID_OPTION = (223),

    /**
     * @brief Unexpected state
     **/

    ERROR_UNEXPECTED_STATE = (224),

    /**
     * @brief Invalid command
     **/

    ERROR_INVALID_COMMAND = (225),

    /**
     * @brief Invalid protocol
     **/

    ERROR_INVALID_PROTOCOL = (226),

    /**
     * @brief Invalid status
     **/

    ERROR_INVALID_STATUS = (227),

    /**
     * @brief Invalid address
     **/

    ERROR_INVALID_ADDRESS_ = (228),

    /**
     * @brief Invalid message
     **/

    ERROR_INVALID_MESSAGE_ = (229),

    /**
     * @brief Invalid key
     **/

    ERROR_INVALID_KEY = (230),

    /**
     * @brief Invalid key length
     **/

    ERROR_INVALID_KEY_LENGTH = (231),

    /**
     * @brief Invalid epoch number
     **/

    ERROR_INVALID_EPOCH = (232),

    /**
     * @brief Invalid sequence number
     **/

    ERROR_INVALID_SEQUENCE_NUMBER = (233),

    /**
     * @brief Invalid character
     **/

    ERROR_INVALID_CHARACTER = (234),

    /**
     * @brief Invalid length
     **/

    ERROR_INVALID_LENGTH = (235),

    /**
     * @brief Invalid padding
     **/

    ERROR_INVALID_PADDING = (236),

    /**
     * @brief Invalid message authentication code
     **/

    ERROR_INVALID_MAC = (237),

    /**
     * @brief Invalid authentication tag
     **/

    ERROR_INVALID_TAG = (238),

    /**
     * @brief Invalid type
     **/

    ERROR_INVALID_TYPE = (239),

    /**
     * @brief Invalid value
     **/

    ERROR_INVALID_VALUE = (240),

    /**
     * @brief Invalid class
     **/

    ERROR_INVALID_CLASS_ = (241),

    /**
     * @brief Invalid version number
     **/

    ERROR_INVALID_VERSION = (242),

    /**
     * @brief Invalid PIN code
     **/

    ERROR_INVALID_PIN_CODE = (243),

    /**
     * @brief Wrong length
     **/

    ERROR_WRONG_LENGTH = (244),

    /**
     * @brief Wrong type
     **/

    ERROR_WRONG_TYPE = (245),

    /**
     * @brief Wrong encoding
     **/

    ERROR_WRONG_ENCODING = (246),

    /**
     * @brief Wrong value
     **/

    ERROR_WRONG_VALUE = (247),

    /**
     * @brief Inconsistent value
     **/

    ERROR_INCONSISTENT_VALUE = (248),

    /**
     * @brief Unsupported type
     **/

    ERROR_UNSUPPORTED_TYPE_ = (249),

    /**
     * @brief Unsupported cipher suite
     **/

    ERROR_UNSUPPORTED_CIPHER_SUITE = (250),

    /**
     * @brief Unsupported cipher mode
     **/

    ERROR_UNSUPPORTED_CIPHER_MODE = (251),

    /**
     * @brief Unsupported cipher algorithm
     **/

    ERROR_UNSUPPORTED_CIPHER_ALGO = (252),

    /**
     * @brief Unsupported hash algorithm
     **/

    ERROR_UNSUPPORTED_HASH_ALGO = (253),

    /**
     * @brief Unsupported key exchange method
     **/

    ERROR_UNSUPPORTED_KEY_EXCH_METHOD = (254),

    /**
     * @brief Unsupported signature algorithm
     **/

    ERROR_UNSUPPORTED_SIGNATURE_ALGO = (255),

    /**
     * @brief Unsupported elliptic curve
     **/

    ERROR_UNSUPPORTED_ELLIPTIC_CURVE = (256),

    /**
     * @brief Invalid signature algorithm
     **/

    ERROR_INVALID_SIGNATURE_ALGO = (257),

    /**
     * @brief Certificate required
     **/

    ERROR_CERTIFICATE_REQUIRED = (258),

    /**
     * @brief Message too long
     **/

    ERROR_MESSAGE_TOO_LONG = (259),

    /**
     * @brief Out of range
     **/

    ERROR_OUT_OF_RANGE = (260),

    /**
     * @brief Message discarded
     **/

    ERROR_MESSAGE_DISCARDED = (261),

    /**
     * @brief Invalid packet
     **/

    ERROR_INVALID_PACKET = (262),

    /**
     * @brief Buffer empty
     **/

    ERROR_BUFFER_EMPTY = (263),

    /**
     * @brief Buffer overflow
     **/

    ERROR_BUFFER_OVERFLOW_ = (264),

    /**
     * @brief Buffer underflow
     **/

    ERROR_BUFFER_UNDERFLOW = (265),

    /**
     * @brief Invalid resource
     **/

    ERROR_INVALID_RESOURCE = (266),

    /**
     * @brief Invalid path
     **/

    ERROR_INVALID_PATH = (267),

    /**
     * @brief Resource not found
     **/

    ERROR_NOT_FOUND_ = (268),

    /**
     * @brief Access denied
     **/

    ERROR_ACCESS_DENIED_ = (269),

    /**
     * @brief Resource not writable
     **/

    ERROR_NOT_WRITABLE = (270),

    /**
     * @brief Authentication required
     **/

    ERROR_AUTH_REQUIRED = (271),

    /**
     * @brief Transmitter is busy
     **/

    ERROR_TRANSMITTER_BUSY = (272),

    /**
     * @brief Process not running
     **/

    ERROR_NO_RUNNING = (273),

    /**
     * @brief Invalid file
     **/

    ERROR_INVALID_FILE = (300),

    /**
     * @brief File not found
     **/

    ERROR_FILE_NOT_FOUND_ = (301),

    /**
     * @brief File opening failed
     **/

    ERROR_FILE_OPENING_FAILED = (302),

    /**
     * @brief File reading failed
     **/

    ERROR_FILE_READING_FAILED = (303),

    /**
     * @brief End-of-file reached
     **/

    ERROR_END_OF_FILE = (304),

    /**
     * @brief Unexpected end-of-file reached
     **/

    ERROR_UNEXPECTED_END_OF_FILE = (305),

    /**
     * @brief Unknown file format
     **/

    ERROR_UNKNOWN_FILE_FORMAT = (306),

    /**
     * @brief Invalid directory
     **/

    ERROR_INVALID_DIRECTORY = (307),

    /**
     * @brief Directory not found
     **/

    ERROR_DIRECTORY_NOT_FOUND = (308),

    /**
     * @brief File system not supported
     **/

    ERROR_FILE_SYSTEM_NOT_SUPPORTED = (400),

    /**
     * @brief Unknown file system
     **/

    ERROR_UNKNOWN_FILE_SYSTEM = (401),

    /**
     * @brief Invalid file system
     **/

    ERROR_INVALID_FILE_SYSTEM = (402),

    /**
     * @brief Invalid Boot Sector signature
     **/

    ERROR_INVALID_BOOT_SECTOR_SIGNATURE = (403),

    /**
     * @brief Invalid sector size
     **/

    ERROR_INVALID_SECTOR_SIZE = (404),

    /**
     * @brief Invalid cluster size
     **/

    ERROR_INVALID_CLUSTER_SIZE = (405),

    /**
     * @brief Invalid file record size
     **/

    ERROR_INVALID_FILE_RECORD_SIZE = (406),

    /**
     * @brief Invalid index buffer size
     **/

    ERROR_INVALID_INDEX_BUFFER_SIZE = (407),

    /**
     * @brief Invalid Volume Descriptor signature
     **/

    ERROR_INVALID_VOLUME_DESCRIPTOR_SIGNATURE = (408),

    /**
     * @brief Invalid Volume Descriptor
     **/

    ERROR_INVALID_VOLUME_DESCRIPTOR = (409),

    /**
     * @brief Invalid file record
     **/

    ERROR_INVALID_FILE_RECORD = (410),

    /**
     * @brief Invalid index buffer
     **/

    ERROR_INVALID_INDEX_BUFFER = (411),

    /**
     * @brief Invalid data runs
     **/

    ERROR_INVALID_DATA_RUNS = (412),

    /**
     * @brief Wrong tag identifier
     **/

    ERROR_WRONG_TAG_IDENTIFIER = (413),

    /**
     * @brief Wrong tag checksum
     **/

    ERROR_WRONG_TAG_CHECKSUM = (414),

    /**
     * @brief Wrong magic number
     **/

    ERROR_WRONG_MAGIC_NUMBER = (415),

    /**
     * @brief Wrong sequence number
     **/

    ERROR_WRONG_SEQUENCE_NUMBER = (416),

    /**
     * @brief Descriptor not found
     **/

    ERROR_DESCRIPTOR_NOT_FOUND = (417),

    /**
     * @brief Attribute not found
     **/

    ERROR_ATTRIBUTE_NOT_FOUND = (418),

    /**
     * @brief Resident attribute
     **/

    ERROR_RESIDENT_ATTRIBUTE = (419),

    /**
     * @brief Non-resident attribute
     **/

    ERROR_NOT_RESIDENT_ATTRIBUTE = (420),

    /**
     * @brief Invalid Super Block
     **/

    ERROR_INVALID_SUPER_BLOCK = (421),

    /**
     * @brief Invalid Super Block signature
     **/

    ERROR_INVALID_SUPER_BLOCK_SIGNATURE = (422),

    /**
     * @brief Invalid block size
     **/

    ERROR_INVALID_BLOCK_SIZE = (423),

    /**
     * @brief Unsupported revision level
     **/

    ERROR_UNSUPPORTED_REVISION_LEVEL = (424),

    /**
     * @brief Invalid inode size
     **/

    ERROR_INVALID_INODE_SIZE = (425),

    /**
     * @brief Inode not found
     **/

    ERROR_INODE_NOT_FOUND = (426),

    /**
     * @brief Unexpected message
     **/

    ERROR_UNEXPECTED_MESSAGE = (500),

    /**
     * @brief URL too long
     **/

    ERROR_URL_TOO_LONG = (501),

    /**
     * @brief Query string too long
     **/

    ERROR_QUERY_STRING_TOO_LONG = (502),

    /**
     * @brief No address associated with hostname
     **/

    ERROR_NO_ADDRESS = (503),

    /**
     * @brief No local address to bind to
     **/

    ERROR_NO_BINDING = (504),

    /**
     * @brief Host not on local link
     **/

    ERROR_NOT_ON_LINK = (505),

    /**
     * @brief Cannot join multicast group
     **/

    ERROR_USE_MULTICAST = (506),

    /**
     * @brief Negative acknowledgement
     **/

    ERROR_NAK_RECEIVED = (507),

    /**
     * @brief Exception received
     **/

    ERROR_EXCEPTION_RECEIVED = (508),

    /**
     * @brief No carrier signal
     **/

    ERROR_NO_CARRIER = (509),

    /**
     * @brief Invalid level
     **/

    ERROR_INVALID_LEVEL_ = (510),

    /**
     * @brief Unexpected logic state
     **/

    ERROR_WRONG_STATE = (511),

    /**
     * @brief Unexpected end-of-stream
     **/

    ERROR_END_OF_STREAM = (512),

    /**
     * @brief Link is down
     **/

    ERROR_LINK_DOWN = (513),

    /**
     * @brief Invalid option length
     **/

    ERROR_INVALID_OPTION_LENGTH = (514),

    /**
     * @brief Operation in progress
     **/

    ERROR_IN_PROGRESS = (515),

    /**
     * @brief No acknowledgement number
     **/

    ERROR_NO_ACK = (516),

    /**
     * @brief Invalid metadata
     **/

    ERROR_INVALID_METADATA = (517),

    /**
     * @brief Interface not configured
     **/

    ERROR_NOT_CONFIGURED = (518),

    /**
     * @brief Name resolution failed
     **/

    ERROR_NAME_RESOLUTION_FAILED = (519),

    /**
     * @brief No route to host
     **/

    ERROR_NO_ROUTE = (520),

    /**
     * @brief Write error
     **/

    ERROR_WRITE_FAILED = (521),

    /**
     * @brief Read error
     **/

    ERROR_READ_FAILED = (522),

    /**
     * @brief Upload error
     **/

    ERROR_UPLOAD_FAILED = (523),

    /**
     * @brief Invalid signature
     **/

    ERROR_INVALID_SIGNATURE = (524),

    /**
     * @brief Bad record message authentication code
     **/

    ERROR_BAD_RECORD_MAC = (525),

    /**
     * @brief Record overflow
     **/

    ERROR_RECORD_OVERFLOW = (526),

    /**
     * @brief Handshake failed
     **/

    ERROR_HANDSHAKE_FAILED = (527),

    /**
     * @brief No certificate
     **/

    ERROR_NO_CERTIFICATE = (528),

    /**
     * @brief Bad certificate
     **/

    ERROR_BAD_CERTIFICATE = (529),

    /**
     * @brief Unsupported certificate
     **/

    ERROR_UNSUPPORTED_CERTIFICATE = (530),

    /**
     * @brief Certificate expired
     **/

    ERROR_CERTIFICATE_EXPIRED = (531),

    /**
     * @brief Certificate not recognized
     **/

    ERROR_UNKNOWN_CA = (532),

    /**
     * @brief Decoding failed
     **/

    ERROR_DECODING_FAILED = (533),

    /**
     * @brief Decryption failed
     **/

    ERROR_DECRYPTION_FAILED_ = (534),

    /**
     * @brief Illegal parameter
     **/

    ERROR_ILLEGAL_PARAMETER = (535),

    /**
     * @brief An unsupported extension was sent
     **/

    ERROR_UNSUPPORTED_EXTENSION = (536),

    /**
     * @brief Invalid fallback indication
     **/

    ERROR_INAPPROPRIATE_FALLBACK = (537),

    /**
     * @brief The server requires that the client must support the ALPN extension
     **/

    ERROR_NO_APPLICATION_PROTOCOL = (538),

    /**
     * @brief More data required
     **/

    ERROR_MORE_DATA_REQUIRED = (539),

    /**
     * @brief TLS is not supported
     **/

    ERROR_TLS_NOT_SUPPORTED = (540),

    /**
     * @brief Pseudo-random number generator not ready
     **/

    ERROR_PRNG_NOT_READY = (541),

    /**
     * @brief SNTP service shutting down
     **/

    ERROR_SERVICE_CLOSING = (542),

    /**
     * @brief Invalid SNTP timestamp
     **/

    ERROR_INVALID_TIMESTAMP = (543),

    /**
     * @brief No DNS server configured
     **/

    ERROR_NO_DNS_SERVER = (544),

    /**
     * @brief Object not found
     **/

    ERROR_OBJECT_NOT_FOUND_ = (545),

    /**
     * @brief Instance not found
     **/

    ERROR_INSTANCE_NOT_FOUND = (546),

    /**
     * @brief Address not found
     **/

    ERROR_ADDRESS_NOT_FOUND = (547),

    /**
     * @brief Unknown identity
     **/

    ERROR_UNKNOWN_IDENTITY = (548),

    /**
     * @brief Unknown engine ID
     **/

    ERROR_UNKNOWN_ENGINE_ID = (549),

    /**
     * @brief Unknown user name
     **/

    ERROR_UNKNOWN_USER_NAME = (550),

    /**
     * @brief Unknown context
     **/

    ERROR_UNKNOWN_CONTEXT = (551),

    /**
     * @brief Context not available
     **/

    ERROR_UNAVAILABLE_CONTEXT = (552),

    /**
     * @brief Unsupported security level
     **/

    ERROR_UNSUPPORTED_SECURITY_LEVEL = (553),

    /**
     * @brief Request outside of the time window
     **/

    ERROR_NOT_IN_TIME_WINDOW = (554),

    /**
     * @brief Authorization failed
     **/

    ERROR_AUTHORIZATION_FAILED = (555),

    /**
     * @brief Invalid function code
     **/

    ERROR_INVALID_FUNCTION_CODE = (556),

    /**
     * @brief Device busy
     **/

    ERROR_DEVICE_BUSY = (557),

    /**
     * @brief Request rejected
     **/

    ERROR_REQUEST_REJECTED = (558),

    /**
     * @brief No match
     **/

    ERROR_NO_MATCH_ = (559),

    /**
     * @brief Partial match
     **/

    ERROR_PARTIAL_MATCH = (560)
}

/// <summary>
/// Bit flags so several link problems can be reported at once.
/// </summary>
[Flags]
public enum STATUS_ERROR
{
    NONE = 0x00,
    CONNECTION_TIMEOUT = 0x01,
    NOT_CONNECTED = 0x02,
    PUT_NOT_READY = 0x04,
    DATA_TIMEOUT = 0x08,
    SOCKET_ERROR = 0x10,
    DISCONNECTED = 0x20,
    LINK_DOWN = 0x40
}

/// <summary>
/// Posiciones del escáner (Mediciones automáticas)
/// </summary>
public enum ScannerLocation
{
    /// <summary>
    /// Sin posion definida
    /// </summary>
    Unknown,
    /// <summary>
    /// Posición Afuera del Luxómetro
    /// </summary>
    Internal,
    /// <summary>
    /// Posición Adentro del Luxómetro
    /// </summary>
    External
}

public enum ScarabError
{
    None = 0,
    ProtectionActivated,
    CannotPerformFlipback,
    StepsOutOfRange
}

public enum TurretColor
{
    Red = 0x1,
    Yellow = 0x02,
    Green = 0x04,
    /// <summary>
    /// Equals Red | Yellow | Green.
    /// </summary>
    All = 0x7
}

public enum TurretMode
{
    On = 0,
    Off,
    Flashing
}

/// <summary>
/// USB HID product IDs. Auriga and Mantis share 0x54, so the PID alone does not separate them.
/// </summary>
public static class UsbHidPIDs
{
    public const int E2ULFixturePID = 0x42;
    public const int DarkWizardPID = 0x43;
    public const int HeliosPID = 0x46;
    public const int AurigaPID = 0x54;
    public const int MantisPID = 0x54;
    public const int AmpiPID = 0xAA;
    public const int UiraryPID = 0xAB;
    public const int CurarePID = 0xAC;
}

public enum VenenoDeviceType
{
    Outputs,
    Inputs,
    Other
}

/// <summary>
/// Estado del lamp (Off, On, Pwm, PwmAndBlink)
/// </summary>
public enum VisionLampLedMode
{
    /// <summary>
    /// Led Off
    /// </summary>
    Off = 0,
    /// <summary>
    /// Led On
    /// </summary>
    On,
    /// <summary>
    /// Led Pwm
    /// </summary>
    Pwm,
    /// <summary>
    /// Led Pwm Off and On
    /// </summary>
    PwmAndBlink
}
