/*
 * Lists three measurable quantities: voltage, current and power.
 */
using System.Text.Json.Serialization;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Sequence;

public enum MeasureVariable
{
    Voltage,
    Current,
    Power
}
