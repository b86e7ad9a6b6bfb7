using System;
using System.IO;
using System.Timers;

namespace Intuit.Spc.Esd.WinClient.Application
{
	/// <summary>
	/// Polls a shared override directory for a per-name start marker, and writes a finished marker
	/// when processing ends. It only acts in Manual mode.
	/// </summary>
	internal class OverrideManager
	{
		private string mStartFileName;
		private string mFinishFileName;

		/// <summary>
		/// Polls once per second (1000 ms). AutoReset below keeps it repeating.
		/// </summary>
		private Timer mBackgroundTimer = new Timer(1000);

		internal OverrideManager(string name)
		{
			//Get the shared access directory
			string dir = OverrideSettings.OverrideDirectory;
			
			// Stale markers are cleared so that a leftover start file cannot trigger a run as soon
			// as polling begins.
			mStartFileName = Path.Combine(dir, name + "_Start.tmp");
			//Always delete the Start if it already was there when we started
			if (File.Exists(mStartFileName))
			{
				File.Delete(mStartFileName);
			}

			mFinishFileName = Path.Combine(dir, name + "_Finished.tmp");
			//Always delete the Finish if it already was there when we started
			if (File.Exists(mFinishFileName))
			{
				File.Delete(mFinishFileName);
			}

			mBackgroundTimer.AutoReset = true;
			mBackgroundTimer.Elapsed += new ElapsedEventHandler(mBackgroundTimer_Elapsed);
		}


		/// <summary>
		/// Deleting the start file before raising the event makes each file trigger one run.
		/// System.Timers raises this on a thread-pool thread.
		/// </summary>
		void mBackgroundTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (File.Exists(mStartFileName))
			{
				//Remove the file
				File.Delete(mStartFileName);

				//Start the job
				FireStartProcessingEvent();
			}
		}


		internal event EventHandler<EventArgs> StartProcessing;


		private void FireStartProcessingEvent()
		{
			//Spawn the start processing event
			EventHandler<EventArgs> handler = StartProcessing;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}


		internal void Start()
		{
			// Outside Manual mode the timer stays disabled, so start files are ignored.
			mBackgroundTimer.Enabled = OverrideSettings.Instance.Mode == OverrideMode.Manual;
		}

		internal void Stop()
		{
			mBackgroundTimer.Enabled = false;
		}

		/// <summary>
		/// Finish the Processing
		/// </summary>
		/// <param name="ex">The error the processing failed with, or null on success</param>
		internal void FinishProcessing(Exception ex)
		{
			try
			{
				// Mirrors Start: outside Manual mode no finish file is written.
				if (OverrideSettings.Instance.Mode != OverrideMode.Manual)
				{
					return;
				}


				if (ex != null)
				{
					// A failure writes "FAIL", a line break, then the message and stack trace
					// joined by "-". Success writes only "SUCCESS".
					File.WriteAllText(mFinishFileName, "FAIL\r\n" + ex.Message + "-" + ex.StackTrace);
				}
				else
				{
					File.WriteAllText(mFinishFileName, "SUCCESS");
				}
			}
			catch (Exception e)
			{
				// Write errors are logged, not rethrown, so reporting the result never throws to
				// the caller.
				mLog.Error("Error writing " + mFinishFileName, e);
			}
		}

		/// <summary>
		/// Logger for this class
		/// </summary>
		private static WinClient.Api.Internal.Logging.ApiLogger mLog = WinClient.Api.Internal.Logging.ApiLogger.GetInstance(
			System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
