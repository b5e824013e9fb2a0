/*
 * Turns call-center queue events into journal entries, one per queue agent, and marks a partner's
 * earlier missed calls as followed up once a later call with that partner has connected.
 * OnQueueCallInfo builds one template call serial per event. AddCallCenterJournalEntry derives
 * each agent's entry from that template, writes it, starts a number search and then calls
 * UpdateRecentCalls. Change subscribers are kept in m_events as delegate→filter pairs and notified
 * through the low-priority async event, which reports failures back to OnEventError. A
 * lock-protected stack pools ManualResetEvents whose signaled state follows IsShuttingDown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Runtime.Remoting;
using System.Threading;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Conference;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
	public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, CallCenter.ICCInfoCallbackContract
	{
		#region private-members

		static readonly string[] s_queryCallNumberReturnFields = new string[]
		{
			"entryID",          "docref",                   "sn",
			"givenName",        "title",                    "salutation",
			"company",          "company2",                 "department",
			"telephoneNumber",  "mobile",                   "homePhone",
			"telephoneNumber2", "telephoneNumber3",         "facsimileTelephoneNumber",
			"facsimileTelephoneNumber2",                    "intuserguid",
			"adapterId",        "mail",                     "mail2",
			"mail3",            "postalCode",               "streetAddress",
			"l",                "co",                       "fuzzyMatch",
		};

		private static readonly TimeSpan AsyncTimeout = TimeSpan.FromSeconds(30);

		// group missed calls: replace Connected with Looping
		static readonly IReadOnlyList<ATComStateEnum> m_missedGroupCalls = new List<ATComStateEnum>
		{
			ATComStateEnum.Cms_Looping,
			ATComStateEnum.Cms_MissedGroupCall,
			ATComStateEnum.Cms_OutgoingGroupCallFailed,
			ATComStateEnum.Cms_OutgoingGroupCallFailedBusy,
			ATComStateEnum.Cms_OutgoingGroupCallSuccess,
			ATComStateEnum.Cms_OutgoingGroupCallUnreachable
		}.AsReadOnly();

		// update recentcalls: replace Connected with Looping
		static readonly IReadOnlyList<ATComStateEnum> m_updateRecentCalls = new List<ATComStateEnum>
		{
			ATComStateEnum.Cms_Looping,
			ATComStateEnum.Cms_MissedGroupCall,
			ATComStateEnum.Cms_OutgoingGroupCallFailed,
			ATComStateEnum.Cms_OutgoingGroupCallFailedBusy,
			ATComStateEnum.Cms_OutgoingGroupCallSuccess,
			ATComStateEnum.Cms_OutgoingGroupCallUnreachable,
			ATComStateEnum.Cms_OutgoingGroupCallFailedNotBusy/*not used*/,
			ATComStateEnum.Cms_CallCenterMissed
		}.AsReadOnly();

		/// <summary>
		/// Gates on ConfigServices.UpdateRecentCalls flags: the entry kind must be enabled, it must
		/// have connected with a known partner, and WithSuccess or WithMissed must be set. It then
		/// attaches a follow-up of this call to the same user's earlier unconnected entries with
		/// that partner and, if WithCallCenterAgents is set, to the matching entries of the other
		/// agents.
		/// </summary>
		void UpdateRecentCalls(EfJournalEntry a_entry)
		{
			if (a_entry == null)
				return;
			// Missed and other-agent call-center entries never trigger an update; a call-center
			// success entry needs the OnOutgoingCall flag like any other call-center entry, and
			// non-call-center entries need OnIncomingCall.
			switch ((ATComStateEnum)a_entry.ComState)
			{
				case ATComStateEnum.Cms_CallCenterMissed: // skip
				case ATComStateEnum.Cms_CallCenterOtherAgent: // skip
					return;
				case ATComStateEnum.Cms_CallCenterSuccess: // handled like OnOutgoing-Call
					if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.OnOutgoingCall) == 0x00) return; // outgoing
					break;
				default:
					if (a_entry.IsCallCenterCall)
					{
						if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.OnOutgoingCall) == 0x00) return; // outgoing
					}
					else
					{
						if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.OnIncomingCall) == 0x00) return; // incoming
					}
				break;
			}
			try
			{
				// Only a call that really connected, for example SecondsConnected = 42, can serve
				// as the follow-up; with 0 or null seconds nothing is changed.
				if (a_entry.SecondsConnected.GetValueOrDefault() <= 0 || string.IsNullOrWhiteSpace(a_entry.PartnerComId))
					return;
				var call = a_entry.CallSerial;
				if (call == null)
					return;
				// The call-center bit of the call serial selects the flag: WithSuccess for
				// call-center calls, WithMissed otherwise.
				if ((call.Flags & enumCallStateFlags.CallCenter) != 0x00) // call center
				{
					if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.WithSuccess) == 0x00) return; // success
				}
				else
				{
					if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.WithMissed) == 0x00) return; // missed
				}
				// Both follow-ups are built lazily, so nothing is constructed or looked up when no
				// entry qualifies; fuLog also carries the user guid and the name from
				// Services.GetUserName, while fuContact carries null there.
				Lazy<ATTCallFollowUp> fuContact = new Lazy<ATTCallFollowUp>(() => new ATTCallFollowUp
				(
					call.Guid,
					call.TimeStarted,
					call.TimeSpanConnected,
					null,
					new ATGuid(a_entry.ObjectGuid),
					call.Flags,
					call.FormatCallHistory()
				));
				Lazy<ATTCallFollowUp> fuLog = new Lazy<ATTCallFollowUp>(() => new ATTCallFollowUp
				(
					call.Guid,
					call.TimeStarted,
					call.TimeSpanConnected,
					(new ATGuid(a_entry.FkUserProxyGuid), Services.GetUserName(new ATGuid(a_entry.FkUserProxyGuid), string.Empty)),
					new ATGuid(a_entry.ObjectGuid),
					call.Flags,
					call.FormatCallHistory()
				));
				var entries = m_root.JournalAdapter.GetRecentCalls(a_entry.FkUserProxyGuid, a_entry.PartnerComId, m_updateRecentCalls, x => (x.CallSerial?.FollowUp.Any()).GetValueOrDefault(false));
				foreach (var entry in entries)
				{
					if (entry.ObjectGuid == a_entry.ObjectGuid)
						continue;
					// Without WithCallCenterCalls, a call-center call only updates call-center
					// entries and a normal call only updates normal entries.
					if (((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.WithCallCenterCalls) == 0x00) && (entry.IsCallCenterCall != a_entry.IsCallCenterCall))
						continue;
					if (entry.IsCallCenterCall)
					{
						if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.WithCallCenterEntries) == 0x00)
							continue;
					}
					else
					{
						if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.WithNonCallCenterEntries) == 0x00)
							continue;
					}
					// An entry with connected seconds was answered, so it needs no follow-up.
					if (entry.SecondsConnected.GetValueOrDefault() > 0)
						continue;			// skip if not missed call
					var callEntry = entry.CallSerial;
					if (callEntry == null)
						continue;           // corrupt call entry
					// Call-center entries get the follow-up with user data (fuLog), other entries
					// the one without it (fuContact).
					if (!callEntry.AddFollowUp(entry.IsCallCenterCall ? fuLog.Value : fuContact.Value, true))
						continue;           // item exists
					// Marking the entry read and not new before ModifyJournalEntry stores the
					// handled state together with the follow-up.
					entry.IsRead = true;
					entry.IsNew = false;
					m_root.JournalAdapter.ModifyJournalEntry(entry, JournalContactSourceEnum.ContactSourceNone, true);
					//--- add follow-up of calls to connected agents
					if ((ConfigServices.UpdateRecentCalls & JournalModuleConfigData.UpdateRecentCallsFlags.WithCallCenterAgents) != 0x00)
					{
						// Agents were stored on the call serial by OnQueueCallInfo, each with its
						// JournalGuid, which links to that agent's own journal entry.
						if (callEntry.Agents != null)
						{
							foreach (var agent in callEntry.Agents)
							{
								// A per-agent try keeps one failing agent from stopping the rest
								// of the loop.
								try
								{
									// The user whose connected call started the update is skipped.
									if (agent.AgentGuid.Guid == a_entry.FkUserProxyGuid) continue;		// affected user
									if (!agent.JournalGuid.HasValue) continue;							// corrupt agent
									var agentEntry = m_root.JournalAdapter.GetJournalEntry(agent.JournalGuid.Value.Guid);
									if (agentEntry == null) continue;                                   // not found
									if (agentEntry.SecondsConnected.GetValueOrDefault() > 0)
										continue;			// skip if not missed call
									var agentCallEntry = agentEntry.CallSerial;
									if (agentCallEntry == null) continue;                               // corrupt agent call entry
									if (agentCallEntry.AddFollowUp(fuLog.Value, true))                  // only if not exists
									{
										agentEntry.IsRead = true;
										agentEntry.IsNew = false;
										m_root.JournalAdapter.ModifyJournalEntry(agentEntry, JournalContactSourceEnum.ContactSourceNone, true);
									}
								}
								catch (Exception e)
								{
									Log.Module.ERROR(e);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(e);
			}
		}

		/// <summary>
		/// Works on a copy of m_events, so that registrations and unregistrations made meanwhile,
		/// including those from OnEventError, cannot break the enumeration.
		/// </summary>
		void FireOnCallEntriesChange(JRNCallEntriesFilter a_filter, ATGuid a_guidUser, EfJournalEntry a_entry, DateTime a_minLastUpdate)
		{
			Hashtable events = (Hashtable)m_events.Clone();
			IDictionaryEnumerator iter = events.GetEnumerator();
			while (iter.MoveNext())
			{
				// A handler fires when its registered filter shares at least one bit with
				// a_filter; for example, a handler registered for Insert|Update fires on Insert.
				if ((a_filter & (JRNCallEntriesFilter)iter.Value) != 0)
				{
					try
					{
						// Passes this object as the callback, so delivery errors come back to
						// OnEventError; the catch logs a failure to queue one handler and goes on
						// with the others.
						ATAsyncLowPrioEvent.Global.FireAndCallback(this, (JRNOnCallEntriesChangeEventHandler)iter.Key,
							a_guidUser, a_entry, a_minLastUpdate);
					}
					catch (Exception e)
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.FireOnCallEntriesChange", e);
					}
				}
			}
		}

		#endregion // private-members

		#region public-methods IntTelephony

		/// <summary>
		/// The delegate is the key, so registering the same handler again replaces its filter
		/// rather than adding a second subscription.
		/// </summary>
		public override void RegisterEvent(JRNCallEntriesFilter a_filter, JRNOnCallEntriesChangeEventHandler a_delegate)
		{
			if (a_delegate == null)
				throw new ArgumentNullException();

			m_events[a_delegate] = a_filter;
		}

		public override void UnregisterEvent(JRNOnCallEntriesChangeEventHandler a_delegate)
		{
			// Removing a handler that is not registered leaves the table unchanged.
			m_events.Remove(a_delegate);
		}

		public override void KeepAlive()
		{
		}


		#endregion // public-methods IntTelephony

		#region overrides-of AtlasServerModule

		public void OnEventFinished(Delegate a_delegate, object a_result)
		{
		}

		/// <summary>
		/// A RemotingException drops the subscriber for good; other errors keep it registered, and
		/// any failure while doing so is swallowed.
		/// </summary>
		public void OnEventError(Delegate a_delegate, Exception a_error)
		{
			try
			{
				// it is ok to loose an event if the client is down... 
				if (a_error is RemotingException)
					UnregisterEvent((JRNOnCallEntriesChangeEventHandler)a_delegate);
			}
			catch
			{
			}
		}

		#endregion // overrides of AtlasServerModule

		#region functions under test

		/// <summary>
		/// Reports three cases: unknown virtual line, virtual line without lines, or the first
		/// line's open, in-service and count values as "Line name/address: open/inService/count".
		/// </summary>
		internal string GetVirtualLineStateInfo(ATGuid a_guid)
		{
			var vLine = m_connection.Find(a_guid);
			if (vLine == null)
				return $"Virtual Line unknown (connected={m_connection.IsConnected})";
			IATTLine line = null;
			if (vLine.Count > 0)
				line = vLine[0];
			if (line == null)
				return $"Virtual Line {vLine.Name} has no lines";
			return $"Line {vLine.Name}/{line.Address}: {line.IsOpen}/{line.IsInService}/{line.Count}";
		}

		#endregion // functions under test

		#region Never signaled Events

		/// <summary>
		/// Retrieve a never signaled event from the cache.
		/// If none is available in the cache a new never signaled event will be returned
		///</summary>
		private ManualResetEvent TakeNeverSignaledEvent()
		{
			// Pop and the state change happen under the same lock, so two callers never get the
			// same pooled event.
			lock (m_neverSignaledEvents)
			{
				if (m_neverSignaledEvents.Count > 0)
				{
					var evt = m_neverSignaledEvents.Pop();
					if (IsShuttingDown)
						evt.Set();		// always pretend we are ready
					else
						evt.Reset();	// Not ready for wait
					return evt;
				}
			}
			// A new event starts signaled only during shutdown, which matches the state given to
			// pooled events.
			return new ManualResetEvent(IsShuttingDown);
		}
		private void ReturnNeverSignaledEvent(ManualResetEvent a_event)
		{
			if (a_event == null)
				return;
			// During shutdown the returned event is closed instead of pooled, so the caller must
			// not use it afterwards.
			if (IsShuttingDown)
			{
				a_event.Close();	// just do not save it for reuse: prevent useless overhead since close will either happen here or later on Finalize
			}
			else
			{
				lock (m_neverSignaledEvents)
				{
					// The Contains check keeps an event that is returned twice from being pushed
					// twice and later handed to two callers at once.
					if (!m_neverSignaledEvents.Contains(a_event))
						m_neverSignaledEvents.Push(a_event);
				}
			}
		}

		#endregion // Never signaled Events


		#region ATCallCenterInfoListenerInterface
		/// <summary>
		/// Agent and queue events need no journal work; only queue call info creates entries.
		/// </summary>
		void CALBEREL.Atlas.CallCenter.ICCInfoCallbackContract.OnAgentInfo(ATCallCenterAgentInfoEventArgs a_evtArgs) { }
		void CALBEREL.Atlas.CallCenter.ICCInfoCallbackContract.OnQueueInfo(ATCallCenterQueueInfoEventArgs a_evtArgs) { }
		/// <summary>
		/// Handles only events whose lines changed, and only when the journal control flags allow
		/// it. The flags come from the event and may be overridden by the configuration for the
		/// queue name. A connected call needs AgentConnectedLooping or QueueLooping; an unconnected
		/// one needs NoAgentConnectedLooping.
		/// </summary>
		void CALBEREL.Atlas.CallCenter.ICCInfoCallbackContract.OnQueueCallInfo(ATCallCenterQueueCallInfoEventArgs a_evtArgs)
		{
			try
			{
				if ((a_evtArgs.EventChangedFlags & ATCallCenterEventChangedFlags.CallInfoLines) == 0x00)
					return;     // lines not changed -> skip
				var flags = a_evtArgs.JournalControlFlags;
				ConfigServices.OverrideCallCenterJournalControl(a_evtArgs.QueueName, ref flags);
				if (a_evtArgs.AgentConnected)
				{
					if ((flags & (ATCallCenterJournalInfoControl.AgentConnectedLooping | ATCallCenterJournalInfoControl.QueueLooping)) == 0)
						return;
				}
				else
				{
					if ((flags & ATCallCenterJournalInfoControl.NoAgentConnectedLooping) == 0)
						return;
				}
				Log.Module.TRACE(() => $"Handling CallCenter-Event: {a_evtArgs}", ATLogEventType.Other);
				var cnoService = m_telephonyService.GetCnoService(a_evtArgs.CnoServiceGuid);
				//--- create call serial
				ATTCallSerial call = new ATTCallSerial(ConfigServices.NumberFormat);
				call.Guid = ATGuid.NewGuid();
				call.State = enumCallStates.Idle;
				call.StateHistory = enumCallStates.Arrived;
				call.Flags = enumCallStateFlags.CallCenter;
				if (a_evtArgs.CallerType == ATCallCenterCallType.Outgoing)
					call.Flags |= enumCallStateFlags.Outgoing;
				call.FlagsHistory = call.Flags;
				//--- call serial data:
				call.LineName = a_evtArgs.QueueName;
				call.ProviderInfo = $"cc;{a_evtArgs.QueueID}";
				var calledNumber = ATTCallNumber.Empty;
				// A called queue number containing "@" is not parsed as a number and leaves the
				// caller-line party with an empty number.
				if (!string.IsNullOrEmpty(a_evtArgs.CalledQueueNumber) && !a_evtArgs.CalledQueueNumber.Contains("@"))
					calledNumber = new ATTCallNumber(a_evtArgs.CalledQueueNumber, cnoService);
				call.SetCallParty(new ATTCallParty(enumCallNumbers.CallerLine, calledNumber, a_evtArgs.QueueName, enumCallStateFlags.CallCenter));
				var callerNumber = new ATTCallNumber(a_evtArgs.CallerNumber, cnoService);
				call.SetCallParty(new ATTCallParty(enumCallNumbers.CallerParty, callerNumber, null, enumCallStateFlags.CallCenter));
				//--- agents
				var agentConnected = a_evtArgs.AgentData.FirstOrDefault(x => x.Connected != DateTime.MinValue);
				var agents = a_evtArgs.QueueAgents.ToList();
				ATUserSerial userConnected = null;
				if (agentConnected != null)
				{
					// Moving the connected agent to the front makes it the first entry written and
					// the only one when the loop stops early; Insert adds it even if it was not in
					// QueueAgents.
					agents.Remove(agentConnected.Agent);
					agents.Insert(0, agentConnected.Agent); // connected agent first
					call.StateHistory |= enumCallStates.Connected;
					call.TimeStarted = agentConnected.Offering;
					call.TimeFinished = agentConnected.End;
					call.TimeConnected = agentConnected.Connected;
					// Connected time is End minus Connected; for example a call connected at
					// 10:00:05 that ended at 10:02:05 gives 2 minutes.
					call.TimeSpanConnected = agentConnected.End - agentConnected.Connected;
					userConnected = Services.GetUser(agentConnected.Agent);
					// Without a user for the connected agent, no entry is written for any agent,
					// since every entry would need that agent's number.
					if (userConnected == null)
					{
						Log.Module.WARNING(() => $"OnQueueCallInfo: User for connected agent={agentConnected} not found");
						return;
					}
				}
				else
				{
					call.TimeStarted = a_evtArgs.Start;
					call.TimeFinished = a_evtArgs.End;
					call.TimeConnected = DateTime.MinValue;
					call.TimeSpanConnected = TimeSpan.Zero;
				}
				// Each agent gets a fresh guid here; AddCallCenterJournalEntry uses the agent's
				// JournalGuid as the entry id, which is how UpdateRecentCalls later finds each
				// agent's entry.
				var agentInfo = new ATTAgentInfoList(agents.Select(x => new ATTAgentInfo(x, ATGuid.NewGuid())));
				call.Agents = agentInfo; 
				//--- add journal entries
				foreach (var agent in agentInfo)
				{
					AddCallCenterJournalEntry(a_evtArgs, agent, userConnected, call, cnoService);
					// With a connected agent and no QueueLooping, only the connected agent gets an
					// entry; with no connected agent, every queue agent gets a missed entry.
					if (agentConnected != null && (flags & ATCallCenterJournalInfoControl.QueueLooping) == 0)
						break;      // connected agent only
				}
			}
			catch (Exception e)
			{
				Log.Module.ERROR(()=> $"Handling CallCenter-Event failed: {a_evtArgs}{Environment.NewLine}{e}");
			}
		}
		/// <summary>
		/// Writes one agent's journal entry for a queue call, choosing success, other-agent or
		/// missed from the template's state history.
		/// </summary>
		void AddCallCenterJournalEntry(ATCallCenterQueueCallInfoEventArgs a_evtArgs, ATTAgentInfo a_agent, ATUserSerial a_userConnected, ATTCallSerial a_call, CnoServiceClass a_cnoService)
		{
			try
			{
				var user = Services.GetUser(a_agent.AgentGuid);
				if (user == null)
				{
					Log.Module.WARNING(()=>$"AddCallCenterJournalEntry: User for '{a_agent}' not found");
					return;
				}
				var userNumber = new ATTCallNumber(user.TelephoneNumber, a_cnoService);
				string userDisplayName = ATUserCltServices.BuildUserName(user.FirstName, user.LastName);
				// An agent whose own number equals the caller number gets no entry.
				if (userNumber.Compare(a_evtArgs.CallerNumber, false))
				{
					Log.Module.TRACE(() => $"AddCallCenterJournalEntry: [{Thread.CurrentThread.ManagedThreadId}] Skip entry for call {a_evtArgs.CallID} / {a_call.TimeStarted} / {a_evtArgs.CallerNumber} from queue '{a_evtArgs.QueueName}' for agent '{userDisplayName}': CallerNumber equals UserNumber");
					return;  // ignore this entry - strange
				}
				var call = a_call.Clone();
				ATComStateEnum? comState = null;
				// The Connected bit is set only when OnQueueCallInfo found a connected user, so
				// a_userConnected is not null in this branch.
				if ((call.StateHistory & enumCallStates.Connected) != 0x00)
				{
					// The agent who took the call gets its own number as line address,
					// Redirected|Forwarded flags and the queue as called party.
					if (a_userConnected.ObjectGuid == a_agent.AgentGuid)
					{
						//--- agent who took the call
						call.LineAddress = a_userConnected.TelephoneNumber;
						call.LineAddressNumber = new ATTCallNumber(a_userConnected.TelephoneNumber, a_cnoService);
						call.Flags |= enumCallStateFlags.Redirected | enumCallStateFlags.Forwarded;
						call.FlagsHistory = call.Flags;
						call.SetCallParty(new ATTCallParty(enumCallNumbers.CalledParty, new ATTCallNumber(a_evtArgs.CalledQueueNumber, a_cnoService), a_evtArgs.QueueName, enumCallStateFlags.CallCenter));
						comState = ATComStateEnum.Cms_CallCenterSuccess;
					}
					else
					{
						//--- call taken by another agent
						call.LineAddress = a_evtArgs.CalledQueueNumber;
						call.LineAddressNumber = new ATTCallNumber(a_evtArgs.CalledQueueNumber, a_cnoService);
						call.Flags |= enumCallStateFlags.PickedUpByOther;
						call.FlagsHistory = call.Flags;
						call.SetCallParty(new ATTCallParty(enumCallNumbers.ConnectedParty, new ATTCallNumber(a_userConnected.TelephoneNumber, a_cnoService), ATUserCltServices.BuildUserName(a_userConnected.FirstName, a_userConnected.LastName), enumCallStateFlags.CallCenter));
						comState = ATComStateEnum.Cms_CallCenterOtherAgent;
					}
				}
				else
				{
					call.LineAddress = a_evtArgs.CalledQueueNumber;
					call.LineAddressNumber = new ATTCallNumber(a_evtArgs.CalledQueueNumber, a_cnoService);
					comState = ATComStateEnum.Cms_CallCenterMissed;
				}
				// Without a JournalGuid a new id is used, and UpdateRecentCalls then skips that
				// agent, because it cannot find its entry.
				var entry = new EfJournalEntry(a_agent.JournalGuid?.Guid ?? Guid.NewGuid(), EfComTypeEnum.Outgoing);
				entry.IsCallCenterCall = true;
				entry.CallSerial = call;
				entry.SetValuesFromCallSerial(entry.CallSerial);
				if (comState.HasValue)
					entry.ComState = (int)comState.Value;
				var query = new QueryInfo(entry, user.ObjectGuid, call, true, true);
				query.Filter = JRNCallEntriesFilter.Insert;
				Log.Module.TRACE(() => $"AddCallCenterJournalEntry: [{Thread.CurrentThread.ManagedThreadId}] Requesting entry for call {a_evtArgs.CallID} / {call.TimeStarted} / {a_evtArgs.CallerNumber} from queue '{a_evtArgs.QueueName}' for agent '{userDisplayName}', entry.ComState: {(ATComStateEnum)entry.ComState}");
				// Writing first and only then searching numbers and updating recent calls means
				// the follow-ups in UpdateRecentCalls refer to an entry that is already stored;
				// only success entries go on past UpdateRecentCalls' first check.
				WriteJournalEntry(query, JournalEntryWriteMode.SearchPending);		// WriteJournalEntry can replace incoming (incoming -> success / missed)
				StartSearchNumbers(query);
				UpdateRecentCalls(entry);
			}
			catch (Exception e)
			{
				Log.Module.ERROR(e);
			}
		}
		void CALBEREL.Atlas.CallCenter.ICCInfoCallbackContract.OnConfigChangedInfo(ATCallCenterConfigChangedInfoEventArgs a_evtArgs) { }
		#endregion // ATCallCenterInfoListenerInterface
	}
}
