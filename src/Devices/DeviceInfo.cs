namespace SpsController.Core.Devices;

/// <summary>
/// 设备信息（标识、显示名称、所在通道与从站地址）
/// </summary>
public class DeviceInfo
{
    /// <summary>
    /// 设备唯一标识
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 显示名称
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// 所在通道名称
    /// </summary>
    public string ChannelName { get; set; } = string.Empty;

    /// <summary>
    /// Modbus 从站地址
    /// </summary>
    public byte SlaveAddress { get; set; }
}
