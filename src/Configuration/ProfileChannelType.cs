/*
 * Lists the three channel kinds a configuration profile can name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Configuration;

public enum ProfileChannelType
{
    RS485,
    LAN,
    USB
}
