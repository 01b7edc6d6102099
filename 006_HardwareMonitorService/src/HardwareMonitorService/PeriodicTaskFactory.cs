/*
 * Runs an action repeatedly on a long-running background task. After an optional delay, a loop
 * starts each run as a child task, may wait for it, then waits out the interval until an iteration
 * count, a duration or cancellation ends it. Cancellation surfaces as OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareMonitorService
{
    // This is my additional extension functions for Run periodic task. 
    // Reference : http://stackoverflow.com/questions/20940738/how-do-i-implement-periodic-tasks-using-the-new-task-async-pattern 
    internal class PeriodicTaskFactory
    {
        public static Task Start(Action action, int intervalInMilliseconds = Timeout.Infinite, int delayInMilliseconds = 0,
                        int duration = Timeout.Infinite, int maxIterations = -1, bool synchronous = false,
                        CancellationToken cancelToken = new CancellationToken(),
                        TaskCreationOptions periodicTaskCreationOptions = TaskCreationOptions.None)
        {
            var stopWatch = new Stopwatch();

            // The token is checked again inside the child task, so a run queued just before
            // cancellation exits without calling the action.
            Action wrapperAction = () =>
            {
                CheckIfCancelled(cancelToken);
                action();
            };

            Action mainAction = () =>
            {
                MainPeriodicTaskAction(intervalInMilliseconds, delayInMilliseconds, duration, maxIterations, cancelToken,
                    stopWatch, synchronous, wrapperAction, periodicTaskCreationOptions);
            };

            // LongRunning asks for a dedicated thread, since the loop blocks for the whole life of
            // the periodic work.
            return Task.Factory.StartNew(mainAction, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        private static void MainPeriodicTaskAction(int intervalInMilliseconds, int delayInMilliseconds, int duration, 
                        int maxIterations, CancellationToken cancelToken, Stopwatch stopWatch, bool synchronous, Action wrapperAction, TaskCreationOptions periodicTaskCreationOptions)
        {
            // Runs are attached to the loop's task, so the returned task completes only after the
            // runs it started have finished.
            var childTaskCreationOptions = TaskCreationOptions.AttachedToParent | periodicTaskCreationOptions;
            CheckIfCancelled(cancelToken);

            if (delayInMilliseconds > 0)
                Thread.Sleep(delayInMilliseconds);

            // Zero means no run at all; a negative value means no limit.
            if (maxIterations == 0) return;

            int iterations = 0;

            using (var periodResetEvent = new ManualResetEventSlim(false))
            {
                do
                {
                    CheckIfCancelled(cancelToken);

                    var task = Task.Factory.StartNew(wrapperAction, cancelToken, childTaskCreationOptions, TaskScheduler.Current);
                    // Wait for task complete 
                    if (synchronous)
                    {
                        stopWatch.Start();
                        try
                        {
                            task.Wait(cancelToken);
                        }
                        catch (Exception)
                        {
                            // eat the exception
                        }
                        stopWatch.Stop();
                    }

                   // An infinite interval means one run, then the loop ends.
                   if (intervalInMilliseconds == Timeout.Infinite) break; // if -1 -> no loop required  

                    iterations++;
                    // For example, maxIterations 3 gives three runs with two interval waits
                    // between them.
                    if (maxIterations > 0 && iterations >= maxIterations) // if maxIterations = positive no. -> break after number of iterations reached
                        break;

                    Console.WriteLine(DateTime.Now.ToString("ss.ffff")); // interval check

                    try
                    {
                        // The event is never set, so the wait ends when the interval times out or
                        // throws when the token is cancelled.
                        stopWatch.Start();
                        // WaitHandle.WaitOne, ManualResetEventSlim.Wait, Thread.Sleep, Task.Wait, Task.Delay 
                        // There might be small time tolorance between method (If accurate time is needed) 
                        // http://blogs.msdn.com/b/pfxteam/archive/2012/02/12/10266988.aspx
                        // Basically accurate timing need Native OS method and it's difficult. 
                        periodResetEvent.Wait(intervalInMilliseconds, cancelToken);
                        stopWatch.Stop();
                    }
                    finally
                    {
                        periodResetEvent.Reset();
                    }

                    // The stopwatch runs only during task waits and interval waits, so duration is
                    // compared with that summed time. A duration of zero or less, including
                    // Timeout.Infinite, never ends the loop.
                    CheckIfCancelled(cancelToken);

                } while (duration <= 0 || stopWatch.ElapsedMilliseconds < duration);
            }
        }

        private static void CheckIfCancelled(CancellationToken cancellationToken)
                        => cancellationToken.ThrowIfCancellationRequested(); // if cancelled throw error 
    }
 }
