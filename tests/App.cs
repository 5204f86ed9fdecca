using System;
using System.Collections.Generic;
using Android.App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fish.Tests
{
	// The app runs once for the whole test run, started by the host as the README's start command
	// starts it; tests type the host's commands and read what it prints.
	public static class App
	{
		static readonly object gate = new object();
		static bool started;

		public static void Start()
		{
			lock (gate) {
				if (started)
					return;
				AndroidHost.Start();
				started = true;
				Assert.NotNull(AndroidHost.WaitForOutput(0, "load: file:///android_asset/common/bootstrap.html"));
			}
		}

		// Types a host command; returns the first printed line containing expect (null: none came).
		public static string Run(string line, string expect = null, int timeoutMs = 10000)
		{
			Start();
			int from = AndroidHost.OutputCount;
			Host.Program.Execute(line);
			return expect == null ? null : AndroidHost.WaitForOutput(from, expect, timeoutMs);
		}

		// Runs an action on the UI thread and returns what the host printed from then on, once
		// expect has been printed.
		public static string Expect(Action action, string expect, int timeoutMs = 10000)
		{
			Start();
			int from = AndroidHost.OutputCount;
			action();
			return AndroidHost.WaitForOutput(from, expect, timeoutMs);
		}
	}
}
