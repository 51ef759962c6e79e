using System;
using System.Collections.Generic;
using MelnoTec.Common;

namespace MelnoTec.Scanning.ScanConnect.Twain
{
    /// <summary>
    /// Collects TWAIN objects to dispose of before the next initialization; one per process.
    /// </summary>
    public sealed class TwainDisposalContainer
    {
        private readonly object m_lock = new object();
        private readonly List<IDisposable> m_scheduled = new List<IDisposable>();

        private TwainDisposalContainer()
        {
        }

        /// <summary>
        /// The container of this process.
        /// </summary>
        public static TwainDisposalContainer Instance { get; } = new TwainDisposalContainer();

        /// <summary>
        /// Schedules an object for disposal.
        /// </summary>
        public void ScheduleDisposal(IDisposable item)
        {
            lock (m_lock)
            {
                m_scheduled.Add(item);
            }
        }

        /// <summary>
        /// Disposes every scheduled object in order and empties the list.
        /// </summary>
        /// <returns>False when any disposal failed.</returns>
        public bool TryDisposeAll()
        {
            lock (m_lock)
            {
                IDisposable[] items = m_scheduled.ToArray();
                m_scheduled.Clear();
                bool allDisposed = true;
                foreach (IDisposable item in items)
                {
                    try
                    {
                        item.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                        allDisposed = false;
                    }
                }
                return allDisposed;
            }
        }
    }
}
