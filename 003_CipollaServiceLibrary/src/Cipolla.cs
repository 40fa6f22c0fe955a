/*
 * Handles calls from blade clients over a session-bound duplex channel. Each blade's callback
 * channel is stored in DataStorage, and blade traffic is relayed to the front ends that
 * CipollaRoot registered. Status messages and policy requests go to each registered front end,
 * while incidents go only to the blade stored as the EFR peer. A front end whose call throws is
 * removed from storage; communication failures are dropped silently, and other exceptions are
 * logged first.
 */
using System;
using System.ServiceModel;

namespace CipollaServiceLibrary
{
	/// <summary>
	/// PerSession gives each client connection its own instance, and Multiple lets calls run
	/// concurrently, so all shared state lives in the static DataStorage.
	/// </summary>
	[ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class Cipolla : ICipolla
	{
		public void RegisterBlade(int BladeID)
		{
			CipollaDefs.BladeID id = (CipollaDefs.BladeID)BladeID;
            Utils.LOG.DebugFormat("Enter, BladeID={0}, BladeName={1}", BladeID, id);

			// The channel of the current session is stored so that CipollaRoot can later push
			// policies and commands back to this blade.
			ICipollaCallback callback = OperationContext.Current.GetCallbackChannel<ICipollaCallback>();
			DataStorage.SaveBladeCallback(callback);

			if (id == CipollaDefs.BladeID.BLADE_EFR)
			{
				// A later EFR registration replaces the earlier peer.
				DataStorage.EfrPeer = callback;
			}

			// FrontEnds returns a fresh array, so removing a dead front end inside the loop does
			// not disturb the iteration.
			foreach (ICipollaRootCallback fecallback in DataStorage.FrontEnds)
			{
				try
				{
					fecallback.OnBladeConnected(BladeID);
				}
				catch (Exception exc)
				{
					if (!(exc is CommunicationException))
					{
						Utils.LOG.Error(exc);
					}

					DataStorage.SaveDeadFrontEndCallback(fecallback);
				}
			}


			Utils.LOG.DebugFormat("Exit, BladeID={0}", BladeID);
		}

		public void UnregisterBlade()
		{
			Utils.LOG.DebugFormat("Enter");

			ICipollaCallback callback = OperationContext.Current.GetCallbackChannel<ICipollaCallback>();
			DataStorage.SaveDeadBladeCallback(callback);

			Utils.LOG.DebugFormat("Exit");
		}

		public int GetPolicy(int PolicyID, ref string policyData, ref string policyMetaData)
		{
			Utils.LOG.DebugFormat("Enter, PolicyID={0}", PolicyID);

			// Front ends are asked in turn with the same ref strings. The first non-zero code ends
			// the loop and is returned. For example, with two front ends returning 0 and then 5,
			// the caller gets 5 and the strings as the second one left them.
			foreach (ICipollaRootCallback fecallback in DataStorage.FrontEnds)
			{
				try
				{
					int rc = fecallback.GetPolicy(PolicyID, ref policyData, ref policyMetaData);
					if (rc != 0)
					{
						Utils.LOG.ErrorFormat("Exit, PolicyID={0}, return={1}", PolicyID, rc);
						return rc;
					}
				}
				catch (Exception exc)
				{
					if (!(exc is CommunicationException))
					{
						Utils.LOG.Error(exc);
					}

					DataStorage.SaveDeadFrontEndCallback(fecallback);
				}
			}

			Utils.LOG.DebugFormat("Exit, PolicyID={0}, return=0", PolicyID);
			// This is also reached when no front end is registered, with the strings unchanged.
			return 0;
		}

		public void SendStatus(string StatusXML)
		{
			Utils.LOG.DebugFormat("Enter {0}", StatusXML);

			int count = 0;
			foreach (ICipollaRootCallback fecallback in DataStorage.FrontEnds)
			{
				try
				{
					fecallback.OnStatusReceived(StatusXML);
					// The count only covers deliveries that did not throw.
					count++;
				}
				catch (Exception exc)
				{
					if (!(exc is CommunicationException))
					{
						Utils.LOG.Error(exc);
					}

					DataStorage.SaveDeadFrontEndCallback(fecallback);
				}
			}

			Utils.LOG.DebugFormat("Exit, transfer to {0} FrontEnds", count);
		}

		public void ReportIncident(string IncidentXML)
		{
			Utils.LOG.DebugFormat("Enter {0}", IncidentXML);

			bool transferred = false;
			try
			{
				if (DataStorage.EfrPeer != null)
				{
					DataStorage.EfrPeer.OnIncidentReported(IncidentXML);
					transferred = true;
				}
				else
				{
					Utils.LOG.Warn("EFR is not connected to Cipolla");
				}
			}
			catch (Exception exc)
			{
				if (!(exc is CommunicationException))
				{
					Utils.LOG.Error(exc);
				}

				// Only the peer reference is cleared and the blade stays in Blades; later
				// incidents log a warning until an EFR blade registers again.
				DataStorage.EfrPeer = null;
			}

			Utils.LOG.DebugFormat("Exit, EFR blade is{0}notified", transferred ? " " : " not ");
		}
	}
}
