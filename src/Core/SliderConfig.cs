/*
 * Turns a slider request into a plan without touching the canvas: Plan reads sentinel inputs to
 * choose which of range, precision and value to apply.
 */
using System.Globalization;

namespace Cordyceps.Core;

/// <summary>
/// One call to set a slider's range, precision and value together. The plan is
/// pure data, built without touching the canvas.
/// </summary>
public sealed class SliderConfigPlan
{
    public SliderConfigPlan(bool setMinimum, decimal minimum, bool setMaximum, decimal maximum,
        bool setDecimals, int decimals, bool setValue, decimal value, bool valueInvalid = false)
    {
        SetMinimum = setMinimum;
        Minimum = minimum;
        SetMaximum = setMaximum;
        Maximum = maximum;
        SetDecimals = setDecimals;
        Decimals = decimals;
        SetValue = setValue;
        Value = value;
        ValueInvalid = valueInvalid;
    }

    public bool SetMinimum { get; }
    public decimal Minimum { get; }
    public bool SetMaximum { get; }
    public decimal Maximum { get; }
    public bool SetDecimals { get; }
    public int Decimals { get; }
    public bool SetValue { get; }
    public decimal Value { get; }

    /// <summary>The request carried a value that is not a number.</summary>
    public bool ValueInvalid { get; }

    /// <summary>
    /// A bad value alone does not count, so such a plan has nothing to apply yet still reports
    /// ValueInvalid.
    /// </summary>
    public bool HasAny => SetMinimum || SetMaximum || SetDecimals || SetValue;
}

public static class SliderConfig
{
    public static SliderConfigPlan Plan(double min, double max, string? value, int decimals)
    {
        // NaN leaves a bound alone; unset fields carry 0.
        bool setMin = !double.IsNaN(min);
        bool setMax = !double.IsNaN(max);
        // Any negative count, -1 for example, leaves precision unchanged.
        bool setDec = decimals >= 0;
        double number = 0;
        // Invariant culture with group separators, so "1,000.5" reads as 1000.5.
        bool valid = !string.IsNullOrEmpty(value)
                     && double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number)
                     && Math.Abs(number) < (double)decimal.MaxValue;
        return new SliderConfigPlan(
            setMin, setMin ? (decimal)min : 0,
            setMax, setMax ? (decimal)max : 0,
            setDec, setDec ? decimals : 0,
            valid, valid ? (decimal)number : 0,
            valueInvalid: !string.IsNullOrWhiteSpace(value) && !valid);
    }
}
