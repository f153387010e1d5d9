using System.Management;
using System.Text.RegularExpressions;

namespace SpsController.Core.Communication;

/// <summary>
/// Port enumeration via WMI with a 10-second shared cache; every lookup in this class goes through
/// that cache.
/// </summary>
public static class UsbSerialPortHelper
{
    private static readonly object _queryLock = new();

    // 缓存查询结果（避免重复冻结）
    private static List<UsbSerialPortInfo>? _cachedPorts;
    private static DateTime _cacheTime;
    /// <summary>
    /// Cache lifetime in milliseconds, so a newly plugged device can take up to 10 s to appear
    /// unless InvalidateCache is called.
    /// </summary>
    private const int CacheTtlMs = 10000;

    /// <summary>
    /// 缓存是否就绪（已有查询结果且未过期）。
    /// </summary>
    public static bool IsCacheReady =>
        _cachedPorts is not null && (DateTime.UtcNow - _cacheTime).TotalMilliseconds < CacheTtlMs;

    /// <summary>
    /// 使缓存失效，下次查询将重新从 WMI 获取。
    /// </summary>
    public static void InvalidateCache()
    {
        // Only the list is cleared; the next enumeration sees null and queries WMI again
        // regardless of _cacheTime.
        _cachedPorts = null;
    }

    /// <summary>
    /// 通过 WMI 查询所有包含 COM 端口的 USB Serial 设备。
    /// 缓存 10 秒，避免频繁 WMI 查询导致主线程冻结。
    /// </summary>
    public static List<UsbSerialPortInfo> EnumerateUsbSerialPorts()
    {
        // 快速返回缓存
        // The list is read once, so an InvalidateCache on another thread cannot null it between
        // the check and the return.
        var cached = _cachedPorts;
        if (cached is not null && (DateTime.UtcNow - _cacheTime).TotalMilliseconds < CacheTtlMs)
        {
            // This check runs outside the lock, so callers hitting a fresh cache never wait on a
            // slow WMI query.
            return cached;
        }

        lock (_queryLock)
        {
            // 二次检查 (InvalidateCache does not take the lock, so the list is read once here too)
            cached = _cachedPorts;
            if (cached is not null && (DateTime.UtcNow - _cacheTime).TotalMilliseconds < CacheTtlMs)
            {
                // Re-checked under the lock so threads that waited behind a running query reuse
                // its result instead of querying again.
                return cached;
            }

            var results = new List<UsbSerialPortInfo>();

            try
            {
                // Filters on the device class GUID rather than a caption text, so any driver
                // registered in that class is listed.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}'");

                foreach (ManagementBaseObject device in searcher.Get())
                {
                    var caption = device["Caption"]?.ToString() ?? "";
                    var deviceId = device["DeviceID"]?.ToString() ?? "";
                    var manufacturer = device["Manufacturer"]?.ToString() ?? "";

                    var portName = ExtractComPort(caption);
                    // Entries whose caption has no "(COMn)" suffix are skipped, since they have no
                    // port to open.
                    if (string.IsNullOrEmpty(portName))
                    {
                        continue;
                    }

                    var serialNumber = ExtractSerialNumber(deviceId);
                    var vidPid = ExtractVidPid(deviceId);

                    // SerialNumber and VidPid can still be null here for non-USB device IDs; the
                    // null-forgiving operator only silences the warning.
                    results.Add(new UsbSerialPortInfo(
                        PortName: portName,
                        DeviceId: deviceId,
                        SerialNumber: serialNumber!,
                        VidPid: vidPid!,
                        Description: caption,
                        Manufacturer: manufacturer));
                }
            }
            catch (Exception)
            {
                // WMI 查询失败（权限不足等），返回已收集的部分结果
            }

            // Even an empty or partial result after a WMI failure is cached for the full TTL.
            _cachedPorts = results;
            _cacheTime = DateTime.UtcNow;
            return results;
        }
    }

    /// <summary>
    /// 根据 USB 序列号精确匹配 COM 端口。
    /// 匹配成功返回端口名（如 "COM5"），未匹配返回 null。
    /// </summary>
    public static string? FindPortBySerialNumber(string serialNumber)
    {
        // Returns the first match only; if two ports report the same serial, which one wins
        // depends on WMI order.
        var ports = EnumerateUsbSerialPorts();
        var match = ports.FirstOrDefault(p =>
            string.Equals(p.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
        return match?.PortName;
    }

    /// <summary>
    /// 从 WMI Caption 中提取 COM 端口名。
    /// 示例: "USB-SERIAL CH340 (COM5)" → "COM5"
    /// </summary>
    private static string? ExtractComPort(string caption)
    {
        // Requires the parentheses, so "COM5" alone in a caption does not match; "(COM12)" yields
        // "COM12".
        var match = Regex.Match(caption, @"\(COM(\d+)\)");
        return match.Success ? $"COM{match.Groups[1].Value}" : null;
    }

    /// <summary>
    /// 根据 VID_PID 在 WMI 中查找所有匹配的 USB Serial 设备。
    /// </summary>
    public static List<UsbSerialPortInfo> FindPortsByVidPid(string vidPid)
    {
        return EnumerateUsbSerialPorts()
            .Where(p => string.Equals(p.VidPid, vidPid, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// 从 USB 设备 ID 中提取 VID_PID 字符串。
    /// 设备 ID 示例: "USB\VID_1A86&amp;PID_7523\54E0469D" → "VID_1A86&amp;PID_7523"
    /// </summary>
    public static string? ExtractVidPid(string deviceId)
    {
        if (!deviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For "USB\VID_1A86&PID_7523\54E0469D" the split gives three parts, and parts[1] is
        // returned unchanged.
        var parts = deviceId.Split('\\');
        if (parts.Length < 2)
        {
            return null;
        }

        // parts[0] = "USB", parts[1] = "VID_1A86&PID_7523", parts[2] = serial/"5&..."
        return parts[1];
    }

    /// <summary>
    /// 从 WMI DeviceID 中提取 USB 序列号。
    /// 示例: "USB\VID_1A86&amp;PID_7523\54E0469D" → "54E0469D"
    /// 部分设备格式: "USB\CH9102&amp;VID_1A86&amp;PID_55D4\5&amp;2FE1A2C8&amp;0&amp;1" → "5&amp;2FE1A2C8&amp;0&amp;1"
    /// </summary>
    private static string? ExtractSerialNumber(string deviceId)
    {
        if (!deviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = deviceId.Split('\\');
        // Without a third segment the serial is null, and such a port can never match
        // FindPortBySerialNumber.
        return parts.Length >= 3 ? parts[2] : null;
    }

    /// <summary>USB Serial Port 设备信息。</summary>
    #pragma warning disable S4487 // PortName 字段被生成的 ToString/Deconstruct 方法使用
    public record UsbSerialPortInfo(
        string PortName,
        string DeviceId,
        string SerialNumber,
        string VidPid,
        string Description,
        string Manufacturer);
    #pragma warning restore S4487
}
