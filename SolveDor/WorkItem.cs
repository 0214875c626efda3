using System;
using System.Linq;
using System.Threading;

namespace SolveDor
{
    class WorkItem
    {
        public delegate void WorkItemCallback();
        public event WorkItemCallback fWorkItemHandler;
        Mutex   fMutex;
        Thread  fThread;
        ManualResetEvent fEvent;
        bool    fRun;
        
        // Thread main loop
        void ThreadLoop()
        {
            try
            {
                bool b = fRun;
                while (b == true)
                {
                    // Several signals before the wake-up collapse into one handler run.
                    fEvent.WaitOne();

                    if (fMutex.WaitOne())
                    {
                        // reset the signal and check if any work itmes need to be done
                        fEvent.Reset();
                        b = fRun;
                        fMutex.ReleaseMutex();
                    }

                    if (b == true)
                    {
                        // handle the event
                        // A handler that throws ends only this run, not the loop.
                        try
                        {
                            if(fWorkItemHandler != null)
                                fWorkItemHandler();
                        }
                        catch(Exception e)
                        {
                            System.Console.WriteLine("\nException Caught in WorkItem");
                            System.Console.WriteLine("Message :{0} ", e.Message);
                        }
                    }                   
                }
            }
            catch(Exception)
            {
            }
        }

        public WorkItem()
        {
            fRun = true;
            fMutex = new Mutex();
            fEvent = new ManualResetEvent(false);
            fThread = new Thread(new ThreadStart(ThreadLoop));
            // A background thread ends with the program, so Quit does not leave the process running.
            fThread.IsBackground = true;
            fThread.Start();
        }

        public void Stop()
        {
            if (fMutex.WaitOne())
            {
                fRun = false;
                // Setting the event wakes the loop so it can see fRun false and exit.
                fEvent.Set();
                fMutex.ReleaseMutex();
            }
            // This blocks until any handler run in progress returns.
            fThread.Join();
        }

        // Signal the thread that there is some work to be done
        public void Signal()            // so the worker thread can be setup to do some work.
        {
            if (fMutex.WaitOne())
            {
                fEvent.Set();
                fMutex.ReleaseMutex();
            }
        }
    }
}
