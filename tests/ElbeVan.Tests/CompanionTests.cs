// Tests: the companion code's parts that the jobs rest on, run through the host.
using GameHost;
using LHCore;
using LHCore.Ui;
using Xunit;

namespace ElbeVan.Tests
{
	public class CompanionTests
	{
		[Fact]
		public void NoticeReachesOnlyTheClientItWasMeantFor()
		{
			using var host = HostTests.StartHost();
			var alice = host.Join("Alice", admin: true);
			var bob = host.Join("Bob");

			// The notice is addressed to one client only, so the second joined client must never
			// see its text; host.Run gives the message time to arrive before either inbox is
			// checked.
			LHNotice.Send(bob, "lhtest", "lhinsignia:bind-hint-victim", "Up");
			host.Run(200);

			Assert.Contains(bob.Told, l => l.Contains("Press Up to wrench free."));
			Assert.DoesNotContain(alice.Told, l => l.Contains("wrench free"));
		}

		[Fact]
		public void AThrowingTickIsLoggedWithItsLabelAndKeepsRunning()
		{
			using var host = HostTests.StartHost();
			int calls = 0;
			// The listener throws on every 100 ms tick, yet the LHTicks.W wrapper keeps it
			// registered: calls keep counting past five, while exactly one log line with the label
			// and the message is expected.
			host.Server.Event.RegisterGameTickListener(LHTicks.W("lhtest-tick", _ => { calls++; throw new InvalidOperationException("boom"); }), 100);

			host.Run(1000);

			Assert.True(calls >= 5);
			Assert.Single(host.LogLines, l => l.Contains("lhtest-tick") && l.Contains("boom"));
		}
	}
}
