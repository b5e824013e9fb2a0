/*
 * Defines the jobs that run this module's life cycle: starting, stopping and setting the module
 * state, plus adding, opening and removing virtual lines. Each job does its work in Execute and
 * passes follow-up jobs back by appending them to a_insertJobs. A start appends STARTED and
 * RUNNING state jobs, and a stop appends a STOPPED or ERROR state job. A failed start appends an
 * error stop and a delayed new start, so the start and stop jobs together form a retry loop. The
 * virtual-line jobs carry a line identifier, or for removal the line itself, and hand it to the
 * telephony part that they fetch from m_root when they run.
 */
using System;
using System.Collections;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Journal;

namespace CALBEREL.Atlas.TelephonyJournal
{
	//-------------------------------------------------------------
	//-------------------------------------------------------------
	public class Job_SetState : Job
	{
		//----------------------------------------------------
		public Job_SetState(ATModuleState a_state) : base(a_state)
		{}
		//----------------------------------------------------
		public Job_SetState(string a_stateInfo) : base(ATModuleState.UNKNOWN)
		{
			// State info given without a state leaves the state UNKNOWN. Job_SetState has no
			// Execute of its own, so what these values do is decided by the base Job.
			SetStateInfo(a_stateInfo);
		}
		//----------------------------------------------------
		public Job_SetState(ATModuleState a_state, string a_stateInfo) : base(a_state)
		{
			SetStateInfo(a_stateInfo);
		}
	}

	//-------------------------------------------------------------
	//-------------------------------------------------------------
	public class Job_Start : Job
	{
		//----------------------------------------------------
		public Job_Start() : base(JobID.Start)
		{}
		//----------------------------------------------------
		public override void Execute(ArrayList a_insertJobs)
		{
			base.Execute(a_insertJobs);
			
			// Added before init, so the module is marked started even though these state jobs only
			// run after this job returns.
			Job jobStartModule = new Job_SetState(ATModuleState.STARTED);
			a_insertJobs.Add(jobStartModule);

			// If either init throws, the STARTED job is already in a_insertJobs but the RUNNING
			// job below is never added.
			m_root.InitJournal();
			m_root.InitTelephony();

			Job jobRunning = new Job_SetState(ATModuleState.RUNNING, "");
			a_insertJobs.Add(jobRunning);
		}
		//----------------------------------------------------
		public override void HandleError(ArrayList a_insertJobs, Exception ex)
		{
			base.HandleError(a_insertJobs, ex);

			// On a failed start, the parts are torn down first and a fresh start is retried 45
			// seconds later.
			Job jobStop = new Job_Stop(ex.Message);
			// ex.Message is passed as the error text, so this becomes an ErrorStop that ends in
			// the ERROR state rather than STOPPED.
			a_insertJobs.Add(jobStop);

			Job jobRetry = new Job_Start();
			// The retry is a fresh Job_Start, so each failure again queues a stop and a retry. The
			// code sets no limit, so this repeats every 45 seconds for as long as starting fails.
			jobRetry.SetDelay(45000);
			a_insertJobs.Add(jobRetry);
		}
	}

	//-------------------------------------------------------------
	//-------------------------------------------------------------
	public class Job_Stop : Job
	{
		//----------------------------------------------------
		public Job_Stop(string a_ErrorMessage): base(a_ErrorMessage==null?JobID.Stop:JobID.ErrorStop)
		{
			// For example, new Job_Stop(null) gets the ID Stop and no state info, while new
			// Job_Stop("timeout") gets the ID ErrorStop and the text built by
			// ResX.Ids_Job_ErrorStop.
			if (a_ErrorMessage != null)
			{
				SetStateInfo(ResX.Ids_Job_ErrorStop(a_ErrorMessage));
			}
		}
		//----------------------------------------------------
		public override void Execute(ArrayList a_insertJobs)
		{
			base.Execute (a_insertJobs);

			// Telephony is torn down before the journal, which is the reverse of the init order in
			// Job_Start.
			try
			{
				// Each teardown is attempted independently so a failure in telephony still lets
				// the journal be closed.
				m_root.DeinitTelephony();
			}
			catch {}
			try
			{
				m_root.DeinitJournal();
			}
            catch {}
			Job job;

			// An error stop keeps its message as the state info; a normal stop clears it.
			if (ID==JobID.ErrorStop)
			{
				job = new Job_SetState(ATModuleState.ERROR, m_stateInfo);
			}
			else 
			{
				job = new Job_SetState(ATModuleState.STOPPED, "");
			}

			// Exceptions from both deinit calls are swallowed, so this state job is always added.
			a_insertJobs.Add(job);
		}
	}
	//-------------------------------------------------------------
	//-------------------------------------------------------------
	public class Job_VirtualLineAdd : Job
	{
		//----------------------------------------------------
		public Job_VirtualLineAdd(ATGuid a_guid) : base(JobID.VirtualLineAdd)
		{
            // The identifier is kept in the base Guid property, which Execute reads back; this job
            // keeps no state of its own.
            this.Guid = a_guid;
        }
		//----------------------------------------------------
		public override void Execute(ArrayList a_insertJobs)
		{
			base.Execute(a_insertJobs);
			// With no telephony part running the line change is dropped.
			Telephony telephony = m_root.GetTelephony;
			if (telephony != null)
			{
				telephony.Job_VirtualLineAdd (Guid);
			}
		}
	}
	//-------------------------------------------------------------
	//-------------------------------------------------------------
	public class Job_VirtualLineOpen : Job
	{
		//----------------------------------------------------
		public Job_VirtualLineOpen(ATGuid a_guid) : base(JobID.VirtualLineOpen)
		{
            Guid = a_guid;
        }
		//----------------------------------------------------
		public override void Execute(ArrayList a_insertJobs)
		{
			base.Execute(a_insertJobs);
			Telephony telephony = m_root.GetTelephony;
			if (telephony != null)
			{
				telephony.Job_VirtualLineOpen (Guid);
			}
		}
	}
	//-------------------------------------------------------------
	//-------------------------------------------------------------
	public class Job_VirtualLineRemove : Job
	{
		//----------------------------------------------------
		public Job_VirtualLineRemove(IATTVirtualLine a_virtualLine) : base(JobID.VirtualLineRemove)
		{
            // A null line throws here, because its Guid is read first.
            Guid = a_virtualLine.Guid;
            // The line object is kept because removal needs it, not just its identifier.
            Data = a_virtualLine;
        }
		//----------------------------------------------------
		public override void Execute(ArrayList a_insertJobs)
		{
			base.Execute(a_insertJobs);
			// Data is read back with an as cast, so the telephony call gets null if Data holds
			// anything other than an IATTVirtualLine.
			IATTVirtualLine virtualLine = Data as IATTVirtualLine;
			Telephony telephony = m_root.GetTelephony;
			if (telephony != null)
			{
				telephony.Job_VirtualLineRemove (virtualLine);
			}
		}
	}
}
