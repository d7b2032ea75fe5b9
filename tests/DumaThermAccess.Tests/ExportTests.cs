using System.Linq;
using System.Reflection;
using Common;
using RGiesecke.DllExport;
using Xunit;

namespace DumaThermAccess.Tests
{
    /// <summary>
    /// The DTSF_* exports, called by export name on their one shared feeder, as the native host
    /// calls them. Each test starts its own session on the simulated board.
    /// </summary>
    public class ExportTests
    {
        private static object Call(string exportName, params object[] arguments)
        {
            MethodInfo export = typeof(SampleFeeder).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Single(method => method.GetCustomAttribute<DllExportAttribute>()?.ExportName == exportName);
            return export.Invoke(null, arguments);
        }

        private static ushort Number(string exportName)
        {
            return (ushort)Call(exportName);
        }

        private static DeviceState State()
        {
            return (DeviceState)Call("DTSF_QueryState");
        }

        private static void StartSession(SimulMode mode)
        {
            Call("DTSF_SetSimulationMode", mode);
            Assert.Equal(DeviceState.Idle, Call("DTSF_Initialize"));
        }

        private static void MoveAndWait(MovementCommand command)
        {
            Assert.NotEqual(DeviceState.CommandInvalid, Call("DTSF_Move", command));
            Polling.ThroughMove(State);
        }

        private static void DetectRack()
        {
            MoveAndWait(MovementCommand.NeutralZone);
            Assert.Equal(64, Number("DTSF_GetSampleCapacitySeries"));
        }

        private static void AssertPosition(SampleZone zone, ushort sample)
        {
            Assert.Equal(zone, Call("DTSF_GetCurrentSampleZone"));
            Assert.Equal(sample, Number("DTSF_GetCurrentSampleNumber"));
        }

        [Fact]
        public void SimulationModeIsKeptAndSettingItAnswersTheState()
        {
            StartSession(SimulMode.Plain);
            Assert.Equal(DeviceState.Idle, Call("DTSF_SetSimulationMode", SimulMode.Plain | SimulMode.MovingFault));
            Assert.Equal(SimulMode.Plain | SimulMode.MovingFault, Call("DTSF_GetSimulationMode"));
        }

        [Fact]
        public void InitializeIsIdleWithoutRackWhenSimulatedAndUnknownWithoutFeeder()
        {
            StartSession(SimulMode.Plain);
            Assert.True(Polling.Until(() => Number("DTSF_QueryErrors") == 0x1000));
            Assert.Equal(0, Number("DTSF_GetSampleCapacitySeries"));
            Call("DTSF_SetSimulationMode", SimulMode.RealDevice);
            Assert.Equal(DeviceState.Unknown, Call("DTSF_Initialize"));
            Assert.Equal(DeviceState.Unknown, Call("DTSF_Move", MovementCommand.NeutralZone));
        }

        [Fact]
        public void MovesGoWhereTheRackAndCountersAllow()
        {
            StartSession(SimulMode.Plain);
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.FirstSample));
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.NextSample));
            DetectRack();
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.SpecialSample));
            MoveAndWait(MovementCommand.FirstSample);
            AssertPosition(SampleZone.Series, 1);
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.FirstSample));
            MoveAndWait(MovementCommand.NextSample);
            AssertPosition(SampleZone.Series, 2);
            MoveAndWait(MovementCommand.LoadSamples);
            Assert.Equal(SampleZone.Neutral, Call("DTSF_GetCurrentSampleZone"));
            Call("DTSF_Move", MovementCommand.Stop);
            Assert.True(Polling.Until(() => (SampleZone)Call("DTSF_GetCurrentSampleZone") == SampleZone.Inactive));
        }

        [Fact]
        public void StateFollowsTheMoveAndCommandInvalidLastsOneCycle()
        {
            StartSession(SimulMode.Plain | SimulMode.NeverReachTarget);
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.FirstSample));
            Assert.True(Polling.Until(() => State() == DeviceState.Idle));
            Call("DTSF_Move", MovementCommand.LoadSamples);
            Assert.True(Polling.Until(() => State() == DeviceState.Moving));
            Timing longerThanAMove = new Timing(5000);
            while (!longerThanAMove.TimeExpired) Assert.Equal(DeviceState.Moving, State());
            Call("DTSF_Move", MovementCommand.Stop);
            Assert.True(Polling.Until(() => State() == DeviceState.Idle));
        }

        [Fact]
        public void ErrorsReportMissingRackAndOpenLid()
        {
            StartSession(SimulMode.Plain | SimulMode.ThrowNoRetainer);
            MoveAndWait(MovementCommand.NeutralZone);
            Assert.True(Polling.Until(() => Number("DTSF_QueryErrors") == 0x1000));
            Assert.Equal(0, Number("DTSF_GetSampleCapacitySeries"));
            Call("DTSF_SetSimulationMode", SimulMode.Plain | SimulMode.ThrowNoRetainer | SimulMode.ThrowLidOpen);
            Assert.True(Polling.Until(() => Number("DTSF_QueryErrors") == 0x3000));
        }

        [Fact]
        public void MoveErrorsStayUntilTheNextMove()
        {
            StartSession(SimulMode.Plain);
            DetectRack();
            Call("DTSF_SetSimulationMode", SimulMode.Plain | SimulMode.MovingFault);
            Call("DTSF_Move", MovementCommand.FirstSample);
            Assert.True(Polling.Until(() => State() == DeviceState.Error && Number("DTSF_QueryErrors") == 0x30));
            Timing furtherStatusCycles = new Timing(3000);
            while (!furtherStatusCycles.TimeExpired) Assert.Equal(0x30, Number("DTSF_QueryErrors"));
            Call("DTSF_SetSimulationMode", SimulMode.Plain);
            Assert.NotEqual(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.LoadSamples));
            Assert.Equal(0, Number("DTSF_QueryErrors"));
            Polling.ThroughMove(State);
        }

        [Fact]
        public void CapacitiesAreTheDetectedRacks()
        {
            StartSession(SimulMode.Plain);
            Assert.Equal(0, Number("DTSF_GetSampleCapacitySpecial"));
            MoveAndWait(MovementCommand.NeutralZone);
            Assert.Equal(64, Number("DTSF_GetSampleCapacitySeries"));
            Assert.Equal(8, Number("DTSF_GetSampleCapacitySpecial"));
            Assert.Equal(8, Number("DTSF_GetSampleCapacityRowCount"));
            Assert.Equal(0, Number("DTSF_QueryErrors"));
        }

        [Fact]
        public void SpecialSampleGoesToTheChosenNumber()
        {
            StartSession(SimulMode.Plain);
            DetectRack();
            Call("DTSF_SetSpecialSampleNumber", (ushort)9);
            Assert.Equal(0, Number("DTSF_GetSpecialSampleNumber"));
            Call("DTSF_SetSpecialSampleNumber", (ushort)3);
            Assert.Equal(3, Number("DTSF_GetSpecialSampleNumber"));
            MoveAndWait(MovementCommand.SpecialSample);
            AssertPosition(SampleZone.Special, 3);
        }

        [Fact]
        public void NextSampleGoesStraightToTheNumberSet()
        {
            StartSession(SimulMode.Plain);
            DetectRack();
            Call("DTSF_SetNextSampleNumber", (ushort)64);
            Assert.Equal(64, Number("DTSF_GetNextSampleNumber"));
            MoveAndWait(MovementCommand.NextSample);
            AssertPosition(SampleZone.Series, 64);
            Call("DTSF_SetNextSampleNumber", (ushort)0);
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.NextSample));
            Call("DTSF_SetNextSampleNumber", (ushort)65);
            Assert.Equal(DeviceState.CommandInvalid, Call("DTSF_Move", MovementCommand.NextSample));
        }

        [Fact]
        public void AMoveQueuedBehindAFailingOneIsSentAndTheNextSessionResumesThere()
        {
            StartSession(SimulMode.Plain);
            DetectRack();
            MoveAndWait(MovementCommand.FirstSample);
            Call("DTSF_SetSimulationMode", SimulMode.Plain | SimulMode.MovingFault);
            Call("DTSF_Move", MovementCommand.NextSample);
            Call("DTSF_Move", MovementCommand.NextSample);
            // Sending the queued move clears the position reached, while the failed move's error stands.
            Assert.True(Polling.Until(() => State() == DeviceState.Error && Number("DTSF_GetCurrentSampleNumber") == 0));
            StartSession(SimulMode.Plain);
            DetectRack();
            MoveAndWait(MovementCommand.FirstSample);
            AssertPosition(SampleZone.Series, 3);
        }

        [Fact]
        public void LostStatusTurnsTheStateUnknown()
        {
            StartSession(SimulMode.Plain | SimulMode.CeaseSendingStatus);
            Assert.True(Polling.Until(() => State() == DeviceState.Unknown));
        }
    }
}
