/*
 * Declares the callbacks through which a project reports a digital ID job's new status and any
 * render error, its job list, whether digital processing runs, and its credit balance, and through
 * which a data view reports a change.
 */
using System;
using BadgeMaker.DigitalIDs;

namespace BadgeMaker
{
	public delegate void DigitalIdJobStatusChangedEventHandler(IProject sender, Guid jobID, DigitalIdJobStatus newStatus, Design.Rendering.Errors.RenderError renderError);
	public delegate void DigitalIdJobsChangedEventHandler(IProject sender, DigitalIdJobInfo[] jobs);
	public delegate void DigitalProcessingStateChangedEventHandler(IProject sender, bool isRunning);
	public delegate void CreditBalanceChangedEventHandler(IProject sender, decimal newBalance);
	public delegate void DataViewChangedEventHandler(IProjectDataView sender);
}
