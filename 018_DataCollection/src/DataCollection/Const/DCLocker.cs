/*
 * Holds the enums shared across data collection: content, config, destination, event, task and
 * trigger kinds, policy-init outcomes, reputation levels and telemetry ids.
 */
namespace DataCollection.Const
{
public enum CONTENT_TYPE
{
	None,
	eCT_XML,
	eCT_BINARY,
	eCT_JSON,
	eCT_WWW_FORM,
	/// <summary>
	/// Set apart at 1000, while the other members count up from 0.
	/// </summary>
	eCT_WINDOWS_ICON = 1000
}
public enum ConfigType
{
	None,
	InternalPolicy,
	Policy
}
public enum DestServer
{
	None,
	ZA,
	SBA
}
public enum EventType
{
	Unkwon,
	EFRreportGeneration,
	AntexDumpGeneration,
	Cli
}
public enum InitPolicy
{
	Faile,
	Succeeded,
	SamePolicy
}
public enum ObfuscationTypes
{
	None,
	UN,
	MN,
	DN
}
public enum Reputation
{
	None,
	Trusted,
	Unknown,
	Suspicious,
	Malicious,
	Unavailable,
	Uncalculated,
	Innocent
}
public enum TaskType
{
	None,
	OnEvent,
	Cli,
	Scheduled
}
public enum TelemetryInformation
{
	Ping = 104400,
	/// <summary>
	/// Follows Ping, so it equals 104401.
	/// </summary>
	BlackListedReport
}
public enum TriggerType
{
	None,
	AB,
	AM,
	URLF,
	GWAM,
	GWAB,
	GWTE,
	GWURLF,
	GWDLP,
	PushOperation,
	ForensicsApi,
	TE,
	ANTEX,
	AR
}
}
