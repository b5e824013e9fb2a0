/*
 * Jobs are work items that run on the JobQueue thread: a caller builds one, may delay it with
 * SetDelay, and may block in WaitDone until some code calls SetDone. IsJobReady is polled with the
 * current tick count to decide whether a job may run yet and how long the shortest remaining delay
 * is. Execute pushes the job's state, state info and error info to m_root, and HandleError records
 * the exception in Error. ShareDone ties one job's completion to another's, so a waiter is
 * released only after all linked jobs finish.
 */
using System;
using System.Collections;
using System.Threading;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
	public class Job
	{
		/// <summary>
		/// Number of extra SetDone calls this job must absorb before its event is set; each
		/// ShareDone that links this job adds one.
		/// </summary>
		private int m_nShareCount = 0;
		private JobID m_id;
		protected ATModuleState m_state;
		protected string m_stateInfo;
		private bool m_bClearStateInfo;
		/// <summary>
		/// Absolute TickCount at which the job may run; 0 means it is ready at once.
		/// </summary>
		private long m_ticksExecute;
		private bool m_bBlockPendingJobs;
		private bool m_bOverrideBlocking;
		private ArrayList m_listSharedDone = new ArrayList();
		private ManualResetEvent m_eventDone = new ManualResetEvent(false);
		public TelephonyJournalModuleInfo m_root;
		private ATGuid m_guid;
		private object m_data;
		public Job(JobID a_id)
		{
			m_id = a_id;
			m_state = ATModuleState.Unknown;
			m_ticksExecute = 0;
			m_bBlockPendingJobs = false;
			m_bOverrideBlocking = false;
			m_bClearStateInfo = true;
		}
		/// <summary>
		/// State jobs default to not clearing state info, unlike the JobID constructor.
		/// </summary>
		public Job(ATModuleState a_state)
		{
			m_id = JobID.SetState;
			m_state = a_state;
			m_ticksExecute = 0;
			m_bBlockPendingJobs = false;
			m_bOverrideBlocking = false;
			m_bClearStateInfo = false;
		}
		
		public void SetStateInfo(string a_info)
		{
			m_stateInfo = a_info;
		}
		
		public void VerifyStateInfo(string a_info)
		{
			if (m_stateInfo == null)
			{
				m_stateInfo = a_info;
			}
		}
		
		public void SetDelay(int a_milliseconds, bool a_bBlockPendingJobs)
		{
			if (a_milliseconds > 0)
			{
				m_ticksExecute = ATTCltRoot.TickCount + a_milliseconds;
				Log.Module.LOG_DEBUGHIGH(ATLogEventType.Initialize, "CALBEREL.Atlas.TelephonyJournal.Job.SetDelay", "delaying job: delay={0} ms,current={1},execute={2}", new object[]{a_milliseconds, ATTCltRoot.TickCount, m_ticksExecute});
			}
			else
			{
				m_ticksExecute = 0;
			}
			m_bBlockPendingJobs = a_bBlockPendingJobs;
		}
		
		public void SetDelay(int a_milliseconds)
		{
			SetDelay(a_milliseconds, false);
		}
		
		public void SetOverrideBlocking(bool a_bOverrideBlocking)
		{
			m_bOverrideBlocking = a_bOverrideBlocking;
		}
		
		public bool WaitDone(int a_milliseconds, bool a_bCancel)
		{
			// A wait on the job thread would block the only thread that can finish the job, so it
			// is refused; a zero wait is only a poll and is allowed.
			if (a_milliseconds != 0 && JobQueue.OneInstance.IsJobThread())
			{
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Job.WaitDone", "deathlock detected");
				return false;
			}
			bool bSignalled = m_eventDone.WaitOne(a_milliseconds, false);
			if (!bSignalled && a_bCancel)
			{
				SetDone();
			}
			return bSignalled;
		}
		
		/// <summary>
		/// Unlike the millisecond overload, this one refuses the job thread even for a zero wait.
		/// </summary>
		public bool WaitDone(TimeSpan a_wait, bool a_bCancel)
		{
			if (JobQueue.OneInstance.IsJobThread())
			{
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Job.WaitDone", "deathlock detected");
				return false;
			}
			bool bSignalled = m_eventDone.WaitOne(a_wait, false);
			if (!bSignalled && a_bCancel)
			{
				SetDone();
			}
			return bSignalled;
		}
		
		/// <summary>
		/// With one share, the first SetDone only drops the count from 1 to 0, and the second sets
		/// the event; done also cascades to every job linked through ShareDone.
		/// </summary>
		public void SetDone()
		{
			lock (m_listSharedDone)
			{
				if (m_nShareCount > 0)
				{
					m_nShareCount--;
					return;
				}
				foreach (Job job in m_listSharedDone)
				{
					job.SetDone();
				}
				m_listSharedDone.Clear();
				m_eventDone.Set();
			}
		}
		
		/// <summary>
		/// Returns false when a_job is already done, so nothing is linked; locks a_job's list
		/// before this job's.
		/// </summary>
		public bool ShareDone(Job a_job)
		{
			lock (a_job.m_listSharedDone)
			{
				if (!a_job.WaitDone(0, false))
				{
					lock (m_listSharedDone)
					{
						m_listSharedDone.Add(a_job);
						a_job.m_nShareCount++;
					}
					return true;
				}
			}
			return false;
		}
		
		public JobID ID { get { return m_id; } }
		
		public bool GetState(out ATModuleState a_state)
		{
			a_state = m_state;
			if (ATModuleState.Unknown == m_state)
			{
				return false;
			}
			return true;
		}
		
		public bool GetStateInfo(out string a_stateInfo)
		{
			a_stateInfo = m_stateInfo;
			if (m_stateInfo != null)
			{
				return true;
			}
			return false;
		}
		
		public bool GetErrorInfo(out string a_stateInfo)
		{
			a_stateInfo = m_stateInfo;
			// Error info is reported only for Error or Reloading states, while GetStateInfo
			// reports it for any state.
			if(m_state == ATModuleState.Error || m_state == ATModuleState.Reloading)
			{
				if (m_stateInfo != null)
				{
					return true;
				}
			}
			return false;
		}
		
		public bool ClearStateInfo
		{
			get
			{
				return (m_stateInfo != null && m_bClearStateInfo);
			}
			set
			{
				m_bClearStateInfo = value;
			}
		}
		
		public long TicksExecute { get { return m_ticksExecute; } }
		
		public bool IsJobReady(long a_ticksCurrent, ref bool a_bBlockingMode, ref long a_ticksMinReady)
		{
			if (a_bBlockingMode && !m_bOverrideBlocking)
			{
				return false;
			}
			if (m_ticksExecute == 0)
			{
				return true;
			}
			if (m_ticksExecute <= a_ticksCurrent)
			{
				return true;
			}
			// Example: execute 1500, current 1000 gives 500, which replaces a recorded minimum of
			// 800; 0 means none recorded yet.
			long ticksReady = m_ticksExecute - a_ticksCurrent;
			if (a_ticksMinReady == 0 || ticksReady < a_ticksMinReady)
			{
				a_ticksMinReady = ticksReady;
			}
			// Once a delayed blocking job is found, later jobs in the same scan are refused unless
			// they override blocking.
			if (m_bBlockPendingJobs)
			{
				a_bBlockingMode = true;
			}
			return false;
		}
		
		public ATGuid Guid
		{
			get { return m_guid; }
			set { m_guid = value; }
		}
		
		private Exception m_error = null;
		public Exception Error { get { return m_error; } }
		
		public object Data
		{
			get { return m_data; }
			set { m_data = value; }
		}
		
		#region Process
		/// <summary>
		/// Overrides should call this base to publish the job's state to m_root.
		/// </summary>
		public virtual void Execute(ArrayList a_insertJobs)
		{
			Log.Module.LOG_DEBUGHIGH(ATLogEventType.Initialize, "CALBEREL.Atlas.TelephonyJournal.Job.Execute", "executing Job '{0}': thread={1},hash={2}", new object[]{ID, Thread.CurrentThread.GetHashCode(), GetHashCode()});
			ATModuleState state;
			if (GetState(out state))
			{
				m_root.SetState(state);
			}
			string strInfo;
			if (GetStateInfo(out strInfo))
			{
				m_root.SetStateInfo(strInfo);
			}
			if (GetErrorInfo(out strInfo))
			{
				m_root.SetErrorInfo(strInfo);
			}
		}
		public virtual void HandleError(ArrayList a_insertJobs, Exception ex)
		{
			Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Job.HandleError", "error with Job '{0}': thread={1},hash={2},err={3}", new object[]{ID, Thread.CurrentThread.GetHashCode(), GetHashCode(), ex});
			m_error = ex;
		}
		#endregion
	}
}
