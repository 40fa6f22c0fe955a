/*
 * Serves front-end clients. Registering stores the callback channel that Cipolla uses to reach the
 * front end. Policy, status-request and command calls are passed on to each registered blade
 * through its callback. A blade whose callback throws is removed from DataStorage, and
 * non-communication errors are logged first.
 */
using System;
using System.ServiceModel;

namespace CipollaServiceLibrary
{
	[ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class CipollaRoot : ICipollaRoot
	{
		public void RegisterSBAStub(string ComponentUniqName)
		{
			// ComponentUniqName is only logged; the session's callback channel, not the name, is
			// what gets registered.
			Utils.LOG.DebugFormat("Enter, ComponentUniqName={0}", ComponentUniqName);

			ICipollaRootCallback callback = OperationContext.Current.GetCallbackChannel<ICipollaRootCallback>();
			DataStorage.SaveFrontEndCallback(callback);

			Utils.LOG.DebugFormat("Exit, ComponentUniqName={0}", ComponentUniqName);
		}

		public void UnregisterSBAStub()
		{
			Utils.LOG.DebugFormat("Enter");

			ICipollaRootCallback callback = OperationContext.Current.GetCallbackChannel<ICipollaRootCallback>();
			// Removal is by channel, so only this session's entry is dropped.
			DataStorage.SaveDeadFrontEndCallback(callback);

			Utils.LOG.DebugFormat("Exit");
		}

		public void SetPolicy(int PolicyID, string PolicyData, string PolicyMetaData)
		{
			// Null or empty PolicyData never reaches a blade. PolicyMetaData is not checked.
			if (string.IsNullOrEmpty(PolicyData))
			{
				Utils.LOG.ErrorFormat("Enter, Empty PolicyData recieved");
				return;
			}

			Utils.LOG.DebugFormat("Enter, PolicyID={0} \n PolicyData:{1}", PolicyID, PolicyData);

			int count = 0;
			// Blades is a copied array, so dropping a failed blade inside the loop is allowed.
			foreach (ICipollaCallback callback in DataStorage.Blades)
			{
				try
				{
					callback.SetPolicy(PolicyID, PolicyData, PolicyMetaData);
					// Only successful deliveries are counted, so the exit log shows how many
					// blades got the policy.
					count++;
				}
				catch (Exception exc)
				{
					if (!(exc is System.ServiceModel.CommunicationException))
					{
						Utils.LOG.Error(exc);
					}

					DataStorage.SaveDeadBladeCallback(callback);
				}
			}

			Utils.LOG.DebugFormat("Exit, transfer to {0} blades", count);
		}

		public void AskForInitialStatus()
		{
			Utils.LOG.DebugFormat("Enter");

			int count = 0;
			foreach (ICipollaCallback callback in DataStorage.Blades)
			{
				try
				{
					// Each blade is asked to report; the replies come back through
					// Cipolla.SendStatus.
					callback.OnAskingForInitialStatus();
					count++;
				}
				catch (Exception exc)
				{
					if (!(exc is System.ServiceModel.CommunicationException))
					{
						Utils.LOG.Error(exc);
					}

					DataStorage.SaveDeadBladeCallback(callback);
				}
			}

			Utils.LOG.DebugFormat("Exit, transfer to {0} blades", count);
		}

		public void SendCommand(string CommandXML)
		{
			Utils.LOG.DebugFormat("Enter {0}", CommandXML);

			int count = 0;
			foreach (ICipollaCallback callback in DataStorage.Blades)
			{
				try
				{
					callback.OnCommandReceived(CommandXML);
					count++;
				}
				catch (Exception exc)
				{
					if (!(exc is System.ServiceModel.CommunicationException))
					{
						Utils.LOG.Error(exc);
					}

					DataStorage.SaveDeadBladeCallback(callback);
				}
			}

			Utils.LOG.DebugFormat("Exit, transfer to {0} blades", count);
		}
	}
}
