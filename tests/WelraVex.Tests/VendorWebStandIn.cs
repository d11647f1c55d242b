using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace WelraVex.Tests
{
	/// <summary>
	/// The vendor web stand-in (stubs/VendorWeb) inside the test process, on the port of the address the add-in is given
	/// (WELRAVEX_WEB_BASE_URL: a free local port, set before the add-in reads it unless already set). It starts on the
	/// first use of <see cref="Data"/>, its data folder (latest-version.txt, kb/*.html, received.log), and keeps the port
	/// until the run ends: tests that serve that port themselves must run before (in a parallel collection; the classes
	/// that use this one run apart, after those).
	/// </summary>
	internal static class VendorWebStandIn
	{
		private static readonly Lazy<string> Started = new(Start);

		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Init()
		{
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WELRAVEX_WEB_BASE_URL")))
				return;
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Environment.SetEnvironmentVariable("WELRAVEX_WEB_BASE_URL", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			listener.Stop();
		}

		public static string Data => Started.Value;

		private static string Start()
		{
			var data = TestEnvironment.NewFolder("vendorweb");
			var port = new Uri(Common.WebBaseUrl).Port;
			var main = Assembly.Load("VendorWeb").GetType("VendorWeb.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			new Thread(() => main.Invoke(null, new object[] { new[] { port.ToString(), data } })) { IsBackground = true, Name = "VendorWeb" }.Start();
			for (var i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", port))
						return data;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new InvalidOperationException("The vendor web stand-in did not start on port " + port);
		}
	}
}
