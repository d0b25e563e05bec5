#region

using System.Linq;
using System.Runtime.CompilerServices;
using GALMEZA.Hardware.Protocols;
using GALMEZA.Hardware.Helpers.CommandValidators;
using GALMEZA.Hardware.Helpers.CommandValidators.AP5;
using GALMEZA.Utilities;
using Serilog;
using GALMEZA.CommonModels;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;

#endregion

namespace GALMEZA.Hardware.Helpers
{
    /// <summary>
    /// Values are implicit positions starting at 0 and are sent as command codes, so inserting,
    /// removing or reordering a member renumbers every later command and breaks agreement with the
    /// firmware. New commands belong at the end only.
    /// </summary>
    public enum CanCommands
    {
        CMD_CAN_CONFIGURE,              /* Configure the channel/slot. */
        CMD_CAN_SEND_FRAME,             /* Send a single frame of data. */
        CMD_CAN_SEND_PERIODIC_FRAME,    /* Setup outgoing slot to send a frame periodically. */
        CMD_GET_INFO,                   /* Get info of the board from the firmware. */
        CMD_CAN_SEND_BURST,             /* Send multiple frames in burst. */
        CMD_CAN_SEND_RECEIVE,           /* Send a frame, wait and receive response */
        CMD_CAN_RECEIVE_FRAME,          /* Receive a single Frame */
        CMD_CAN_RECEIVE_MULTIFRAME,     /* Receive a multiframe Frame (like ISO_TP) */

        /// <summary>
        /// Sits at position 8 like the GetAddress command of the other boards.
        /// </summary>
        CMD_GET_ADDRESS,                /* Get board 8-bit id address, Common command to all boards */

        CMD_CAN_DELETE_SLOT,            /* Delete the CAN slot */
        CMD_CAN_DELETE_ALL_SLOTS,       /* Delete all CAN slots */
        CMD_CAN_RECEIVE_ASYNC,          /* Activate a incoming rx slot to receive async frames from the bus (and store in the incoming slot) */
        CMD_CAN_READ_ASYNC_SLOT,        /* Read the async frame stored in the specified slot */

        CMD_CAN_SEND_MULTIFRAME,        /* Send a multiframe frame (like ISO_TP). Fragmentation is done at firmware level. */
        CMD_CAN_SET_MF_HEADER,          /* Prepare a slot to store fragmented multiframe tx (step 1 for fragmented multiframe) */
        CMD_CAN_MF_DATA_CHUNK,          /* Load a chunk (up to 7 bytes) to the defined TX buffer (for fragmented tx) */


        CMD_CAN_GET_STATE,              /* Get the current status (and active timestamp) of the selected CAN slot (RX/TX) */

        CMD_CAN_MFRX_GET_INFO,          /* Get the multiframe info (LastRX multiframe) stored in the indicated slot */
        CMD_CAN_MFRX_GET_CHUNK,         /* Get CAN frame content (payload) of the indicated chunk for the last RX multiframe in the indicated slot */

        CMD_CAN_SET_DFILTER,            /* Configure Default filter (optional). Set > 0 to activate (with mask=ID) */

        CMD_CAN_SET_CUSTOM_DLC,         /* Activate custom DLC values or default automated per ISO_TP. Indicate the slot, 0=default ISO_TP, !=Custom */

        CMD_CAN_SLOT_STATUS,            /* Get if the specified slot has data ready or not */
        CMD_CAN_SET_TESTMODE,           /* Configure the slot in test mode and bypass some security/comfort features for FW test */
        CMD_CAN_LOCK_MESSAGE,           /* Allows to lock or unlock the messages of the Online Monitoring (OLM) */

        CMD_CAN_WRITE_MEMORY,           /* Allows to write a message in the memory overriding manual messages */
        CMD_CAN_STOP_TESTMODE,          /* Allows to remove previously applied settings for test mode */

        CMD_CAN_SEND_RECEIVE_MF,        /* A CMD_CAN_SEND_MULTIFRAME + CMD_CAN_RECEIVE_MULTIFRAME in a single call */
        CMD_CAN_ADD_DIAGNOSTIC_IDS,     /* Add diagnostic soported IDs (response and functional ids) beside the typical req/resp 7xx/7xx+8 */
        CMD_CAN_SEND_PERIODIC_CNTER,    /* Special type of Sending Periodic Frame used to Send CAN messages with counters Alive and Check */

        CMD_CAN_SEND_CAN_FD,            /* Send a CAN-FD frame (up to 11 bytes) */
        CMD_CAN_SEND_PERIODIC_CAN_FD,   /* Setup outgoing slot to send a CAN-FD frame (up to 11 bytes) periodically */
        CMD_CAN_SEND_RECEIVE_CAN_FD     /* Send a FD-CAN frame, wait and receive response */
    };
}
