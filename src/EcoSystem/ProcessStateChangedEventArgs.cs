/*
 * Event data holding the ProcessState that processing has switched to.
 */
using System;
using ALDATO.EcoSystem;

namespace ALDATO.EcoSystem
{
	public class ProcessStateChangedEventArgs : EventArgs
	{
		public ProcessStateChangedEventArgs()
		{
		}

		public ProcessState NewProcessState {get;set;}
	}
}
