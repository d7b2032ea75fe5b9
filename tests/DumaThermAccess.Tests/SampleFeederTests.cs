using Xunit;

namespace DumaThermAccess.Tests
{
    /// <summary>
    /// A managed caller's own SampleFeeder on the simulated board.
    /// </summary>
    public class SampleFeederTests
    {
        private static void MoveAndWait(SampleFeeder feeder, MovementCommand command)
        {
            Assert.NotEqual(DeviceState.CommandInvalid, feeder.Move(command));
            Polling.ThroughMove(feeder.QueryState);
        }

        [Fact]
        public void QueriesAndIndicatorDescribeTheFeeder()
        {
            SampleFeeder feeder = new SampleFeeder();
            try
            {
                feeder.SimulationMode = SimulMode.Plain;
                Assert.Equal(DeviceState.Idle, feeder.Initialize());
                Assert.StartsWith("DumaTherm Sample Feeder Interface v", feeder.QueryDevice(DeviceQuery.VersionInterface));
                Assert.Equal("(unknown)", feeder.QueryDevice(DeviceQuery.VersionFirmware));
                MoveAndWait(feeder, MovementCommand.NeutralZone);
                MoveAndWait(feeder, MovementCommand.FirstSample);
                MoveAndWait(feeder, MovementCommand.NextSample);
                Assert.Equal("Series 2", feeder.CurrentSampleIndicator);
                feeder.SpecialSample = 3;
                MoveAndWait(feeder, MovementCommand.SpecialSample);
                Assert.Equal("Special C", feeder.CurrentSampleIndicator);
                MoveAndWait(feeder, MovementCommand.TakePhoto);
                Assert.Equal("(Neutral Zone)", feeder.CurrentSampleIndicator);
                feeder.SimulationMode = SimulMode.Plain | SimulMode.MovingFault;
                feeder.Move(MovementCommand.NextSample);
                Assert.True(Polling.Until(() => feeder.QueryState() == DeviceState.Error));
                lock (feeder.GuardProperties)
                {
                    Assert.Equal(new[] { "X not moving", "Y not moving" }, feeder.Errors);
                }
            }
            finally
            {
                feeder.SimulationMode = SimulMode.RealDevice;
            }
        }
    }
}
