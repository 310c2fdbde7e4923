/*
 * Sends each activated user a scheduled HTML digest of their ready and available tasks by email. A
 * control thread (CRAInternal) runs the lifecycle. ServiceStart and ServiceStop wake it through
 * CRAEvent. It loads settings, arms a one-shot timer, and on start creates a producer thread and
 * the consumer threads around a fresh blocking queue. Each timer tick (SignalProducer) re-arms the
 * timer for 24 hours and, on enabled weekdays, signals the producer, which pages through users,
 * queries their tasks, builds messages and queues them. Consumers take messages and send them
 * through SMTP clients the producer configures, while a shared counter tracks queued but unhandled
 * messages.
 */
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using WebCommonCtrls.Internal;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Globalization;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Xml.XPath;
using WebCommonCtrls;
using FormsResource.Properties;

namespace QuaraZo.Routing
{
    public sealed class AggregatedEmailNotificationService : ISelfManagedService
    {
        /// <summary>
        /// Lazily created shared instance handed out by Current. The public constructor still
        /// allows separate instances, each with its own threads, timer and queue.
        /// </summary>
        private static readonly Lazy<AggregatedEmailNotificationService> Instance = new Lazy<AggregatedEmailNotificationService>(() => new AggregatedEmailNotificationService());
        /// <summary>
        /// Auto-reset signal that wakes the control thread. ServiceStart and ServiceStop set it
        /// after updating CRAStart, so the control thread reads the new flag when it wakes.
        /// </summary>
        private AutoResetEvent CRAEvent = new AutoResetEvent(false);
        /// <summary>
        /// Auto-reset signal passed to the timer as its state. SignalProducer sets it on a
        /// scheduled day, and the stop path sets it so the producer wakes and sees
        /// autoProducerStart cleared. A signal set while the producer is busy stays set until its
        /// next WaitOne, and at most one pending signal is held.
        /// </summary>
        private AutoResetEvent autoProducerEvent = new AutoResetEvent(false);
        private Thread CRAThread = null;
        private Thread[] ConsumerThreads = null;
        /// <summary>
        /// Read by the control thread each time CRAEvent wakes it. True runs the start branch;
        /// false runs the shutdown branch and ends the thread.
        /// </summary>
        private bool CRAStart = true;

 

        /// <summary>
        /// One client per consumer thread, indexed by the digit that begins the consumer's thread
        /// name. The control thread allocates the array and the producer fills its slots with
        /// configured clients.
        /// </summary>
        private System.Net.Mail.SmtpClient[] _smtpClient = null;
        /// <summary>
        /// One-shot timer, created with period -1. It is re-armed by SignalProducer for 24 hours
        /// after each tick, or by UpdateConfig with a freshly computed delay.
        /// </summary>
        private System.Threading.Timer _timer = null;

        // Schedule related settings
        private string _triggerTimeEveryDay = "09:30 AM";
        /// <summary>
        /// Indexed by DayOfWeek cast to int, so 0 is Sunday and 6 is Saturday, the order LoadConfig
        /// fills it in.
        /// </summary>
        private bool[] _needTrigger = new bool[7];

        /// <summary>
        /// Number of consumer threads. Each consumer's SMTP client index is parsed from the single
        /// first character of its thread name, so indices must stay single digits.
        /// </summary>
        private static readonly int TOTAL_NUM_OF_COMSUMER_THREADS = 1;
        /// <summary>
        /// Page size for reading activated users in the producer, and the divisor for the batch
        /// count.
        /// </summary>
        private static readonly int BATCH_SIZE = 1500;
        /// <summary>
        /// 24 hours in milliseconds (1000 * 60 * 60 * 24 = 86,400,000). It is the timer's re-arm
        /// interval and the amount added to a negative first delay.
        /// </summary>
        private static readonly int TRIGGERED_INTERVAL_UNIT = 1000 * 60 * 60 * 24;
        /// <summary>
        /// Fallback time zone id passed when reading the server time zone option.
        /// </summary>
        private const string FORMS_SERVER_DEFAULT_TIMEZONE = "Pacific Standard Time";

        /// <summary>
        /// Recreated on every start, so a queue completed by an earlier stop is not reused.
        /// CompleteAdding on stop lets consumers finish what is queued and then leave their loop.
        /// </summary>
        private BlockingCollection<MailMessage> emailNotificationItems; // queue to store undelivered notifications
        private bool autoProducerStart = false;
        /// <summary>
        /// Incremented after each message is queued and decremented by a consumer after handling
        /// it, whether it was sent or not. The producer starts a new pass only when this is zero.
        /// </summary>
        private int undeliveredEmailsCounter = 0;
        /// <summary>
        /// Master switch from the aggregate notification settings. SignalProducer signals only when
        /// this and the current weekday's flag are both true.
        /// </summary>
        private bool _isEnabled;
        /// <summary>
        /// Subject and body text used until LoadConfig finds an automated digest template. The body
        /// is placed into the HTML as is, right after the greeting line.
        /// </summary>
        private string _emailSubject = "_emailSubject";
        private string _emailBody = "_emailBody";

        public static AggregatedEmailNotificationService Current
        {
            get
            {
                return Instance.Value;
            }
        }
        public AggregatedEmailNotificationService()
        {
        }

        /// <summary>
        /// Thread entry points. Thread.Start passes a single object, so each one receives the
        /// service instance and forwards to the matching instance method.
        /// </summary>
        private static void CRA(object parameter)
        {
            (parameter as AggregatedEmailNotificationService).CRAInternal();
        }

        private static void AutoProducer(object parameter)
        {
            (parameter as AggregatedEmailNotificationService).AutoProducerInternal();
        }

        private static void Consumer(object parameter)
        {
            (parameter as AggregatedEmailNotificationService).ConsumerInternal();
        }

        /// <summary>
        /// Runs for the life of the control thread. Settings and the timer are set up once before
        /// the loop. Each wake of CRAEvent then either starts the workers, after which the loop
        /// waits again for the stop signal, or tears them down and breaks out.
        /// </summary>
        private void CRAInternal()
        {
            LoadConfig();

            // The first due time comes from GetInitialTimeElapsed and the period is -1, so the
            // timer fires once until SignalProducer re-arms it.
            _timer = new Timer(SignalProducer, autoProducerEvent, GetInitialTimeElapsed(), -1);

            WCFServiceRegistry.AggregatedEmailNotification = WCFServiceStatus.Started;
            while (true)
            {
                try
                {
                    Thread autoProducerThread = null;
                    ConsumerThreads = null;

                    // Blocks until ServiceStart or ServiceStop sets CRAEvent. ServiceStart sets it
                    // before starting this thread, so the first wait returns at once with CRAStart
                    // true.
                    CRAEvent.WaitOne();
                    if (CRAStart)
                    {
                        // A fresh queue and a zero counter on each start, so leftovers from an
                        // earlier run cannot block the producer's zero-counter check.
                        emailNotificationItems = new BlockingCollection<MailMessage>(new ConcurrentQueue<MailMessage>());
                        undeliveredEmailsCounter = 0;

                        // Auto Producer
                        try
                        {
                            // Set before the thread starts so the producer's first wake sees it
                            // true.
                            autoProducerStart = true;
                            autoProducerThread = new Thread(AutoProducer) { IsBackground = true, Name = "AggregatedEmailNotificationServiceProducer" };
                            autoProducerThread.Start(this);
                        }
                        catch (Exception ex)
                        {
                            using (var entity = new LFFormsEntities())
                            using (var routingContext = new RoutingEngineAppContext(entity))
                            {
                                FormsLoggingService.Current.HandleError(routingContext, ex);
                                autoProducerThread = null;
                            }
                        }

                        // Consumer
                        _smtpClient = new System.Net.Mail.SmtpClient[TOTAL_NUM_OF_COMSUMER_THREADS];
                        try
                        {
                            // Consumer i uses SMTP slot i in the array sized just above. A
                            // consumer that fails to start is logged and left null, while the
                            // others still run.
                            ConsumerThreads = new Thread[TOTAL_NUM_OF_COMSUMER_THREADS];
                            for (int i = 0; i < TOTAL_NUM_OF_COMSUMER_THREADS; i++)
                            {
                                try
                                {
                                    // The index comes first in the name because ConsumerInternal
                                    // parses the first character to pick its SMTP client. For
                                    // example, i = 0 gives
                                    // "0AggregatedEmailNotificationServiceConsumer" and slot 0.
                                    ConsumerThreads[i] = new Thread(Consumer) { IsBackground = true, Name = String.Concat(i, "AggregatedEmailNotificationServiceConsumer") };
                                    ConsumerThreads[i].Start(this);
                                }
                                catch (Exception ex)
                                {
                                    using (var entity = new LFFormsEntities())
                                    using (var routingContext = new RoutingEngineAppContext(entity))
                                    {
                                        FormsLoggingService.Current.HandleError(routingContext, ex);
                                        ConsumerThreads[i] = null;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            using (var entity = new LFFormsEntities())
                            using (var routingContext = new RoutingEngineAppContext(entity))
                            {
                                FormsLoggingService.Current.HandleError(routingContext, ex);
                                ConsumerThreads = null;
                            }
                            // Reached only if building the thread array itself fails. The loop
                            // then goes back to waiting for the next signal.
                            continue;
                        }
                    }
                    else
                    {
                        // end the worker threads
                        try
                        {
                            // for Auto Producer:
                            autoProducerStart = false;
                            // Without this, the producer stays blocked until a timer tick that the
                            // disposal below prevents, so it would never reach its exit check.
                            autoProducerEvent.Set();//resume producer to check autoProducerStart
                            // Gives the producer up to 3 seconds to finish its current work and
                            // exit before aborting it.
                            if (autoProducerThread != null && !autoProducerThread.Join(3000))
                            {
                                autoProducerThread.Abort();
                            }
                        }
                        catch (Exception ex)
                        {
                            using (var entity = new LFFormsEntities())
                            using (var routingContext = new RoutingEngineAppContext(entity))
                            {
                                FormsLoggingService.Current.HandleError(routingContext, ex);
                            }
                        }
                        finally
                        {
                            autoProducerThread = null;
                        }

                        // clean up the timer
                        try
                        {
                            // Disposed so no further ticks signal a producer that is gone. A later
                            // ServiceStart runs CRAInternal on a new control thread, which creates
                            // a new timer.
                            _timer.Dispose();
                        }
                        catch (Exception ex)
                        {
                            using (var entity = new LFFormsEntities())
                            using (var routingContext = new RoutingEngineAppContext(entity))
                            {
                                FormsLoggingService.Current.HandleError(routingContext, ex);
                            }
                        }

                        // Marks the queue complete before joining the consumers. They keep taking
                        // what is left, and TryTake then returns false, which ends their loops so
                        // the joins can succeed.
                        emailNotificationItems.CompleteAdding();
                        // for Consumer:
                        try
                        {
                            if (ConsumerThreads != null)
                            {
                                for (int i = 0; i < TOTAL_NUM_OF_COMSUMER_THREADS; i++)
                                {
                                    // Each consumer gets up to 3 seconds to drain and exit before
                                    // it is aborted. Messages it has not taken by then stay in the
                                    // queue.
                                    if (ConsumerThreads[i] != null && !ConsumerThreads[i].Join(3000))
                                    {
                                        ConsumerThreads[i].Abort();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            using (var entity = new LFFormsEntities())
                            using (var routingContext = new RoutingEngineAppContext(entity))
                            {
                                FormsLoggingService.Current.HandleError(routingContext, ex);
                            }
                        }
                        finally
                        {
                            if (ConsumerThreads != null)
                            {
                                for (int i = 0; i < TOTAL_NUM_OF_COMSUMER_THREADS; i++)
                                {
                                    if (ConsumerThreads[i] != null)
                                    {
                                        ConsumerThreads[i] = null;
                                    }
                                }
                            }
                            ConsumerThreads = null;
                        }
                        // Leaves the control loop and ends the control thread. ServiceStart must
                        // create a new one for the service to run again.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions escaping either branch are logged here, and the loop waits on
                    // CRAEvent again.
                    using (var entity = new LFFormsEntities())
                    using (var routingContext = new RoutingEngineAppContext(entity))
                    {
                        FormsLoggingService.Current.HandleError(routingContext, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Waits for a signal and, unless stopping, runs one digest pass over all activated users,
        /// reading them in pages ordered by username.
        /// </summary>
        private void AutoProducerInternal()
        {
            while (true)
            {
                autoProducerEvent.WaitOne();
                if (!autoProducerStart)
                {
                    break;
                }

                // A signal that arrives while earlier messages are still queued or being sent is
                // used up with no pass, so passes never overlap.
                if (undeliveredEmailsCounter == 0)
                {
                    using (var entity = new LFFormsEntities())
                    using (var routingContext = new RoutingEngineAppContext(entity))
                    {
                        var emailNotificationParam = new EmailNotificationParam();
                        // Loads SMTP and display settings, retrying up to three times. On failure
                        // this pass is skipped and the producer waits for the next signal.
                        if (!TryToGetSettingInfoAndSpawnSMTPClients(entity, routingContext, emailNotificationParam))
                        {
                            continue;
                        }

                        // The bound is inclusive. batchNum is the total user count divided by
                        // BATCH_SIZE, so 3100 users give batchNum 2 and pages 0, 1 and 2 are read,
                        // the last holding the remainder.
                        for (int i = 0; i <= emailNotificationParam.batchNum; i++)
                        {
                            // Pagination because of batch limitations
                            var recentUserDBList = entity.cf_users.Where(u => u.is_activated == 1)
                                                             .OrderBy(b => b.username)
                                                             .Skip(i * BATCH_SIZE)
                                                             .Take(BATCH_SIZE)
                                                             .ToList();

                            foreach (var curUser in recentUserDBList)
                            {
                                // Blank or malformed addresses are skipped before any task query.
                                if (!String.IsNullOrEmpty(curUser.email) && IsValidEmailFormat(curUser.email))
                                {
                                    try
                                    {
                                        // Each user gets a separate context that is disposed after
                                        // that user, so entities loaded for one user go with it.
                                        // The outer context serves only paging and error logging.
                                        using (var newEntity = new LFFormsEntities())
                                        using (var newRoutingContext = new RoutingEngineAppContext(newEntity))
                                        {
                                            var webApiContext = new WebApiContext(newRoutingContext);
                                            // The task queries below run with this user set as the
                                            // current logon user. A user id of 0, or a user with
                                            // no tenant mapping, throws here; the catch below logs
                                            // it and moves on.
                                            webApiContext.CurrentLogonUserStub = GetCurrentLogonUserById(newRoutingContext, curUser.user_id);
                                            // Get "Ready" tasks
                                            var response = GetWorkerResumeDCListResponse(webApiContext, "Ready", "self");

                                            // Get "Available" tasks
                                            var responseForAvailableTasks = GetWorkerResumeDCListResponse(webApiContext, "New", "none");

                                            // Add the email response into the queue for async sending messages
                                            if (response.TotalCount + responseForAvailableTasks.TotalCount == 0)
                                            {
                                                // Users with no ready and no available tasks get no
                                                // email. This continue moves to the next user after
                                                // the using blocks dispose.
                                                continue;
                                            }
                                            var msg = ConstructEmailObj(curUser, response, responseForAvailableTasks, emailNotificationParam);
                                            // The queue has no bound, so Add never waits on
                                            // consumers. After a stop has completed the queue, Add
                                            // throws and the catch below logs it.
                                            emailNotificationItems.Add(msg);
                                            Interlocked.Increment(ref undeliveredEmailsCounter);
                                        }
                                        //This is a memory-intensive operation.
                                        GC.Collect();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure for one user is logged with the outer context
                                        // and the pass moves on to the next user. This covers a
                                        // bad sender address, a missing tenant mapping or a failed
                                        // task query.
                                        FormsLoggingService.Current.HandleError(routingContext, ex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ConsumerInternal()
        {
            MailMessage msg;
            // TryTake with timeout -1 blocks until a message arrives. It returns false only once
            // the queue is completed and empty, which ends the loop.
            while (emailNotificationItems.TryTake(out msg, -1))
            {
                using (var entity = new LFFormsEntities())
                using (var routingContext = new RoutingEngineAppContext(entity))
                {
                    // A message without recipients is skipped, but it still counts as handled in
                    // the decrement below.
                    if (msg.To.Count() > 0)
                    {
                        try
                        {
                            // Picks this consumer's SMTP client from the digit that starts its
                            // thread name, e.g. "0Aggregated..." gives index 0. A send failure is
                            // logged and the message is dropped.
                            int index = int.Parse(Thread.CurrentThread.Name.Substring(0, 1));
                            _smtpClient[index].Send(msg);
                        }
                        catch (Exception ex)
                        {
                            FormsLoggingService.Current.HandleError(routingContext, ex);
                        }
                        finally
                        {
                            // Disposes the message, including its alternate view, whether or not
                            // Send succeeded.
                            msg.Dispose();
                        }
                    }
                    // Decremented for every message taken, so the producer's next pass can start
                    // once all of them have been handled.
                    Interlocked.Decrement(ref undeliveredEmailsCounter);
                }
            }
        }

        public void ServiceStart(object[] args)
        {
            try
            {
                // The flag and the signal are set before the control thread exists. The auto-reset
                // event keeps the signal until that thread's first wait.
                CRAStart = true;
                CRAEvent.Set();
                CRAThread = new Thread(CRA) { IsBackground = true, Name = "AggregatedEmailNotificationServiceCRA" };
                CRAThread.Start(this);
                FormsLoggingService.Current.LogInfo("Aggregated email notification thread started successfully.", "Routing engine onStart evt");
            }
            catch (Exception ex)
            {
                using (var entity = new LFFormsEntities())
                using (var routingContext = new RoutingEngineAppContext(entity))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                    CRAThread = null;
                }
            }
        }

        public void ServiceStop()
        {
            try
            {
                // Clearing the flag and signalling makes the control thread run its shutdown
                // branch. The join waits up to 10 seconds, which covers that branch's 3-second
                // waits on the producer and consumers.
                CRAStart = false;
                CRAEvent.Set();
                if (CRAThread != null) { CRAThread.Join(10000); }
            }
            catch (Exception ex)
            {
                using (var entity = new LFFormsEntities())
                using (var routingContext = new RoutingEngineAppContext(entity))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            finally
            {
                // Cleared even if the join timed out, so a later ServiceStart always creates a new
                // control thread.
                CRAThread = null;
            }
        }

        private void SignalProducer(Object stateInfo)
        {
            // Any exception inside the callback, e.g. from the time zone lookup, is ignored by
            // IgnoreExceptions.
            CommonUtility.IgnoreExceptions(() =>
            {
                using (var entity = new LFFormsEntities())
                using (var routingContext = new RoutingEngineAppContext(entity))
                using (var optionRepo = new OptionRepository(routingContext))
                {
                    string curTimeZone = optionRepo.GetFormsServerTimeZone(FORMS_SERVER_DEFAULT_TIMEZONE);
                    // Current time in the configured server time zone, used to pick the weekday.
                    DateTime curTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", curTimeZone);
                    AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;

                    // Given that will trigger the automatic producer with a particular value, it can cause drifting issues. Hence trigger the timer every 24 hours.
                    this._timer.Change(TRIGGERED_INTERVAL_UNIT, Timeout.Infinite);

                    // DayOfWeek runs from Sunday = 0 to Saturday = 6, the same order as
                    // _needTrigger. A Wednesday tick, for example, checks _needTrigger[3].
                    int curDayInWeek = (int)curTime.DayOfWeek;

                    // If the service is disabled or the weekday is not selected, no signal is
                    // sent, but the timer has already been re-armed for the next day.
                    if (_isEnabled && _needTrigger[curDayInWeek])
                    {
                        autoEvent.Set();
                    }
                    return;
                }
            });
        }

        /// <summary>
        /// Reloads settings and reschedules the next tick from the new trigger time. Any exception
        /// from Change is ignored, for example when no timer has been created yet or it has been
        /// disposed.
        /// </summary>
        public void UpdateConfig()
        {
            LoadConfig();
            try
            {
                _timer.Change(GetInitialTimeElapsed(), Timeout.Infinite);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the digest schedule and the automated digest template. If anything throws, the
        /// error is logged and the fields keep what they held, possibly with only some of them
        /// updated.
        /// </summary>
        private void LoadConfig()
        {
            using (var entity = new LFFormsEntities())
            using (var routingContext = new RoutingEngineAppContext(entity))
            using (IOptionRepository optionRepo = new OptionRepository(routingContext))
            {
                try
                {
                    var aggregateNotificationConfig = optionRepo.GetAggregateNotificationSettings();
                    // Only the first template of the automated digest type is used. If none
                    // exists, the subject and body keep their current values.
                    var emailTemplateObj = entity.cf_templates.FirstOrDefault(t => t.templates_type == (int)EmailTemplateType.AutomatedDigest);

                    _isEnabled = aggregateNotificationConfig.IsEnabled;
                    _triggerTimeEveryDay = aggregateNotificationConfig.TriggerTime;
                    _needTrigger[0] = aggregateNotificationConfig.Sunday;
                    _needTrigger[1] = aggregateNotificationConfig.Monday;
                    _needTrigger[2] = aggregateNotificationConfig.Tuesday;
                    _needTrigger[3] = aggregateNotificationConfig.Wednesday;
                    _needTrigger[4] = aggregateNotificationConfig.Thursday;
                    _needTrigger[5] = aggregateNotificationConfig.Friday;
                    _needTrigger[6] = aggregateNotificationConfig.Saturday;
                    if (emailTemplateObj != null)
                    {
                        _emailSubject = emailTemplateObj.subject;
                        // Line breaks in the template body become spaces, so each CRLF and each
                        // lone LF turns into a single space.
                        _emailBody = emailTemplateObj.body.Replace("\r\n", " ").Replace("\n", " ").Replace("\n", " ");
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
        }

        /// <summary>
        /// Returns the milliseconds until the next configured trigger time in the server time zone.
        /// It defaults to one hour (3,600,000 ms) when the time cannot be computed or the
        /// difference is exactly zero.
        /// </summary>
        private int GetInitialTimeElapsed()
        {
            int initialTime = (int)1000 * 3600;
            using (var entity = new LFFormsEntities())
            using (var routingContext = new RoutingEngineAppContext(entity))
            using (var optionRepo = new OptionRepository(routingContext))
            {
                try
                {
                    string curTimeZone = optionRepo.GetFormsServerTimeZone(FORMS_SERVER_DEFAULT_TIMEZONE);
                    DateTime curTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "UTC", curTimeZone);
                    // Joins today's server-time date with the trigger text (e.g. "09:30 AM"),
                    // parses it and subtracts now. Trigger text that does not parse throws and is
                    // logged, leaving the one-hour default.
                    TimeSpan diff = DateTime.Parse(curTime.ToString("yyyy-MM-dd") + " " + _triggerTimeEveryDay) - curTime;
                    int calculatedWaitTime = (int)diff.TotalMilliseconds;
                    // A negative result means the trigger has already passed today, so the wait
                    // runs to the same time tomorrow. Now 10:00 with trigger 09:30 gives
                    // -1,800,000 + 86,400,000 = 84,600,000 ms (23.5 hours). Now 08:00 gives
                    // 5,400,000 ms.
                    if (calculatedWaitTime < 0)
                    {
                        initialTime = calculatedWaitTime + TRIGGERED_INTERVAL_UNIT;
                    }
                    else if (calculatedWaitTime > 0)
                    {
                        // fire it the first time a configuration is changed
                        initialTime = calculatedWaitTime;
                    }
                }
                catch (Exception ex)
                {
                    // If the time diff is in correct format, the exception will be caught in the most outer loop. Otherwise, set it as the default.
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            if (initialTime < 0 || initialTime > int.MaxValue)
            {
                initialTime = (int)1000 * 3600;
            }
            return initialTime;
        }

        /// <summary>
        /// Builds the user identity for task queries. An id of 0 throws NoAuthenException, and the
        /// tenant comes from the user's first tenant mapping, so a user without any mapping makes
        /// First throw.
        /// </summary>
        private LfFormsUser GetCurrentLogonUserById(IEntityContext appContext, int userId)
        {
            if (userId == 0)
            {
                throw new NoAuthenException("");
            }

            using (var userRepo = new global::Forms.Persistence.EntityFramework.Repositories.UserRepository(appContext))
            {
                var currentLogonUser = userRepo.GetSingleUserById(userId);

                return new LfFormsUser(appContext)
                {
                    SID = currentLogonUser.sid,
                    TenantId = currentLogonUser.cf_tenant_user_mapping.First().tenant_id,
                    FullUserName = currentLogonUser.username,
                    UserId = userId
                };
            }
        }

        /// <summary>
        /// Accepts an address exactly when the MailAddress constructor parses it. Only
        /// FormatException is caught, so the caller checks for null or empty first.
        /// </summary>
        private bool IsValidEmailFormat(string emailaddress)
        {
            try
            {
                new System.Net.Mail.MailAddress(emailaddress);
                return true;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Queries worker resumes for the user set in webApiContext. Only workerStatus and
        /// filterByTaskOwner vary between callers, here ("Ready", "self") and ("New", "none").
        /// Every field list, filter and sort option is fixed below.
        /// </summary>
        private WorkerResumeDCListResponse GetWorkerResumeDCListResponse(WebApiContext webApiContext, string workerStatus, string filterByTaskOwner)
        {
            var roles = "all";
            var fields = "approvers,instance,resumeId,status,stepName,taskOwner,workerInstance,team,dueDate,draftId,dateCreated,priority,assignDate";
            var workerInstanceRelatedFields = "all";
            var instanceRelatedFields = "status,instanceId, updateDate";
            var instanceStatusFields = "quick";
            var fieldsInProcesses = "id,bpName,processId,initiator,startDate,endDate,status,title,bpId";
            var filterWorkerResumeByInstanceStatus = "Running";
            var pageNumber = -1;
            var pageStartIndex = 0;
            var sortBy = "duedate_asc";
            var sortByList = "priority_des";
            var filterByMemberOf = "self";
            var filterByMemberOfList = "";
            var filterByInitiator = "";
            var filterByTeam = "";
            var filterByTaskName = "";
            var filterByDueDateLowerBound = "";
            var filterByDueDateUpperBound = "";
            var onlyTotalCount = true;
            var keyword = "";
            var orderBy = "";
            var filterInstanceByIds = "all";
            return new WorkerResumeServices(webApiContext,
                                            roles,
                                            fields,
                                            filterByMemberOf,
                                            workerInstanceRelatedFields,
                                            instanceRelatedFields,
                                            instanceStatusFields,
                                            fieldsInProcesses,
                                            filterWorkerResumeByInstanceStatus,
                                            workerStatus,
                                            filterByTaskOwner,
                                            filterInstanceByIds).Get(webApiContext,
                                                                     pageNumber,
                                                                     pageStartIndex,
                                                                     sortBy,
                                                                     sortByList,
                                                                     filterByMemberOfList,
                                                                     filterByInitiator,
                                                                     filterByTeam,
                                                                     filterByTaskName,
                                                                     filterByDueDateLowerBound,
                                                                     filterByDueDateUpperBound,
                                                                     keyword,
                                                                     onlyTotalCount,
                                                                     orderBy,
                                                                     true);
        }

        /// <summary>
        /// Builds the HTML body. It starts with a small inline style block and a greeting with the
        /// HTML-encoded display name (the username when that is empty), followed by the template
        /// body. Then comes one table each for assigned and available tasks, each present only when
        /// its TotalCount is above zero.
        /// </summary>
        private string ConstructEmailBody(cf_users curUser, WorkerResumeDCListResponse response, WorkerResumeDCListResponse responseForAvailableTasks, EmailNotificationParam emailNotificationParam)
        {
            var sbBody = new StringBuilder();
            sbBody.Append(@"<style>");
            sbBody.Append(@"table {border-collapse: collapse;width: 100%;}");
            sbBody.Append(@"td, th {border: 1px solid #dddddd;text-align: left;padding: 8px;}");
            sbBody.Append(@"</style>");
            sbBody.Append(String.Format("<br>{0},<br>{1}",
                                         WebUtility.HtmlEncode(!String.IsNullOrEmpty(curUser.displayname) ? curUser.displayname : curUser.username),
                                         _emailBody));
            if (response.TotalCount > 0)
            {
                // Rows sort by due date with undated tasks last (null becomes DateTime.MaxValue).
                // Ties go to the higher priority first, then the earlier assignment date, again
                // with missing dates last.
                var resultForResume = response.WorkerResumeDCList.OrderBy(x => x.DueDate ?? DateTime.MaxValue)
                                                                 .ThenByDescending(x => x.Priority)
                                                                 .ThenBy(x => x.AssignDate ?? DateTime.MaxValue).ToList();

                // The heading shows how many items the returned list holds, which matches the rows
                // below.
                sbBody.Append(String.Format(@"<br>{0}: {1} <br>", Resources.STR_TASKS_ASSIGNED_TO_YOU, response.WorkerResumeDCList.Count()));
                sbBody.Append(String.Format(@"<table><tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td></tr>",
                                             Resources.STR_PROCESS,
                                             Resources.STR_INBOX_HEADER_TASK_NAME,
                                             Resources.STR_INSTANCE,
                                             Resources.STR_DUE_DATE,
                                             Resources.STR_PRIORITY,
                                             Resources.STR_DATE_ASSIGNED,
                                             Resources.STR_RE_HYPERLINK));

                foreach (var resume in resultForResume)
                {
                    // Text cells from process data are HTML-encoded. Dates use the configured
                    // format with the current thread's culture, which the producer thread set from
                    // DefaultLanguage before building any body. Priority maps by number, e.g. 2 to
                    // the high label.
                    sbBody.Append(String.Format(@"<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td>",
                                  WebUtility.HtmlEncode(resume.instance.BPName),
                                  WebUtility.HtmlEncode(resume.StepName),
                                  WebUtility.HtmlEncode(resume.instance.Title),
                                  resume.DueDate.HasValue ? resume.DueDate.Value.ToString(emailNotificationParam.DefaultDateTimeFormat, CultureInfo.GetCultureInfoByIetfLanguageTag(Thread.CurrentThread.CurrentCulture.IetfLanguageTag)) : string.Empty,
                                  emailNotificationParam.priorityArray[(int)resume.Priority],
                                  resume.AssignDate.HasValue ? resume.AssignDate.Value.ToString(emailNotificationParam.DefaultDateTimeFormat, CultureInfo.GetCultureInfoByIetfLanguageTag(Thread.CurrentThread.CurrentCulture.IetfLanguageTag)) : string.Empty));
                    // Trailing slashes on the host are trimmed so the link has a single slash. A
                    // host ending in "/" with resume id 42 becomes the host followed by
                    // "/form/approval/42".
                    var constructedUrl = emailNotificationParam.formsHost.TrimEnd('/') + "/form/approval/" + String.Format("{0}", resume.ResumeId);
                    sbBody.Append(String.Format(@"<td><a href=""{0}"">{1}</a></td></tr>", constructedUrl, constructedUrl));
                }
                sbBody.Append(@"</table>");
            }
            if (responseForAvailableTasks.TotalCount > 0)
            {
                // Same ordering as the assigned-tasks table.
                var resultForAvailableTasks = responseForAvailableTasks.WorkerResumeDCList.OrderBy(x => x.DueDate ?? DateTime.MaxValue)
                                                                                           .ThenByDescending(x => x.Priority)
                                                                                           .ThenBy(x => x.AssignDate ?? DateTime.MaxValue).ToList();

                sbBody.Append(String.Format(@"<br>{0}: {1} <br>", Resources.STR_AVAILABLE_TASKS, responseForAvailableTasks.WorkerResumeDCList.Count()));
                sbBody.Append(String.Format(@"<table><tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td></tr>",
                                             Resources.STR_PROCESS,
                                             Resources.STR_INBOX_HEADER_TASK_NAME,
                                             Resources.STR_INSTANCE,
                                             Resources.STR_DUE_DATE,
                                             Resources.STR_PRIORITY,
                                             Resources.STR_DATE_ASSIGNED,
                                             Resources.STR_RE_HYPERLINK));

                foreach (var resume in resultForAvailableTasks)
                {
                    // Cells are built the same way as in the assigned-tasks table, with the same
                    // encoding, date formatting and priority labels.
                    sbBody.Append(String.Format(@"<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td>",
                                WebUtility.HtmlEncode(resume.instance.BPName),
                                WebUtility.HtmlEncode(resume.StepName),
                                WebUtility.HtmlEncode(resume.instance.Title),
                                resume.DueDate.HasValue ? resume.DueDate.Value.ToString(emailNotificationParam.DefaultDateTimeFormat, CultureInfo.GetCultureInfoByIetfLanguageTag(Thread.CurrentThread.CurrentCulture.IetfLanguageTag)) : string.Empty,
                                emailNotificationParam.priorityArray[(int)resume.Priority],
                                resume.AssignDate.HasValue ? resume.AssignDate.Value.ToString(emailNotificationParam.DefaultDateTimeFormat, CultureInfo.GetCultureInfoByIetfLanguageTag(Thread.CurrentThread.CurrentCulture.IetfLanguageTag)) : string.Empty));

                    var constructedUrl = emailNotificationParam.formsHost.TrimEnd('/') + "/form/approval/" + String.Format("{0}", resume.ResumeId);
                    sbBody.Append(String.Format(@"<td><a href=""{0}"">{1}</a></td></tr>", constructedUrl, constructedUrl));
                }
                sbBody.Append(@"</table>");
            }
            return sbBody.ToString();
        }

        /// <summary>
        /// Wraps the body in a UTF-8 HTML message from the configured sender to the user. An
        /// invalid sender address makes the MailAddress constructor throw, and the producer logs
        /// that for the user.
        /// </summary>
        private MailMessage ConstructEmailObj(cf_users curUser, WorkerResumeDCListResponse response, WorkerResumeDCListResponse responseForAvailableTasks, EmailNotificationParam emailNotificationParam)
        {
            var msg = new MailMessage()
            {
                IsBodyHtml = true,
                Priority = MailPriority.Normal,
                BodyEncoding = Encoding.UTF8,
                From = new MailAddress(emailNotificationParam.EmailSender),
                Subject = _emailSubject,
                To = { new MailAddress(curUser.email) },
                Body = ConstructEmailBody(curUser, response, responseForAvailableTasks, emailNotificationParam)
            };
            // The same HTML is also attached as a text/html alternate view.
            AlternateView alt = AlternateView.CreateAlternateViewFromString(msg.Body, Encoding.UTF8, "text/html");
            msg.AlternateViews.Add(alt);
            return msg;
        }

        /// <summary>
        /// Prepares one pass. Date format, thread culture and priority labels are set once. Then up
        /// to three attempts, 3 seconds apart, read the user count, email settings, host URL and
        /// mail timeout and build each consumer's SMTP client. Returns false after three failures,
        /// which makes the producer skip the pass.
        /// </summary>
        private bool TryToGetSettingInfoAndSpawnSMTPClients(LFFormsEntities entity, RoutingEngineAppContext routingContext, EmailNotificationParam emailNotificationParam)
        {
            EmailParam emailParam = null;
            int tryCount = 0;
            // Date format from the app settings, used for due and assigned dates in the body.
            emailNotificationParam.DefaultDateTimeFormat = Localization.RetrieveCurrentDateTimeFormat(ConfigurationManager.AppSettings);
            var DefaultLanguageCode = ConfigurationManager.AppSettings["DefaultLanguage"];

            // Only required to set once as the service will be restarted when there is a change in the setting
            if (DefaultLanguageCode != null)
            {
                try
                {
                    // Sets the culture of the producer thread. That same thread later formats
                    // dates and reads resource strings in ConstructEmailBody.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(DefaultLanguageCode);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(DefaultLanguageCode);
                }
                catch
                {
                    // In case if the LCID in DefaultLanguage setting couldn't be recognized; 
                    // just do nothing here as the default en-US culture will be used
                }
            }

            // Indexed by a task's numeric priority: 0 none, 1 medium, 2 high, 3 urgent.
            emailNotificationParam.priorityArray = new string[4] { Resources.STR_NO_PRIORITY, Resources.STR_PRIORITY_MEDIUM, Resources.STR_PRIORITY_HIGH, Resources.STR_PRIORITY_URGENT };

            while (tryCount < 3)
            {
                try
                {
                    // Counts all users, activated or not. Pages beyond the activated users simply
                    // come back empty.
                    emailNotificationParam.totalRecords = entity.cf_users.Count();
                    // Integer division, e.g. 3100 / 1500 = 2. The producer's inclusive loop then
                    // reads three pages.
                    emailNotificationParam.batchNum = emailNotificationParam.totalRecords/ BATCH_SIZE;

                    // The settings row with id 0 holds the serialized email parameters. If it is
                    // missing, FirstOrDefault yields null and the property access throws, which
                    // counts as a failed attempt.
                    emailParam = EmailParam.Deserialize(entity.cf_settings.FirstOrDefault(r => r.id == 0).setting);
                    emailNotificationParam.SMTPpassword = LFEncryptionProvider.Decrypt(emailParam.EmailPassword);
                    emailNotificationParam.EmailSender = emailParam.EmailSender;

                    using (var optionRepo = new OptionRepository(routingContext))
                    {
                        // Mail timeout option in seconds, with "200" passed as its default. It is
                        // multiplied by 1000 below for SmtpClient, so 200 becomes 200,000 ms. A
                        // non-numeric value throws and counts as a failed attempt.
                        int timeout = int.Parse(optionRepo.GetFormsOptions(OptionKeys.MailTimeOut, true, "200"));
                        string formsHost = optionRepo.GetFormsOptions(OptionKeys.ServerUrl, false);
                        string userDefinedFormsHost = optionRepo.GetFormsOptions(OptionKeys.UserDefinedFormsServerUrl, true, "");
                        // A non-empty user-defined server URL takes the place of the stored server
                        // URL for task links.
                        if (!String.IsNullOrEmpty(userDefinedFormsHost))
                        {
                            formsHost = userDefinedFormsHost;
                        }

                        emailNotificationParam.formsHost = formsHost;

                        // Fills the array allocated by the control thread, replacing any clients
                        // from an earlier pass.
                        for (int i = 0; i < TOTAL_NUM_OF_COMSUMER_THREADS; i++)
                        {
                            _smtpClient[i] = new System.Net.Mail.SmtpClient()
                            {
                                Host = emailParam.SMTPServer,
                                Port = emailParam.EmailPort,
                                EnableSsl = emailParam.EmailUseSSL,
                                Timeout = timeout * 1000
                            };
                            _smtpClient[i].Credentials = new NetworkCredential(emailParam.EmailUserName, emailNotificationParam.SMTPpassword);
                        }
                    }
                }
                catch (Exception e)
                {
                    tryCount++;
                    FormsLoggingService.Current.HandleInfoError(
                        routingContext,
                        LFFormsExceptionFactory.Current.NewExceptionToLog(e, QuaraZo.CommonUtils.Exceptions.FormsErrorCode.EmailSettingRetrivialFail));
                    // Waits 3 seconds before the next attempt. A third failure leaves tryCount at
                    // 3, which ends the loop.
                    Thread.Sleep(3000);
                    continue;
                }
                break;
            }

            if (tryCount >= 3)
            {
                // Failed to retrieve the setting after 3 attempts.
                return false;
            }

            return true;
        }

        /// <summary>
        /// The email parameter for AggregatedEmailNotificationService.
        /// </summary>
        private class EmailNotificationParam
        {
            public string DefaultDateTimeFormat;
            public int totalRecords;
            /// <summary>
            /// Last page index for the producer's user paging (totalRecords / BATCH_SIZE), read
            /// with an inclusive bound.
            /// </summary>
            public int batchNum;
            public string SMTPpassword;
            /// <summary>
            /// Base URL for approval links. Trailing slashes are trimmed when each link is built.
            /// </summary>
            public string formsHost;
            public string EmailSender;
            /// <summary>
            /// Priority labels, indexed by a task's numeric priority when table rows are built.
            /// </summary>
            public string[] priorityArray;
        }
    }
}
