using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    //
    // ---------------------------------------------------------------- Class PCQueue
    //
    // A bounded producer/consumer queue: one worker thread hands each item, in order, to
    // onDequeued.

    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;

        private readonly BlockingCollection<T> items;
        private readonly Thread worker;

        public PCQueue(String name, ThreadPriority priority, Int32 capacity)
        {
            items = new BlockingCollection<T>(capacity);
            worker = new Thread(work) { IsBackground = true, Name = name, Priority = priority };
            worker.Start();
        }

        /// <summary>
        /// False when the queue is full or disposed.
        /// </summary>
        public Boolean TryEnqueue(T item)
        {
            try
            {
                return items.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            items.CompleteAdding();
        }

        private void work()
        {
            foreach (var item in items.GetConsumingEnumerable()) onDequeued?.Invoke(item);
        }
    }
}
