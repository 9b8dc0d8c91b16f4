using Xunit;

namespace DominaCloud.Tests
{
	public class StartTests
	{
		[Fact]
		public void FirstStartOpensTheAccountTabLoggedOut()
		{
			var screen = App.Start();
			Assert.Contains("[Account]", screen);
			Assert.Contains("semaphoreRED", screen);
		}
	}
}
