/*
 * Defines the session-required duplex contract that blades call, and the callback contract the
 * service uses to push policies, status requests, commands and incidents to them.
 */
using System.ServiceModel;

namespace CipollaServiceLibrary
{
	[ServiceContract(CallbackContract = typeof(ICipollaCallback), SessionMode = SessionMode.Required)]
	public interface ICipolla
	{
		[OperationContract(IsOneWay = true)]
		void RegisterBlade(int BladeID);

		[OperationContract(IsOneWay = true)]
		void UnregisterBlade();

		/// <summary>
		/// This is the only two-way operation here, so the blade waits for the return code and the
		/// ref strings; the others return without waiting.
		/// </summary>
		[OperationContract]
		int GetPolicy(int BladeID, ref string policyData, ref string policyMetaData);

		[OperationContract(IsOneWay = true)]
		void SendStatus(string StatusXML);

		[OperationContract(IsOneWay = true)]
		void ReportIncident(string IncidentXML);
	}

	public interface ICipollaCallback
	{
		[OperationContract(IsOneWay = true)]
		void SetPolicy(int PolicyID, string policyData, string policyMetaData);

		[OperationContract(IsOneWay = true)]
		void OnAskingForInitialStatus();

		[OperationContract(IsOneWay = true)]
		void OnCommandReceived(string CommandXML);

		[OperationContract(IsOneWay = true)]
		void OnIncidentReported(string IncidentXML);
	}
}
