// Tests: the companion code's parts that the jobs rest on, run through the host.
using GameHost;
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

			LHNotice.Send(bob, "lhtest", "lhinsignia:bind-hint-victim", "Up");
			host.Run(200);

			Assert.Contains(bob.Told, l => l.Contains("Press Up to wrench free."));
			Assert.DoesNotContain(alice.Told, l => l.Contains("wrench free"));
		}
	}
}
