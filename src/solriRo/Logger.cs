/*
 * Prints console lines prefixed with the assembly version and the time elapsed since the first
 * Write call.
 */
namespace solriRo {
	using System;
	using Crestron.SimplSharp;
	using Crestron.SimplSharp.Reflection;

	/// <summary>
	/// Writes timestamped messages to the console.
	/// </summary>
	internal static class Logger
	{
		private static int _startMsTick;
		/// <summary>
		/// The first call fixes the zero point for all later timestamps.
		/// </summary>
		public static void Write(string format, params object[] args) {
			if (_startMsTick == 0) {
				_startMsTick = CrestronEnvironment.TickCount;
			}
			// For example 3,723,456 ms elapsed prints 01:02:03.456; hours wrap at 24.
			int ellapseMs = CrestronEnvironment.TickCount - _startMsTick;
			int ms = ellapseMs % 1000;
			int sec = (ellapseMs / 1000) % 60;
			int min = (ellapseMs / (1000 * 60)) % 60;
			int hr = (ellapseMs / (1000 * 60 * 60)) % 24;

			string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			string msg = $"[v{version}] - "
				+ string.Format("[{0:D02}:{1:D02}:{2:D02}.{3:D03}] ",hr, min, sec, ms)
				+ string.Format(format, args);
			CrestronConsole.PrintLine(msg);
		}
	}

}
