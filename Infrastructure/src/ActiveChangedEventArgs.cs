/*
 * Carries the new active state when a view model's activity flag is set.
 */
using System;

namespace Infrastructure
{
    public class ActiveChangedEventArgs : EventArgs
    {
        public bool IsActive { get; set; }
    }
}
