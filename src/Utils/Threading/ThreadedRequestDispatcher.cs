/*
 * Requests wait in a queue until Run starts worker threads. Each worker takes requests one by one
 * under the queue's lock until the queue is empty, then ends. A request queued after the workers
 * have ended waits for the next Run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Adobe.WelteTia.Utils.Threading
{
    // runs the queued requests on up to one worker thread a processor, each request once
    public class ThreadedRequestDispatcher
    {
        private Queue<IRequest> mQueue = new Queue<IRequest>();

        public void QueueRequest(IRequest request)
        {
            lock (mQueue)
            {
                mQueue.Enqueue(request);
            }
        }

        // with waitForCompletion, returns once every queued request is done
        public void Run(bool waitForCompletion)
        {
            int count;
            lock (mQueue)
            {
                // With 8 processors and 3 requests this starts 3 threads; an empty queue starts
                // none, and Run returns at once.
                count = Math.Min(Environment.ProcessorCount, mQueue.Count);
            }

            Thread[] workers = new Thread[count];
            for (int i = 0; i < count; i++)
            {
                workers[i] = new Thread(processQueue);
                // Background threads don't keep the process alive when Run doesn't wait for them.
                workers[i].IsBackground = true;
                workers[i].Start();
            }

            if (waitForCompletion)
            {
                foreach (Thread worker in workers)
                    worker.Join();
            }
        }

        private void processQueue()
        {
            while (true)
            {
                IRequest request;
                lock (mQueue)
                {
                    // Checking and dequeuing under one lock keeps two workers from both taking the
                    // last request.
                    if (mQueue.Count == 0)
                        return;
                    request = mQueue.Dequeue();
                }
                // The request runs outside the lock so the other workers can dequeue in the
                // meantime.
                request.ProcessRequest();
            }
        }
    }
}
