using System;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace Com.ZalnoVel.Common.Util
{
    public static class UIDispatcher
    {
        /// <summary>Queues the action on the UI thread and returns at once.</summary>
        public static void BeginInvoke(Action action)
        {
            CoreApplication.MainView.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action());
        }
    }
}
