/*
 * Marker attribute usable on any target, carrying two settable flags and no behaviour.
 */
using System;

namespace TalleNia
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;

        public PreserveAttribute()
        {
        }
    }
}
