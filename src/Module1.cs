/*
 * Declares the ftd2xx.dll driver entry points that Form1 calls, plus the static device handle and
 * manual-reset event it shares with its reader thread, so both threads see the same values.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace EasyI2C
{
	/// <summary>
	/// The D2XX driver calls and the state that Form1 shares with its reader thread.
	/// </summary>
	unsafe public class Module1
	{
		public const uint FT_OK=0;
		public const uint FT_OPEN_BY_DESCRIPTION=2;
		public const uint FT_LIST_NUMBER_ONLY=0x80000000;
		/// <summary>
		/// FT_LIST_NUMBER_ONLY and FT_LIST_BY_INDEX sit in the top two bits, so either can be OR-ed
		/// with FT_OPEN_BY_DESCRIPTION (2) without clashing.
		/// </summary>
		public const uint FT_LIST_BY_INDEX=0x40000000;

		public static uint myFtHandle;
		/// <summary>
		/// Starts unsignaled; once Set it stays signaled until Reset, so every waiter is released.
		/// </summary>
		public static ManualResetEvent ev=new ManualResetEvent(false);

		public static bool SetEvent(ManualResetEvent hEvent)
		{
			return hEvent.Set();
		}

		[DllImport("ftd2xx.dll")]
		public static extern uint FT_ListDevices(void* pvArg1,void* pvArg2,uint dwFlags);
		[DllImport("ftd2xx.dll")]
		public static extern uint FT_OpenEx(string pvArg1,uint dwFlags,ref uint ftHandle);
		[DllImport("ftd2xx.dll")]
		public static extern uint FT_Close(uint ftHandle);
		[DllImport("ftd2xx.dll")]
		public static extern uint FT_Write(uint ftHandle,void* lpBuffer,uint dwBytesToWrite,ref uint lpdwBytesWritten);
		[DllImport("ftd2xx.dll")]
		public static extern uint FT_GetQueueStatus(uint ftHandle,ref uint lpdwAmountInRxQueue);
		[DllImport("ftd2xx.dll")]
		public static extern uint FT_Read(uint ftHandle,void* lpBuffer,uint dwBytesToRead,ref uint lpdwBytesReturned);
	}
}
