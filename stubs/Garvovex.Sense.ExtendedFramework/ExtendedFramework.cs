// Stand-in for the maker's Garvovex.Sense.ExtendedFramework library: dispose flag and event/enumerable helpers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garvovex.Sense.ExtendedFramework
{
    public class DisposeLock
    {
        private int _disposed;

        public bool Disposed => Interlocked.Exchange(ref _disposed, 1) == 1;

        public bool PeekDisposed => Volatile.Read(ref _disposed) == 1;
    }
}

namespace Garvovex.Sense.ExtendedFramework.Extensions
{
    public static class Extensions
    {
        public static void SafeInvoke(this EventHandler handler, object sender, EventArgs e) =>
            Invoke(handler, h => ((EventHandler)h)(sender, e));

        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T e) =>
            Invoke(handler, h => ((EventHandler<T>)h)(sender, e));

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        private static void Invoke(Delegate handler, Action<Delegate> call)
        {
            if (handler == null)
            {
                return;
            }
            foreach (var single in handler.GetInvocationList())
            {
                try
                {
                    call(single);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Event handler failed: {0}", ex.Message);
                }
            }
        }
    }
}
