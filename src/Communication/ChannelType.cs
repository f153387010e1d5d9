/*
 * Lists three communication channel kinds: serial, TCP and SCPI over LAN.
 */
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Communication;

public enum ChannelType
{
    Serial,
    Tcp,
    ScpiLan
}
