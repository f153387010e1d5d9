/*
 * Holds an ordered list of steps together with a name, timestamps, description and loop count.
 * RenumberSteps rewrites each StepNumber from its list position, while Validate checks jump
 * targets against Steps.Count and quotes StepNumber in its messages. After inserting, removing or
 * reordering steps, renumbering keeps those numbers aligned with positions. Validate collects
 * every problem instead of stopping at the first, and an empty result means the sequence passed.
 */
namespace SpsController.Core.Sequence;

/// <summary>
/// 測試序列的資料模型。
/// 包含一組有序的測試步驟。
/// </summary>
public class TestSequence
{
    /// <summary>序列名稱。</summary>
    public string Name { get; set; } = "新序列";

    /// <summary>建立時間。</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>最後修改時間。</summary>
    public DateTime ModifiedAt { get; set; } = DateTime.Now;

    /// <summary>序列描述。</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>循環次數（1 = 不循環也不重複）。</summary>
    public int LoopCount { get; set; } = 1;

    /// <summary>有序的步驟清單。</summary>
    public List<SequenceStep> Steps { get; set; } = new();

    /// <summary>
    /// 重新編號所有步驟（步驟編號從 1 開始連續）。
    /// </summary>
    public void RenumberSteps()
    {
        // Numbering follows list order, so the third element becomes step 3; jump targets that
        // stored an old number are not rewritten and may now point at a different step.
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].StepNumber = i + 1;
        }
    }

    /// <summary>
    /// 驗證序列是否有效。
    /// </summary>
    /// <returns>驗證錯誤訊息列表（空 = 通過）。</returns>
    public List<string> Validate()
    {
        var errors = new List<string>();

        // An empty list yields this single error, and the loop below then has nothing to check.
        if (Steps.Count == 0)
        {
            errors.Add(SequenceExecutor.Strings.ValNoSteps);
        }

        // Disabled steps are checked too, since Enabled is not consulted here.
        foreach (var step in Steps)
        {
            if (step.Action == StepAction.ConditionalJump)
            {
                if (step.JumpCondition == null)
                    errors.Add(string.Format(SequenceExecutor.Strings.ValMissingJumpCondition, step.StepNumber));
                // The true target must name an existing step from 1 to Count, and 0 is rejected;
                // with 4 steps, a target of 5 or 0 fails.
                if (step.JumpToStepIfTrue < 1 || step.JumpToStepIfTrue > Steps.Count)
                    errors.Add(string.Format(SequenceExecutor.Strings.ValJumpTargetNotFound, step.StepNumber, step.JumpToStepIfTrue));
                // On the false branch 0 is allowed because it means the next step; any other value
                // must lie in the same 1 to Count range.
                if (step.JumpToStepIfFalse != 0 &&
                    (step.JumpToStepIfFalse < 1 || step.JumpToStepIfFalse > Steps.Count))
                    errors.Add(string.Format(SequenceExecutor.Strings.ValJumpTargetNotFound, step.StepNumber, step.JumpToStepIfFalse));
            }

            // Only condition-mode waits need a condition; time-mode waits pass without any check
            // on their duration.
            if (step.Action == StepAction.Wait && step.WaitMode == WaitMode.Condition && step.WaitCondition == null)
            {
                errors.Add(string.Format(SequenceExecutor.Strings.ValMissingWaitCondition, step.StepNumber));
            }

            // A SetValue step needs at least one of voltage or current; either one alone is
            // enough.
            if (step.Action == StepAction.SetValue && !step.SetVoltage.HasValue && !step.SetCurrent.HasValue)
            {
                errors.Add(string.Format(SequenceExecutor.Strings.ValSetValueEmpty, step.StepNumber));
            }
        }

        return errors;
    }
}
