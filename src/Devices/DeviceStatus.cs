/*
 * Defines four device status values and two regulation modes: constant voltage and constant
 * current.
 */
using System.Diagnostics.CodeAnalysis;
using SpsController.Core.Communication;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Devices;

public enum DeviceStatus
{
    Offline,
    Online,
    Error,
    Protection
}

public enum RegulationMode
{
    ConstantVoltage,
    ConstantCurrent
}
