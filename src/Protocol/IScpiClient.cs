using SpsController.Core.Communication;

namespace SpsController.Core.Protocol;

/// <summary>
/// SCPI client abstraction — enables mock injection for contract testing.
/// </summary>
public interface IScpiClient : IDisposable
{
    /// <summary>
    /// Sends without awaiting a reply; use QueryAsync when the device answers.
    /// </summary>
    Task SendCommandAsync(string command, CancellationToken ct = default);
    Task<string> QueryAsync(string query, CancellationToken ct = default);
    /// <summary>
    /// Returns the reply to query as a number instead of raw text.
    /// </summary>
    Task<double> QueryValueAsync(string query, CancellationToken ct = default);
    Task ConnectAsync(CancellationToken ct = default);
    bool IsConnected { get; }
}
