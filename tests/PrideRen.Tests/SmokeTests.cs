using PrideRen.Core.Models;
public class SmokeTests { [Fact] public void Works() => Assert.True(new MonitorOperationResult("a", MonitorOperationStatus.Skipped, "").IsSuccess); }
