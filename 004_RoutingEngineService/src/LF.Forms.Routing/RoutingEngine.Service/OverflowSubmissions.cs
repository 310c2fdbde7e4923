/*
 * Queues overflow routing requests by id and replays them on one dedicated worker thread until a
 * shared cancellation token is signalled. Producers call AddToDoSubmissions, which also stamps
 * LastAddedTime. The worker takes an id, deserializes the saved request file for it and starts
 * routing in overflow mode. Ids it has started are reconciled against the database and the ids
 * reported through AddToRoutingProcessedSubmissions once the queue has been quiet for about two
 * seconds. Reads that fail with an IOException are requeued if the file still exists, and other
 * failures move the file aside.
 */
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace QuaraZo.Routing
{
    public class OverflowSubmissions
    {
        /// <summary>
        /// Cancelling this ends the worker loop and also aborts a pending TryTake wait.
        /// </summary>
        static public CancellationTokenSource BlockingCancellationToken = new CancellationTokenSource();
        static public BlockingCollection<string> ToDoSubmissions = new BlockingCollection<string>();
        private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        static public DateTime LastAddedTime = DateTime.Now;
        /// <summary>
        /// Only the worker thread touches this set, and it is replaced wholesale by whatever
        /// CheckSubmissionsGetNonProcessed returns.
        /// </summary>
        private static HashSet<string> ProcessedOverflowSubmissions = new HashSet<string>();
        /// <summary>
        /// Concurrent because other threads can report ids through the public
        /// AddToRoutingProcessedSubmissions while the worker passes this dictionary on.
        /// </summary>
        static private ConcurrentDictionary<string, byte> RoutingProcessedSubmissions = new ConcurrentDictionary<string, byte>();

        public static void StartRoutingEngineOverflowService()
        {
            new Thread(new ThreadStart(ProcessOverflowSubmissions))
                { Name = "ProcessOverflowSubmissions" }.Start();
            FormsLoggingService.Current.LogInfo("Overflow submission thread started successfully.", sourceLocation: "Routing engine onStart evt");
        }

        public static void StopRoutingEngineOverflowService()
        {
            BlockingCancellationToken.Cancel(true);
            FormsLoggingService.Current.LogInfo("Overflow submission thread stopped successfully.", sourceLocation: "Routing engine onStop evt");
        }

        public static void AddToDoSubmissions(string uniqId)
        {
            // The write lock makes the enqueue and the LastAddedTime stamp one step for concurrent
            // producers.
            _lock.EnterWriteLock();
            try
            {
                ToDoSubmissions.Add(uniqId);
                LastAddedTime = DateTime.Now;
            }
            finally
            {
                if (_lock.IsWriteLockHeld) _lock.ExitWriteLock();
            }
        }

        public static void ProcessOverflowSubmissions()
        {
            // Throw out if instance is disabled
            if (RoutingEngineThrottler.IsRoutingEngineDisabled) return;
            try
            {
                FormsModel.SharedContracts.WCFServiceRegistry.OverflowSubmission = FormsModel.SharedContracts.WCFServiceStatus.STARTED;
                while (!BlockingCancellationToken.IsCancellationRequested)
                {
                    // Pause while the instance is disabled
                    if (RoutingEngineThrottler.IsRoutingEngineDisabled)
                    {
                        // Idling here still rechecks the cancellation token every second.
                        Thread.Sleep(1000);
                        continue;
                    }
                    using (LFFormsEntities lfFormsEntities = new LFFormsEntities())
                    {
                        using (RoutingEngineAppContext entityContext = new RoutingEngineAppContext(lfFormsEntities))
                        {
                            string pollingPath = null;
                            try
                            {
                                // Waits up to 6000 ms. A timeout returns false, while cancellation
                                // throws OperationCanceledException, which is caught below so the
                                // loop condition then ends the thread.
                                if (ToDoSubmissions.TryTake(out pollingPath, 6000, BlockingCancellationToken.Token))
                                {
                                    DataContractSerializer SubmissionSerializer = new DataContractSerializer(typeof(RoutingRequestParameters));
                                    using (FileStream fms = File.OpenRead(RoutingRequestToFile.GetRoutingErrorFilePath(pollingPath, true)))
                                    {
                                        RoutingEngineService res = new RoutingEngineService();
                                        // The request is fully deserialized before routing starts,
                                        // and the id is recorded only if StartRouting_Async
                                        // returns without throwing.
                                        res.StartRouting_Async((RoutingRequestParameters)SubmissionSerializer.ReadObject(fms), RoutingMode.OverflowRouting);
                                    }
                                    ProcessedOverflowSubmissions.Add(pollingPath);
                                }
                                else
                                {
                                    // On a timeout, pollingPath stays null so the finally block
                                    // does nothing, and reconciliation runs here instead, but only
                                    // when ids are pending.
                                    if (ProcessedOverflowSubmissions.Count > 0)
                                    {
                                        ProcessedOverflowSubmissions = RoutingEngineService.CheckSubmissionsGetNonProcessed(ProcessedOverflowSubmissions, entityContext, RoutingProcessedSubmissions);
                                    }
                                }
                            }
                            catch (IOException ex)
                            {
                                FormsLoggingService.Current.HandleError(entityContext, ex);
                                // Requeuing goes through AddToDoSubmissions, which refreshes
                                // LastAddedTime, so the finally block then sleeps the full two
                                // seconds before the retry is taken.
                                if (!string.IsNullOrEmpty(pollingPath) && File.Exists(RoutingRequestToFile.GetRoutingErrorFilePath(pollingPath, false))) AddToDoSubmissions(pollingPath);
                            }
                            catch (OperationCanceledException) { /* Catch if Cancel called */ }
                            catch (Exception ex)
                            {
                                FormsLoggingService.Current.HandleError(entityContext, ex);
                                // Any other failure, such as a file that does not deserialize,
                                // moves the request file out instead of requeuing it.
                                RoutingRequestToFile.MoveFileToInvalidSubmissions(pollingPath);
                            }
                            finally {
                                // Check Processed overflow submissions on 2 DIFFERENT scenarios -
                                // 1) When there's a timeout on taking and the list is not empty
                                // 2) When a message was processed and is the last one in queue at the moment

                                if (!string.IsNullOrEmpty(pollingPath))
                                {
                                    // Example: an id added at T and taken at T+0.5 s gives T+2 >
                                    // T+0.5, so the worker sleeps 2000 ms. At T+2.5 the stamp is
                                    // older than two seconds and reconciliation runs, unless
                                    // another id arrived during the sleep.
                                    Thread.Sleep(LastAddedTime.AddSeconds(2) > DateTime.Now ? 2000 : 50);
                                    if (LastAddedTime.AddSeconds(2) < DateTime.Now) // Nothing new has been added to ToDoSubmissions
                                    {
                                        ProcessedOverflowSubmissions = RoutingEngineService.CheckSubmissionsGetNonProcessed(ProcessedOverflowSubmissions, entityContext, RoutingProcessedSubmissions);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes the loop is logged with a fresh context and ends the
                // worker thread.
                using (LFFormsEntities lfFormsEntities = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext entityContext = new RoutingEngineAppContext(lfFormsEntities))
                    {
                        FormsLoggingService.Current.HandleError(entityContext, ex);
                    }
                }
            }
        }

        static public void AddToRoutingProcessedSubmissions(string uniqId, bool waitforLater)
        { 
            // TryAdd keeps the first value stored for an id, so a repeated report is ignored. The
            // value is 2 when waitforLater is set and 1 otherwise.
            RoutingProcessedSubmissions.TryAdd(uniqId, (byte)(waitforLater ? 2 : 1));
        }
    }
}
