/*
 * Runs a DFU firmware update through one PelneZa flasher that the constructor creates. Start
 * checks the flasher and the file name before calling it, so a null name never reaches the
 * flasher. The device handle and the progress callback are passed through unchanged.
 */
using PelneZa;
using System;
using TelriZo;

namespace TelriZo
{
	/// <summary>
	/// Wraps the PelneZa DFU flasher and turns a nonzero error code or an exception into false.
	/// </summary>
	public class DfuWrapper 
	{
		private PelneZa.DFUWrapper wrapper;
		
		public DfuWrapper()
		{
			this.wrapper = new PelneZa.DFUWrapper();
		}

        public bool Start(IntPtr deviceHandle, string fileName, DFUProgressCb dfuProgress)
		{
            Logger.LogDebug("Entering DfuWrapper.Start");
			if (this.wrapper == null)
			{
				Logger.LogError("Wrapper is null in DfuWrapper start");
				return false;
            }
			
			int err = 0;
			
			if (fileName == null)
			{
				Logger.LogError("File name is null in DfuWrapper start");
				return false;
			}
			
			try 
			{
                Logger.LogDebug("Calling DFUPerformUpdate");
                // The flasher reports failure in only two ways: a nonzero int return or a thrown
                // exception. Both are handled below.
                err = this.wrapper.DFUPerformUpdate(deviceHandle, fileName, dfuProgress);
			    if (err != 0) 
			    {
			    	Logger.LogError("Aborting DFU attempt. DFUPerformUpdate returned error code " + err);
			    	return false;
			    }
				Logger.LogDebug("Called DFUPerformUpdate");	
			} 
			catch (Exception e) 
			{
				Logger.LogError("Exception in DFUWrapper.Start: " + e.Message);
				return false;
            }
            Logger.LogDebug("Exiting DfuWrapper.Start");
			return true;
		}
	}
}
