using System;
using System.Collections.Generic;
using System.Linq;
using DeviceCommunication.Firmware;

namespace DumaThermAccess
{
    /// <summary>
    /// The state of the device.
    /// </summary>
    public enum DeviceState
    {
        /// <summary>
        /// Unknown is first, so default(DeviceState) means no state has been read yet.
        /// </summary>
        Unknown,
        Idle,
        CommandInvalid,
        Moving,
        Error,
    }

    /// <summary>
    /// The zone assumed for feeder movement.
    /// </summary>
    public enum SampleZone
    {
        /// <summary>
        /// Inactive is the default value, before any zone is known.
        /// </summary>
        Inactive,
        Neutral,
        Series,
        Special,
    }

    public enum DeviceQuery
    {
        VersionHardware,
        VersionFirmware,
        VersionInterface,
    };

    /// <summary>
    /// The values combine with bitwise OR, and ErrorsSet reports them as a ushort. Every value here
    /// is below 0x10000, so any new flag must stay below that to fit.
    /// </summary>
    [Flags]
    public enum ErrorFlags : int
    {
        /// <summary>
        /// Zero means no error is set. Test it with equality, because HasFlag(Free) is always true.
        /// </summary>
        Free = 0x0,
        Internal = 0x1,
        Communication = 0x2,
        /// <summary>
        /// X and Y correspond to the top and bottom pairs in DUMA_FEHLER_ENUM.
        /// </summary>
        MoveX = 0x10,
        MoveY = 0x20,
        MotorX = 0x40,
        MotorY = 0x80,
        /// <summary>
        /// Rack and lid conditions sit in a separate nibble from the axis faults.
        /// </summary>
        NoRackPresent = 0x1000,
        LidOpen = 0x2000,
    }

    /// <summary>
    /// The movement to be executed.
    /// </summary>
    public enum MovementCommand
    {
        /// <summary>
        /// None is the default and requests no movement.
        /// </summary>
        None,
        Stop,
        Unlock,
        NeutralZone,
        LoadSamples,
        TakePhoto,
        FirstSample,
        NextSample,
        SpecialSample,
    }

    /// <summary>
    /// Modes to simulate the hardware.
    /// </summary>
    [Flags]
    public enum SimulMode
    {
        /// <summary>
        /// Zero means no simulation flag is set, so the real device is driven.
        /// </summary>
        RealDevice = 0x0,
        /// <summary>
        /// Each nibble groups one kind of fault: status, motion, or sensor. Flags from different
        /// groups can be combined.
        /// </summary>
        Plain = 0x1,
        StatusInvalid = 0x10,
        CeaseSendingStatus = 0x20,
        /// <summary>
        /// The motion flags describe alternative failures of one movement.
        /// </summary>
        NotMoving = 0x0100,
        MovingFault = 0x0200,
        NeverReachTarget = 0x0400,
        /// <summary>
        /// These flags make the simulation raise the lid-open or missing-rack condition.
        /// </summary>
        ThrowLidOpen = 0x1000,
        ThrowNoRetainer = 0x2000,
    }

    /// <summary>
    /// Interface to communicate SampleFeeder functions.
    /// </summary>
    public interface ISampleFeeder
    {
        /// <summary>
        /// Initializes the device and reports its state.
        /// </summary>
        DeviceState Initialize();

        /// <summary>
        /// Returns the device information for the selected query.
        /// </summary>
        string QueryDevice(DeviceQuery query);

        /// <summary>
        /// Requests the given movement from the device.
        /// </summary>
        DeviceState Move( MovementCommand command );

        /// <summary>
        /// Returns the current device state.
        /// </summary>
        DeviceState QueryState();

        /// <summary>
        /// Highest supported sample number on series rack.
        /// </summary>
        ushort SampleCapacitySeries { get; }

        /// <summary>
        /// Highest supported sample number on special rack.
        /// </summary>
        ushort SampleCapacitySpecial { get; }

        /// <summary>
        /// Rows on sample rack. Useful for postfixes: Second row starts at 25, not 26.
        /// </summary>
        ushort SampleCapacityRowCount { get; }

        /// <summary>
        /// Current sample number on series rack.
        /// </summary>
        ushort SeriesSample { get; set; }

        /// <summary>
        /// Current sample number on special rack.
        /// </summary>
        ushort SpecialSample { get; set; }

        /// <summary>
        /// Retreive's current zone: single rack or neutral.
        /// </summary>
        SampleZone CurrentZone { get; }

        /// <summary>
        /// The sample in present position.
        /// </summary>
        ushort CurrentSample { get; }

        /// <summary>
        /// Plain string identifying current sample, e.g. hole name, numeric, or maybe even "lid open" :)
        /// </summary>
        string CurrentSampleIndicator { get; }

        /// <summary>
        /// 1 for series, 2 for special, 0 for neutral or whatever else.
        /// </summary>
        byte RetainerId { get; }

        /// <summary>
        /// All error flags or'ed together to update at e.g. a GUI element.
        /// </summary>
        ushort ErrorsSet { get; }

        /// <summary>
        /// A record of every error reported by the device.
        /// </summary>
        IEnumerable<string> Errors { get; }
    };

    /// <summary>
    /// Interface for simulation purpose only
    /// </summary>
    public interface ISampleFeederSimulation
    {
        /// <summary>
        /// Sets the simulation mode.
        /// </summary>
        SimulMode SimulationMode { get; set; }
    };

    /// <summary>
    /// Access to internal device values.
    /// Export as interface so the implementation client doesn't care about.
    /// </summary>
    public interface ISampleFeederInternalReadout
    {
        /// <summary>
        /// absolute motor position on X-Axis (former PF_AbsoluteTopCoord)
        /// </summary>
        short DevMotorPosX { get; set; }

        /// <summary>
        /// absolute motor position on Y-Axis (former PF_AbsoluteBottomCoord)
        /// </summary>
        short DevMotorPosY { get; set; }

        /// <summary>
        /// 'DevSamplePos' should be equal to PF_CS_ _Parameter
        /// but it's updated first after complete feeder movement,
        /// while PF_CS_ _Parameter is updated latest after tube removal
        /// </summary>
        ushort DevSampleNum { get; set; }

        /// <summary>
        /// current sample position.
        /// Should be equal to PF_CS_ _Parameter if current rack.
        /// </summary>
        ushort SampleNumFromDevPos { get; set; }
    }
}
