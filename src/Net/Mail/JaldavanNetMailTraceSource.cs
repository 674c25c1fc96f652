using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Jaldavan.Net.Mail {
	/// <summary>
	/// Jaldavan.Net.Mail.dll専属のTraceSourceクラス
	/// </summary>
	internal static class JaldavanNetMailTraceSource {
		private static TraceSource _TraceSource;

		public static TraceSource TraceSource {
			get {
				// Created lazily without a lock, so two threads may each build a TraceSource. Both
				// read the same configured name, so either one works.
				if (_TraceSource == null) {
					// Lets the source read the system.diagnostics section of the application's
					// config file.
					TraceConfiguration.Register();
					_TraceSource = new TraceSource(Properties.Settings.Default.TraceSourceName);
				}

				return _TraceSource;
			}
		}
	}
}
