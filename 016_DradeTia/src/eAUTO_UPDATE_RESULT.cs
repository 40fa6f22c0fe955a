/*
 * Outcome of one update cycle; Update resets FailCount on SUCCESS and INDETERMINATE.
 */
namespace DradeTia
{
	public enum eAUTO_UPDATE_RESULT
	{
		SUCCESS,
		INDETERMINATE,
		ERROR
	}
}
