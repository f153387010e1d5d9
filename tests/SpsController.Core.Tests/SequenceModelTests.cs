/*
 * Checks the sequence model without any device: the messages Validate returns and the text
 * GetDescription builds for each step action. Expected strings are compared in full, so any change
 * to their wording breaks these tests.
 */
using SpsController.Core.Sequence;

namespace SpsController.Core.Tests;

public class SequenceModelTests
{
    [Fact]
    public void Validate_reports_each_kind_of_error()
    {
        // An empty sequence gives only the no-steps message.
        Assert.Equal([SequenceExecutor.Strings.ValNoSteps], new TestSequence().Validate());

        var sequence = new TestSequence
        {
            Steps =
            {
                new() { Action = StepAction.SetValue },
                new() { Action = StepAction.Wait, WaitMode = WaitMode.Condition },
                new() { Action = StepAction.ConditionalJump, JumpToStepIfTrue = 0, JumpToStepIfFalse = 9 },
                new() { Action = StepAction.Wait, WaitMode = WaitMode.Time },
            }
        };
        sequence.RenumberSteps();

        // Errors come in step order. Step 3 gives one error for its missing condition and one for
        // each jump target outside steps 1 to 4. The timed wait of step 4 adds no error.
        Assert.Equal(
        [
            "步驟 1：設定值步驟未設定電壓或電流",
            "步驟 2：條件等待缺少等待條件",
            "步驟 3：條件跳轉缺少判斷條件",
            "步驟 3：跳轉目標步驟 0 不存在",
            "步驟 3：跳轉目標步驟 9 不存在",
        ], sequence.Validate());
    }

    [Fact]
    public void GetDescription_gives_each_action_its_text()
    {
        var condition = new StepCondition { Variable = MeasureVariable.Voltage, Operator = CompareOperator.GreaterOrEqual, Value = 4.5 };
        string[] texts =
        [
            new SequenceStep { Action = StepAction.SetValue, SetVoltage = 5, SetCurrent = 0.5 }.GetDescription(),
            new SequenceStep { Action = StepAction.ToggleOutput, OutputOn = true }.GetDescription(),
            new SequenceStep { Action = StepAction.ToggleOutput }.GetDescription(),
            new SequenceStep { Action = StepAction.Wait, WaitDurationSeconds = 2 }.GetDescription(),
            new SequenceStep { Action = StepAction.Wait, WaitMode = WaitMode.Condition, WaitCondition = condition }.GetDescription(),
            new SequenceStep { Action = StepAction.ReadRecord }.GetDescription(),
            new SequenceStep { Action = StepAction.ReadRecord, RecordNote = "滿載" }.GetDescription(),
            new SequenceStep { Action = StepAction.ConditionalJump, JumpCondition = condition, JumpToStepIfTrue = 1 }.GetDescription(),
            new SequenceStep { Action = StepAction.ConditionalJump, JumpCondition = condition, JumpToStepIfTrue = 1, JumpToStepIfFalse = 3 }.GetDescription(),
        ];

        // Voltage is shown with two decimals and current with three. A toggle left at its default
        // reads as off, and a jump with no false target names the next step instead.
        Assert.Equal(
        [
            "設定 V=5.00V, I=0.500A", "輸出開啟", "輸出關閉", "等待 2 秒", "等待直到 電壓 >= 4.5", "讀取記錄", "讀取記錄（滿載）",
            "若 電壓 >= 4.5 則跳至步驟 1，否則執行下一步", "若 電壓 >= 4.5 則跳至步驟 1，否則跳至步驟 3",
        ], texts);
    }
}
