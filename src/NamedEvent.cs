using System.Threading;

namespace App.Licensing
{
    /// <summary>
    /// A named counting semaphore that limits how many instances hold a license at once.
    /// </summary>
    internal sealed class NamedEvent
    {
        private readonly Semaphore semaphore;

        public NamedEvent(int initialCount, int maximumCount, string name)
        {
            semaphore = new Semaphore(initialCount, maximumCount, name);
        }

        public bool WaitOne(int millisecondsTimeout, bool exitContext)
        {
            return semaphore.WaitOne(millisecondsTimeout, exitContext);
        }

        /// <summary>
        /// Gives back count slots and returns the count before.
        /// </summary>
        public int Release(int count)
        {
            return semaphore.Release(count);
        }

        public void Close()
        {
            semaphore.Close();
        }
    }
}
