using System;
using System.Collections.Generic;
using System.Threading;


namespace BelteNo
{
	/// <summary>
	/// Wraps ThreadPool so that work can be paused. While Waiting is true, new items go into
	/// Pending instead of being dispatched. Running counts the items dispatched and not yet
	/// finished, and WaitingLock guards all of these fields.
	/// </summary>
	public class FEThreadPool
	{
		public static Queue<WorkElement> Pending;
		public static AutoResetEvent EndSignal;
		public static bool Waiting;
		public static Object WaitingLock;
		public static int Running;
		private static  WaitCallback DoWorkCallback;
		private static WorkProcess WorkProcess;

		static FEThreadPool()
		{
			Pending = new Queue<WorkElement>();
			Waiting = false;
			WaitingLock= new Object();
			Running = 0;

			WorkProcess = new WorkProcess();
			DoWorkCallback  = new WaitCallback(WorkProcess.DoWork);

			EndSignal = new AutoResetEvent(false);
		}
		public static void Dispose()
		{
			if (EndSignal != null)
			{
				DoWorkCallback = null;
				EndSignal.Close();
				EndSignal = null;
				WorkProcess = null;
			}
		}
		/// <summary>
		/// Waiting is checked and the item is enqueued under the same lock, so an item cannot slip
		/// past WaitForAll or Resume.
		/// </summary>
		public static void QueueUserWorkItem(WaitCallback start, Object obj)
		{
			WorkElement elem = new WorkElement();	
			elem.Callback = start;
			elem.Param = obj;

			lock (WaitingLock)
			{
				if (Waiting)
					Pending.Enqueue(elem);
				else
				{
					ThreadPool.QueueUserWorkItem(DoWorkCallback, elem);
					Running++;
				}
			}
		}

		/// <summary>
		/// Blocks new dispatches, then polls until every running item has finished. With resume
		/// true, the held items are dispatched afterwards.
		/// </summary>
		public static void WaitForAll(bool resume)
		{
			lock (WaitingLock) Waiting = true;

			while (true)
			{
				lock (WaitingLock)
				{
					if (Running == 0)
						break;
				}
				// if all thread complete execution we're stay locking for ever!
				EndSignal.WaitOne(100, true);
			}

			if (resume)
				Resume(false);
		}

		/// <summary>
		/// With flush true, the held items are dropped. With false, they are sent to the pool in
		/// the order they were queued.
		/// </summary>
		public static void Resume(bool flush)
		{
			lock (WaitingLock)
			{
				Waiting = false;

				if(flush)
				{
					Pending.Clear();
				}
				else
				{
					while (Pending.Count > 0)
					{
						ThreadPool.QueueUserWorkItem(DoWorkCallback, Pending.Dequeue());
						Running++;
					}
				}				

			}
		}
	}

	public class WorkProcess
	{
		/// <summary>
		/// Running was raised when the item was dispatched, so an item that is queued but not yet
		/// started counts toward it; the worker lowers it when the item ends.
		/// </summary>
		public void DoWork(Object p)
		{
			try
			{
				WorkElement elem = (WorkElement)p;
				elem.Callback(elem.Param);
			}
			finally
			{
				lock (FEThreadPool.WaitingLock) FEThreadPool.Running--;
				FEThreadPool.EndSignal.Set();
			}
		}

	}

	public class WorkElement
	{
		public WaitCallback  Callback;
		public Object Param;
	}
}
