/*
 * Lists the six states a sequence execution can be in.
 */
using System.Text.Json.Serialization;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Sequence;

public enum ExecutionState
{
    Idle,
    Running,
    Paused,
    Stopping,
    Completed,
    Faulted
}
