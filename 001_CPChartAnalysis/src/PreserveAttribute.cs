/*
 * Defines an attribute allowed on any target, carrying two public boolean flags.
 */
using System;
namespace CP_ChartAnalysis
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}
