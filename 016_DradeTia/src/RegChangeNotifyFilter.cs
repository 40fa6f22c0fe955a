/*
 * Combinable bit flags, each a distinct power of two, selecting kinds of change.
 */
using System;

namespace DradeTia
{
	[Flags]
	public enum RegChangeNotifyFilter
	{
		Key = 1,
		Attribute = 2,
		Value = 4,
		Security = 8
	}
}
