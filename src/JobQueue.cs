/*
 * Runs queued jobs one at a time on a single background worker thread, reached through one lazily
 * created shared instance. Init clears the queue and starts the worker. AddJob and ClearStateInfo
 * insert jobs and signal m_jobThreadEvent. The worker wakes, runs the first job whose IsJobReady
 * reports true, removes it and puts any jobs it produced in its place. Shutdown starts a separate
 * thread that stops and joins the worker, then resets the queue and the root module state, and
 * m_bShutDownPending blocks Init and AddJob until that thread finishes.
 */
using System;
using System.Collections;
using System.Threading;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.TelephonyJournal
{
	public class JobQueue
	{
		Thread m_jobThread;
		bool m_bShutDownPending;

		bool m_bRun;
		/// <summary>
		/// 600000 ms is ten minutes, the longest the shutdown thread waits for the worker to end
		/// before aborting it.
		/// </summary>
		const int m_millisecondsShutDownWait = 600000;

		/// <summary>
		/// Manual reset, so a Set made while the worker is busy stays signaled until the worker
		/// resets it after its next wait.
		/// </summary>
		ManualResetEvent m_jobThreadEvent = new ManualResetEvent(false);
		ArrayList m_jobs = new ArrayList();

		/// <summary>
		/// Among ClearStateInfo jobs only the one currently held here is executed; the worker skips
		/// any other it finds in the queue.
		/// </summary>
		Job m_jobClearStateInfo = new Job(JobID.ClearStateInfo);
		
		TelephonyJournalModuleInfo m_root;
		
		public event OnPreExecuteJobEventHandler OnPreExecuteJob;
		//---------------------------------------------------------

		private static JobQueue m_oneInstance;
		
		public static JobQueue OneInstance
		{
			get
			{
				// Checked both outside and inside the type lock, so only early callers pay for
				// locking and only one instance is created.
				if (m_oneInstance == null)
				{
					lock(typeof(JobQueue))
					{
						if(m_oneInstance == null)
						{
							m_oneInstance = new JobQueue();
						}
					}
				}
				return m_oneInstance;
			}
		}

		//---------------------------------------------------------
		private JobQueue()
		{
		}
		//---------------------------------------------------------
		public void Init(TelephonyJournalModuleInfo a_root)
		{
			// Ignored while a shutdown is in progress, since the shutdown thread would clear the
			// queue and root set here.
			if(m_bShutDownPending)
			{
				return;
			}

			lock(m_jobs)
			{
				m_jobs.Clear();
			}

			m_bRun = true;
			m_root = a_root;

			// A worker that is still alive is reused, so a repeated Init only clears the queue and
			// swaps the root.
			if ((m_jobThread == null) || (m_jobThread.IsAlive == false))
			{
				m_jobThread = new Thread(JobThreadProc);
				m_jobThread.SetApartmentState(ApartmentState.MTA);
				m_jobThread.IsBackground = true;
				m_jobThread.Start();
			}
		}
		//---------------------------------------------------------
		public void Shutdown(bool a_bDeletePendingJobs)
		{
			lock(this)
			{
				if(m_bShutDownPending)
				{
					return;
				}

				m_bShutDownPending = true;
			}

			// Without deleting, ready jobs can still run, because the worker checks m_bRun only
			// between waits; whatever remains is cleared by the shutdown thread.
			if (a_bDeletePendingJobs)
			{
				lock(m_jobs)
				{
					m_jobs.Clear();
				}
			}

			// The caller returns at once instead of waiting out the join of up to ten minutes.
			Thread thShutdown = new Thread(ShutdownThreadProc);
			thShutdown.SetApartmentState(ApartmentState.MTA);
			thShutdown.IsBackground = true;
			thShutdown.Start();
		}
		//----------------------------------------------------
		int InternalAddJob(Job a_job, int a_idxInsert)
		{
			Log.Module.Assert(a_job != null, "CALBEREL.Atlas.TelephonyJournal.JobQueue.InternalAddJob");

			Log.Module.LOG_DEBUGHIGH(ATLogEventType.Information, "CALBEREL.Atlas.TelephonyJournal.JobQueue.InternalAddJob", "adding job '{0}': hash={1}", a_job.ID, a_job.GetHashCode());

			a_job.m_root = m_root;

			lock (m_jobs)
			{
				// An index of -1, or any index out of range, means append at the end.
				if (a_idxInsert < 0 || a_idxInsert > m_jobs.Count)
				{
					a_idxInsert = m_jobs.Count;
				}

				// Untimed jobs go at the requested index. A timed job goes before the first timed
				// job due later: with timed jobs at 500 and 900 and a new one at 700, it takes the
				// place of the 900 job. If no later one exists, it uses the requested index.
				if (a_job.TicksExecute == 0)
				{
					m_jobs.Insert(a_idxInsert, a_job);
				}
				else
				{
					for (int idx = 0; idx < m_jobs.Count; idx++)
					{
						Job queuedJob = (Job)m_jobs[idx];
						if (queuedJob.TicksExecute != 0 && queuedJob.TicksExecute > a_job.TicksExecute)
						{
							a_idxInsert = idx;
							break;
						} 
					}

					m_jobs.Insert(a_idxInsert, a_job);
				}
				
				// Wakes the worker so it rechecks the queue at once instead of waiting out its
				// timeout.
				m_jobThreadEvent.Set();
			}
            // The actual position is returned so JobThreadProc can keep the jobs a finished job
            // produced in order.
            return a_idxInsert;
        }
        //----------------------------------------------------
        public bool AddJob(Job a_job)
		{
			if(m_bShutDownPending)
			{
				return false;
			}

			InternalAddJob(a_job, -1);
			return true;
		}
		//----------------------------------------------------
		public void ClearStateInfo()
		{
			lock (m_jobClearStateInfo)
			{
				// Each call replaces the held job, so after a burst of calls only the last job
				// runs, after its delay of 3000.
				m_jobClearStateInfo = new Job(JobID.ClearStateInfo);
				m_jobClearStateInfo.SetDelay(3000);
				m_jobClearStateInfo.SetStateInfo("");
				// False so that running this job does not schedule yet another ClearStateInfo
				// through the worker's post action.
				m_jobClearStateInfo.ClearStateInfo = false;
				AddJob(m_jobClearStateInfo);
			}
		}
		//---------------------------------------------------------
		public bool IsJobThread()
		{
			try
			{
				return (Thread.CurrentThread == m_jobThread);
			}
			catch
			{
			}
			return false;
		}
		//---------------------------------------------------------
		void JobThreadProc()
		{
			AuthenticationCallContext.DeleteContext();
			Log.Module.Assert(Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA, "CALBEREL.Atlas.TelephonyJournal.JobQueue.JobThreadProc");

			try
			{
				ArrayList insertJobs = new ArrayList();

				long millisecondsWait = 0;

				while (m_bRun)
				{
					// Zero means no queued job reported a wait time, so the worker sleeps until
					// signaled; otherwise it wakes after that time at the latest.
					if (millisecondsWait == 0)
					{
						m_jobThreadEvent.WaitOne();
					}
					else
					{
						m_jobThreadEvent.WaitOne((int)millisecondsWait, false);
					}

					m_jobThreadEvent.Reset();

					// Runs every ready job in turn and leaves to wait again only when none is
					// ready.
					while (true)
					{
						m_root.KeepAlive();

						// check jobqueue
						bool blockingMode = false;
						long ticksNow = CALBEREL.Atlas.Telephony.ATTCltRoot.TickCount;
						Job theNextJob = null;
						millisecondsWait = 0;
						lock (m_jobs)
						{
							foreach (Job job in m_jobs)
							{
								if (job.IsJobReady(ticksNow, ref blockingMode, ref millisecondsWait))
								{
									theNextJob = job;
									break;
								}
							}

							if (theNextJob == null)
							{
								break;
							}
						}

						bool bExecutePostAction = false;
						try
						{
							if (theNextJob.ID == JobID.ClearStateInfo)
							{
								lock (m_jobClearStateInfo)
								{
									if (m_jobClearStateInfo != theNextJob)
									{
										// continue still passes through finally, so skipped jobs
										// are removed from the queue and marked done.
										continue;
									}
								}
							}

							if (theNextJob.WaitDone(0, false))
							{
								continue;
							}
							
							// A handler returning false skips execution, but the job is still
							// removed and marked done.
							if ((OnPreExecuteJob == null) || OnPreExecuteJob(theNextJob))
							{
								bExecutePostAction = true;
								theNextJob.Execute(insertJobs);
							}
						}
						catch (Exception ex)
						{
							Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.JobQueue.JobThreadProc", ResX.Ids_Log_ExecuteJobObj(theNextJob.ID, ex));
							theNextJob.HandleError(insertJobs, ex);
						}
						finally
						{
							lock (m_jobs)
							{
								// Produced jobs take the finished job's place. If it sat at index
								// 2 and produced untimed jobs A and B, A goes to 2, the index
								// becomes 3, and B goes to 3, keeping their order.
								int idxInsertDependents = m_jobs.IndexOf(theNextJob);
								m_jobs.Remove(theNextJob);
								if (insertJobs.Count > 0)
								{
									foreach (Job job in insertJobs)
									{
										job.ShareDone(theNextJob);
										// InternalAddJob locks m_jobs again, which Monitor allows
										// on the same thread.
										int idxInsert = InternalAddJob(job, idxInsertDependents);
										if (idxInsert <= idxInsertDependents)
										{
											idxInsertDependents++;
										}
									}

									insertJobs.Clear();
								}
							}

							theNextJob.SetDone();

							if (bExecutePostAction)
							{
								if (theNextJob.ClearStateInfo)
								{
									ClearStateInfo();
								}
							}
						}
					} // while (true)
				}
			}
			catch (ThreadAbortException)
			{
				Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.JobQueue.JobThreadProc", "ThreadAbortException");
				// ResetAbort keeps the abort from being raised again at the end of the catch, so
				// the thread ends normally.
				Thread.ResetAbort();
			}
		}
		//---------------------------------------------------------
		void ShutdownThreadProc()
		{
			AuthenticationCallContext.DeleteContext();
			Log.Module.Assert(Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA, "CALBEREL.Atlas.TelephonyJournal.JobQueue.ShutdownThreadProc");

			try
			{
				try
				{
					if (m_jobThread != null)
					{
						m_bRun = false;
						// Without this Set, a worker waiting with no timeout would never see
						// m_bRun turn false.
						m_jobThreadEvent.Set();
						if (m_jobThread.IsAlive)
						{
							if (m_jobThread.Join(m_millisecondsShutDownWait) == false)
							{
								Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.JobQueue.ShutdownThreadProc", "Terminating JobQueueThread");
								m_jobThread.Abort();
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.JobQueue.ShutdownThreadProc", ResX.Ids_Log_ShutdownObj(ex));
				}
				finally
				{
					lock (m_jobs)
					{
						m_jobs.Clear();
					}

					m_jobThread = null;
					lock (m_jobClearStateInfo)
					{
						m_jobClearStateInfo = new Job(JobID.ClearStateInfo);
					}

					if (m_root.State == CALBEREL.Atlas.Loader.ATModuleState.SHUTDOWN_PENDING)
					{
						m_root.SetState(CALBEREL.Atlas.Loader.ATModuleState.ERROR);
					}
					m_root = null;
					// Cleared last: an Init that came earlier would have its queue, worker and root
					// cleared above.
					m_bShutDownPending = false;

					Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.JobQueue.ShutdownThreadProc", "shutdown finished");
				}
			}
			catch (ThreadAbortException)
			{
				Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.JobQueue.ShutdownThreadProc", "ThreadAbortException");
				// m_root is null if the abort came after the finally block cleared it.
				if (m_root != null && m_root.State == CALBEREL.Atlas.Loader.ATModuleState.SHUTDOWN_PENDING)
				{
					m_root.SetState(CALBEREL.Atlas.Loader.ATModuleState.ERROR);
				}
				Thread.ResetAbort();
			}
		}
	}
}
