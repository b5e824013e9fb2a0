/*
 * Decides for each new call journal entry whether its user should get a missed-call mail, and
 * hands qualifying entries to one of two background workers. The constructor creates one template
 * loader and two MissedCallMailSenderWorker instances, each given its own wait time from
 * MissedCallConfiguration. Start reloads the templates before starting both workers, and Stop
 * stops them. NewJRNEntryCall runs a fixed chain of checks, returns at the first one that fails,
 * and picks the queue from the user's pickup setting and the call's state; exceptions inside it
 * are logged, not rethrown.
 */
using System;
using CALBEREL.Atlas.MessageStore.MailTemplates;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.License;
using System.Collections.Generic;
using System.Diagnostics;
using CALBEREL.Atlas.VDir.Mapping;

namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Hilfsklasse für das Senden von Mails
    /// </summary>
    internal class MissedCallMailSender
    {
        private readonly TelephonyJournalModuleInfo m_root;

        /// <summary>
        /// Both workers share this loader, so the single Reload in Start serves both.
        /// </summary>
        private MailTemplateLoader m_templates;

        private MissedCallMailSenderWorker m_workerAllCalls;
        private MissedCallMailSenderWorker m_workerIgnorePickUpsCalls;

        internal MissedCallMailSender(TelephonyJournalModuleInfo a_root)
        {
            m_root = a_root ?? throw new ArgumentNullException(nameof(a_root));
            m_templates = new MailTemplateLoader("MissedCallMailConfig");
            // Wait times are read once here, and because the configuration properties cache them,
            // they stay fixed for the life of the process.
            m_workerAllCalls = new MissedCallMailSenderWorker(m_root, m_templates, MissedCallConfiguration.WaitTimeAllMailsInSecond);
            m_workerIgnorePickUpsCalls = new MissedCallMailSenderWorker(m_root, m_templates, MissedCallConfiguration.WaitTimeIgnorePickupMailsInSeconds);
        }
        
        internal void Start()
        {
            // The templates are reloaded before either worker is started.
            m_templates.Reload();
            m_workerAllCalls.StartWorker();
            m_workerIgnorePickUpsCalls.StartWorker();
        }

        internal void Stop()
        {
            m_workerAllCalls.StopWorker();
            m_workerIgnorePickUpsCalls.StopWorker();
        }
        
        /// <summary>
        /// Bei einem neuen Journaleintrag wird geprüft, ob eine Mail für den Benutzer generiert werden soll
        /// </summary>
        internal void NewJRNEntryCall(ATGuid a_userGuid, EfJournalEntry a_entryCall, List<VDRecord> a_searchResults)
        {
            // A random id tags the start, exception and stop log lines of one evaluation so they
            // can be matched up.
            var tmpEvalId = ATGuid.NewGuid().ToString();

            var tmpSw = Stopwatch.StartNew();
            try
            {
                Log.MissedCall.LOG_DEBUG(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "*** NewJRNEntryCall() ID: {0} Start! ***", tmpEvalId);

                //Dienst ist deaktiviert
                if (!MissedCallConfiguration.IsMissedCallMailSenderEnabled)
                {
                    return;
                }

                // A null a_entryCall throws here, and the catch below logs the exception as a
                // warning.
                Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "Neuer Journaleintrag: {0} Benutzer-Guid {1}", a_entryCall.ObjectGuid, a_userGuid);

                // prüfst, ob Guid gültig ist
                if (!MissedCallHelper.IsValidUserGuid(a_userGuid))
                    return;

                // check userconfig 
                var tmpUserConfig = MissedCallConfigManager.Instance.GetUserConfig(a_userGuid);
                // A user with no stored configuration gets no mail.
                if (tmpUserConfig == null)
                    return;
                if (!tmpUserConfig.NotificationEMail)
                {
                    Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "Journaleintrag: {0} Benutzer: {1}/{2} - Benutzer hat den Mailversand deaktiviert.", a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid, ""), a_userGuid);
                    return;
                }

                // check user license
                if (!ATLicenseServices.HasUserFeature(a_userGuid, ATFeature.NotificationEMail))
                {
                    Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "Journaleintrag: {0} Benutzer: {1}/{2} - Benutzer besitzt keine Lizenz für den Mailversand.", a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid, ""), a_userGuid);
                    return;
                }

                // check partner number
                if (string.IsNullOrEmpty(a_entryCall.PartnerComId))
                {
                    Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "Journaleintrag: {0} Benutzer: {1}/{2} - Keine Partnernummer bekannt!", a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid, ""), a_userGuid);
                    return;
                }

                // Only entries with IncomingCall explicitly true pass; null counts as not
                // incoming.
                if (a_entryCall.IncomingCall != true)
                {
                    Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall),
                                                 "Journaleintrag: {0} Benutzer: {1}/{2} - Journaleintrag nicht relevant, da kein Eingehender Anruf! Status: {3}", a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid, ""), a_userGuid, (Journal.ATComStateEnum)a_entryCall.ComState);
                    return;
                }

                // check partner origin
                if (a_entryCall.PartnerOrigin == (int)Journal.EJEPartnerOrigin.LocalNetwork
                    && tmpUserConfig.NotificationDeactivatedForInternalCalls)
                {
                    Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "Journaleintrag: {0} Benutzer: {1}/{2} - bei internen Anrufen keine Benachrichtigung", a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid, ""), a_userGuid);
                    return;
                }

                // check status
                if (!a_entryCall.IsMissedCall())
                {
                    Log.MissedCall.LOG_DEBUGHIGH(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "Journaleintrag: {0} Benutzer: {1}/{2} - Journaleintrag nicht relevant! Status: {3}", a_entryCall.ObjectGuid, Services.GetUserName(a_userGuid, ""), a_userGuid, (Journal.ATComStateEnum)a_entryCall.ComState);
                    return;
                }

                // we make an alarm!
                VDRecord tmpSearchResult = null;
                // Only the first directory match is used for placeholders; with no results it
                // stays null.
                if (a_searchResults != null && a_searchResults.Count > 0)
                {
                    tmpSearchResult = a_searchResults[0];
                }

                // Entries go to the worker built with WaitTimeIgnorePickupMailsInSeconds when the
                // user ignores picked-up calls or the call counts as another missed call. For
                // example, state OutgoingConnected with SecondsConnected null makes
                // IsOtherMissedCall true. All other entries use the worker built with
                // WaitTimeAllMailsInSecond.
                if (tmpUserConfig.NotificationDeactivatedForPickedUpCalls || a_entryCall.IsOtherMissedCall(tmpUserConfig))
                {
                    m_workerIgnorePickUpsCalls.AddJRNEntryToQueue(a_userGuid, a_entryCall, tmpSearchResult);
                }
                else
                {
                    m_workerAllCalls.AddJRNEntryToQueue(a_userGuid, a_entryCall, tmpSearchResult);
                }
            }
            catch (Exception ex)
            {
                // The elapsed time is logged at debug level with the evaluation id, and the
                // exception itself as a warning.
                Log.MissedCall.LOG_DEBUG(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "NewJRNEntryCall() ID: {0} Exception after {1} ms", tmpEvalId, tmpSw.ElapsedMilliseconds);
                Log.MissedCall.LOG_WARNING(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), ex);
            }
            finally
            {
                tmpSw.Stop();
                // Runs on every exit path, including the early returns, so each evaluation logs
                // its stop time.
                Log.MissedCall.LOG_DEBUG(nameof(MissedCallMailSender) + "." + nameof(NewJRNEntryCall), "*** NewJRNEntryCall() ID: {0} Stop after {1} ms ***", tmpEvalId, tmpSw.ElapsedMilliseconds);
            }
        }
    }
}
