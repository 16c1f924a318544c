/*
 * Plain settable data objects describing a tool and its actions. Array properties start empty
 * rather than null, and Actions starts as an empty dictionary looked up by action name.
 */
using System;
using System.Collections.Generic;

namespace Cordyceps.Core
{
    /// <summary>One action of a tool: what it is for, an example, its parameters and tips.</summary>
    public class ActionInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Example { get; set; }
        public string[] Required { get; set; } = Array.Empty<string>();
        public string[] Optional { get; set; } = Array.Empty<string>();
        public string[] Tips { get; set; } = Array.Empty<string>();
    }

    /// <summary>A tool with its description, its actions by name and its notes.</summary>
    public class UnifiedToolInfo
    {
        public string ToolName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Uses the default string comparer, so action names match case-sensitively.
        /// </summary>
        public Dictionary<string, ActionInfo> Actions { get; set; } = new Dictionary<string, ActionInfo>();
        public string[] Notes { get; set; } = Array.Empty<string>();
    }
}
