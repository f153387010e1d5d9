/*
 * Runs a TestSequence against one power supply through its SpsDeviceDriver. RunAsync validates the
 * sequence, then walks its steps LoopCount times. Before each step it awaits a resume signal, and
 * it moves to another step when a ConditionalJump returns a step number. Pause, Resume and Stop
 * act on that signal and on a linked CancellationTokenSource that exists only during a run.
 * ExecuteStepAsync turns each StepAction into driver writes, timed waits, condition waits polled
 * every 100 ms, or reads that fill Records. State ends as Completed, as Idle after a stop, or as
 * Faulted with the error rethrown.
 */
using Microsoft.Extensions.Logging;
using SpsController.Core.Devices;

namespace SpsController.Core.Sequence;

/// <summary>
/// 測試序列執行器：經由一台電源的 SpsDeviceDriver 執行測試序列。
/// </summary>
public class SequenceExecutor
{
    /// <summary>條件等待時兩次讀取之間的間隔 (毫秒)。</summary>
    private const int ConditionPollMs = 100;

    private readonly SpsDeviceDriver _driver;
    private readonly ILogger? _logger;
    /// <summary>
    /// This list is cleared at the start of each run. Records exposes this same list, so readers
    /// see it grow during a run.
    /// </summary>
    private readonly List<SequenceRecord> _records = new();
    /// <summary>
    /// This is non-null only while RunAsync is running, and Stop cancels it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// A completed signal means not paused. It starts completed so the first step does not wait.
    /// </summary>
    private TaskCompletionSource _resumeSignal = CreateResumeSignal(completed: true);

    public SequenceExecutor(SpsDeviceDriver driver, ILogger? logger = null)
    {
        _driver = driver ?? throw new ArgumentNullException(nameof(driver));
        _logger = logger;
    }

    /// <summary>目前的執行狀態。</summary>
    public ExecutionState State { get; private set; } = ExecutionState.Idle;

    /// <summary>最近一次執行中 ReadRecord 步驟讀取的記錄。</summary>
    public IReadOnlyList<SequenceRecord> Records => _records;

    /// <summary>
    /// 執行序列：先驗證，再將步驟執行 LoopCount 次。
    /// 以 Stop() 停止時正常返回（狀態 Idle）；步驟失敗時狀態為 Faulted 並拋出該錯誤。
    /// </summary>
    public async Task RunAsync(TestSequence sequence, CancellationToken cancellationToken = default)
    {
        // This blocks a second concurrent run. Any other state, such as Completed or Faulted,
        // allows a new run.
        if (State is ExecutionState.Running or ExecutionState.Paused or ExecutionState.Stopping)
            throw new InvalidOperationException("序列正在執行中");

        var errors = sequence.Validate();
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        // Linking means both the caller's token and Stop cancel the run.
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runCts = runCts;
        // Every run starts unpaused, whatever signal an earlier run left behind.
        _resumeSignal = CreateResumeSignal(completed: true);
        _records.Clear();
        State = ExecutionState.Running;
        _logger?.LogInformation("序列 {Name} 開始執行 (共 {Count} 步, 循環 {Loop} 次)", sequence.Name, sequence.Steps.Count, sequence.LoopCount);

        try
        {
            // A LoopCount below 1 that passes Validate runs no steps and still ends Completed.
            for (int loop = 1; loop <= sequence.LoopCount; loop++)
            {
                int index = 0;
                while (index < sequence.Steps.Count)
                {
                    // 暫停在步驟之間生效
                    await _resumeSignal.Task.WaitAsync(runCts.Token);
                    // The index advances before the step runs, so a jump target overrides the
                    // normal advance. A disabled step is skipped without logging or jumping.
                    var step = sequence.Steps[index++];
                    if (!step.Enabled) continue;

                    _logger?.LogInformation("序列 {Name} 第 {Loop} 輪 步驟 {Step}: {Description}", sequence.Name, loop, step.StepNumber, step.GetDescription());
                    // jumpTo - 1 is a position in Steps, so it matches StepNumber only when steps
                    // are numbered 1, 2, 3 in order. For example, a return of 2 sets index 1. A
                    // target past the last step ends this pass of the loop.
                    int jumpTo = await ExecuteStepAsync(step, runCts.Token);
                    // 跳轉目標為步驟編號 (1 起算)，0 = 下一步
                    if (jumpTo > 0) index = jumpTo - 1;
                }
            }

            State = ExecutionState.Completed;
            _logger?.LogInformation("序列 {Name} 執行完成", sequence.Name);
        }
        catch (OperationCanceledException) when (runCts.IsCancellationRequested)
        {
            State = ExecutionState.Idle;
            _logger?.LogInformation("序列 {Name} 已停止", sequence.Name);
            if (cancellationToken.IsCancellationRequested) throw;
        }
        catch (Exception ex)
        {
            State = ExecutionState.Faulted;
            _logger?.LogError(ex, "序列 {Name} 執行失敗: {Error}", sequence.Name, ex.Message);
            throw;
        }
        finally
        {
            // Clearing this makes a later Stop a no-op instead of touching a disposed source.
            _runCts = null;
        }
    }

    /// <summary>暫停：目前步驟完成後，下一步等待 Resume()。</summary>
    public void Pause()
    {
        if (State != ExecutionState.Running) return;
        // The running step finishes, and the wait before the next step then blocks until Resume
        // completes this new signal.
        _resumeSignal = CreateResumeSignal(completed: false);
        State = ExecutionState.Paused;
    }

    /// <summary>繼續已暫停的執行。</summary>
    public void Resume()
    {
        if (State != ExecutionState.Paused) return;
        State = ExecutionState.Running;
        _resumeSignal.TrySetResult();
    }

    /// <summary>停止：放棄目前步驟，執行結束後狀態為 Idle。</summary>
    public void Stop()
    {
        if (State is not (ExecutionState.Running or ExecutionState.Paused)) return;
        // Stopping lasts until RunAsync's cancellation handler sets Idle. A paused run is woken
        // too, because the resume wait uses runCts.Token.
        State = ExecutionState.Stopping;
        _runCts?.Cancel();
    }

    /// <summary>執行單一步驟，傳回跳轉目標步驟編號（0 = 下一步）。</summary>
    private async Task<int> ExecuteStepAsync(SequenceStep step, CancellationToken ct)
    {
        switch (step.Action)
        {
            case StepAction.SetValue:
                // Voltage is written before current, and either one may be absent.
                if (step.SetVoltage.HasValue) await _driver.SetVoltageAsync(step.SetVoltage.Value, ct);
                if (step.SetCurrent.HasValue) await _driver.SetCurrentAsync(step.SetCurrent.Value, ct);
                break;

            case StepAction.ToggleOutput:
                await _driver.SetOutputAsync(step.OutputOn, ct);
                break;

            // This guarded case must precede the plain Wait case. Otherwise every wait would be
            // handled as a condition wait.
            case StepAction.Wait when step.WaitMode == WaitMode.Time:
                await Task.Delay(TimeSpan.FromSeconds(step.WaitDurationSeconds), ct);
                break;

            case StepAction.Wait:
                var condition = step.WaitCondition!;
                // The condition is read before the deadline is checked, so even a zero timeout
                // gets one read. With a 1-second timeout there are roughly ten tries, 100 ms apart
                // plus read time, before the TimeoutException faults the run.
                var deadline = DateTime.UtcNow.AddSeconds(condition.TimeoutSeconds);
                while (!condition.Evaluate(Measure(await _driver.ReadDataAsync(ct), condition.Variable)))
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException($"步驟 {step.StepNumber}：等待條件 {condition} 逾時 ({condition.TimeoutSeconds} 秒)");
                    await Task.Delay(ConditionPollMs, ct);
                }
                break;

            case StepAction.ReadRecord:
                var data = await _driver.ReadDataAsync(ct);
                _records.Add(new SequenceRecord(step.StepNumber, step.RecordNote, data));
                _logger?.LogInformation("步驟 {Step} 記錄: V={V:F2}V, I={I:F3}A, P={P:F2}W", step.StepNumber, data.VoltageOutput, data.CurrentOutput, data.PowerOutput);
                break;

            case StepAction.ConditionalJump:
                var jump = step.JumpCondition!;
                bool holds = jump.Evaluate(Measure(await _driver.ReadDataAsync(ct), jump.Variable));
                // A result of 0 continues with the next step in order.
                return holds ? step.JumpToStepIfTrue : step.JumpToStepIfFalse;
        }

        return 0;
    }

    /// <summary>
    /// Any variable other than Voltage or Current reads power.
    /// </summary>
    private static double Measure(SpsDeviceData data, MeasureVariable variable) => variable switch
    {
        MeasureVariable.Voltage => data.VoltageOutput,
        MeasureVariable.Current => data.CurrentOutput,
        _ => data.PowerOutput
    };

    private static TaskCompletionSource CreateResumeSignal(bool completed)
    {
        // RunContinuationsAsynchronously stops Resume's TrySetResult from running the waiting
        // sequence code inline on Resume's thread.
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed) signal.SetResult();
        return signal;
    }

    /// <summary>
    /// 步驟描述與驗證訊息的文字。
    /// </summary>
    public static class Strings
    {
        public const string StepSetValue = "設定 {0}";
        public const string StepOutputOn = "輸出開啟";
        public const string StepOutputOff = "輸出關閉";
        public const string StepWait = "等待 {0} 秒";
        public const string StepWaitUntil = "等待直到 {0}";
        public const string StepReadRecord = "讀取記錄";
        public const string StepReadRecordNote = "讀取記錄（{0}）";
        public const string StepConditionalJump = "若 {0} 則跳至步驟 {1}，否則{2}";
        public const string StepNextStep = "執行下一步";
        public const string StepJumpToStep = "跳至步驟 {0}";
        public const string VarVoltage = "電壓";
        public const string VarCurrent = "電流";
        public const string VarPower = "功率";
        public const string ValNoSteps = "序列沒有任何步驟";
        public const string ValMissingJumpCondition = "步驟 {0}：條件跳轉缺少判斷條件";
        public const string ValJumpTargetNotFound = "步驟 {0}：跳轉目標步驟 {1} 不存在";
        public const string ValMissingWaitCondition = "步驟 {0}：條件等待缺少等待條件";
        public const string ValSetValueEmpty = "步驟 {0}：設定值步驟未設定電壓或電流";
    }
}

/// <summary>
/// ReadRecord 步驟讀取的一筆記錄。
/// </summary>
public record SequenceRecord(int StepNumber, string Note, SpsDeviceData Data);
