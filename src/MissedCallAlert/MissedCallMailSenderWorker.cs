/*
 * Sends delayed e-mail alerts for missed calls on one background thread. Callers enqueue a journal
 * entry together with the user and a directory record, and the worker takes the items one at a
 * time. It waits until each item is at least the configured delay old, reloads the entry from the
 * journal adapter, and mails only if the refreshed entry counts as a real or other missed call
 * under that user's configuration. The queue is shared between caller threads and the worker under
 * a lock, and two AutoResetEvents wake the worker for new items or for shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.MessageStore.MailTemplates;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.VDir.Mapping;


namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
internal class MissedCallMailSenderWorker
{
    /// <summary>
    /// Holds one pending notification; CreationTime is stamped in UTC at enqueue time and is the
    /// base for the send delay, not the call time of the journal entry.
    /// </summary>
    class SendMailQueueItem
    {
        public DateTime CreationTime { get; private set; }
        public ATGuid UserGuid { get; private set; }
        public EfJournalEntry JournalEntry { get; private set; }
        public VDRecord SearchResult { get; private set; }

        public SendMailQueueItem(ATGuid a_userGuid, EfJournalEntry a_newJournalEntry, VDRecord a_searchResult)
        {
            this.CreationTime = DateTime.UtcNow;
            this.UserGuid = a_userGuid;
            this.JournalEntry = a_newJournalEntry;
            this.SearchResult = a_searchResult;
        }
    }

    /// <summary>
    /// Loop condition of the worker; StopWorker clears it before setting the events, so the woken
    /// worker sees false and leaves its loop instead of starting another wait.
    /// </summary>
    private bool m_isStarted;
    private Thread m_worker;
    private Queue<SendMailQueueItem> m_sendMailQueue = new Queue<SendMailQueueItem>();
    private object m_lock_sendMailQueue = new object();
    /// <summary>
    /// Set on every enqueue and on stop. Several Sets before a wait collapse into one wake-up,
    /// which loses nothing because the worker only waits when it found the queue empty.
    /// </summary>
    private AutoResetEvent m_sendMailEvent = new AutoResetEvent(false);
    /// <summary>
    /// Only StopWorker sets this event; it cuts the per-item age wait short so shutdown need not
    /// sit out the full delay.
    /// </summary>
    private AutoResetEvent m_waitUntilOldEnough = new AutoResetEvent(false);
    /// <summary>
    /// Serves both as the minimum age before an item is sent and as the timeout of the idle wait on
    /// an empty queue.
    /// </summary>
    private int m_sendWaitTimeInSeconds;
    private MailTemplateLoader m_templates;

    private readonly TelephonyJournalModuleInfo m_root;

    public MissedCallMailSenderWorker(TelephonyJournalModuleInfo a_root, MailTemplateLoader a_templates, int a_sendWaitTimeInSeconds)
    {
        this.m_root = a_root ?? throw new ArgumentNullException(nameof(a_root));
        // The template loader is used only in CreateMailItem to pick a template by the user's
        // language.
        this.m_templates = a_templates;
        this.m_sendWaitTimeInSeconds = a_sendWaitTimeInSeconds;
    }

    /// <summary>
    /// Starten...
    /// </summary>
    internal void StartWorker()
    {
        // Settings are reloaded on every start. If sending is disabled, a running worker is
        // stopped, no thread is created and queued items are never processed.
        MissedCallConfiguration.LoadSettingsAndWriteLog();

        if (!MissedCallConfiguration.IsMissedCallMailSenderEnabled)
        {
            // Ist nicht konfiguriert...
            StopWorker();
            return;
        }

        // A running worker is stopped before a new one starts, so at most one thread drains the
        // queue. A stop signal the old worker did not take must not cut the new one's wait short.
        StopWorker();
        this.m_waitUntilOldEnough.Reset();

        this.m_isStarted = true;
        lock (this.m_lock_sendMailQueue)
        {
            // Items queued before this start, including any left over by a previous worker, are
            // discarded and never mailed.
            this.m_sendMailQueue.Clear();
        }
        this.m_worker = new Thread(this.SendMailAsyncDoWork);
        this.m_worker.IsBackground = true;
        this.m_worker.Start();
    }

    /// <summary>
    /// Beenden...
    /// </summary>
    internal void StopWorker()
    {
        try
        {
            // The field is cleared before stopping, so a second StopWorker call, such as the one
            // StartWorker makes when sending is disabled, finds no worker and does nothing.
            Thread worker = this.m_worker;
            this.m_worker = null;

            if (worker != null)
            {
                // The flag is only cleared when a worker existed; without a worker there is no
                // loop to end.
                this.m_isStarted = false;

                this.m_sendMailEvent.Set();
                this.m_waitUntilOldEnough.Set();

                // Gives the worker up to 15 seconds to finish its current item after both events
                // are signalled.
                worker.Join(TimeSpan.FromSeconds(15.0));

                // If Join timed out and the thread is still waiting or running, it is aborted.
                // SendMailAsyncDoWork catches the abort and calls ResetAbort so it can log its
                // exit. The Background flag is masked out, as the worker always carries it.
                ThreadState state = worker.ThreadState & ~ThreadState.Background;
                if(state == ThreadState.WaitSleepJoin || state == ThreadState.Running)
                {
                    worker.Abort();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Journaleintrag zur Sendeliste hinzufügen...
    /// </summary>
    /// <param name="a_userGuid"></param>
    /// <param name="a_entryCall"></param>
    /// <param name="a_searchResult"></param>
    internal void AddJRNEntryToQueue(ATGuid a_userGuid, EfJournalEntry a_entryCall, VDRecord a_searchResult)
    {
        // The log call runs inside the lock, so the enqueue order and the log order match.
        lock (m_lock_sendMailQueue)
        {
            Log.MissedCall.LOG_DEBUGHIGH("MissedCallMailSender.SendMail"
                        , "Journaleintrag: {0} Benutzer {1} - Zur SendeQueue hinzugefügt"
                        , a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid));
            this.m_sendMailQueue.Enqueue(new SendMailQueueItem(a_userGuid, a_entryCall, a_searchResult));
        }

        // Signalled after the lock is released, so the woken worker can take the queue lock at
        // once.
        this.m_sendMailEvent.Set();
    }

    /// <summary>
    /// Warten bis der Journaeleintrag alt genug für den Versand ist bzw. bis der Worker Thread herunterfährt...
    /// </summary>
    private void WaitUntilOldEnough(SendMailQueueItem a_item)
    {
        // Example: with a 60 second delay and an item created 20.4 seconds ago, the age is 20.4,
        // the cast below truncates it to 20, and the worker waits 40 seconds, sending at an age of
        // about 60.4 seconds.
        double ageInSeconds = (DateTime.UtcNow - a_item.CreationTime).TotalSeconds;

        if (ageInSeconds < this.m_sendWaitTimeInSeconds)
        {
            // Entry ist noch zu jung für den Versand...
            int waitTimeInSeconds = this.m_sendWaitTimeInSeconds - (int) ageInSeconds;

            // If the clock was set back, the computed age is negative, so the wait could exceed
            // the configured delay; it is capped at one full delay.
            if (waitTimeInSeconds > this.m_sendWaitTimeInSeconds)
            {
                // Uhrzeit wurde zurückgestellt...
                waitTimeInSeconds = this.m_sendWaitTimeInSeconds;
            }

            // With a zero delay a backwards clock gives a positive wait that the cap above brings
            // back to zero, so this check skips the wait entirely.
            if (waitTimeInSeconds > 0)
            {
                // Returns early when StopWorker sets the event; the result is not checked because
                // the caller tests m_isStarted afterwards.
                this.m_waitUntilOldEnough.WaitOne(TimeSpan.FromSeconds(waitTimeInSeconds));
            }
        }
    }

    //------------------------------------------------------------------------------
    // Send Key WorkerThread
    //------------------------------------------------------------------------------

    /// <summary>
    /// Work-Thread für async MissedCallMailSend.
    /// </summary>
    private void SendMailAsyncDoWork()
    {
        // Kein Context für den Thread...
        AuthenticationCallContext.DeleteContext();

        Log.MissedCall.LOG_DEBUG("MissedCallMailSender.SendMailAsyncWorker"
                    , "MissedCallMailSender - Worker Thread gestartet!");

        try
        {
            while (m_isStarted)
            {
                // The inner ThreadAbortException catch does not reset the abort, so the runtime
                // re-raises it at the end of that catch and it reaches the outer handler, which
                // ends the loop.
                try
                {
                    SendMailQueueItem item = null;

                    // Only the dequeue runs under the lock; the age wait and the mail sending
                    // happen outside it, so AddJRNEntryToQueue is never blocked by them.
                    lock (m_lock_sendMailQueue)
                    {
                        if (m_sendMailQueue.Count > 0)
                        {
                            item = m_sendMailQueue.Dequeue();
                        }
                    }

                    if (item == null)
                    {
                        // Wakes on an enqueue, on stop, or after the delay timeout, then loops to
                        // check the queue and the started flag again.
                        this.m_sendMailEvent.WaitOne(TimeSpan.FromSeconds(this.m_sendWaitTimeInSeconds));
                    }
                    else if (item.JournalEntry != null)
                    {
                        WaitUntilOldEnough(item);

                        // If the worker was stopped during the age wait, the item is dropped
                        // unsent.
                        if(m_isStarted)
                        {
                            // EntryCall "refreshen"...
                            EfJournalEntry entryCall = m_root.JournalAdapter.GetJournalEntry(item.JournalEntry.ObjectGuid)
                                                    ?? item.JournalEntry;

                            var config = MissedCallConfigManager.Instance.GetUserConfig(item.UserGuid);

                            // Two independent tests: the first uses only the entry, the second
                            // also uses the user's missed-call configuration; either one being
                            // true triggers the mail.
                            bool isRealMissedCall = entryCall.IsRealMissedCall();
                            bool isOtherMissedCall = entryCall.IsOtherMissedCall(config);

                            // Telefonat verpasst...

                            if (isRealMissedCall || isOtherMissedCall)
                            {
                                Log.MissedCall.LOG_DEBUGHIGH("MissedCallMailSender.SendMailAsyncWorker"
                                            , "Journaleintrag: {7} Benutzer: {0}/{1}"
                                                       + " CallStatus: {2}, IsRealMissedCall: {3}, IsOtherMissedCall: {4}"
                                                       + " - E-Mail wird versendet{5}Config: {6}"
                                            , Services.GetUserName(item.UserGuid), item.UserGuid
                                            , (ATComStateEnum)entryCall.ComState
                                            , isRealMissedCall, isOtherMissedCall, Environment.NewLine
                                            , MissedCallConfigManager.Trace(config), entryCall.ObjectGuid);

                                SendMail(item.UserGuid, entryCall, item.SearchResult);
                            }
                            else
                            {
                                Log.MissedCall.LOG_DEBUGHIGH("MissedCallMailSender.SendMailAsyncWorker"
                                            , "Journaleintrag: {7} Benutzer: {0}/{1}"
                                                       + " CallStatus: {2}, IsRealMissedCall: {3}, IsOtherMissedCall: {4}"
                                                       + " - E-Mail wird nicht versendet!{5}Config: {6}"
                                            , Services.GetUserName(item.UserGuid), item.UserGuid
                                            , (ATComStateEnum)entryCall.ComState
                                            , isRealMissedCall, isOtherMissedCall, Environment.NewLine
                                            , MissedCallConfigManager.Trace(config), entryCall.ObjectGuid);
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure is logged for this item only, and the loop goes on with
                    // the next item.
                    Log.MissedCall.LOG_WARNING("MissedCallMailSender.SendMailAsyncWorker", ex);
                }
            }
        }
        catch (ThreadAbortException)
        {
            // Cancels the pending re-raise of the abort, so execution continues past this handler
            // and the final exit log below still runs.
            Thread.ResetAbort();

            Log.MissedCall.LOG_DEBUG("MissedCallMailSender.SendMailAsyncWorker"
                        , "MissedCallMailSender durch ThreadAbortException beendet!");
        }
        catch (Exception ex)
        {
            Log.MissedCall.LOG_ERROR("MissedCallMailSender.SendMailAsyncWorker", ex);
        }

        Log.MissedCall.LOG_DEBUG("MissedCallMailSender.SendMailAsyncWorker"
                    , "MissedCallMailSender - Worker Thread beendet!");
    }

    /// <summary>
    /// Versenden...
    /// </summary>
    private void SendMail(ATGuid a_userGuid
                        , EfJournalEntry a_entryCall, VDRecord a_searchResult)
    {
        try
        {
            var mailSender = Services.MailSender;

            // If no mail sender is available nothing is sent and only a debug line is written; the
            // item is not requeued.
            if (mailSender != null)
            {
                // A null result means no template exists for the user's language.
                MailItem mailItem = CreateMailItem(a_userGuid, a_entryCall, a_searchResult);

                if (mailItem != null)
                {
                    Log.MissedCall.LOG_DEBUGHIGH("MissedCallMailSender.SendMail"
                            , "Journaleintrag: {0} Benutzer: {1}/{2} - E-Mail Benachrichtigung versenden"
                            , a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid), a_userGuid);

                    // Called without checking a result; only exceptions thrown synchronously by
                    // this call reach the catch below.
                    mailSender.SendEmailAsync(mailItem);
                }
                else
                {
                    Log.MissedCall.LOG_DEBUGHIGH("MissedCallMailSender.SendMail"
                            , "Journaleintrag: {0} Benutzer: {1}/{2} - Keine E-Mail Vorlage vorhanden"
                            , a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid), a_userGuid);
                }
            }
            else
            {
                Log.MissedCall.LOG_DEBUGHIGH("MissedCallMailSender.SendMail", "MessageStore-Module not loaded!");
            }
        }
        catch (Exception ex)
        {
            // The user's name, the exception message and its stack trace go into the warning; the
            // notification is not retried.
            Log.MissedCall.LOG_WARNING("MissedCallMailSender.SendMail"
                                   , ResX.Ids_MissedCall_CouldNotSendMailObj(
                                           Services.GetUserName(a_userGuid)
                                         , ex.Message + ex.StackTrace));
        }
    }

    private MailItem CreateMailItem(ATGuid a_userGuid
                                  , EfJournalEntry a_entryCall, VDRecord a_searchResult)
    {
        MailItem mailItem = null;

        // The template is chosen by the user's configured language; a null template leaves
        // mailItem null, which SendMail reports as no template available.
        var template = m_templates.GetTemplate(MissedCallConfigManager.Instance.GetUserLanguage(a_userGuid));

        if(template != null)
        {
            // The placeholder dictionary is built from the user, the refreshed entry and the
            // directory record, then filled into the template.
            var phDict = MissedCallMailCreator.CreatePlaceholderDict(a_userGuid, a_entryCall
                                                                   , a_searchResult);

            mailItem = template.CreateMailItem(phDict);

            // The recipient is always the user's configured address, which replaces any recipient
            // the template set.
            mailItem.To = MissedCallConfigManager.Instance.GetUserEMail(a_userGuid);

            string xPhoneCallerMail = null;
            
            // The caller's e-mail becomes a custom header only when the placeholder exists and is
            // not empty; otherwise no header is added.
            if (phDict.TryGetValue("[XPDB_E-Mail]", out xPhoneCallerMail)
                && !string.IsNullOrEmpty(xPhoneCallerMail))
            {
                mailItem.AddHeader("XPhoneCallerEmail", xPhoneCallerMail);
            }
        }

        return mailItem;
    }
}
}
