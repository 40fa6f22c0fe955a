namespace DradeTia
{
	/// <summary>
	/// Signature for work that runs on a schedule; takes no arguments and returns nothing.
	/// </summary>
	public delegate void PeriodicTaskHandler();
}
