namespace SpsController.Core.Devices;

/// <summary>
/// SPS 电源一次读取的实时数据
/// </summary>
public class SpsDeviceData
{
    /// <summary>
    /// 输出电压 (V)
    /// </summary>
    public double VoltageOutput { get; set; }

    /// <summary>
    /// 输出电流 (A)
    /// </summary>
    public double CurrentOutput { get; set; }

    /// <summary>
    /// 输出功率 (W)
    /// </summary>
    public double PowerOutput { get; set; }

    public bool IsOutputOn { get; set; }
    public bool IsRemoteLocked { get; set; }
    public bool IsOcpTriggered { get; set; }
    public bool IsOvpTriggered { get; set; }
    public bool IsOtpTriggered { get; set; }

    /// <summary>
    /// 稳压 / 稳流模式
    /// </summary>
    public RegulationMode RegulationMode { get; set; }

    /// <summary>
    /// 读取时间
    /// </summary>
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// 是否有任一保护（OCP / OVP / OTP）被触发
    /// </summary>
    public bool HasProtectionTriggered => IsOcpTriggered || IsOvpTriggered || IsOtpTriggered;
}
