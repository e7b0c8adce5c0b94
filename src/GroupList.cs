/*
 * An observable collection of objects that carries a string Key naming the group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Com.ZalnoVel.Service
{
    public class GroupList<T> : ObservableCollection<Object>
    {
        public string Key { get; set; }

        /// <summary>
        /// Uses new, not override, so only calls made through a GroupList reference reach this
        /// method.
        /// </summary>
        public new IEnumerator<Object> GetEnumerator()
        {
            return base.GetEnumerator();
        }
    }
}
