/*
 * Holds the shared log4net logger used by the service classes.
 */
using System.Reflection;
using log4net;
using EPNetUtils.Helper.Log;

namespace CipollaServiceLibrary
{
	class Utils
	{
		public readonly static ILog LOG = Loghelper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
