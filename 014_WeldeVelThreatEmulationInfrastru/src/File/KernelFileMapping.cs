/*
 * A plain data holder: a base address, a 64-bit file size and a 32-bit view size, all zero until
 * set.
 */
using System;

namespace WeldeVel.ThreatEmulation.Infrastructure.File
{
	public class KernelFileMapping
	{
		public IntPtr BaseAddress = IntPtr.Zero;
		public UInt64 FileSize = 0;
		public UInt32 ViewSize = 0;
	}
}
