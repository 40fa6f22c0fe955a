/*
 * Defines the session-required contract that front ends call, and the callback through which the
 * service passes on blade connections, status and policy requests.
 */
using System.ServiceModel;

namespace CipollaServiceLibrary
{
	[ServiceContract(CallbackContract = typeof(ICipollaRootCallback), SessionMode = SessionMode.Required)]
	public interface ICipollaRoot
	{
		[OperationContract(IsOneWay = true)]
		void RegisterSBAStub(string ComponentUniqName);

		[OperationContract(IsOneWay = true)]
		void UnregisterSBAStub();

		[OperationContract(IsOneWay = true)]
		void SetPolicy(int PolicyID, string PolicyData, string PolicyMetaData);

		[OperationContract(IsOneWay = true)]
		void AskForInitialStatus();

		[OperationContract(IsOneWay = true)]
		void SendCommand(string CommandXML);
	}

	public interface ICipollaRootCallback
	{
		[OperationContract(IsOneWay = true)]
		void OnBladeConnected(int BladeID);

		[OperationContract(IsOneWay = true)]
		void OnStatusReceived(string StatusXML);

		/// <summary>
		/// This two-way callback is the one Cipolla.GetPolicy waits on for a code and the ref
		/// strings.
		/// </summary>
		[OperationContract]
		int GetPolicy(int PolicyID, ref string policyData, ref string policyMetaData);
	}
}
