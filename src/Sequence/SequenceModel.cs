/*
 * Defines one step of a test sequence: an action kind, the voltage and current values, output
 * switch, wait settings, jump settings and note that the various actions read, and a wait mode
 * that chooses between a fixed delay and a condition. GetDescription picks a format string from
 * SequenceExecutor.Strings by action and fills it with only the fields that action uses, so fields
 * set for other actions do not appear. Steps refer to each other by StepNumber for jumps, and 0 on
 * the false branch means the next step.
 */
namespace SpsController.Core.Sequence;

/// <summary>
/// 步驟動作類型。
/// </summary>
public enum StepAction
{
    /// <summary>設定電壓/電流值。</summary>
    SetValue,

    /// <summary>輸出開/關。</summary>
    ToggleOutput,

    /// <summary>等待（時間或條件）。</summary>
    Wait,

    /// <summary>讀取錄製模組。</summary>
    ReadRecord,

    /// <summary>條件判斷跳轉。</summary>
    ConditionalJump
}

/// <summary>
/// 等待模式。
/// </summary>
public enum WaitMode
{
    /// <summary>等待固定秒數。</summary>
    Time,

    /// <summary>等待條件成立。</summary>
    Condition
}

/// <summary>
/// 序列中的一個步驟。
/// </summary>
public class SequenceStep
{
    /// <summary>步驟編號（由 1 開始）。</summary>
    public int StepNumber { get; set; }

    /// <summary>步驟名稱（使用者可自訂）。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>動作類型。</summary>
    public StepAction Action { get; set; }

    /// <summary>是否啟用此步驟（關閉時跳過執行）。</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>設定電壓 (V)。</summary>
    public double? SetVoltage { get; set; }

    /// <summary>設定電流 (A)。</summary>
    public double? SetCurrent { get; set; }

    /// <summary>輸出開關（ToggleOutput 動作使用）。</summary>
    public bool OutputOn { get; set; }

    /// <summary>等待模式。</summary>
    public WaitMode WaitMode { get; set; }

    /// <summary>等待時間 (秒)。</summary>
    public double WaitDurationSeconds { get; set; } = 1.0;

    /// <summary>等待條件。</summary>
    public StepCondition? WaitCondition { get; set; }

    /// <summary>條件判斷跳轉條件。</summary>
    public StepCondition? JumpCondition { get; set; }

    /// <summary>條件為 true 時跳轉的目標步驟編號。</summary>
    public int JumpToStepIfTrue { get; set; }

    /// <summary>條件為 false 時跳轉的目標步驟編號（0 = 下一步）。</summary>
    public int JumpToStepIfFalse { get; set; }

    /// <summary>錄製模組備註（ReadRecord 動作使用）。</summary>
    public string RecordNote { get; set; } = string.Empty;

    /// <summary>
    /// 取得步驟的簡短描述文字。
    /// </summary>
    public string GetDescription() => Action switch
    {
        StepAction.SetValue => FormatSetValue(),
        StepAction.ToggleOutput => OutputOn ? SequenceExecutor.Strings.StepOutputOn : SequenceExecutor.Strings.StepOutputOff,
        StepAction.Wait when WaitMode == WaitMode.Time => string.Format(SequenceExecutor.Strings.StepWait, WaitDurationSeconds),
        StepAction.Wait when WaitMode == WaitMode.Condition => string.Format(SequenceExecutor.Strings.StepWaitUntil, WaitCondition),
        StepAction.ReadRecord => string.IsNullOrEmpty(RecordNote)
            ? SequenceExecutor.Strings.StepReadRecord
            : string.Format(SequenceExecutor.Strings.StepReadRecordNote, RecordNote),
        StepAction.ConditionalJump => string.Format(SequenceExecutor.Strings.StepConditionalJump, JumpCondition,
            JumpToStepIfTrue, JumpToStepIfFalse == 0 ? SequenceExecutor.Strings.StepNextStep : string.Format(SequenceExecutor.Strings.StepJumpToStep, JumpToStepIfFalse)),
        _ => Action.ToString()
    };

    /// <summary>
    /// Builds the SetValue text from only the values that are present, with voltage at two decimals
    /// and current at three; for example SetVoltage 5 with SetCurrent 0.1 gives "V=5.00V,
    /// I=0.100A", and with SetCurrent null gives just "V=5.00V".
    /// </summary>
    private string FormatSetValue()
    {
        var parts = new List<string>();
        if (SetVoltage.HasValue) parts.Add($"V={SetVoltage.Value:F2}V");
        if (SetCurrent.HasValue) parts.Add($"I={SetCurrent.Value:F3}A");
        // When neither value is set the joined text is empty but still formatted; Validate reports
        // such a step, while this method does not.
        return string.Format(SequenceExecutor.Strings.StepSetValue, string.Join(", ", parts));
    }
}
