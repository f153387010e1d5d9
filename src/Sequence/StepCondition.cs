/*
 * A step condition compares one measured quantity against a threshold. Evaluate tests a reading
 * against it, and ToString renders it as readable text using labels from SequenceExecutor.Strings.
 */
namespace SpsController.Core.Sequence;

public class StepCondition
{
    public MeasureVariable Variable { get; set; }
    public CompareOperator Operator { get; set; }
    public double Value { get; set; }
    /// <summary>
    /// Defaults to 30 seconds; this class only stores the timeout and never reads it.
    /// </summary>
    public double TimeoutSeconds { get; set; } = 30.0;

    /// <summary>评估当前读数是否满足条件</summary>
    public bool Evaluate(double measuredValue)
    {
        // Equal allows an absolute tolerance of 0.001, so a reading of 5.0004 against 5.0 matches.
        // NotEqual is the exact opposite test, and an unknown operator fails.
        return Operator switch
        {
            CompareOperator.GreaterThan => measuredValue > Value,
            CompareOperator.GreaterOrEqual => measuredValue >= Value,
            CompareOperator.LessThan => measuredValue < Value,
            CompareOperator.LessOrEqual => measuredValue <= Value,
            CompareOperator.Equal => Math.Abs(measuredValue - Value) < 0.001,
            CompareOperator.NotEqual => Math.Abs(measuredValue - Value) >= 0.001,
            _ => false
        };
    }

    public override string ToString()
    {
        // Unknown variables or operators render as "?".
        var varName = Variable switch
        {
            MeasureVariable.Voltage => SequenceExecutor.Strings.VarVoltage,
            MeasureVariable.Current => SequenceExecutor.Strings.VarCurrent,
            MeasureVariable.Power => SequenceExecutor.Strings.VarPower,
            _ => "?"
        };
        var opName = Operator switch
        {
            CompareOperator.GreaterThan => ">",
            CompareOperator.GreaterOrEqual => ">=",
            CompareOperator.LessThan => "<",
            CompareOperator.LessOrEqual => "<=",
            CompareOperator.Equal => "==",
            CompareOperator.NotEqual => "!=",
            _ => "?"
        };
        // The threshold is formatted with the current culture's number format.
        return $"{varName} {opName} {Value}";
    }
}
