using System;

namespace Agent.Controls
{
    /// <summary>
    /// Marks a ConfigParser field that Save writes to MobileAgent.config.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class gsIncludeInConfig : Attribute
    {
    }
}
