// Stand-in for Xamarin.Essentials.MainThread: hands on to the main loop of Xamarin.Forms' platform.
using System;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) =>
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
    }
}
