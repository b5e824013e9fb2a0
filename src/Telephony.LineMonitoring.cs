/*
 * Opens and closes monitored CTI lines and the shared system conference line, and turns conference
 * member events into journal entries. For a CTI line, event handlers are attached before Open and
 * detached before Close, and both paths end by calling UpdateJournalSync. Conference monitoring
 * goes through one system conference line, found on first use from a cached conference-type
 * virtual line and then cached itself. m_openConferenceLines maps each user's parent guid to that
 * user's conference line guid; handlers on the system line are attached when the map goes from
 * empty to one entry and detached when it drops back to empty. A room add subscribes member
 * handlers, and a member's removal or switch to hidden produces a journal entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Conference;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
  public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, CallCenter.ICCInfoCallbackContract
  {
    #region CTI-Line
    //-------------------------------------------------------------------------
    private bool OpenCTILine(IATTLine a_line)
    {
      // Null is rejected before the try, so neither the catch nor the finally runs and
      // UpdateJournalSync is not called for it.
      if (a_line == null)
        throw new ArgumentNullException("a_line");

      try
      {
        // For a line that is already open, only the forwarded-call check runs; handlers are not
        // attached a second time.
        if (!a_line.IsOpen)
        {
          // Forwarded-call lines are skipped unless JournalDynamicLines or OpenAllLines is set;
          // the return still passes through the finally.
          if ((a_line.VirtualLine.Type == enumVirtualLineType.VLTYPE_FORWARDED_CALL) &&
              !ConfigServices.JournalDynamicLines &&
              !ConfigServices.OpenAllLines)
          {
            return false; //Do not research dynamic lines
          }

          // If Open throws after these subscriptions, the catch calls CloseCTILine with force,
          // which detaches them again.
          a_line.OnCallNew += EvtOnCallNew;
          a_line.OnLineClose += EvtOnLineClose;
          a_line.OnLineChange += EvtOnLineChange;
          a_line.Open(m_filter, null);
        }
        else if ((a_line.VirtualLine.Type == enumVirtualLineType.VLTYPE_FORWARDED_CALL) &&
                 !ConfigServices.JournalDynamicLines &&
                 !ConfigServices.OpenAllLines)
        {
          // An open forwarded-call line is closed when neither setting allows dynamic lines any
          // longer; force makes CloseCTILine skip its OpenAllLines check.
          CloseCTILine(a_line, true);
          return false; //Do not research dynamic lines
        }
      }
      catch
      {
        // Any failure, including one from Open, closes the line with force; the exception is
        // swallowed and false is returned.
        CloseCTILine(a_line, true);
        return false;
      }
      finally
      {
        // Runs on every exit from the try, including the early returns, so the journal sync state
        // follows each open attempt.
        UpdateJournalSync(a_line, null);
      }
      return true;
    }

    //-------------------------------------------------------------------------
    private void CloseCTILine(IATTLine a_line, bool a_bForce)
    {
      try
      {
        // Without force nothing is closed while OpenAllLines is set, so lines stay monitored; the
        // finally still calls UpdateJournalSync, even for a null line.
        if (a_line == null || (!a_bForce && ConfigServices.OpenAllLines))
          return;

        // Handlers are removed before Close so the line no longer reports into this class while
        // closing.
        a_line.OnCallNew -= EvtOnCallNew;
        a_line.OnLineClose -= EvtOnLineClose;
        a_line.OnLineChange -= EvtOnLineChange;

        if (a_line.IsOpen)
          a_line.Close(null);
      }
      catch
      {
      }
      finally
      {
        UpdateJournalSync(a_line, null);
      }
    }
#endregion //CTI-Line

    #region Conference-Line
    //-------------------------------------------------------------------------
    private void ResetConferenceMonitoring()
    {
      // The fields are copied to locals and cleared first, so later calls to FindSystemLine and
      // FindSystemConferenceLine query the connection again while cleanup works on the old
      // objects.
      var oCL = m_systemConferenceLine;
      var oSysLine = m_systemLine;
      m_systemConferenceLine = null;
      m_systemLine = null;
      // With the map empty, the next OpenConferenceLine attaches the system line handlers again.
      m_openConferenceLines.Clear();

      if (oCL != null)
      {
        Log.Module.INFO("SYSTEM ConferenceLine reset");
        oCL.OnRoomAdd -= EvtOnConferenceRoomAdd;
        oCL.OnLineClose -= EvtOnConferenceLineClose;

        try
        {
          // The wait is bounded by AsyncTimeout; its result is not checked, and exceptions are
          // swallowed so the system line is still deinitialized.
          if (oCL.IsOpen)
            oCL.CloseAsync(null).Wait(AsyncTimeout);
        }
        catch { }
      }

      if (oSysLine != null)
      {
        try
        {
          if (oSysLine.IsInitialized)
            oSysLine.Deinit(null);
        }
        catch { }
      }

    }

    //-------------------------------------------------------------------------
    private IATTVirtualLine FindSystemLine()
    {
      try
      {
        // A cached line is returned without querying the connection again.
        IATTVirtualLine oVL = m_systemLine;
        if (oVL != null)
          return oVL;

        IATTConnection oConn = m_connection;
        if (oConn == null)
          return null;

        // Takes the first conference-type virtual line, including inner and predefined ones.
        oVL = oConn.Query(true/*include inner*/, true/*include predefined*/, enumVirtualLineType.VLTYPE_CONFERENCE).Cast<IATTVirtualLine>().FirstOrDefault();
        if (oVL != null)
        {
          InitVirtualLine(oVL);
          // The line is cached only if initialization succeeded, so a failed init is retried on
          // the next call.
          if (oVL.IsInitialized)
          {
            m_systemLine = oVL;
            return oVL;
          }
        }
      }
      catch(Exception ex)
      {
        Log.Module.ERROR(ex);
      }
      return null;
    }

    //-------------------------------------------------------------------------
    private ATTConferenceLine FindSystemConferenceLine(ATGuid a_guid)
    {
      try
      {
        // Once cached, this line is returned for any a_guid; the guid is used only for the first
        // lookup.
        ATTConferenceLine oLine = m_systemConferenceLine;
        if (oLine == null)
        {
          IATTVirtualLine sysLine = FindSystemLine();
          if (sysLine == null)
            return null;

          oLine = sysLine.Find<ATTConferenceLine>(a_guid);
          if (oLine != null)
            m_systemConferenceLine = oLine;
        }

        return oLine; //null = not found
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
      }
      return null;
    }

    //-------------------------------------------------------------------------
    private bool OpenConferenceLine(ATTConferenceLine a_line)
    {
      if (a_line == null)
        throw new ArgumentNullException("a_line");

      try
      {//We need 1 open conference-line from SYSTEM per xphone-cti-line
        // One open system conference line is shared by all users' conference lines.
        ATTConferenceLine oCSLine = FindSystemConferenceLine(a_line.Guid);
        if (oCSLine == null)
        {
          // The flag makes the diagnostic dump run once; after that a missing system line only
          // returns false.
          if (m_traceMissingConferenceLine)
          {
            m_traceMissingConferenceLine = false;

            //Ups, something wrong with SYSTEM line or conference was not created
            var oSB = new System.Text.StringBuilder();
            IATTVirtualLine oSysLine = m_systemLine;
            if (oSysLine != null)
            {//Conference line not found
              oSB.AppendFormat("SystemLine.IsInitialized={0}", oSysLine.IsInitialized);
              oSB.AppendLine();
              oSB.AppendFormat("SystemLine.Count={0}", oSysLine.Count);
              oSB.AppendLine();
              // Each entry of the system line is listed, and an exception for one entry is ignored
              // so the rest are still written.
              for (int i = 0; i < oSysLine.Count; i++)
              {
                try
                {
                  IATTLineInfo oLInfo = oSysLine.GetAt<IATTLineInfo>(i);
                  if (oLInfo != null)
                  {
                    oSB.AppendFormat("SystemLine.Line[{0}]={1}/{2}/{3}", i, oLInfo.Name, oLInfo.ProviderInfo, oLInfo.Guid);
                    oSB.AppendLine();
                  }
                }
                catch
                {
                }
              }
            }
            Log.Module.ERROR("SYSTEM ConferenceLine {0} not found: hasSystemLine={1}: {2}", new object[] { a_line.Guid, m_systemLine != null, oSB });
          }
          return false;
        }

        Log.Module.ASSERT("enumVirtualLineFlags.VLFLAGS_CONFERENCE missing", null, (a_line.VirtualLine.Flags & enumVirtualLineFlags.VLFLAGS_CONFERENCE) != 0);

        lock (m_openConferenceLines)
        {
          // Handlers are attached only when the map goes from empty to one entry, so the shared
          // line has one subscription however many users are registered.
          if (m_openConferenceLines.Count == 0)
          {//Initalisize event callback
            Log.Module.INFO("SYSTEM ConferenceLine {0} initialized", new object[] { a_line.Guid });

            oCSLine.OnRoomAdd += EvtOnConferenceRoomAdd;
            oCSLine.OnLineClose += EvtOnConferenceLineClose;
          }
          // The key is the user (Parent); opening again for the same user overwrites the stored
          // guid and leaves the count unchanged.
          m_openConferenceLines.AddOrUpdate(a_line.VirtualLine.Parent/*of the xp-user*/,
                                            a_line.VirtualLine.Guid,
                                            (k, v) => a_line.VirtualLine.Guid);
        }
        try
        {
          // The line is opened after the user is registered; a failure here is only a warning and
          // the method still returns true.
          if (!oCSLine.IsOpen)
            oCSLine.OpenAsync(null).Wait(AsyncTimeout);
        }
        catch(Exception ex)
        {
          Log.Module.WARNING(ex);
        }
      }
      catch (Exception ex)
      {
        Log.Module.ERROR(ex);
        // Force ensures the user's entry is removed even when OpenAllLines is set.
        CloseConferenceLine(a_line, true);
        return false;
      }

      return true;
    }

    //-------------------------------------------------------------------------
    private void CloseConferenceLine(ATTConferenceLine a_line, bool a_bForce)
    {
      try
      {
        if (a_line == null || (!a_bForce && ConfigServices.OpenAllLines))
          return;

        // Looked up before taking the lock, so the map entry is removed even when this returns
        // null.
        ATTConferenceLine oCL = FindSystemConferenceLine(a_line.Guid);

        lock (m_openConferenceLines)
        {
          ATGuid v;
          // Removing a user who is not in the map leaves the count unchanged.
          m_openConferenceLines.TryRemove(a_line.VirtualLine.Parent/*of the xp-user*/, out v);
          // Handlers are detached only when the last user entry is gone, mirroring the attach in
          // OpenConferenceLine. If the system line is not found, the entry is still removed but the
          // handlers stay attached.
          if (oCL != null && m_openConferenceLines.Count == 0)
          {
            Log.Module.INFO("SYSTEM ConferenceLine deinitialized");
            oCL.OnRoomAdd -= EvtOnConferenceRoomAdd;
            oCL.OnLineClose -= EvtOnConferenceLineClose;
          }
        }
      }
      catch
      {
      }
    }

    //-------------------------------------------------------------------------
    private void EvtOnConferenceLineClose(object sender, ATEventArg<enumServiceChangeReason> e)
    {
      //ConfLine cannot close without being connected from XPhoneServer
      Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnConferenceLineClose",
                                           "conference line closed: {0}", new object[] { sender });
    }

    //-------------------------------------------------------------------------
    private void EvtOnConferenceRoomAdd(object sender, ATEventArg<ATTConferenceRoom> e)
    {
      // Members already in the room get the change handler here; members added later get it
      // through EvtOnConferenceMemberAdd.
      e.Data.OnRoomChange += EvtOnConferenceRoomChange;
      e.Data.OnMemberAdd += EvtOnConferenceMemberAdd;
      e.Data.Members.ForEach(m => m.OnMemberChange += EvtOnConferenceMemberChange);
    }

    //-------------------------------------------------------------------------
    private void EvtOnConferenceMemberAdd(object sender, ATEventArg<ATTConferenceMember> e)
    {
      e.Data.OnMemberChange += EvtOnConferenceMemberChange;
    }

    //-------------------------------------------------------------------------
    private void EvtOnConferenceMemberChange(object sender, ATTConferenceMemberEventArgs e)
    {
      try
      {
        // The handler is removed before any early return below, so a member added to another room
        // later gets a single subscription through the member-add path.
        if (e != null && e.NewState == enumConferenceMemberStates.Removed)
        {
          //A member can be added into another conference again
          e.Member.OnMemberChange -= EvtOnConferenceMemberChange;
        }

        var member = sender as ATTConferenceMember;
        if (member == null || e == null)
          return;

        if(e.Member == null || e.Member.Room == null || member.Room.Line == null || member.Room.Line.VirtualLine == null)
          return;

        // Removed members are recorded in the room's tag before the line-type and user checks, so
        // they are kept even when the event is ignored below.
        if(e.NewState == enumConferenceMemberStates.Removed)
        {
          //we need to log the users, which have been deleted
          var data = ConferenceRoomTag.Lookup(member.Room);
          data.DeletedMembers.TryAdd(member);
        }

        if (member.Room.Line.VirtualLine.Type != enumVirtualLineType.VLTYPE_CONFERENCE)
        {
          Log.Module.WARNING("Received unexpected event from line {0}", new Object[] { member.Room.Line.VirtualLine });
          return;
        }

        // Only members carrying an XPhone user guid are journaled.
        if (!member.IsXPhoneUserGuid)
        {
          return;
        }

        // The member's user id must be a key of m_openConferenceLines, i.e. a user whose
        // conference line was opened; a null id is looked up as ATGuid.Empty.
        if (!m_openConferenceLines.ContainsKey(member.UserId ?? ATGuid.Empty))
        {
          //This happens when a user has been added to a conference which itself is not monitored by the server
          Log.Module.TRACE(() => String.Format("ConferenceLine for member {0}/{1} not monitored. Event ignored",
                                               Services.GetUserName(member.UserId ?? ATGuid.Empty,""), member.UserId ?? ATGuid.Empty),
                           ATLogEventType.Normal, ATLogLevel.Narrative);
          return;
        }

        if (Log.Module.IsDebugEnabled)
        {
          String logData = String.Empty;
          if (member == null) { logData += "member == null"; }
          else { logData = logData + "Eintrag für User: member.Room.Line.VirtualLine.Parent: " + member.Room.Line.VirtualLine.Parent.ToString() + "member.UserId: " + member.UserId.ToString() + Environment.NewLine;
            logData += GetConferenceLogData(member, e); }
          Log.Module.LOG_DEBUG("TelephonyJournalModule.EvtOnConferenceMemberChange", logData);
        }

        // A journal entry is written only on the transition into Removed; a second Removed event
        // for the same member writes nothing.
        if(e.NewState == enumConferenceMemberStates.Removed)
        {
          if(e.OldState != enumConferenceMemberStates.Removed)
          {
            if (Log.Module.IsDebugEnabled)
            {
              String logData = String.Empty;
              logData = logData + "GenerateConferenceJournalEntry, Conference Deleted: " + Environment.NewLine;
              logData += GetConferenceLogData(member, e);
              Log.Module.LOG_DEBUG("TelephonyJournalModule.EvtOnConferenceMemberChange", logData);
            }
            GenerateConferenceJournalEntry(member);
          }
        }
        else if(!e.OldStateFlags.HasFlag(enumConferenceMemberStateFlags.Hidden) && e.NewStateFlags.HasFlag(enumConferenceMemberStateFlags.Hidden))
        {
          //We have to detect hiding and un-hiding members while the conference is still running.
          //These types of events need to be logged

          if (Log.Module.IsDebugEnabled)
          {
            String logData = String.Empty;
            logData = logData + "GenerateConferenceJournalEntry, Wechsel von isHidden false auf true: " + Environment.NewLine;
            logData += GetConferenceLogData(member, e);
            Log.Module.LOG_DEBUG("TelephonyJournalModule.EvtOnConferenceMemberChange", logData);
          }
          // Fires only when Hidden goes from clear to set; clearing Hidden again writes no entry.
          GenerateConferenceJournalEntry(member);
        
        }
      }
      catch (Exception ex)
      {
        // Log data is rebuilt from the sender, and any exception while building it is caught, so
        // the handler never throws to the event source.
        String logData = String.Empty;
        try
        {
          //object of EvtOnConferenceMemberChange, NOT of GenerateConferenceJournalEntry!
          var member = sender as ATTConferenceMember;
          if (member == null)
          {
            logData += "member == null";
          }
          else
          { logData +=GetConferenceLogData(member, e); }
        }
        catch
        {
          logData += "Exception beim Logging";
        }
        Log.Module.LOG_ERROR(ATLogEventType.WorkFlow, "CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnConferenceMemberChange","Fehler beim Verarbeiten eines Konferenz Events für das Journal LogData: {0}, Exception: {1}", new Object[] { logData, ex });
      }
    }

    //-------------------------------------------------------------------------
    private static EfMemberRoles EvaluateRoles(ATTConferenceMember a_member)
    {
      // A null member yields the default value, i.e. no roles.
      if (a_member == null)
        return default(EfMemberRoles);

      // Flags map as Moderator to Moderator, Admin to Host and XPhoneMCU to Auditor; for example
      // Moderator plus Admin gives Moderator|Host, and other flags add nothing.
      EfMemberRoles rc = default(EfMemberRoles);
      if ((a_member.StateFlags & enumConferenceMemberStateFlags.Moderator) != 0)
        rc |= EfMemberRoles.Moderator;

      if ((a_member.StateFlags & enumConferenceMemberStateFlags.Admin) != 0)
        rc |= EfMemberRoles.Host;

      if ((a_member.StateFlags & enumConferenceMemberStateFlags.XPhoneMCU) != 0)
        rc |= EfMemberRoles.Auditor;

      return rc;
    }
#endregion //Conference-Line
  } //Telephony
} //ns::TelephonyJournal
