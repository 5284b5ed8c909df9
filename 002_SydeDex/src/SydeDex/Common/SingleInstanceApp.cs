/*
 * Declares Win32 message posting and a window message id that the static constructor registers
 * once from a looked-up string, and the same string yields the same id in every process.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ResourceAccess;

namespace SydeDex.common
{

	internal class SingleInstanceApp
	{
		[DllImport("user32")]
		public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		[DllImport("user32")]
		public static extern int RegisterWindowMessage(string message);

		public static readonly int WM_SHOWME;

		[MethodImpl(MethodImplOptions.NoInlining)]
		static SingleInstanceApp()
		{
			WM_SHOWME = RegisterWindowMessage(ResourceLookup.GetString(24466));
		}
	}
}
