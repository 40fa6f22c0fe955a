/*
 * Exposes one read-only dictionary mapping string keys to script strings.
 */
namespace DradeTia
{
	public interface ISQLScripts
	{
		System.Collections.Generic.Dictionary<string, string> SortedScripts { get; }
	}
}
