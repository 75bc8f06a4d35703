extern alias admin;
using Xunit;
using TriggerData = admin::XProtectSyrovelService.TriggerData;

namespace Tests
{
	/// <summary>The admin tool's list texts, read from the resources built into its exe.</summary>
	public class AdminTests
	{
		[Fact]
		public void StatusTextsComeFromTheResources()
		{
			Assert.Equal("Disk failure Camera failure Hardware failure ", new TriggerData { StatusString = "13" }.StatusString);
			Assert.Equal("OK", new TriggerData { StatusString = "0" }.StatusString);
			Assert.Equal("Unknown", new TriggerData { StatusString = "-1" }.StatusString);
		}
	}
}
