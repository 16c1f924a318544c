/*
 * Names the six kinds of object an outline entry can be.
 */
namespace Cordyceps.Core.Outline
{
    public enum OutlineKind { Component, Parameter, Slider, Panel, Toggle, ValueList }
}
