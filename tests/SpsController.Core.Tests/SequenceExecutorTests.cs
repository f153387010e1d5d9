/*
 * Runs SequenceExecutor against the driver of a single simulated device with a 10 Ω load. It
 * checks the end state, the records, and the registers each step leaves behind. Every test builds
 * its executor through ExecutorAsync. xUnit makes a new instance of the class per test, so each
 * test gets its own simulator and manager, released in Dispose.
 */
using SpsController.Core.Devices;
using SpsController.Core.Sequence;
using SpsController.Stubs;

namespace SpsController.Core.Tests;

public sealed class SequenceExecutorTests : IDisposable
{
    readonly SpsSimulator _sim = new([1], loadOhms: 10);
    /// <summary>
    /// Set by ExecutorAsync. It stays null if a test never calls it, hence the null check in
    /// Dispose.
    /// </summary>
    DeviceManager? _manager;

    async Task<SequenceExecutor> ExecutorAsync()
    {
        _manager = await Stand.ManagerAsync(Stand.Tcp(_sim.StartTcp(0)), 1);
        return new SequenceExecutor(_manager.GetDevice("sps1")!.Driver);
    }

    /// <summary>
    /// RenumberSteps numbers the steps in list order from 1. Jump targets and record step numbers
    /// refer to these numbers.
    /// </summary>
    static TestSequence Sequence(params SequenceStep[] steps)
    {
        var sequence = new TestSequence { Steps = [.. steps] };
        sequence.RenumberSteps();
        return sequence;
    }

    /// <summary>
    /// Builds a wait or jump condition on the output voltage, with the timeout defaulting to 5 s.
    /// </summary>
    static StepCondition Voltage(CompareOperator op, double value, double timeout = 5) =>
        new() { Variable = MeasureVariable.Voltage, Operator = op, Value = value, TimeoutSeconds = timeout };

    [Fact]
    public async Task Runs_a_sequence_to_Completed_with_its_record()
    {
        var executor = await ExecutorAsync();
        await executor.RunAsync(Sequence(
            new() { Action = StepAction.SetValue, SetVoltage = 5, SetCurrent = 1 },
            new() { Action = StepAction.ToggleOutput, OutputOn = true },
            new() { Action = StepAction.Wait, WaitMode = WaitMode.Condition, WaitCondition = Voltage(CompareOperator.GreaterOrEqual, 4.9) },
            new() { Action = StepAction.ReadRecord, RecordNote = "5 V" },
            new() { Action = StepAction.ToggleOutput, OutputOn = false }));

        Assert.Equal(ExecutionState.Completed, executor.State);
        var record = Assert.Single(executor.Records);
        // The record comes from the fourth step. The registers show 5 V and 1 A as 500 and 100,
        // and the output switched off again by the last step.
        Assert.Equal((4, "5 V", 5.0), (record.StepNumber, record.Note, record.Data.VoltageOutput));
        Assert.Equal((500, 100, 0), (_sim[1, 0], _sim[1, 1], _sim[1, 9]));
    }

    [Fact]
    public async Task A_conditional_jump_takes_its_false_branch_and_the_loop_count_repeats_the_steps()
    {
        var executor = await ExecutorAsync();
        // Nothing reaches 100 V, so step 1 jumps to step 3 and step 2 is skipped. Step 4 is
        // disabled, so each of the two loops records only "false".
        var sequence = Sequence(
            new() { Action = StepAction.ConditionalJump, JumpCondition = Voltage(CompareOperator.GreaterThan, 100), JumpToStepIfTrue = 2, JumpToStepIfFalse = 3 },
            new() { Action = StepAction.ReadRecord, RecordNote = "true" },
            new() { Action = StepAction.ReadRecord, RecordNote = "false" },
            new() { Action = StepAction.ReadRecord, RecordNote = "disabled", Enabled = false });
        sequence.LoopCount = 2;

        await executor.RunAsync(sequence);

        Assert.Equal(["false", "false"], executor.Records.Select(r => r.Note));
    }

    [Fact]
    public async Task An_invalid_sequence_is_refused_and_the_device_untouched()
    {
        var executor = await ExecutorAsync();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => executor.RunAsync(Sequence(
            new() { Action = StepAction.ToggleOutput, OutputOn = true },
            new() { Action = StepAction.SetValue })));

        // The error names step 2, and nothing runs even though step 1 alone is valid: state stays
        // Idle and the output register is untouched.
        Assert.Equal("步驟 2：設定值步驟未設定電壓或電流", ex.Message);
        Assert.Equal((ExecutionState.Idle, 0), (executor.State, _sim[1, 9]));
    }

    [Fact]
    public async Task A_condition_that_never_holds_ends_Faulted_after_its_timeout()
    {
        var executor = await ExecutorAsync();
        // The 0.3 s condition timeout surfaces as TimeoutException from RunAsync and leaves the
        // executor Faulted.
        await Assert.ThrowsAsync<TimeoutException>(() => executor.RunAsync(Sequence(
            new SequenceStep { Action = StepAction.Wait, WaitMode = WaitMode.Condition, WaitCondition = Voltage(CompareOperator.GreaterThan, 100, timeout: 0.3) })));

        Assert.Equal(ExecutionState.Faulted, executor.State);
    }

    [Fact]
    public async Task A_second_run_is_refused_and_Stop_during_a_wait_ends_Idle()
    {
        var executor = await ExecutorAsync();
        var run = executor.RunAsync(Sequence(
            new() { Action = StepAction.Wait, WaitDurationSeconds = 30 },
            new() { Action = StepAction.ToggleOutput, OutputOn = true }));
        await Stand.WaitFor(() => executor.State == ExecutionState.Running);
        // A second run is refused while the first is in its 30 s wait.
        await Assert.ThrowsAsync<InvalidOperationException>(() => executor.RunAsync(Sequence(new SequenceStep { Action = StepAction.ReadRecord })));

        executor.Stop();
        await run.WaitAsync(TimeSpan.FromSeconds(2));

        // Stop ends the wait early and the toggle step never runs, so the output register stays 0.
        Assert.Equal((ExecutionState.Idle, 0), (executor.State, _sim[1, 9]));
    }

    [Fact]
    public async Task Pause_holds_the_next_step_until_Resume()
    {
        var executor = await ExecutorAsync();
        var run = executor.RunAsync(Sequence(
            new() { Action = StepAction.Wait, WaitDurationSeconds = 0.2 },
            new() { Action = StepAction.ToggleOutput, OutputOn = true }));
        // Paused during the 0.2 s wait. 500 ms later the toggle has still not run.
        executor.Pause();
        await Task.Delay(500);
        Assert.Equal((ExecutionState.Paused, 0), (executor.State, _sim[1, 9]));

        executor.Resume();
        await run;

        Assert.Equal((ExecutionState.Completed, 1), (executor.State, _sim[1, 9]));
    }

    public void Dispose()
    {
        _manager?.Dispose();
        _sim.Dispose();
    }
}
