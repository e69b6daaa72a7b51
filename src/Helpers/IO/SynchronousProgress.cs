/*
 * Invokes the callback directly for each report, without posting to a captured context as
 * Progress<T> does.
 */
using System;

namespace Flasher.Helpers.IO
{
    public sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;

        public SynchronousProgress(Action<T> callback)
        {
            _callback = callback;
        }

        void IProgress<T>.Report(T data) => _callback.Invoke(data);
    }
}
