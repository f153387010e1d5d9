/*
 * Lists six comparison operators, from greater-than through not-equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SpsController.Core.Diagnostics;

namespace SpsController.Core.Sequence;

public enum CompareOperator
{
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    Equal,
    NotEqual
}
