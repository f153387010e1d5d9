/*
 * Lists four channel entry kinds used in configuration, each pairing a bus with a transport.
 */
using System.Text.Json.Serialization;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Configuration;

public enum ChannelEntryType
{
    RS485_Serial,
    RS485_TcpServer,
    LAN_SCPI,
    USB_SCPI
}
