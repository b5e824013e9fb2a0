/*
 * Journals telephony calls: the class connects to the telephony server, watches virtual lines and
 * turns call data into snapshots and journal entries. Init clears the shutdown flag, builds the
 * server connection and contract wrappers, subscribes to connection, journal-sync and config
 * events, then starts connecting; Deinit detaches the same handlers and releases each resource.
 * Numbers are classified through m_admin, and ExecuteNumberFilter rejects conference, voicemail
 * and all-devices numbers when a call's partner is chosen. GetSnapShotWithNumberFilter returns
 * null for calls that must not be journaled and strips all-devices parties from the rest.
 * CheckAndSetCtiConference builds a parent CTI conference entry with one child per conference leg.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.Conference;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Conference;
using CALBEREL.Atlas.Telephony.Config;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal {
public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, ICCInfoCallbackContract {
  TelephonyJournalModuleInfo m_root;
  IATTConnection m_connection;
  IATTJournalSyncService m_journalSync;
  ATTEventFilter m_filter;
  /// <summary>
  /// Keys are search ids; Deinit cancels each key through VDir.VDServices.Cancel before clearing
  /// both pending maps.
  /// </summary>
  ConcurrentDictionary<ATGuid, ATGuid> m_pendingSingleSearch = new ConcurrentDictionary<ATGuid, ATGuid>();
  ConcurrentDictionary<ATGuid, QueryInfo> m_pendingCompleteSearch = new ConcurrentDictionary<ATGuid, QueryInfo>();
  readonly object m_lockSearch = new object();
  ATTConfigManager m_config;
  /// <summary>
  /// Set in the constructor to seven column names; m_cnoTypes also holds seven values.
  /// </summary>
  readonly string[] m_cnoColumns;
  readonly int[] m_cnoTypes;
  readonly ATTAdmin m_admin;
  readonly ATTCallNumberFilter m_numberFilter;
  /// <summary>
  /// Last state reported by ATLoaderServices.ServerStateChanged; written only by that handler.
  /// </summary>
  ATServerState m_serverState;
  /// <summary>
  /// Read and written under m_lockShuttingDown. Starts as true, so IsShuttingDown reports true
  /// until Init runs.
  /// </summary>
  bool m_isShuttingDown = true;
  readonly object m_lockShuttingDown = new object();
  ATContractWrapper<IConversationManagerContract> m_conversationManager;
  readonly ConcurrentDictionary<ATGuid, ATGuid> m_openConferenceLines = new ConcurrentDictionary<ATGuid, ATGuid>();
  ATContractWrapper<ICCInfoContract, ICCInfoCallbackContract> m_callCenter;
  bool m_traceMissingConferenceLine = true;
  ATTService m_telephonyService;
  IATTVirtualLine m_systemLine;
  ATTConferenceLine m_systemConferenceLine;
  TimeSpan m_eventDelay = TimeSpan.Zero;
  object m_cseventDelay = new object();
  readonly OrderedDictionary m_stateChanges = new OrderedDictionary();
  Hashtable m_events = Hashtable.Synchronized(new Hashtable());
  /// <summary>
  /// Guarded by locking the stack itself; Deinit pops and closes every event left in it.
  /// </summary>
  readonly Stack<ManualResetEvent> m_neverSignaledEvents = new Stack<ManualResetEvent>();

  /// <summary>
  /// Builds the event filter the server uses for this connection: agent and phone changes are off
  /// (0), every line change, call change and call info bit is on, features are limited to group
  /// forward and the three divert kinds, and events are limited to line state, call state and call.
  /// </summary>
  public
  Telephony() {
    m_cnoColumns = new string[] {"telephoneNumber", "mobile", "homePhone", "telephoneNumber2",
                                 "telephoneNumber3", "facsimileTelephoneNumber",
                                 "facsimileTelephoneNumber2"};
    m_cnoTypes = new int[] {1, 2, 4, 8, 32, 16, 16};
    m_filter = new ATTEventFilter();
    m_filter.AgentChangeFilter = 0;
    m_filter.PhoneChangeFilter = 0;
    // ~0 sets every bit, so no line change kind is filtered out; unchecked lets the constant -1
    // convert to the enum.
    m_filter.LineChangeFilter = unchecked((enumLineChange)~0);
    m_filter.FeatureFilter = enumFeatures.CSA_GROUP_FORWARD | enumFeatures.CSA_DIVERT_IMMEDIATE |
                             enumFeatures.CSA_DIVERT_ON_BUSY | enumFeatures.CSA_FORWARD_ON_NO_ANSWER;
    m_filter.EventFilter =
        enumEventFilter.EF_LINE_STATE | enumEventFilter.EF_CALL_STATE | enumEventFilter.EF_CALL;
    m_filter.CallChangeFilter = unchecked((enumCallChange)~0);
    m_filter.CallNumberFilter = (enumCallNumbers)Constants.ATT_CALL_NUMBER_ALL_VALUE;
    m_filter.CallInfoFilter = unchecked((enumCallInfo)~0);
    m_admin = new ATTAdmin(ATObjectFactory.Instance.ServerObjects);
    // The partner-number filter delegates to ExecuteNumberFilter, which decides per number whether
    // it may be a call's partner.
    m_numberFilter = new ATTCallNumberFilter(ExecuteNumberFilter);
    ATLoaderServices
        .ServerStateChanged += new ATLoaderServices.ServerStateChangedDelegate(
        ATLoaderServices_ServerStateChanged);
  }
  /// <summary>
  /// Only ATSS_DEINIT touches the shutdown flag, and only to set it; no later state clears it
  /// again, only Init does.
  /// </summary>
  void
  ATLoaderServices_ServerStateChanged(ATServerState serverState) {
    m_serverState = serverState;
    if (serverState == ATServerState.ATSS_DEINIT) {
      lock (m_lockShuttingDown) {
        m_isShuttingDown = true;
      }
    }
  }
  /// <summary>
  /// Returns true to accept a number as partner and false to reject it, as an already completed
  /// task. Null or empty numbers are accepted. If the type lookup throws, the number counts as
  /// ATTIN_UNKNOWN and is therefore accepted.
  /// </summary>
  Task<bool>
  ExecuteNumberFilter(ATTCallNumber a_number) {
    if (ATTCallNumber.IsNullOrEmpty(a_number))
      return Task.FromResult(true);
    ATTInternalNumberType numberType;
    try {
      numberType = m_admin.GetNumberType(a_number);
      Log.Module.LOG_DEBUGHIGH(
          Module.CLASSPATH + ".Telephony.ExecuteNumberFilter",
          "Number {0} has type {1}", a_number, numberType);
    }
    catch (Exception ex) {
      numberType = ATTInternalNumberType.ATTIN_UNKNOWN;
      Log.Module.LOG_ERROR(
          ATLogEventType.Other, Module.CLASSPATH + ".Telephony.ExecuteNumberFilter",
          "Failed getting type for number {0}: {1}", a_number, ex);
    }
    // Only all-devices, voicemail and conference numbers are rejected; call-center numbers pass
    // here and are checked in GetSnapShotWithNumberFilter.
    switch (numberType) {
    case ATTInternalNumberType.ATTIN_ALLDEVICES:
    case ATTInternalNumberType.ATTIN_VOICEMAIL:
    case ATTInternalNumberType.ATTIN_CONFERENCE:
      return Task.FromResult(false);
    default:
      return Task.FromResult(true);
    }
  }
  /// <summary>
  /// Returns null when SetCtiConference is off, when the call is not currently conference master,
  /// or when no call serial is given. Otherwise the parent entry takes its start time and span from
  /// the call's CallTag, and each recorded conference leg becomes a child entry.
  /// </summary>
  EfJournalEntry
  CheckAndSetCtiConference(IATTCall a_call, ATTCallSerial a_callSerial) {
    if (!ConfigServices.SetCtiConference) {
      return null;
    }
    EfJournalEntry efjournalEntry = null;
    // Checks the flag history only to log it; the decision uses the current Flags below.
    if (0 != (a_call.FlagsHistory & enumCallStateFlags.CSA_CONF_MASTER)) {
      Log.Module.LOG_DEBUGHIGH(
          Module.CLASSPATH + ".Telephony.CheckAndSetCtiConference",
          "Test: FlagsHistory: Master is set for Line {0}, FlagsMaster set: {1}",
          a_call.Line.Address,
          0 != (a_call.Flags & enumCallStateFlags.CSA_CONF_MASTER));
    }
    if (0 != (a_call.Flags & enumCallStateFlags.CSA_CONF_MASTER)) {
      Log.Module.LOG_DEBUGHIGH(
          Module.CLASSPATH + ".Telephony.CheckAndSetCtiConference",
          "Cti Conference Entry for Line {0}", a_call.Line.Address);
      if (null != a_callSerial) {
        efjournalEntry = new EfJournalEntry(Guid.NewGuid(), EfComTypeEnum.CtiConference);
        efjournalEntry.FkUserProxyGuid = a_call.Line.VirtualLine.Parent.Guid;
        efjournalEntry.CallSerial = a_callSerial;
        efjournalEntry.SetValuesFromCallSerial(efjournalEntry.CallSerial);
        CallTag tag = CallTag.Lookup(a_call);
        if (tag.CtiConferenceTimeStarted.HasValue) {
          efjournalEntry.TimeStarted = tag.CtiConferenceTimeStarted.Value;
        }
        if (a_call.TimeConnected != DateTime.MinValue) {
          efjournalEntry.DtConnected = a_call.TimeConnected;
        }
        // Duration() makes the difference non-negative. A call never connected has no response
        // time: its span back to DateTime.MinValue would overflow the int.
        if (a_call.TimeConnected != DateTime.MinValue) {
          efjournalEntry
              .ResponceTimeInSeconds = (int)(a_call.TimeConnected - a_call.TimeStarted).Duration()
                                           .TotalSeconds;
        }
        // The conference span from the tag replaces the serial's connected span, so the parent's
        // duration covers the conference, not the whole call.
        efjournalEntry.CallSerial.TimeSpanConnected = tag.CtiConferenceTimeSpan;
        efjournalEntry.SetSecondsConnected(tag.CtiConferenceTimeSpan, true);
        if (tag.CtiConferenceCalls != null) {
          foreach (CallTag.CtiConferenceStruct conferenceCall in tag.CtiConferenceCalls) {
            EfJournalEntry childEntry = new EfJournalEntry(
                Guid.NewGuid(), EfComTypeEnum.CtiConference);
            childEntry.FkUserProxyGuid = a_call.Line.VirtualLine.Parent.Guid;
            // The child's user id comes from the parent serial's line address, so every child
            // carries the same user id as the conference owner.
            childEntry.UserComId =
                ATTCallNumber.ToUri(a_callSerial.LineAddressNumber, true, true).ToString();
            ATTCallSerial childSerial =
                conferenceCall.Call.SnapShot(ConfigServices.NumberFormat);
            // If the leg's snapshot is null or has no partner, the child keeps no call serial or
            // partner id but still gets its times, flags and state below.
            if ((childSerial != null) && (childSerial.PartnerParty != null)) {
              childEntry.CallSerial = childSerial;
              childEntry.SetValuesFromCallSerial(childEntry.CallSerial);
              childEntry.PartnerComId =
                  ATTCallNumber.ToUri(childSerial.PartnerParty.Number, true, true).ToString();
            }
            childEntry.TimeStarted = conferenceCall.TimeStarted;
            if (conferenceCall.Call.TimeConnected != DateTime.MinValue) {
              childEntry.DtConnected = conferenceCall.Call.TimeConnected;
            }
            // Whole seconds, as for the parent: 75 s gives 75.
            if (conferenceCall.Call.TimeConnected != DateTime.MinValue) {
              childEntry
                  .ResponceTimeInSeconds = (int)(conferenceCall.Call.TimeConnected - conferenceCall.Call.TimeStarted)
                                               .Duration()
                                               .TotalSeconds;
            }
            CallTag childTag = CallTag.Lookup(conferenceCall.Call);
            // The second argument is true only when the leg's snapshot exists and its state
            // history includes conferenced or transferred.
            childEntry
                .SetSecondsConnected(childTag.CtiConferenceTimeSpan,
                                     childSerial != null && 0 != (childSerial.StateHistory &
                                           (enumCallStates.CS_CONFERENCED |
                                            enumCallStates.CS_TRANSFERRED)));
            // Children are stored as not new and already read, like the parent below.
            childEntry.IsNew = false;
            childEntry.IsRead = true;
            childEntry.ComState = 161;
            if (efjournalEntry.ChildrenJournalEntries == null) {
              efjournalEntry.ChildrenJournalEntries = new List<EfJournalEntry>();
            }
            efjournalEntry.ChildrenJournalEntries.Add(childEntry);
          }
        }
        // Runs after all children are attached to the parent entry.
        SetPartnerOriginInConference(efjournalEntry);
        efjournalEntry.IsNew = false;
        efjournalEntry.IsRead = true;
        efjournalEntry.ComState = 160;
      } else {
        Log.Module.LOG_DEBUGHIGH(
            Module.CLASSPATH + ".Telephony.CheckAndSetCtiConference",
            "CSA_CONF_MASTER is set. Call Serial is not set! No Cti Conference Entry for Line {0}",
            a_call.Line.Address);
      }
    } else {
      Log.Module.LOG_DEBUGHIGH(
          Module.CLASSPATH + ".Telephony.CheckAndSetCtiConference",
          "CSA_CONF_MASTER not set. No Cti Conference Entry for Line {0}", a_call.Line.Address);
    }
    return efjournalEntry;
  }
  /// <summary>
  /// Returns null for a call that must not be journaled, else a snapshot with filtered parties. It
  /// blocks on the asynchronous partner lookup through .Result.
  /// </summary>
  ATTCallSerial
  GetSnapShotWithNumberFilter(IATTCall a_call) {
    if (null == a_call) {
      return null;
    }
    ATTCallNumber partnerNumberFromHistory =
        a_call.GetValidPartnerNumberFromHistoryAsync(m_numberFilter).Result;
    // No partner passed the number filter: a call whose partner history holds only a voicemail or
    // conference number is dropped, unless the call is conference master.
    if (partnerNumberFromHistory == null && 0 == (a_call.Flags & enumCallStateFlags.CSA_CONF_MASTER)) {
      // The history text is only built when DebugHigh logging is on.
      if (Log.Module.IsLogEnabled(ATLogLevel.DebugHigh)) {
        String allNumbers = Environment.NewLine;
        if (null != a_call.PartnerNumberHistory) {
          foreach (ATTCallNumber attcallNumber in a_call.PartnerNumberHistory) {
            allNumbers = allNumbers + attcallNumber.DisplayNumber + Environment.NewLine;
          }
        }
        Log.Module.LOG_DEBUGHIGH(
            Module.CLASSPATH + ".Telephony.GetSnapShotWithNumberFilter",
            "Filter call on line {0} with PartnerNumber(Conference, AnyDevice or Voicemail Number), PartnerNumberHistory: {1}",
            a_call.Line.Address, allNumbers);
      }
      return null;
    } else if ((0 != (a_call.Flags & enumCallStateFlags.CSA_INCOMING)) &&
               (0 == (a_call.Flags & enumCallStateFlags.CSA_CONF_MASTER))) {
      // Here partnerNumberFromHistory is not null, since a null partner without conference master
      // returned above. Incoming calls from a call-center number are dropped.
      if (ATTInternalNumberType.ATTIN_CALLCENTER ==
          m_admin.GetNumberType(partnerNumberFromHistory)) {
        Log.Module.LOG_DEBUGHIGH(
            Module.CLASSPATH + ".Telephony.GetSnapShotWithNumberFilter",
            "Filter incoming call on line {0} with PartnerNumber(CallCenter), PartnerNumber: {1}",
            a_call.Line.Address, partnerNumberFromHistory.DisplayNumber);
        return null;
      }
      ATTCallNumber callNumber =
          a_call.CallNumber(enumCallNumbers.CSA_REDIRECTING_NUMBER);
      // An incoming call redirected by a call-center number is dropped as well.
      if (ATTInternalNumberType.ATTIN_CALLCENTER == m_admin.GetNumberType(callNumber)) {
        Log.Module.LOG_DEBUGHIGH(
            Module.CLASSPATH + ".Telephony.GetSnapShotWithNumberFilter",
            "Filter incoming call on line {0} with RedirectingNumber(CallCenter), RedirectingNumber: {1}",
            a_call.Line.Address, callNumber.DisplayNumber);
        return null;
      }
    }
    ATTCallSerial attcallSerial = a_call.SnapShot(ConfigServices.NumberFormat);
    // Partner parties whose number is an all-devices number are removed from the snapshot.
    attcallSerial.RemoveCallParty(enumCallNumbers.CSA_PARTNER_NUMBER,
                                  x => m_admin.GetNumberType(x.Number) == ATTInternalNumberType.ATTIN_ALLDEVICES);
    // The partner chosen from history replaces the snapshot's partner; the full party is
    // preferred, and the bare number is used when no party is found. The ASSERT only reports an
    // invalid party and does not stop the method.
    if (partnerNumberFromHistory != null) {
      ATTCallParty partnerPartyFromHistory =
          a_call.GetPartnerPartyFromHistory(partnerNumberFromHistory);
      Log.Module.ASSERT(
          "GetPartnerPartyFromHistory returns invalid party: {0}", new object[] {partnerPartyFromHistory},
          partnerPartyFromHistory != null &&
              partnerPartyFromHistory.PartyType == enumCallNumbers.CSA_PARTNER_NUMBER);
      if (partnerPartyFromHistory == null) {
        attcallSerial.SetCallParty(partnerNumberFromHistory,
                                   enumCallNumbers.CSA_PARTNER_NUMBER);
      } else {
        attcallSerial.SetCallParty(partnerPartyFromHistory,
                                   enumCallNumbers.CSA_PARTNER_NUMBER);
      }
    }
    // For forwarded calls, removing an all-devices redirecting party that leaves the party empty
    // also clears the forwarded flags, so the call is no longer shown as forwarded. Any exception
    // in these steps is ignored and the snapshot is kept as built so far.
    if (0 != (attcallSerial.Flags & enumCallStateFlags.CSA_FORWARDED)) {
      try {
        if ((attcallSerial.RemoveCallParty(
                enumCallNumbers.CSA_REDIRECTING_NUMBER,
                (x) => m_admin.GetNumberType(x.Number) ==
                      ATTInternalNumberType.ATTIN_ALLDEVICES) > 0) &&
            (ATTCallNumber.IsNullOrEmpty(attcallSerial.RedirectingParty.Number))) {
          attcallSerial.Flags = attcallSerial.Flags &
                                ~(enumCallStateFlags.CSA_FORWARDED |
                                  enumCallStateFlags.CSA_FORWARDED_TO_EXTERNAL);
          Log.Module.LOG_DEBUGHIGH(
              Module.CLASSPATH + ".Telephony.GetSnapShotWithNumberFilter",
              "RedirectingParty with AnyDevice-Number in call on line {0} removed",
              a_call.Line.Address);
        }
      }
      catch {
      }
      // Same rule for the redirection party, which clears the redirecting flags instead.
      try {
        if ((attcallSerial.RemoveCallParty(
                enumCallNumbers.CSA_REDIRECTION_NUMBER,
                (x) => m_admin.GetNumberType(x.Number) ==
                      ATTInternalNumberType.ATTIN_ALLDEVICES) > 0) &&
            (ATTCallNumber.IsNullOrEmpty(attcallSerial.RedirectionParty.Number))) {
          attcallSerial.Flags = attcallSerial.Flags &
                                ~(enumCallStateFlags.CSA_REDIRECTING |
                                  enumCallStateFlags.CSA_REDIRECTING_TO_EXTERNAL);
          Log.Module.LOG_DEBUGHIGH(
              Module.CLASSPATH + ".Telephony.GetSnapShotWithNumberFilter",
              "RedirectionParty with AnyDevice-Number in call on line {0} removed",
              a_call.Line.Address);
        }
      }
      catch {
      }
    }
    // For a connected FMC-line call whose conference started after connect, the connected span is
    // cut at the conference start. Example: connected 10:00:00, conference at 10:02:30 gives
    // TimeSpanConnected 150 s and TimeFinished 10:02:30.
    if ((attcallSerial.State == enumCallStates.CS_CONNECTED) && (attcallSerial.IsFmcLine())) {
      try {
        DateTime? conferenceStartTime = a_call.GetConfernceStartTime();
        if ((conferenceStartTime.HasValue) &&
            (attcallSerial.TimeConnected != DateTime.MinValue) &&
            (conferenceStartTime.Value > attcallSerial.TimeConnected)) {
          TimeSpan timeSpanConnected = conferenceStartTime.Value - attcallSerial.TimeConnected;
          Log.Module.LOG_DEBUGHIGH(
              Module.CLASSPATH + ".Telephony.GetSnapShotWithNumberFilter",
              "Modified conference-call on line {0}: TimeSpanConnected={1} s -> {2} s, TimeFinished={3} -> {4}",
              a_call.Line.Address, attcallSerial.TimeSpanConnected.TotalSeconds,
              timeSpanConnected.TotalSeconds, attcallSerial.TimeFinished,
              conferenceStartTime.Value);
          attcallSerial.TimeSpanConnected = timeSpanConnected;
          attcallSerial.TimeFinished = conferenceStartTime.Value;
        }
      }
      catch {
      }
    }
    return attcallSerial;
  }
  /// <summary>
  /// Reported under the same lock that Init and the server-state handler use to write the flag.
  /// </summary>
  public bool IsShuttingDown {
    get {
      lock (m_lockShuttingDown) {
        return m_isShuttingDown;
      }
    }
  }
  /// <summary>
  /// Clears the shutdown flag first, then builds the connection with the system line enabled. All
  /// connection handlers are attached before ConnectAsync, so events raised by the connect reach
  /// them. The journal sync service is optional and only subscribed when the loader returns an
  /// IATTJournalSyncService.
  /// </summary>
  public void
  Init(TelephonyJournalModuleInfo a_root) {
    lock (m_lockShuttingDown) {
      m_isShuttingDown = false;
    }
    Hashtable config = new Hashtable();
    config["EnableSystemLine"] = "true";
    this.m_root = a_root;
    this.m_conversationManager = ATContractWrapper<IConversationManagerContract>.Create(
        ATObjectFactory.Instance.ServerObjects);
    this.m_connection = ATTSrvRoot.NewConnection(
        ATObjectFactory.Instance.ServerObjects,
        new ATTLicense("ATTLicense.Journal", "Init",
                       "E:\\SRC\\CALBEREL UC\\Publish\\XPhone 9\\V9.MR8\\Applications\\XPhone Server\\TelephonyJournalModule\\server\\TelephonyJournalModule\\Telephony.cs", 393),
        config, (IATLog)null);
    this.m_callCenter = ATContractWrapper<ICCInfoContract, ICCInfoCallbackContract>.Create(
        ATObjectFactory.Instance.ServerObjects, this);
    this.m_telephonyService = new ATTService(ATObjectFactory.Instance.ServerObjects);
    this.m_connection.OnDisconnect +=
        new ATTOnDisconnectEventHandler(EvtOnDisconnect);
    this.m_connection.OnConnect +=
        new ATTOnConnectEventHandler(EvtOnConnect);
    this.m_connection.OnVirtualLineAdd +=
        new ATTOnVirtualLineAddEventHandler(EvtOnVirtualLineAdd);
    this.m_connection.OnVirtualLineRemove +=
        new ATTOnVirtualLineRemoveEventHandler(EvtOnVirtualLineRemove);
    this.m_journalSync =
        ATLoaderServices.GetObject("Telephony", "JournalSyncService") as
        IATTJournalSyncService;
    if (this.m_journalSync != null) {
      this.m_journalSync.OnJournalSync +=
          new ATTJournalSyncEventHandler(EvtOnJournalSync);
    }
    this.m_config = new ATTConfigManager(true);
    this.m_config.OnConfigChange +=
        new ATTOnConfigChangeEventHandler(EvtOnConfigChange);
    // Registers for changes of the telephony journal configuration, reported through
    // EvtOnConfigChange.
    this.m_config.RegisterEvent(ATTConfigObject.AttcfgTelephonyJournal, false);
    this.m_connection.ConnectAsync(null);
    this.m_callCenter.Interface.Connect();
  }
  /// <summary>
  /// Does not set the shutdown flag itself; that happens in the ATSS_DEINIT handler. Removing a
  /// handler with a new delegate works because delegates are matched by target and method.
  /// </summary>
  public void
  Deinit() {
    lock (m_neverSignaledEvents) {
      while (m_neverSignaledEvents.Count > 0) {
        m_neverSignaledEvents.Pop().Close();
      }
    }
    // cancel all pending searches
    foreach (KeyValuePair<ATGuid, ATGuid> tag in m_pendingSingleSearch) {
      VDir.VDServices.Cancel(tag.Key);
    }
    m_pendingSingleSearch.Clear();
    m_pendingCompleteSearch.Clear();
    // Each resource is set to null even when detaching its handlers throws; the failure is only
    // logged.
    if (m_config != null) {
      try {
        m_config.OnConfigChange -=
            new ATTOnConfigChangeEventHandler(EvtOnConfigChange);
        m_config.UnregisterAllEvents();
        m_config = null;
      }
      catch (Exception ex) {
        Log.Module.Fail(Module.CLASSPATH + ".Telephony.Deinit", ex);
        m_config = null;
      }
    }
    if (m_journalSync != null) {
      try {
        m_journalSync.OnJournalSync -=
            new ATTJournalSyncEventHandler(EvtOnJournalSync);
        m_journalSync = null;
      }
      catch (Exception ex) {
        Log.Module.Fail(Module.CLASSPATH + ".Telephony.Deinit", ex);
        m_journalSync = null;
      }
    }
    if (m_connection != null) {
      try {
        m_connection.OnDisconnect -=
            new ATTOnDisconnectEventHandler(EvtOnDisconnect);
        m_connection.OnConnect -=
            new ATTOnConnectEventHandler(EvtOnConnect);
        m_connection.OnVirtualLineAdd -=
            new ATTOnVirtualLineAddEventHandler(EvtOnVirtualLineAdd);
        m_connection.OnVirtualLineRemove -=
            new ATTOnVirtualLineRemoveEventHandler(
                EvtOnVirtualLineRemove);
        // Disconnect is only called on a connected connection.
        if (m_connection.IsConnected) {
          m_connection.Disconnect(null);
        }
        m_connection = null;
      }
      catch (Exception ex) {
        Log.Module.Fail(Module.CLASSPATH + ".Telephony.Deinit", ex);
        m_connection = null;
      }
    }
    ResetConferenceMonitoring();
    // The null-conditional calls skip wrappers that were never created.
    m_conversationManager?.SafeDispose();
    m_conversationManager = null;
    m_callCenter?.SafeDispose();
    m_callCenter = null;
    m_telephonyService?.SafeDispose();
    m_telephonyService = null;
    m_root = null;
  }
  /// <summary>
  /// Throws for null. An already initialized line is left as it is, with no handlers added. Returns
  /// false for SYSTEM lines and when Init fails, and true for any other line, even one without
  /// lines.
  /// </summary>
  bool
  InitVirtualLine(IATTVirtualLine a_virtualLine) {
    if (null == a_virtualLine) {
      throw new ArgumentNullException("a_virtualLine");
    }
    try {
      if (!a_virtualLine.IsInitialized) {
        // Do not handle SYSTEM line lifecycle events in telephony journal.
        if (a_virtualLine.Type != enumVirtualLineType.SYSTEM) {
          a_virtualLine.OnVirtualLineChange +=
              new ATTOnVirtualLineChangeEventHandler(
                  EvtOnVirtualLineChange);
          a_virtualLine.OnVirtualLineDeinit +=
              new ATTOnVirtualLineDeinitEventHandler(
                  EvtOnVirtualLineDeinit);
          a_virtualLine.OnLineAddEx +=
              new EventHandler<ATEventArg<IATTLineInfo>>(EvtOnLineAdd);
          a_virtualLine.OnLineRemoveEx +=
              new EventHandler<ATEventArg<IATTLineInfo>>(
                  EvtOnLineRemove);
        }
        a_virtualLine.Init(false, false, false, null);
      }
    }
    catch (Exception ex) {
      if (a_virtualLine.Type == enumVirtualLineType.SYSTEM) {
        Log.Module.WARNING(
            () => {
              return string.Format("SYSTEM VirtualLine.Init {0} failed: {1}",
                                   a_virtualLine.Guid, ex);
            },
            ATLogLevel.Warning);
      } else {
        Log.Module.WARNING(
            () => {
              return string.Format("VirtualLine.Init {0} for user {1}/{2} failed: {3}",
                                   a_virtualLine.Name,
                                   Services.GetUserName(a_virtualLine.Parent, ""),
                                   a_virtualLine.Parent, ex);
            },
            ATLogLevel.Warning);
      }
      // Forced, so the handlers attached above are removed even when OpenAllLines is set.
      DeinitVirtualLine(a_virtualLine, true);
      return false;
    }
    // An empty virtual line is only logged; the return value still depends on its type alone.
    if (a_virtualLine.Count == 0) {
      if (a_virtualLine.Type == enumVirtualLineType.SYSTEM) {
        Log.Module.WARNING(
            () => {
              return string.Format("SYSTEM VirtualLine {0} has no lines",
                                   a_virtualLine.Guid);
            },
            ATLogLevel.Warning);
      } else {
        Log.Module.TRACE(
            () => {
              return string.Format("VirtualLine {0} for user {1}/{2} has no lines",
                                   a_virtualLine.Name,
                                   Services.GetUserName(a_virtualLine.Parent, ""),
                                   a_virtualLine.Parent);
            },
            ATLogEventType.Trace, ATLogLevel.DebugLow);
      }
    }
    return a_virtualLine.Type != enumVirtualLineType.SYSTEM;
  }
  /// <summary>
  /// SYSTEM lines are never touched. Without a_bForce, lines stay open while OpenAllLines is set.
  /// Any exception is ignored, so a half-detached line is possible.
  /// </summary>
  void
  DeinitVirtualLine(IATTVirtualLine a_virtualLine, bool a_bForce) {
    try {
      // Do not handle SYSTEM line lifecycle events in telephony journal.
      if (a_virtualLine.Type == enumVirtualLineType.SYSTEM) {
        return;
      }
      if (!a_bForce && ConfigServices.OpenAllLines) {
        return;
      }
      a_virtualLine.OnVirtualLineChange -=
          new ATTOnVirtualLineChangeEventHandler(EvtOnVirtualLineChange);
      a_virtualLine.OnVirtualLineDeinit -=
          new ATTOnVirtualLineDeinitEventHandler(EvtOnVirtualLineDeinit);
      a_virtualLine.OnLineAddEx -=
          new EventHandler<ATEventArg<IATTLineInfo>>(EvtOnLineAdd);
      a_virtualLine.OnLineRemoveEx -=
          new EventHandler<ATEventArg<IATTLineInfo>>(
              EvtOnLineRemove);
      // Deinit is only called on a line that reports itself initialized.
      if (a_virtualLine.IsInitialized) {
        a_virtualLine.Deinit(null);
      }
    }
    catch {
    }
  }
  /// <summary>
  /// Dispatches on IsConfernceLine; the as-casts pass null to the opener when the object is not of
  /// the expected type.
  /// </summary>
  bool
  OpenLine(IATTLineInfo a_line) {
    if (a_line.IsConfernceLine()) {
      return OpenConferenceLine(a_line as ATTConferenceLine);
    }
    return OpenCTILine(a_line as IATTLine);
  }
  /// <summary>
  /// A null line is ignored; a_bForce is passed on unchanged to the conference or CTI close.
  /// </summary>
  void
  CloseLine(IATTLineInfo a_line, bool a_bForce) {
    if (null == a_line) {
      return;
    }
    if (a_line.IsConfernceLine()) {
      CloseConferenceLine(a_line as ATTConferenceLine, a_bForce);
      return;
    }
    CloseCTILine(a_line as IATTLine, a_bForce);
  }
}
}
