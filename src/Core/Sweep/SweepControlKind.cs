/*
 * Names the three kinds of control a sweep distinguishes.
 */
namespace Cordyceps.Core.Sweep
{
    public enum SweepControlKind { Slider, ValueList, Toggle }
}
