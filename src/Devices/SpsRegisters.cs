/*
 * Holds register addresses as ushort constants in two gap-free blocks, 0 to 12 and 82 to 89.
 */
namespace SpsController.Core.Devices;

/// <summary>
/// The first block has no gaps, so one read starting at VoltageSet with count 13 covers addresses 0
/// through 12.
/// </summary>
public static class SpsRegisters
{
    // ── Real-time readback & settings (0~12) ──
    public const ushort VoltageSet = 0;
    public const ushort CurrentSet = 1;
    public const ushort VoltageOutput = 2;
    public const ushort CurrentOutput = 3;
    public const ushort PowerOutput = 4;
    public const ushort VoltageInput = 5;
    public const ushort RemoteLock = 6;
    public const ushort AnalogStatus = 7;
    public const ushort CvCcStatus = 8;
    public const ushort OutputSwitch = 9;
    public const ushort BacklightLevel = 10;
    public const ushort Model = 11;
    public const ushort FirmwareVersion = 12;

    // ── OVP/OCP settings & fault status (82~89) ──
    public const ushort OvpValue = 82;
    /// <summary>
    /// The protection block runs from 82 to 89, so a read starting at OvpValue needs count 8.
    /// </summary>
    public const ushort OcpValue = 83;
    public const ushort OvpEnable = 84;
    public const ushort OcpEnable = 85;
    public const ushort OvpStatus = 86;
    public const ushort OcpStatus = 87;
    public const ushort OtpStatus = 88;
    public const ushort SystemStatus = 89;
}
