using System.Text.Json.Serialization;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Sequence;

/// <summary>
/// Kind of operation a single sequence step performs.
/// </summary>
public enum StepAction
{
    SetValue,
    ToggleOutput,
    Wait,
    ReadRecord,
    ConditionalJump
}

public enum WaitMode
{
    Duration,
    Condition
}
