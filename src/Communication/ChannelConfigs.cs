using System.IO.Ports;

namespace SpsController.Core.Communication;

/// <summary>
/// 通道配置基类
/// </summary>
public abstract class ChannelConfig
{
    /// <summary>
    /// 通道名称（唯一标识）
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 通道类型
    /// </summary>
    public abstract ChannelType ChannelType { get; }

    /// <summary>
    /// 超时时间（毫秒）
    /// </summary>
    public int TimeoutMs { get; set; } = 500;

    /// <summary>
    /// 重试次数
    /// </summary>
    public int RetryCount { get; set; } = 3;
}

/// <summary>
/// 串口通道配置
/// </summary>
public class SerialChannelConfig : ChannelConfig
{
    /// <summary>
    /// ChannelFactory switches on the config type, not on this value.
    /// </summary>
    public override ChannelType ChannelType => ChannelType.Serial;
    
    /// <summary>
    /// 串口在当前系统中的名称 (如 "COM2"、"COM3")。
    /// Windows 可能重新分配 COM 端口号，
    /// 因此实际端口名可能与存储的值不同。
    /// 当 USB 序列号不为空时，会在打开端口前尝试通过 USB 序列号查找最新端口名。
    /// </summary>
    public string PortName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults give 9600 baud, 8 data bits, one stop bit and no parity.
    /// </summary>
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;

    /// <summary>
    /// USB设备序列号 (可选，用于精确匹配)
    /// </summary>
    public string? UsbDeviceSerialNumber { get; set; }

    /// <summary>
    /// USB VID+PID (可选，用于序列号匹配失败时的回退匹配)
    /// 格式: "1A86:55D3"
    /// </summary>
    public string? UsbVidPid { get; set; }

    /// <summary>
    /// 校验位 (默认 None)
    /// </summary>
    public Parity Parity { get; set; } = Parity.None;
}

/// <summary>
/// TCP通道配置
/// </summary>
public class TcpChannelConfig : ChannelConfig
{
    public override ChannelType ChannelType => ChannelType.Tcp;
    /// <summary>
    /// Default host and port only apply when the config does not set them.
    /// </summary>
    public string Host { get; set; } = "192.168.1.1";
    public int Port { get; set; } = 4001;
}

/// <summary>
/// SCPI LAN协议通道配置
/// </summary>
public class ScpiLanChannelConfig : ChannelConfig
{
    /// <summary>
    /// ChannelFactory has no case for this config, so Create throws NotSupportedException for it.
    /// </summary>
    public override ChannelType ChannelType => ChannelType.ScpiLan;
    public string Host { get; set; } = "192.168.1.1";
    public int Port { get; set; } = 5025;
}

/// <summary>
/// 通道工厂 - 根据配置创建对应的通道实例
/// </summary>
public static class ChannelFactory
{
    /// <summary>
    /// 根据配置创建通道
    /// </summary>
    /// <param name="config">通道配置</param>
    /// <param name="logger">日志记录器</param>
    /// <returns>通道实例</returns>
    public static IChannel Create(ChannelConfig config, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        // Matched by runtime type; a config that derives from SerialChannelConfig or
        // TcpChannelConfig gets that channel.
        return config switch
        {
            SerialChannelConfig serialConfig => new SerialChannel(serialConfig, logger),
            TcpChannelConfig tcpConfig => new TcpChannel(tcpConfig, logger),
            _ => throw new NotSupportedException($"不支持的通道类型: {config.GetType().Name}")
        };
    }
}
