/*
 * Looks up directory records for the numbers of a call and writes the journal entry once those
 * lookups settle; it also keeps journal sync set up for each line. StartSearchNumbers registers
 * one completion key in m_pendingCompleteSearch that maps to the QueryInfo. It also adds one key
 * per lookup to m_pendingSingleSearch, each mapping back to that completion key. OnVDirSearchDone
 * removes each single key as its results arrive, applies the records to the entry, and writes the
 * entry when no single key still points at the completion key. EvtOnJournalSync imports synced
 * calls as journal entries and starts their searches. EvtOnConfigChange and EvtOnJournalSync both
 * call UpdateJournalSync, which sets or removes auto sync from the start time of the line's last
 * journal call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.PushNotifications;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.VDir;
using CALBEREL.Atlas.VDir.Extensions;
using CALBEREL.Atlas.VDir.Mapping;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
    public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, ICCInfoCallbackContract
    {
		/// <summary>
		/// Starts searching for partnerNumber, redirectingNumber, redirectionNumber, lineNumber and conference party numbers - if they are actually not empty.
		/// </summary>
		private void StartSearchNumbers(QueryInfo a_info)
		{
			// Infos not marked for search return at once; no search-finished write happens here
			// for them.
			if (!a_info.Search) return;
			if (a_info.Number != null && !a_info.Number.IsEmpty)
			{
				var userGUID = a_info.Entry?.FkUserProxyGuid;
				var userComId = a_info.Entry?.UserComId;
				Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"Number: {a_info.Number}, UserGUID: {userGUID}, UserComId: {userComId}");
			}

			// Keys of parts that are not searched stay Empty, and their queries stay null; the
			// finally block relies on both to know which keys to remove.
			ATGuid queryMyself = ATGuid.Empty;
			ATGuid queryPartner = ATGuid.Empty;
			ATGuid queryRedirecting = ATGuid.Empty;
			ATGuid queryRedirection = ATGuid.Empty;
			ATGuid queryLine = ATGuid.Empty;

			VDQueryCallNumber vdQueryPartner = null;
			VDQueryCallNumber vdQueryRedirecting = null;
			VDQueryCallNumber vdQueryRedirection = null;
			VDQueryCallNumber vdQueryLine = null;
			ATGuid queryKeySearchDone = ATGuid.Empty;

			// Stays null unless the call is a conference with children, so the later conference
			// loops and the cleanup skip it.
			List<Tuple<ATGuid, VDQueryCallNumber, Guid>> queryCallNumbers = null; // Tuple<QueryGuid, VDQuery, JournalGuid>

			// Becomes true only once at least one lookup has started; the finally block uses it to
			// decide whether the entry is written here or by OnVDirSearchDone.
			bool hadToWait = false;
			try
			{
				queryMyself = ATGuid.NewGuid();
				// The completion key is registered before any lookup can start, so a callback that
				// arrives early can already find the QueryInfo.
				m_pendingCompleteSearch.TryAdd(queryMyself, a_info);

				var visibleIdentity = false;
				if (a_info.Call != null)
				{
					// If a contact selection already exists in the journal for this call, its
					// record is applied directly and no directory query is made for the partner.
					var result = m_root.JournalManager.FindJournalContactSelection(a_info.Owner.Guid, Tuple.Create(ATComType.Call, DateTime.MinValue, ATUri.Empty, a_info.Call.Guid.Guid, 2));
					if (result != null)
					{
						try
						{
							var results = new List<VDRecord> { result.Item1 };
							a_info.SearchResult = results;
							SetVDirResult.SetJournalEntryByVDirResult(results, a_info.Entry, result.Item2);
							a_info.Entry.CallSerial.PartnerParty.ExternalName = SetVDirResult.FormatAddressbookHitEx(results, out var _, true);
							a_info.Entry.ManuallyChanged = true;
							// Marks the partner as resolved, so the check below does not build a
							// partner query.
							visibleIdentity = true;
						}
						catch (Exception exce)
						{
							Log.Module.ERROR(exce);
						}
					}
				}

				if (!visibleIdentity && a_info.Number != null && !a_info.Number.IsEmpty)
				{
					queryPartner = ATGuid.NewGuid();
					vdQueryPartner = new VDQueryCallNumber(a_info.Number, false, a_info.Owner, VDConfigSchema.GetAllDefaultVoiceNumberColumns(), s_queryCallNumberReturnFields);
					a_info.PartnerSearchGuid = queryPartner;
					// Each single key maps back to queryMyself; the completion key counts as
					// pending while any single key still points at it.
					m_pendingSingleSearch.TryAdd(queryPartner, queryMyself);
				}

				if (a_info.Entry.CallSerial?.RedirectingParty != null && a_info.Entry.CallSerial.RedirectingParty.Number != null && !a_info.Entry.CallSerial.RedirectingParty.Number.IsEmpty)
				{
					queryRedirecting = ATGuid.NewGuid();
					vdQueryRedirecting = new VDQueryCallNumber(a_info.Entry.CallSerial.RedirectingParty.Number, false, a_info.Owner, VDConfigSchema.GetAllDefaultVoiceNumberColumns(), s_queryCallNumberReturnFields);
					a_info.RedirectingSearchGuid = queryRedirecting;
					m_pendingSingleSearch.TryAdd(queryRedirecting, queryMyself);
				}

				if (a_info.Entry.CallSerial?.RedirectionParty != null && a_info.Entry.CallSerial.RedirectionParty.Number != null && !a_info.Entry.CallSerial.RedirectionParty.Number.IsEmpty)
				{
					queryRedirection = ATGuid.NewGuid();
					vdQueryRedirection = new VDQueryCallNumber(a_info.Entry.CallSerial.RedirectionParty.Number, false, a_info.Owner, VDConfigSchema.GetAllDefaultVoiceNumberColumns(), s_queryCallNumberReturnFields);
					a_info.RedirectionSearchGuid = queryRedirection;
					m_pendingSingleSearch.TryAdd(queryRedirection, queryMyself);
				}

				// Start serching for multi-user-calls: client line number can appear on multiple clients!
				if (a_info.Entry.CallSerial != null &&
					a_info.Entry.CallSerial.Flags.HasFlag(ATTConfigEnums.ATTCallSerialFlags.CallSerialFlagsClientMultiMediaLine) &&
					!ATTCallNumber.IsNullOrEmpty(a_info.Entry.CallSerial.LineParty.Number) &&
					!a_info.Entry.CallSerial.LineParty.Number.Equals(a_info.Entry.CallSerial.LineAddressNumber))
				{
					// Only calls on a client multimedia line get a line lookup, and only when the
					// line party number differs from the line address number.
					queryLine = ATGuid.NewGuid();
					vdQueryLine = new VDQueryCallNumber(a_info.Entry.CallSerial.LineParty.Number, false, a_info.Owner, VDConfigSchema.GetAllDefaultVoiceNumberColumns(), s_queryCallNumberReturnFields);
					a_info.LineSearchGuid = queryLine;
					m_pendingSingleSearch.TryAdd(queryLine, queryMyself);
				}

				var comState = (ATComStateEnum)a_info.Entry.ComState;
				if ((comState == ATComStateEnum.ConferenceConnected || comState == ATComStateEnum.ConferenceOnHold || comState == ATComStateEnum.ConferenceDisconnected) &&
					ConfigServices.SetCtiConference && a_info.Entry.ChildrenJournalEntries != null)
				{
					foreach (var child in a_info.Entry.ChildrenJournalEntries)
					{
						// The list is created on the first child even if that child has no call
						// serial.
						if (queryCallNumbers == null) queryCallNumbers = new List<Tuple<ATGuid, VDQueryCallNumber, Guid>>();
						if (child.CallSerial != null)
						{
							var queryGuid = ATGuid.NewGuid();
							var vdQuery = new VDQueryCallNumber(child.CallSerial.PartnerParty.Number, false, a_info.Owner, VDConfigSchema.GetAllDefaultVoiceNumberColumns(), s_queryCallNumberReturnFields);
							// The child's ObjectGuid is kept with the query key so that
							// OnVDirSearchDone can apply the result to the matching child entry.
							queryCallNumbers.Add(new Tuple<ATGuid, VDQueryCallNumber, Guid>(queryGuid, vdQuery, child.ObjectGuid));
							if (a_info.ConferenceSearchGuids == null) a_info.ConferenceSearchGuids = new List<(ATGuid, Guid)>();
							a_info.ConferenceSearchGuids.Add((queryGuid, child.ObjectGuid));
							m_pendingSingleSearch.TryAdd(queryGuid, queryMyself);
						}
					}
				}

				// Queries are only built above and are started from here on, after every key is
				// registered. A fast callback therefore cannot find its completion key without
				// siblings while later keys are still to be added.
				if (vdQueryPartner != null)
				{
					if (VDServices.StartQueryCallNumber(queryPartner, vdQueryPartner, OnVDirSearchDone))
					{
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"new query partnerSearch: {queryPartner}, number {vdQueryPartner.Number}");
						hadToWait = true;
					}
					else
					{
						// helper should be called anyway
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"partnerSearch AsyncQueryCallNumber {vdQueryPartner.Number} returned false");
						// A partner lookup that fails to start ends the method. It is the first
						// lookup started, so hadToWait is still false, and the finally block
						// writes the entry and removes every registered key, including those never
						// started.
						if (queryPartner != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryPartner, out queryKeySearchDone);
						return;
					}
				}

				if (vdQueryRedirecting != null)
				{
					if (VDServices.StartQueryCallNumber(queryRedirecting, vdQueryRedirecting, OnVDirSearchDone))
					{
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"new query redirectingSearch: {queryRedirecting}, number: {vdQueryRedirecting.Number}");
						hadToWait = true;
					}
					else
					{
						// helper should be called anyway
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"redirectingSearch AsyncQueryCallNumber {vdQueryRedirecting.Number} returned false");
						// Any other lookup that fails to start drops only its own key; the
						// remaining lookups are still started.
						if (queryRedirecting != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryRedirecting, out queryKeySearchDone);
					}
				}

				if (vdQueryRedirection != null)
				{
					if (VDServices.StartQueryCallNumber(queryRedirection, vdQueryRedirection, OnVDirSearchDone))
					{
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"new query redirectionSearch: {queryRedirection}, number: {vdQueryRedirection.Number}");
						hadToWait = true;
					}
					else
					{
						// helper should be called anyway
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"redirectionSearch AsyncQueryCallNumber {vdQueryRedirection.Number} returned false");
						if (queryRedirection != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryRedirection, out queryKeySearchDone);
					}
				}

				if (vdQueryLine != null)
				{
					if (VDServices.StartQueryCallNumber(queryLine, vdQueryLine, OnVDirSearchDone))
					{
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"new query lineSearch: {queryLine}, number: {vdQueryLine.Number}");
						hadToWait = true;
					}
					else
					{
						// helper should be called anyway
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"lineSearch AsyncQueryCallNumber {vdQueryLine.Number} returned false");
						if (queryLine != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryLine, out queryKeySearchDone);
					}
				}

				if (ConfigServices.SetCtiConference && queryCallNumbers != null)
				{
					foreach (var tup in queryCallNumbers)
					{
						if (VDServices.StartQueryCallNumber(tup.Item1, tup.Item2, OnVDirSearchDone))
						{
							Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"new query conferenceSearch: {tup.Item1}, number: {tup.Item2.Number}");
							hadToWait = true;
						}
						else
						{
							// helper should be called anyway
							Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", $"conferenceSearch AsyncQueryCallNumber {tup.Item2.Number} returned false");
							if (tup.Item1 != ATGuid.Empty) m_pendingSingleSearch.TryRemove(tup.Item1, out queryKeySearchDone);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// After an exception, hadToWait holds whatever was reached, so the entry is
				// written in the finally block only if no lookup had started.
				Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.StartSearchNumbers", ex);
			}
			finally
			{
				// A query that failed to start after the started ones had all returned leaves no
				// result to write the entry, so it is written below once no key of it is left.
				if (hadToWait)
				{
					lock (m_lockSearch)
					{
						// Example: two lookups start and both callbacks finish first, so the
						// callback has already removed the completion key and this yields true,
						// and nothing is written here. If one lookup returned and a later one
						// failed to start, no single key remains but the completion key does, so
						// this yields false and the entry is written below.
						hadToWait = m_pendingSingleSearch.Values.Contains(queryMyself) || !m_pendingCompleteSearch.ContainsKey(queryMyself);
					}
				}
				// No query is outstanding, because none was needed, all failed, all returned before
				// a later one failed, or an exception was thrown. The entry is written here and
				// every key this call registered is removed so no stale bookkeeping stays behind.
				if (!hadToWait)
				{
					WriteJournalEntry(a_info, JournalEntryWriteMode.SearchFinished);
					// Removes the completion key so a late callback finds nothing and does not
					// write a second time.
					if (queryMyself != ATGuid.Empty) m_pendingCompleteSearch.TryRemove(queryMyself, out a_info);
					if (vdQueryPartner != null && queryPartner != ATGuid.EmptyGuid()) m_pendingSingleSearch.TryRemove(queryPartner, out queryKeySearchDone);
					if (vdQueryRedirecting != null && queryRedirecting != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryRedirecting, out queryKeySearchDone);
					if (vdQueryRedirection != null && queryRedirection != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryRedirection, out queryKeySearchDone);
					if (vdQueryLine != null && queryLine != ATGuid.Empty) m_pendingSingleSearch.TryRemove(queryLine, out queryKeySearchDone);
					if (queryCallNumbers != null) foreach (var tup in queryCallNumbers) m_pendingSingleSearch.TryRemove(tup.Item1, out queryKeySearchDone);
				}
			}
		}

		/// <summary>
		/// Builds a person's name from the first record only, and hands that record back through
		/// a_result.
		/// </summary>
		private string FormatAddressbookHit(List<VDRecord> a_results, out VDRecord a_result)
		{
			a_result = null;
			// A null or empty list gives a null name and a null record.
			if (a_results == null || a_results.Count == 0)
			{
				return null;
			}

			a_result = a_results[0];

			string name;
			string givenName = a_result["givenName"].GetFirstStringValue();
			string sn = a_result["sn"].GetFirstStringValue();
			if (!string.IsNullOrEmpty(givenName) && !string.IsNullOrEmpty(sn))
			{
				// Example: givenName "Anna" and sn "Berg" give "Berg, Anna".
				name = string.Format("{1}, {0}", givenName, sn);
			}
			else
			{
				if (!string.IsNullOrEmpty(sn))
				{
					name = sn;
				}
				else
				{
					// When sn is empty, givenName is used even if it is null or empty, so the
					// result can be null.
					name = givenName;
				}
			}

			return name?.Trim();
		}

		/// <summary>
		/// Extends the person name with company fields, either when there is no person name or
		/// always when a_forceCompany is true.
		/// </summary>
		private string FormatAddressbookHitEx(List<VDRecord> a_results, out VDRecord a_result, bool a_forceCompany)
		{
			a_result = null;
			string name = string.Empty;
			try
			{
				name = FormatAddressbookHit(a_results, out a_result);
				name = name ?? string.Empty;

				// With a_forceCompany true, company fields are appended after a personal name,
				// e.g. "Berg, Anna, Acme".
				if ((String.IsNullOrEmpty(name)) ||
					(a_forceCompany == true))
				{
					// combine infos from company fields
					string company = a_result["company"].GetFirstStringValue();
					string company2 = a_result["company2"].GetFirstStringValue();
					string department = a_result["department"].GetFirstStringValue();

					if (!string.IsNullOrEmpty(company))
					{
						if (name.Length > 0)
						{
							name += ", ";
						}
						name += company;
					}

					if (!string.IsNullOrEmpty(company2))
					{
						if (name.Length > 0)
						{
							name += ", ";
						}
						name += company2;
					}

					// The department is only appended when something comes before it, so a
					// department alone never becomes the name.
					if (name.Length > 0 && department.Length > 0)
					{
						name += ", "; name += department;
					}
				}
			}
			catch (Exception exc)
			{
				// Exceptions are logged at debug level, and the name built so far is returned.
				Log.Module.LOG_DEBUG("FormatAddressbookHitEx",
					exc.Message + exc.StackTrace);
			}


			return name?.Trim();
		}

		/// <summary>
		/// Receives the result of each lookup started by StartSearchNumbers; a_querykey tells which
		/// party the records describe.
		/// </summary>
		private void OnVDirSearchDone(ATGuid a_querykey, int a_searchError, List<VDRecord> a_results)
		{
			try
			{
				bool writeJournal = false;
				QueryInfo qi;
				// Removing the key, applying the results and checking for the last outstanding key
				// happen under one lock, so two callbacks cannot both decide to write the entry.
				lock (m_lockSearch)
				{
					if (!m_pendingSingleSearch.TryRemove(a_querykey, out ATGuid keyCompleteSearch))
					{
						Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.OnVDirSearchDone", "error: singleSearch key {0} not found", a_querykey);
						// A missing key, for example one already removed by the cleanup in
						// StartSearchNumbers, ends the callback without writing.
						return;
					}

					if (!m_pendingCompleteSearch.TryGetValue(keyCompleteSearch, out qi))
					{
						Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.OnVDirSearchDone", "error: completeSearch key {0} not found", a_querykey);
						return;
					}

					if (qi.Number != null)
					{
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.OnVDirSearchDone", $"GUID: {a_querykey}, Number: {qi.Number}");
					}

					// Each part has its own freshly created key, so the key is matched against
					// each stored one to pick the party it resolves.
					if (qi.PartnerSearchGuid == a_querykey)
					{
						try
						{
							qi.SearchResult = a_results;
							SetVDirResult.SetJournalEntryByVDirResult(a_results, qi.Entry, null);
							qi.Entry.CallSerial.PartnerParty.ExternalName = SetVDirResult.FormatAddressbookHitEx(a_results, out var _, true);
						}
						catch (Exception ex)
						{
							Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.OnVDirSearchDone", ex);
						}
					}

					if (qi.RedirectingSearchGuid == a_querykey)
					{
						// The redirecting, redirection and line branches all set
						// Entry.DisplayName, so among them the lookup that returns last sets the
						// display name.
						qi.Entry.DisplayName = SetVDirResult.GetDisplayNameFromVDirResult(a_results);
						if (qi.Entry.CallSerial?.RedirectingParty != null)
						{
							qi.Entry.CallSerial.RedirectingParty.ExternalName = qi.Entry.DisplayName;
						}
					}

					if (qi.RedirectionSearchGuid == a_querykey)
					{
						qi.Entry.DisplayName = SetVDirResult.GetDisplayNameFromVDirResult(a_results);
						if (qi.Entry.CallSerial?.RedirectionParty != null)
						{
							qi.Entry.CallSerial.RedirectionParty.ExternalName = qi.Entry.DisplayName;
						}
					}

					if (qi.LineSearchGuid == a_querykey)
					{
						qi.Entry.DisplayName = SetVDirResult.GetDisplayNameFromVDirResult(a_results);
						if (qi.Entry.CallSerial?.LineParty != null)
						{
							qi.Entry.CallSerial.LineParty.ExternalName = qi.Entry.DisplayName;
						}
					}

					// FirstOrDefault yields a default tuple when no key matches, and the repeated
					// Item1 comparison filters that case out; a null list skips the block.
					if (qi.ConferenceSearchGuids?.FirstOrDefault(x => x.Item1 == a_querykey) is { } val && val.Item1 == a_querykey)
					{
						foreach (var journalEntry in qi.Entry.ChildrenJournalEntries)
						{
							if (journalEntry.ObjectGuid == val.Item2)
							{
								SetVDirResult.SetJournalEntryByVDirResult(a_results, journalEntry, null);
								break;
							}
						}
					}

					// Once this key is removed and no single key maps to the same completion key,
					// this was the last result: the completion key is dropped and the entry is
					// marked for writing.
					if (!m_pendingSingleSearch.Values.Contains(keyCompleteSearch))
					{
						m_pendingCompleteSearch.TryRemove(keyCompleteSearch, out QueryInfo _);
						writeJournal = true;
					}
				}

				if (writeJournal)
				{
					// The write happens outside the lock, after the bookkeeping is settled.
					WriteJournalEntry(qi, JournalEntryWriteMode.SearchFinished);
				}
			}
			catch(Exception ex)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.OnVDirSearchDone", ex);
			}
		}

		private void EvtOnConfigChange(ATTConfigObject a_objectType, ATGuid a_guid, ATTConfigChangeReason a_reason, ATTConfigObjectChange a_change, ATTConfigObjectSerial a_deletedObject)
		{
			// Only changes that concern lines or virtual lines refresh journal sync.
			if ((a_objectType & (ATTConfigObject.ConfigObjectLine | ATTConfigObject.ConfigObjectVirtualLine)) != 0)
			{
				try
				{
					// handle journal sync only on mxp lines
					var lineList = new List<IATTLine>();
					// Only the lines that FindOwnerMXPLines returns for the changed guid are
					// refreshed; a count of zero does nothing.
					if (FindOwnerMXPLines(a_guid, lineList, false, false, enumFeatures.None) > 0)
					{
						foreach (var line in lineList)
						{
							UpdateJournalSync(line, null);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnConfigChange", ex);
				}
			}
		}

		private ATTMXPPopupMode GetPopupMode(IATTLine a_line, out TimeSpan a_delay)
		{
			a_delay = TimeSpan.Zero;
			// The popup is off when there is no config, the line is not an MXP line, or the
			// virtual line's parent is not a user.
			if (m_config == null || a_line == null || IsMXPLine(a_line) == false || a_line.VirtualLine.ParentUser == false)
			{
				return ATTMXPPopupMode.PopupModeOff;
			}

			ATTUserDataObjectSerial oUserData = m_config.VirtualLineManager.GetUserData(a_line.VirtualLine.Parent);
			if (oUserData == null)
			{
				return ATTMXPPopupMode.PopupModeOff;
			}

			// MXPPopupDelay is taken as seconds: a value of 5 gives 50,000,000 ticks, i.e. five
			// seconds.
			a_delay = new TimeSpan(TimeSpan.TicksPerSecond * oUserData.MXPPopupDelay);
			return oUserData.MXPPopupMode;
		}

		/// <summary>
		/// Shares the guard checks of GetPopupMode; sync counts as enabled only if the user data
		/// has the JournalSyncEnabled bit set.
		/// </summary>
		private bool IsJournalSyncEnabled(IATTLine a_line)
		{
			if (m_config == null || a_line == null || IsMXPLine(a_line) == false || a_line.VirtualLine.ParentUser == false)
			{
				return false;
			}

			ATTUserDataObjectSerial oUserData = m_config.VirtualLineManager.GetUserData(a_line.VirtualLine.Parent);
			if (oUserData == null)
			{
				return false;
			}

			return ((oUserData.MXPJournalSync & ATTMXPJournalSync.JournalSyncEnabled) != 0);
		}

		private void EvtOnJournalSync(ATGuid a_requestID, ATGuid a_guidVirtualLine, ATGuid a_guidLine, List<ATTCallSerial> a_data)
		{
			try
			{
				// An unknown virtual line or line ends the handler without updating sync.
				IATTVirtualLine vline = m_connection.Find(a_guidVirtualLine);
				if (vline == null) return;
				IATTLine mxp = vline.Find(a_guidLine);
				if (mxp == null) return;

				if (IsJournalSyncEnabled(mxp))
				{
					bool firstCall = true;
					// Calls are taken oldest first, so only the leading calls are compared with
					// the journal's last stored call.
					foreach (var call in a_data.OrderBy(x => x.TimeStarted))
					{
						if (firstCall)
						{
							var lastEntry = m_root.JournalAdapter.GetLastCall(vline.Parent.Guid, mxp.Address);
							if (lastEntry != null)
							{
								// Example: the last entry starts at 10:00:05, the synced call at
								// 10:00:00, and both have the same partner number; with a 10 s
								// gap, 5 s is below it and the call is skipped. firstCall stays
								// true, so the next call is compared as well.
								var diff = lastEntry.TimeStarted - call.TimeStarted;
								if (diff.Duration() < ConfigServices.JournalSyncGap && lastEntry.CallSerial.PartnerParty.Number == call.PartnerParty.Number)
								{
									continue;
								}
							}
						}
						firstCall = false;

						var entry = new EfDataModel.EfJournalEntry(Guid.NewGuid(), EfDataModel.EfComTypeEnum.JournalEntryComTypeCall);
						entry.CallSerial = call;
						entry.SetValuesFromCallSerial(entry.CallSerial);
						var qi = new QueryInfo(entry, vline.Parent, call, true, UserJournalIsActivated(vline.Parent));
						qi.Filter = JRNCallEntriesFilter.CallFilterOutbound;
						// The entry is written as pending first; StartSearchNumbers later writes
						// it again with SearchFinished.
						WriteJournalEntry(qi, JournalEntryWriteMode.SearchPending);
						StartSearchNumbers(qi);
					}
				}
				// Runs even when sync is disabled, in which case UpdateJournalSync removes auto
				// sync for the line.
				UpdateJournalSync(mxp, null);
			}
			catch (Exception ex)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnJournalSync", ex);
			}
		}

		/// <summary>
		/// Sets auto sync to start from a_entry's start time or from the line's last journal call,
		/// and removes it when the line is closed, sync is disabled or no call exists.
		/// </summary>
		private void UpdateJournalSync(IATTLine a_line, EfDataModel.EfJournalEntry a_entry)
		{
			try
			{
				if (a_line == null || m_journalSync == null)
				{
					return;
				}

				// Lines whose sync caps lack SyncCapsSupported are left unchanged.
				if ((m_journalSync.GetSyncCaps(a_line.VirtualLine.Guid, a_line.Guid) & ATTJournalSyncCaps.SyncCapsSupported) == 0)
				{
					return; // not capable 
				}

				if (a_line.IsOpen && IsJournalSyncEnabled(a_line))
				{
					if (a_entry != null)
					{
						// The entry's start time is marked as UTC as it stands, without any
						// conversion.
						m_journalSync.SetAutoSync(a_line.VirtualLine.Guid, a_line.Guid, DateTime.SpecifyKind(a_entry.TimeStarted, DateTimeKind.Utc));
					}
					else
					{
						var call = m_root.JournalAdapter.GetLastCall(a_line.VirtualLine.Parent.Guid, a_line.Address);
						if (call != null)
						{
							m_journalSync.SetAutoSync(a_line.VirtualLine.Guid, a_line.Guid, DateTime.SpecifyKind(call.TimeStarted, DateTimeKind.Utc));
						}
						else
						{
							// With no journal call for the line's address, there is no time to
							// sync from, so auto sync is removed.
							m_journalSync.RemoveAutoSync(a_line.VirtualLine.Guid, a_line.Guid);
						}
					}
				}
				else
				{
					m_journalSync.RemoveAutoSync(a_line.VirtualLine.Guid, a_line.Guid);
				}
			}
			catch (Exception ex)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.UpdateJournalSync", ex);
			}
		}
	}
}
