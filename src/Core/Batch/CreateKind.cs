using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core.Batch
{
    /// <summary>What kind of object is created.</summary>
    public enum CreateKind { Type, Param, Panel, Slider, ValueList, Toggle }
}
