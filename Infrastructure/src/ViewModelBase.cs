/*
 * Gives Prism view models a shared base. It provides change notification from BindableBase and
 * keeps regions holding the view while it is inactive. Its IsActive flag raises IsActiveChanged on
 * every set, and its overridable navigation hooks accept every request and do nothing by default.
 */
using Prism;
using Prism.Mvvm;
using Prism.Regions;
using System;

namespace Infrastructure
{
    public abstract class ViewModelBase : BindableBase, IRegionMemberLifetime, IActiveAware, INavigationAware
    {
        /// <summary>
        /// Always true, so Prism keeps the view in its region when the view is deactivated.
        /// </summary>
        public bool KeepAlive { get { return true; } }

        #region IActiveAware

        public event EventHandler IsActiveChanged;

        /// <summary>
        /// <see cref="IActiveAware"/>
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                // Raises the event even when the value did not change; handlers can cast the args
                // to ActiveChangedEventArgs to read the new state.
                IsActiveChanged?.Invoke(this, new ActiveChangedEventArgs() { IsActive = value });
            }
        }

        /// <summary>
        /// <see cref="IsActive"/>
        /// </summary>
        protected bool isActive = false;
        #endregion

        #region INavigationAware

        /// <summary>
        /// INavigationAware interface IsNavigationTarget
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns></returns>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this existing instance for any navigation to its
            // view.
            return true;
        }

        /// <summary>
        /// INavigationAware interface OnNavigatedFrom
        /// </summary>
        /// <param name="navigationContext"></param>
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// INavigationAware interface OnNavigatedTo
        /// </summary>
        /// <param name="navigationContext"></param>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        #endregion
    }
}
