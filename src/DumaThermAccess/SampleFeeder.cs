using System;
using System.Collections.Generic;
using System.Timers;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using DeviceCommunication.Firmware;
using static DumaThermAccess.Datagram;
using Common;

namespace DumaThermAccess
{
    /// <summary>
    /// Communicator and controller of the DumaTherm sample feeder, short name: Duma.
    /// This class represents the software interface of the Duma, using the physical platform after the first dumafeeder board prototypes
    /// </summary>
    public class SampleFeeder : ISampleFeeder, ISampleFeederSimulation, ISampleFeederInternalReadout
    {
        private const double EncoderSteps_mm  = 8.9;          // encoder steps per millimeter
        private const byte AmountRackConfigurations = 7;     // 7 different racks/retainers
        private const int _payloadMinLength =  2;          // minimum length of payload, including the command/answer byte
        private const int _payloadMaxLength = 60;          // maximum length of payload
        private const int _firmwareStatusCycleTime = 999;  // status messages from the device are expected every second
        private const int MoveStatusCountPreset = 3;       // countdown preset to simulate the movement of the device
        private const int CeaseStatusCountPreset = 7;      // countdown preset to simulate the device status messages ceasing to arrive
        // device state (and potential error) variables
        private byte   _sampleRetainerId = 0;        // type of retainer (rack) currently used: 0=none detected, 1=8 bores per row, 2=10 bores per row, 3=12 bores per row
        private ushort _seriesSampleRegular   = 0;   // actual device position during series sample move that has not been completed
        private ushort _seriesSampleForRestart = 0;  // position that should be acknowledged by the answer after the set retainer has been restarted
        private ushort _currentSample    = 0;        // current position
        private byte[] _sampleCapacitySeries;        // number of sample bores in all rows of the respective retainer configurations
        private byte[] _sampleCapacitySpecial;       // number of sample bores in the special row of the respective retainer configurations
        private ushort _errorFlags = 0;              // on request, this contains a set of active errors established on query
        // device communication
        private Transmitter _transmitter = null;
        private WatchDog _deviceLiveBeat = null;     // tracks if the device sends status messages
        private bool _seriesProcessingHalted = false;  // sample processing has been prohibited by operator interaction
        private static ushort _seriesSampleCatchupAfterRestart = 0;  // carry over restart status position, to be used after regular restart
        private RackConfiguration[] _rackConfigurations = null;      // position parameters for included rack types
        // operation variables
        private Thread _accessThread = null;
        private class OperationParameters
        {
            public Queue<MovementCommand> PendingMoves;   // enqueued movement commands
            public ushort MoveToSpecialSample;           // position of the special sample after the current move. 0: not requested
            public ushort MoveToSeriesSample;            // position of the series sample after the current move. 0: not requested
            public bool CaptureRetainerId;               // indicate a switch of the rack retainer must be determined
            public bool Exit;                            // end the access thread
            public byte SampleRetainerId;                // the current retainer/rack type used by the device
            public ushort? ValidTargetPosition;          // communicates the current target position, if reached
            public bool Operational;                     // interface status: interface is ready for operation
            public bool Moving;                          // interface status: device is moving (don't care about direction)
            public bool MoveCompleted;                   // signals the successful completion of a move to target
            public bool Error;                           // device error: cover lid open or whatever
        }
        private OperationParameters _operationParameters = null;

        // variables to simulate communication and device operation

        private class SimulationParameters
        {
            public bool Active;                // chain of status generator, and parameters that need regular update
            public double StatusReceiveInterval;   // status generator timer elapse time
            public bool ThrowInvalidStatus;    // status set to bad
            public bool ThrowOperationError;   // obstruction to the desired operation
            public bool MoveStopped;           // special status information sent when the device is commanded to stop moving
            public byte RetainerId;            // retainer code received in the operation status message
        }
        private SimulationParameters _simulationParameters = null;
        private System.Timers.Timer _statusGenerator = null;
        private static int _moveStatusCountdown = MoveStatusCountPreset;  // counts from MoveStatusCountPreset down to zero, before last move status can be assumed 
        private static int _ceaseStatusCountdown = CeaseStatusCountPreset;  // counts from CeaseStatusCountPreset down to zero, which will simulate device timeout
        // sample feeder interface state variables of type 'bool'
        // - made available as property in the respective subsection
        // additional guarded status variables that are loaded directly from the received device message
        public DeviceState DeviceStatus { get; private set; }
        public bool DeviceOnline { get; private set;}
        public bool DeviceReady { get; private set;}
        public bool DeviceMoving { get; private set;}
        public bool DeviceError { get; private set;}
        public bool MovingToTarget { get; private set;}
        public bool TargetPositionReached { get; private set;}
        // sample position numbers: requested and current
        private ushort? _seriesSampleDirectAccess = 0;
        /// <summary>
        /// Priority order: a pending restart position wins, then a directly entered number above
        /// zero, then the regular counter.
        /// </summary>
        public  ushort SeriesSample
        {
            // the _seriesSampleDirectAccess variable contains a number if the desired sample in the desired series
            // has been entered directly by the user, otherwise the _seriesSampleRegular number, which is incremented
            // after each successful slide move into the series zone, will be used.
            get { return ((_seriesSampleForRestart > 0) ? _seriesSampleForRestart : 
                         ((_seriesSampleDirectAccess > 0) ? (ushort)_seriesSampleDirectAccess : _seriesSampleRegular)); }
            // A value above the capacity of the current rack is stored as null, not clamped.
            // IsCommandValid then rejects NextSample while a regular sample is active. With no
            // rack loaded the capacity is 0, so only 0 is accepted.
            set { _seriesSampleDirectAccess = (value <= SampleCapacitySeries)? value : (ushort?)null ; }
        }
        private ushort? _specialSample = 0;
        public ushort SpecialSample
        {
            get
            {
                return _specialSample.GetValueOrDefault();
            }
            set
            {
                // Same rule as SeriesSample: out of range becomes null, and null reads back as 0
                // through the getter.
                _specialSample = (value <= SampleCapacitySpecial) ? value : (ushort?)null ;
            }
        }
        // error management
        private List<ErrorInfo> _errorStates = new List<ErrorInfo>();   // manages error codes and their associated information
        private List<string> _errorVerbs     = new List<string>();      // lists the error messages associated with the listed error codes
        private bool _errorStateChanged = false;       // indicates the issue of one or multiple new error state codes with the current device status message
        // object status toolbox
        public object GuardProperties = new object();  // status information synchronization
       
        // current (last completed) operation information
        public SampleZone CurrentZone { get; private set; }      // zone on the slide rails the device is currently on
        public ushort     CurrentSample  { get { return _currentSample;}}  // sample occupying the current interface position. 0: no sample/neutral zone
        /// <summary>
        /// Indexed by the retainer id; id 0 maps to the placeholder entry with capacity 0. An id
        /// above 7 would throw.
        /// </summary>
        public ushort     SampleCapacitySeries  { get{ return _sampleCapacitySeries [_sampleRetainerId];} }  // number of samples in the retainer used resp. loaded
        public ushort     SampleCapacitySpecial { get{ return _sampleCapacitySpecial[_sampleRetainerId];} }  // number of the special sample in the retainer used resp. loaded
        public ushort     SampleCapacityRowCount
        { 
            get 
            { 
                // Entry 0 is an empty RackConfiguration, so with no rack this gives its default
                // row count. Ids 4 to 7 are never defined and give 0.
                int numRows = (_rackConfigurations[_sampleRetainerId] != null) ? _rackConfigurations[_sampleRetainerId].SampleRowCount_Series : 0;
                return (ushort)numRows;
            }
        }
        public string CurrentSampleIndicator
        {
            get
            {
                switch (CurrentZone)
                {
                    case SampleZone.Neutral:  return "(Neutral Zone)";
                    case SampleZone.Series:   return string.Format("Series {0}", _currentSample);
                    // Special samples are shown as letters: 65 is 'A', so special sample 1 shows
                    // "A" and 3 shows "C".
                    case SampleZone.Special:  return string.Format("Special {0}", ((_specialSample > 0)? ((char)(65 + (int)_specialSample - 1)).ToString():"(None)"));
                    default:                  return "(None)";
                }
            }
        }
        public byte RetainerId { get { return _sampleRetainerId;}}
        public ushort ErrorsSet
        {
            get
            {
                lock (GuardProperties)
                {
                    return _errorFlags;
                }
            }
        }
        public IEnumerable<string> Errors
        {
            get
            {
                lock (GuardProperties)
                {
                    // A copy, so a device message arriving later cannot change it during enumeration.
                    return _errorVerbs.ToArray();
                }
            }
        }
        
        // additional guarded status variables that are for diagnostics in Development Mode
        public short DevMotorPosX { get; set; }
        public short DevMotorPosY { get; set; }
        private Datagram.Type _payloadCurrentType = Datagram.Type.Invalid;
        private Status _deviceCurrentStatusDatagram = new Status();
        public ushort DevSampleNum { get; set; }
        public ushort SampleNumFromDevPos { get; set; }

        // construction and public methods

        public SampleFeeder()
        {
            InitRackConfigurations();
            ResetWhenSampleSetLoaded(0);
        }
        public DeviceState Initialize()
        {
            // shut down a session that has been started before
            if (_accessThread != null && _operationParameters != null)
            {
                Move(MovementCommand.Stop);
                EnableWatchDog(false);
                if (_simulationParameters != null && _simulationParameters.Active)
                {
                    _simulationParameters.Active = false;
                    EnableStatusSimulation();
                }
                lock (_operationParameters)
                {
                    _operationParameters.Exit = true;
                }
                lock (GuardProperties)
                {
                    _errorStates.Clear();
                    _errorVerbs.Clear();
                    SetErrorFlags();
                    _errorStateChanged = false;
                }
                // The access thread sleeps 10 ms per loop, so 20 ms gives it at least one pass to
                // see Exit and leave its loop before the reference is dropped.
                Thread.Sleep(20);
                _accessThread = null;
                if (_transmitter != null)
                {
                    // Closing the port runs on its own background thread so that Initialize does
                    // not block on it. The wait of one status cycle (999 ms) gives it time to
                    // finish before a new transmitter may be created.
                    Thread closePortThread = new Thread(new ThreadStart(_transmitter.ClosePort));
                    closePortThread.Name         = "ClosePort";
                    closePortThread.IsBackground = true;
                    closePortThread.Start();
                    Thread.Sleep(_firmwareStatusCycleTime);
                    _transmitter = null;
                }
            }
            DeviceStatus = DeviceState.Unknown;
            ResetWhenSampleSetLoaded(0);
            // The restart position is static, so it survives new instances. It is restored here
            // once, after ResetWhenSampleSetLoaded has cleared the per-instance counters.
            if (_seriesSampleCatchupAfterRestart != 0) _seriesSampleForRestart = _seriesSampleCatchupAfterRestart;
            _seriesSampleCatchupAfterRestart = 0;
            _deviceCurrentStatusDatagram.Invalidate();
            SetSimulationParameters(SimulationMode);
            EnableStatusSimulation();
            // In simulation no transmitter is created; the timer feeds status datagrams straight
            // into PayloadReceivedHandler instead.
            if (_simulationParameters.Active)
            {
                DeviceStatus = DeviceState.Idle;
                DeviceError  = false;
                DeviceMoving = false;
            }
            else
            {
                if (_transmitter == null) _transmitter = new TransmitterFactory().CreateTransmitter(ControlBoardEnum.DumaThermFeeder, new PayloadDelegate(PayloadReceivedHandler));
                // Callbacks are enabled only after the transmitter exists. PayloadReceivedHandler
                // locks _operationParameters, which is replaced a few lines further down.
                if (_transmitter != null) _transmitter.ReadyForCallback = true;
            }
            DeviceOnline = _transmitter != null || _simulationParameters.Active;
            OperationParameters oparams = new OperationParameters();
            oparams.PendingMoves        = new Queue<MovementCommand>();
            oparams.MoveToSpecialSample = 0;
            oparams.MoveToSeriesSample  = 0;
            oparams.SampleRetainerId    = _sampleRetainerId;
            oparams.ValidTargetPosition = null;
            oparams.Operational         = false;
            oparams.Moving              = false;
            oparams.MoveCompleted       = false;
            oparams.Error               = false;
            oparams.Exit                = false;
            _operationParameters = oparams;
            StartAccessThread(_operationParameters);
            // About two status cycles (2 × 999 ms), so at least one status message should have
            // updated Operational and Moving before the state is read below.
            Thread.Sleep(1998);   // give the device time to send its status
            DetermineDeviceState(MovementCommand.None);
            // The watchdog is armed last, so the start-up wait above cannot count as missed status
            // messages.
            EnableWatchDog(true);
            return DeviceStatus;
        }
        public string QueryDevice(DeviceQuery query)
        {
            string answer = "(unknown)";
            switch (query)
            {
                case DeviceQuery.VersionInterface:
                    Version version = Assembly.GetEntryAssembly().GetName().Version;
                    answer = "DumaTherm Sample Feeder Interface v " + version.ToString();
                    break;
            }
            return answer;
        }
        /// <summary>
        /// Only queues the command; the access thread sends it to the device. Returns Unknown
        /// without queuing until Initialize has run.
        /// </summary>
        public DeviceState Move(MovementCommand command)
        {
            lock (GuardProperties)
            {
                if (DeviceStatus == DeviceState.Unknown) return DeviceStatus;
            }
            if (IsCommandValid(command))
            {
                // a new command clears the errors of the previous one
                lock (GuardProperties)
                {
                    if (_errorStates.Count > 0)
                    {
                        _errorStates.Clear();
                        _errorVerbs.Clear();
                        _errorStateChanged = true;
                    }
                }
                try
                {
                    lock (_operationParameters)
                    {
                        _operationParameters.Error = false;
                        // Only NeutralZone sets this again. Any other command cancels a pending
                        // rack detection.
                        _operationParameters.CaptureRetainerId = false;
                        switch (command)
                        {
                            case MovementCommand.Stop:
                                // Stop flushes everything still queued and is then enqueued alone.
                                // The access thread picks it up even while the device is moving.
                                _operationParameters.PendingMoves.Clear();
                                _operationParameters.MoveToSeriesSample  = 0;
                                _operationParameters.MoveToSpecialSample = 0;
                                break;

                            case MovementCommand.NeutralZone:
                                _operationParameters.CaptureRetainerId   = true;
                                _operationParameters.MoveToSeriesSample  = 0;
                                _operationParameters.MoveToSpecialSample = 0;
                                break;

                            case MovementCommand.Unlock:
                            case MovementCommand.LoadSamples:
                            case MovementCommand.TakePhoto:
                                _operationParameters.MoveToSeriesSample  = 0;
                                _operationParameters.MoveToSpecialSample = 0;
                                break;

                            case MovementCommand.FirstSample:
                                _operationParameters.MoveToSpecialSample = 0;
                                break;

                            case MovementCommand.NextSample:
                                // A direct sample number goes to the access thread here. If it is
                                // 0, the device is told to move to the next sample itself.
                                _operationParameters.MoveToSeriesSample  = _seriesSampleDirectAccess.GetValueOrDefault();
                                _operationParameters.MoveToSpecialSample = 0;
                                break;

                            case MovementCommand.SpecialSample:
                                _operationParameters.MoveToSpecialSample = _specialSample.GetValueOrDefault();
                                _operationParameters.MoveToSeriesSample  = 0;
                                break;
                        }
                        // The sample counters are not advanced while processing is halted, so the
                        // queued move does not change the series position.
                        if (!_operationParameters.Error && !_seriesProcessingHalted)
                        {
                            SetNextSampleNumberInSeries(command);
                        }
                        _operationParameters.PendingMoves.Enqueue(command);
                    }
                    // Refresh the public state straight away, without a command, so callers get
                    // the current status back.
                    DetermineDeviceState(MovementCommand.None);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                lock (GuardProperties)
                {
                    DeviceStatus = DeviceState.CommandInvalid;
                }
            }
            return DeviceStatus;
        }
        public DeviceState QueryState()
        {
            lock (GuardProperties)
            {
                return DeviceStatus;
            }
        }
        
        // internal private methods

        private bool RetainerIdValid(byte id)
        {
            // Valid ids are 1 to 7. Id 0 means no rack detected and is never a valid target for
            // configuration.
            return (id > 0 && id <= AmountRackConfigurations);
        }
        // several individual rack configurations must be established
        private void InitRackConfigurations()
        {
            // One slot more than the number of racks, so retainer ids can index the arrays
            // directly, with slot 0 for "none".
            _sampleCapacitySeries  = new byte[AmountRackConfigurations + 1];   // zero based retainer id
            _sampleCapacitySpecial = new byte[AmountRackConfigurations + 1];   // zero based retainer id
            _rackConfigurations    = new RackConfiguration[AmountRackConfigurations + 1];   // zero based retainer id
            _rackConfigurations[0] = new RackConfiguration();  // Empty configuration just as place holder for retainer ID == 0, to make the retainer IDs accessible by their real value 
            // 1: 28 ml glas vials, 8 per row
            DefineRackConfiguration(1, 8, 8, 8, 1);            // 8 series rows, 8 special rows, 8 series cols, 1 special col
            // Millimetres are converted to encoder steps with rounding. For example, 14.5 mm × 8.9
            // = 129.05, plus 0.5 gives 129 steps; 15.0 mm gives 134 steps.
            DefineRackDimensions(1, 14.5, 0.0, -14.5, 0.0, 14.5, 15.0);  // first bore x|y, first special bore x|y, dist bores x|y
            // Must follow DefineRackConfiguration, because capacity is rows × columns: 8 × 8 = 64
            // series bores and 8 × 1 = 8 special bores.
            InitSampleCapacity(1);
            // 2: 38 ml glas vials, 10 per row
            DefineRackConfiguration(2, 10, 10, 10, 1);
            DefineRackDimensions(2, 13.5, 0.0, -13.5, 0.0, 11.5, 11.5);
            // 10 × 10 = 100 series bores and 10 special bores.
            InitSampleCapacity(2);
            // 3: 54.3 ml glas vials, 12 per row
            DefineRackConfiguration(3, 12, 12, 12, 1);
            DefineRackDimensions(3, 12.5, 0.0, -12.5, 0.0, 9.5, 9.5);
            // 12 × 12 = 144 series bores and 12 special bores; this still fits in the byte arrays.
            InitSampleCapacity(3);
        }
        private void DefineRackConfiguration(byte retainerId,
                                         byte rowsSeries,   byte rowsSpecial, 
                                         byte colsSeries,   byte colsSpecial)
        {
            if (!RetainerIdValid(retainerId) || _rackConfigurations == null)  return;
            if (_rackConfigurations[retainerId] == null)  _rackConfigurations[retainerId] = new RackConfiguration();
            _rackConfigurations[retainerId].SampleRowCount_Series   = rowsSeries;
            _rackConfigurations[retainerId].SampleRowCount_Special  = rowsSpecial;
            _rackConfigurations[retainerId].SampleColCount_Series   = colsSeries;
            _rackConfigurations[retainerId].SampleColCount_Special  = colsSpecial;
        }
        private void DefineRackDimensions(byte retainerId, double posXseries,  double posYseries, 
                                          double posXspecial, double posYspecial, 
                                          double distBoresX,  double distBoresY)
        {
            if (!RetainerIdValid(retainerId) || _rackConfigurations == null)  return;
            if (_rackConfigurations[retainerId] == null)  _rackConfigurations[retainerId] = new RackConfiguration();
            // Rounds to the nearest step for both signs: -14.5 mm gives -129.05, stored as -129.
            _rackConfigurations[retainerId].PositionStartX_Series   = (short)Math.Floor(posXseries  * EncoderSteps_mm + 0.5);
            _rackConfigurations[retainerId].PositionStartY_Series   = (short)Math.Floor(posYseries  * EncoderSteps_mm + 0.5);
            _rackConfigurations[retainerId].PositionStartX_Special  = (short)Math.Floor(posXspecial * EncoderSteps_mm + 0.5);
            _rackConfigurations[retainerId].PositionStartY_Special  = (short)Math.Floor(posYspecial * EncoderSteps_mm + 0.5);
            _rackConfigurations[retainerId].DistanceOfBoresX        = (short)Math.Floor(distBoresX  * EncoderSteps_mm + 0.5);
            _rackConfigurations[retainerId].DistanceOfBoresY        = (short)Math.Floor(distBoresY  * EncoderSteps_mm + 0.5);
        }
        private void InitSampleCapacity(byte retainerId)
        {
            if (!RetainerIdValid(retainerId) || _sampleCapacitySeries == null || _sampleCapacitySpecial == null || _rackConfigurations == null || _rackConfigurations[retainerId] == null)  return;
            // The product is cast to byte, so rows × columns must stay at 255 or below.
            _sampleCapacitySeries[retainerId]  = (byte)(_rackConfigurations[retainerId].SampleRowCount_Series  * _rackConfigurations[retainerId].SampleColCount_Series);
            _sampleCapacitySpecial[retainerId] = (byte)(_rackConfigurations[retainerId].SampleRowCount_Special * _rackConfigurations[retainerId].SampleColCount_Special);
        }
        // this is a diagnostic convenience function during the development mode: the current motor position is converted into the board zone (series, special, neutral)
        // and - when in series or special zone - the number of the current sample in the series or special track  
        // the formal calculation should be the same as in the firmware
        private ushort CalcZoneAndPositionFromCoordinates(byte retainerId, short xStep, short yStep)
        {
            // Stays Inactive for an invalid retainer id, and the position is then 0.
            SampleZone zone = SampleZone.Inactive; // rely on the status message from the device on which zone it has actually travelled to
            ushort position = 0;
            if (RetainerIdValid(retainerId) && _rackConfigurations[retainerId] != null)
            {
                double xMilliMeter = xStep / EncoderSteps_mm;
                double yMilliMeter = yStep / EncoderSteps_mm;
                double posXseries  = _rackConfigurations[retainerId].PositionStartX_Series  / EncoderSteps_mm;
                double posXspecial = _rackConfigurations[retainerId].PositionStartX_Special / EncoderSteps_mm;
                double distBoresX  = _rackConfigurations[retainerId].DistanceOfBoresX       / EncoderSteps_mm;
                double distBoresY  = _rackConfigurations[retainerId].DistanceOfBoresY       / EncoderSteps_mm;
                byte sampleRowCountSeries = _rackConfigurations[retainerId].SampleRowCount_Series;
                double columnCount = 0;
                // A margin of 2 mm on each side of the series and special start positions decides
                // the zone. Anything in between is neutral.
                if (xMilliMeter > posXspecial + 2.0 && xMilliMeter < posXseries - 2.0) zone = SampleZone.Neutral;
                else
                if (xMilliMeter <= posXspecial + 2.0)  zone = SampleZone.Special;
                else
                if (xMilliMeter >= posXseries - 2.0)   zone = SampleZone.Series;
                // Adds 0.5 before truncation to round. For example, on rack 1 at x = 129 steps and
                // y = 0, this gives 0 + 1 + 0 + 0.5 = 1.5, so sample 1.
                if (zone == SampleZone.Series)  columnCount = (xMilliMeter - posXseries) / distBoresX + 1.0 +  sampleRowCountSeries * (yMilliMeter / distBoresY) + 0.5;
                else
                if (zone == SampleZone.Special) columnCount = (yMilliMeter / distBoresY) + 1.5;
                position = (ushort)columnCount;
            }
            return position;
        }
        /// <summary>
        /// Called when a different rack is detected, and at start-up with 0. It clears every
        /// per-instance sample number, so old positions cannot be used on a new rack.
        /// </summary>
        private void ResetWhenSampleSetLoaded(byte retainerId)
        {
            // The first rack detected after Initialize keeps the restart position restored there.
            if (_sampleRetainerId != 0) _seriesSampleForRestart = 0;
            _sampleRetainerId = retainerId;
            // Goes through the property setters: 0 is always within capacity, so both stay 0
            // rather than null.
            SeriesSample = 0;
            SpecialSample = 0;
            CurrentZone = SampleZone.Inactive;
            _seriesSampleRegular = 0;
            _seriesSampleDirectAccess = 0;
            _seriesProcessingHalted = false;
            // do not reset '_seriesSampleCatchupAfterRestart', for this must be carried over interface instancing
        }
        /// <summary>
        /// Called only while the lock on _operationParameters is held, before the command is
        /// queued. The counter therefore already points at the target when the move starts.
        /// </summary>
        private void SetNextSampleNumberInSeries(MovementCommand command)
        {
            // wind counter back some samples, to position the slide the same way he was supposed to be before restart.
            //  because restart doesn't mean: soon, but: after once.
            if (command == MovementCommand.FirstSample)
            {
                // FirstSample resumes at a pending restart position if there is one, otherwise at
                // the current counter, and otherwise at 1.
                _seriesSampleRegular = (_seriesSampleForRestart > 0)? _seriesSampleForRestart : (ushort)((_seriesSampleRegular == 0) ? 1 : _seriesSampleRegular);
            }
            else
            // wind on one sample if requested and possible
            if (command == MovementCommand.NextSample)
            {
                // A restart position that differs from the counter is applied first, instead of
                // advancing.
                if (_seriesSampleRegular != _seriesSampleForRestart)
                {
                    _seriesSampleRegular = _seriesSampleForRestart;
                }
                else
                if (   _seriesSampleDirectAccess > 0)
                {
                    _seriesSampleRegular = (ushort)_seriesSampleDirectAccess;
                }
                else
                if (_seriesSampleRegular > 0 && _seriesSampleRegular < SampleCapacitySeries)
                {
                    _seriesSampleRegular++;
                }
            }
            // The restart position tracks the counter after a series move, so it can be carried
            // over to the next session if the move fails.
            if (command == MovementCommand.FirstSample || command == MovementCommand.NextSample) _seriesSampleForRestart = _seriesSampleRegular;
        }
        /// <summary>
        /// Rejects moves the current rack and counters cannot carry out. Every check runs, and any
        /// one of them can invalidate the command.
        /// </summary>
        private bool IsCommandValid(MovementCommand command)
        {
            bool isValid = true;
            // unload rack needed
            if (SampleCapacitySeries == 0)
            {
                if (command == MovementCommand.FirstSample ||
                    command == MovementCommand.NextSample
                   )  isValid = false;
            }
            // unload rack needed
            if (SampleCapacitySpecial == 0)
            {
                if (command == MovementCommand.SpecialSample) isValid = false;
            }
            // a freshly loaded rack shall be indicated by a zero in the US, and commanded to get to the respective position
            if ( _seriesSampleRegular == 0 &&
                 _seriesSampleForRestart == 0 &&
                (!_seriesSampleDirectAccess.HasValue || _seriesSampleDirectAccess.Value == 0))
            {
                // Straight after loading, NextSample is refused until FirstSample has set the
                // counter.
                if (command == MovementCommand.NextSample)  isValid = false;
            }
            if (_seriesSampleRegular > 0)
            {
                // the device should not move back into position 1
                if(command == MovementCommand.FirstSample) isValid = false;
                // a direct access must be valid 
                if(command == MovementCommand.NextSample)
                {
                    // Null here means an out-of-range direct entry was rejected by the setter.
                    if(!_seriesSampleDirectAccess.HasValue) isValid = false;
                    else
                    if(_seriesSampleRegular >= SampleCapacitySeries && _seriesSampleDirectAccess.Value == 0 && _seriesSampleForRestart == _seriesSampleRegular) isValid = false;
                }
            }
            // a special sample must have been selected
            if (!_specialSample.HasValue || _specialSample.Value == 0)
            {
                if(command == MovementCommand.SpecialSample) isValid = false;
            }
            return isValid;
        }
        /// <summary>
        /// Copies the access-thread state into the public properties. If the device reports a
        /// different retainer, all positions are reset, the queue is flushed and the new rack
        /// geometry is sent.
        /// </summary>
        private void DetermineDeviceState(MovementCommand command)
        {
            try
            {
                bool captureRetainerId = false;
                lock (_operationParameters)
                {
                    DeviceReady    = _operationParameters.Operational;
                    DeviceMoving   = _operationParameters.Moving;
                    DeviceError    = _operationParameters.Error;
                    captureRetainerId = _operationParameters.CaptureRetainerId;
                    TargetPositionReached = _operationParameters.MoveCompleted;
                    // A null target position, meaning still moving, shows as sample 0.
                    _currentSample = _operationParameters.ValidTargetPosition.GetValueOrDefault();
                    if (_operationParameters.SampleRetainerId != _sampleRetainerId)
                    {
                        ResetWhenSampleSetLoaded(_operationParameters.SampleRetainerId);
                        _operationParameters.PendingMoves.Clear();
                        SendConfigurationData(_operationParameters.SampleRetainerId);
                    }
                }
                lock (GuardProperties)
                {
                    if (DeviceError)
                    {
                        if (command == MovementCommand.FirstSample ||
                            command == MovementCommand.NextSample)
                        {
                            // Saves the position of a failed series move into the static field.
                            // The next Initialize restores it, even on a new instance.
                            _seriesSampleCatchupAfterRestart = _seriesSampleForRestart;
                        }
                        CurrentZone = SampleZone.Inactive;
                    }
                    else
                    {
                        switch (command)
                        {
                            case MovementCommand.Stop:
                                CurrentZone = SampleZone.Inactive;
                                break;

                            case MovementCommand.NeutralZone:
                            case MovementCommand.LoadSamples:
                            case MovementCommand.TakePhoto:
                                CurrentZone = SampleZone.Neutral;
                                _currentSample = 0;
                                break;

                            case MovementCommand.FirstSample:
                                CurrentZone = SampleZone.Series;
                                _currentSample = _seriesSampleRegular;
                                break;

                            case MovementCommand.NextSample:
                                CurrentZone = SampleZone.Series;
                                _currentSample = _seriesSampleRegular;
                                break;

                            case MovementCommand.SpecialSample:
                                CurrentZone = SampleZone.Special;
                                _currentSample = _specialSample.GetValueOrDefault();
                                break;
                        }
                    }
                    if (_errorStateChanged)
                    {
                        SetErrorFlags();
                        _errorStateChanged = false;
                    }
                    // A move counts as finished only when the target is reached and no rack
                    // detection is still pending. An error always ends it.
                    if (MovingToTarget && TargetPositionReached && !captureRetainerId || DeviceError)
                    {
                        MovingToTarget = false;
                    }
                    // Order matters: offline overrides error, and error overrides moving.
                    if (!DeviceOnline) DeviceStatus = DeviceState.Unknown; else
                    if (DeviceError)   DeviceStatus = DeviceState.Error;   else
                    if (DeviceMoving)  DeviceStatus = DeviceState.Moving;  else
                                       DeviceStatus = DeviceState.Idle;
                }
            }
            catch (Exception)
            {
                // This assignment happens outside the GuardProperties lock.
                DeviceStatus = DeviceState.Error;
            }
        }
        // This is needed since _errorFlags is used in the public property getter
        private void SetErrorFlags()
        {
            // Rebuilt from scratch on each change. Both "no rack" and "unknown rack" set the same
            // bit, 0x1000.
            _errorFlags = 0;  // clear error status initially
            foreach (ErrorInfo error in _errorStates)
            {
                switch ((DUMA_FEHLER_ENUM)error.Code)
                {
                    case DUMA_FEHLER_ENUM.ERROR_MOVE_TOP:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.MoveX);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_MOVE_BOT:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.MoveY);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_MOTOR_TOP:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.MotorX);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_MOTOR_BOT:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.MotorY);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_NO_RACK:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.NoRackPresent);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_COVER_PLATE:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.LidOpen);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_COM_PARAMETER:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.Communication);
                        break;
                    case DUMA_FEHLER_ENUM.ERROR_UNKNOWN_RACK:
                        _errorFlags = (ushort)(_errorFlags | (int)ErrorFlags.NoRackPresent);
                        break;
                }
            }
        }
        private void EnableWatchDog(bool active)
        {
            if (active && _deviceLiveBeat == null)
            {
                // Created once and reused; later calls only switch it on or off. Calling this with
                // false before any true call would throw, because _deviceLiveBeat is still null.
                _deviceLiveBeat = new WatchDog(2.0);   // two seconds intervals
                _deviceLiveBeat.Barked += StatusTimeout;
                // Barked fires after two faults are allowed, and then marks the device offline
                // until the next payload arrives.
                _deviceLiveBeat.FaultsAllowed = 2;
            }
            _deviceLiveBeat.Enable(active);
        }
        private void StatusTimeout(ushort nFaults)
        {
            lock (GuardProperties)
            {
                DeviceOnline = false;
            }
        }
        /// <summary>
        /// Only one access thread may exist. Initialize clears the reference before calling this
        /// again.
        /// </summary>
        private void StartAccessThread(OperationParameters oparams)
        {
            if(_accessThread != null) return;
            _accessThread = new Thread(Operate);
            _accessThread.Name         = "SampleFeederAccess";
            _accessThread.IsBackground = true;
            _accessThread.Start(oparams);
        }
        // the thread access the device cyclicly and assures correct positioning and error treatment
        // in a linear movement only once move command can be carried out until the desired position is reached.
        // while the movement is in progress, new commands are enqueued by the user interface.
        // since the 'Stop' command is intended to take effect immediately, the command queue is flushed. the
        // access thread must notice the move command in progress and issue the 'Stop' command to the device.
        // as it moving has stopped, the device will execute the first command in the queue.
        private void Operate(object parameters)
        {
            // Works on the object it was given. A new Initialize gives the next thread a fresh
            // object, so the Exit flag set on the old one ends only the old thread.
            OperationParameters oparams = parameters as OperationParameters;
            if (oparams == null) return;
            while (!oparams.Exit)
            {
                Thread.Sleep(10);
                MovementCommand command = MovementCommand.None;
                ushort moveToSpecialSample = 0,
                       moveToSeriesSample  = 0;
                bool captureRetainerId = false;
                lock (oparams)
                {
                    try
                    {
                        // Stop jumps the line even while moving. Other commands wait until the
                        // device reports that it is not moving and the last move has ended.
                        if (oparams.PendingMoves.Contains(MovementCommand.Stop) ||
                            (!oparams.Moving && !MovingToTarget && oparams.PendingMoves.Count > 0))
                        {
                            // Dequeue takes the oldest command, so after Stop flushes the queue,
                            // Stop itself is the only entry left.
                            command               = oparams.PendingMoves.Dequeue();
                            moveToSpecialSample   = oparams.MoveToSpecialSample;
                            moveToSeriesSample    = oparams.MoveToSeriesSample;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If reading the queue fails, the device is stopped rather than left in an
                        // unknown state.
                        command = MovementCommand.Stop;
                        Debug.WriteLine(ex.ToString());
                    }
                    captureRetainerId = oparams.CaptureRetainerId;
                }
                DetermineDeviceState(command);
                // don't override the stop command. if moving and operational, the desired position has been reached
                // which is signalled upon each command in the main thread. only the absence of this signal in the
                // polling main thread causes this thread to wait until the target position has arrived
                if (command != MovementCommand.Stop && MovingToTarget) {}
                else
                {
                    lock (GuardProperties)
                    {
                        switch (command)
                        {
                            case MovementCommand.Stop:
                                // In simulation the next generated status must report motion ended
                                // and restart the move countdown.
                                if (_simulationParameters.Active)
                                {
                                    _simulationParameters.MoveStopped = true;
                                }
                                MovingToTarget = false;
                                SendCommand(DUMA_ENUM.STOP);
                                break;

                            case MovementCommand.Unlock:
                                MovingToTarget = false;
                                SendCommand(DUMA_ENUM.RELEASE_ALL);
                                break;

                            case MovementCommand.NeutralZone:
                                MovingToTarget = true;
                                TargetPositionReached = false;
                                SendCommand(DUMA_ENUM.MOVE_NEUTRAL);
                                break;

                            case MovementCommand.LoadSamples:
                                MovingToTarget = true;
                                TargetPositionReached = false;
                                SendCommand(DUMA_ENUM.MOVE_SAMPLE_LOADING);
                                break;

                            case MovementCommand.TakePhoto:
                                MovingToTarget = true;
                                TargetPositionReached = false;
                                SendCommand(DUMA_ENUM.MOVE_PHOTO);
                                break;

                            case MovementCommand.FirstSample:
                                MovingToTarget = true;
                                TargetPositionReached = false;
                                SendCommand(DUMA_ENUM.MOVE_SERIES_FIRST);
                                break;

                            case MovementCommand.NextSample:
                                MovingToTarget = true;
                                TargetPositionReached = false;
                                // If a sample number has been provided for direct access, this will be in 'moveToSeriesSample'.
                                // Otherwise, the device moves on to the next sample
                                if (moveToSeriesSample == 0)
                                    SendCommand(DUMA_ENUM.MOVE_SERIES_NEXT);
                                else
                                    SendMoveToSampleNumber(moveToSeriesSample);
                                break;

                            case MovementCommand.SpecialSample:
                                MovingToTarget = true;
                                TargetPositionReached = false;
                                SendCommand(DUMA_ENUM.MOVE_SPECIAL, (byte)moveToSpecialSample);
                                break;
                        }
                    }
                    lock (_operationParameters)
                    {
                        // A new move invalidates the last reached position, until a 'G' answer
                        // sets MoveCompleted again.
                        if(MovingToTarget)
                        {
                            _operationParameters.MoveCompleted = false;
                            _operationParameters.ValidTargetPosition = null;
                        }
                    }
                }
            }
        }
        // The configuration parameters must be sent each time a new retainer has been loaded
        private void SendConfigurationData(byte retainerId)
        {
            // Fixed 19-byte buffer filled from offset 0 by the rack configuration.
            byte[] payload = new byte[19];    // max value payload length excluding header
            if (_rackConfigurations[retainerId] != null)
            {
                _rackConfigurations[retainerId].WriteToPayload(ref payload, 0);
                SendCommand(DUMA_ENUM.KONFIGURATIONSPARAMETER, payload);
            }
        }
        // Only access one sample, but don't update global variables
        private void SendMoveToSampleNumber(ushort num)
        {
            // Of course the request must be checked before issuing it.....
            if (num > SampleCapacitySeries)
                num = 1;
            SendCommand(DUMA_ENUM.MOVE_SERIES_DIRECT, (byte)num);
        }
        private string FirmwareVersionFromPayload(byte[] payload)
        {
            string sVersion = "unknown";
            return sVersion;
        }
        private bool IsPayloadValid(byte[] payload)
        {
            // Needs more than 2 bytes (command byte plus at least two more) and at most 60.
            return payload != null && payload.Length > _payloadMinLength && payload.Length <= _payloadMaxLength;
        }
        // Check the payload type indicator. Independent from the used dma-board, (it is 0x2_)
        private bool IsPayloadForSampleFeeder(byte[] payload)
        {
            // Only type bytes 0x20 to 0x2F belong to the sample feeder.
            return IsPayloadValid(payload) && payload[0] >= 0x20 && payload[0] < 0x30; 
        }
        private Datagram.Type PayloadType(byte[] payload)
        {
            Datagram.Type payloadType = Datagram.Type.Invalid;
            if (IsPayloadForSampleFeeder(payload))
            {
                // The low nibble is the type. For example, 0x23 gives 3 and 0x22 gives 2.
                payloadType = (Datagram.Type)(payload[0] & 0x0F);
            }
            return payloadType;
        }

        // Received messages are evaluated by their payload type: status message, query answer or error report.
        private void PayloadReceivedHandler(byte[] payload)
        {
            // data has been received from the slide feeder, it is working
            lock (GuardProperties)
            {
                // Any received data counts as a sign of life, even an invalid one. Only the
                // watchdog feed below tells valid from invalid.
                DeviceOnline = true;
            }
            // chain down in correct order!
            _payloadCurrentType = PayloadType(payload);
            if (_payloadCurrentType == Datagram.Type.Invalid)
            {
                if (_deviceLiveBeat != null) _deviceLiveBeat.Feed(false);
            }
            else
            {
                if (_payloadCurrentType == Datagram.Type.Status)
                {
                    // Status fields start at offset 2, after the type byte and the length byte.
                    _deviceCurrentStatusDatagram.ReadFromPayload(payload, 2);
                    bool moveStatus = false;
                    lock (_operationParameters)
                    {
                        // The retainer id from the device is accepted only during a detection move
                        // that has completed. Otherwise the known id overrides the reported one,
                        // so a changing reading cannot reset the rack.
                        if (_operationParameters.CaptureRetainerId && _operationParameters.MoveCompleted)
                        {
                            _operationParameters.SampleRetainerId = _deviceCurrentStatusDatagram.RetainerPresent;
                            _operationParameters.CaptureRetainerId = false;
                        }
                        else
                            _deviceCurrentStatusDatagram.RetainerPresent = _operationParameters.SampleRetainerId;
                        _operationParameters.Operational = IsDeviceOperational(_deviceCurrentStatusDatagram);
                        _operationParameters.Moving = IsDeviceMoving(_deviceCurrentStatusDatagram);
                        moveStatus = !_operationParameters.Operational;
                    }
                    lock (GuardProperties)
                    {
                        if (moveStatus)
                        {
                            // Error codes 6 (lid open) and 5 (no retainer) are kept in step with
                            // the status bits; once operational, both are dropped below.
                            if(_deviceCurrentStatusDatagram.LidClosed == 0) ErrorInfo.AddTo(_errorStates, (int)DUMA_FEHLER_ENUM.ERROR_COVER_PLATE, 0); 
                                                                       else ErrorInfo.RemoveFrom(_errorStates, (int)DUMA_FEHLER_ENUM.ERROR_COVER_PLATE, 0); 
                            if(_deviceCurrentStatusDatagram.RetainerPresent == 0) ErrorInfo.AddTo(_errorStates, (int)DUMA_FEHLER_ENUM.ERROR_NO_RACK, 0);
                                                                             else ErrorInfo.RemoveFrom(_errorStates, (int)DUMA_FEHLER_ENUM.ERROR_NO_RACK, 0);
                            ErrorInfo.MakeVerbsFrom(_errorVerbs, _errorStates);
                            _errorStateChanged = true;
                        }
                        else 
                        if (_errorStates.Count > 0)
                        {
                            // The board's own errors stay until the next command clears them.
                            ErrorInfo.RemoveFrom(_errorStates, (int)DUMA_FEHLER_ENUM.ERROR_COVER_PLATE, 0);
                            ErrorInfo.RemoveFrom(_errorStates, (int)DUMA_FEHLER_ENUM.ERROR_NO_RACK, 0);
                            ErrorInfo.MakeVerbsFrom(_errorVerbs, _errorStates);
                            _errorStateChanged = true;
                        }
                        DevMotorPosX    = _deviceCurrentStatusDatagram.PosMotorX;
                        DevMotorPosY    = _deviceCurrentStatusDatagram.PosMotorY;
                        SampleNumFromDevPos = CalcZoneAndPositionFromCoordinates(_sampleRetainerId, DevMotorPosX, DevMotorPosY);
                    }
                    lock (_operationParameters)
                    {
                        // Every status overwrites the target position with the last sample number
                        // reported by a 'G' answer.
                        _operationParameters.ValidTargetPosition = DevSampleNum;
                    }
                }
                if (_payloadCurrentType == Datagram.Type.Query)
                {
                    // Only a 'G' answer marks the move as completed with the reported sample
                    // number.
                    if(payload[1] == 'G')   // ASCII value of "get sample number"
                    {
                        lock (_operationParameters)
                        {
                            _operationParameters.MoveCompleted = true;
                            _operationParameters.ValidTargetPosition = payload[2];
                        }
                    }
                    lock (GuardProperties)
                    {
                        DevSampleNum = payload[2];
                    }
                }
                if (_payloadCurrentType == Datagram.Type.Error)
                {
                    lock (_operationParameters)
                    {
                        _operationParameters.Error = true;
                    }
                    lock (GuardProperties)
                    {
                        // Error entries start at offset 2 (count byte), followed by code and
                        // argument pairs.
                        ErrorInfo.ReadFromPayload(_errorStates, payload, 2);
                        ErrorInfo.MakeVerbsFrom(_errorVerbs, _errorStates);
                        _errorStateChanged = true;
                    }
                }
                if (_deviceLiveBeat != null) _deviceLiveBeat.Feed(true);
            }
        }
        private void SendCommand(DUMA_ENUM command)
        {
            SendCommand(command, new byte[0]);
        }
        private void SendCommand(DUMA_ENUM command, params byte[] args)
        {
            if (_transmitter == null) return;
            byte[] cmdPayload = new byte[2];
            // 0x21 marks an outgoing command. The second byte is the board command, followed by
            // any argument bytes.
            cmdPayload[0] = (byte)CMDTYPES_ENUM.DUMAFEEDER_COMMAND;  // constant payload command indicator
            cmdPayload[1] = (byte)command;       // dumafeeder-board-microcontroller command identifier
            // potential argument is concatenad. arguments may be several bytes long, depending on the command implicitely
            try
            {
                _transmitter.SendPayload(Basics.CombinedByteArray(cmdPayload, args));
            }
            catch (Exception)
            {
                // This assignment happens outside the GuardProperties lock; the access thread's
                // error flag below keeps it set on the next pass.
                DeviceError = true;
                lock (_operationParameters)
                {
                    _operationParameters.Error = true;
                }
            }
        }
        private bool IsDeviceOperational(Status status)
        {
            // Operational needs both a closed lid (1) and a detected retainer (above 0).
            return (status.LidClosed == 1 && status.RetainerPresent > 0);
        }
        private bool IsDeviceMoving(Status status)
        {
            return (status.MotorXmoving != 0 || status.MotorYmoving != 0);
        }

        // public methods and properties that pertain to simulation

        public SimulMode SimulationMode
        {
            get
            {
                lock (GuardProperties)
                {
                   return _simulationMode;
                }
            }
            // Changing the mode starts or stops the status generator immediately.
            set
            {
                lock (GuardProperties)
                {
                    _simulationMode = value;
                    SetSimulationParameters(_simulationMode);
                    EnableStatusSimulation();
                }
            }
        }
        
        // internal methods that pertain to simulation
        
        private SimulMode _simulationMode = SimulMode.RealDevice;
        private void SetSimulationParameters(SimulMode mode)
        {
           // Reset the most important parameters to zero, so the access thread won't get misleading commands
           // --> the move status countdown stems from the last move before pending the simulation mode
           if (_simulationParameters == null) _simulationParameters = new SimulationParameters();
           // Modes are bit flags. Plain must be set for any simulation at all; the other flags
           // only shape it.
           _simulationParameters.Active               = (mode & SimulMode.Plain) == SimulMode.Plain;
           _simulationParameters.ThrowInvalidStatus   = (mode & SimulMode.StatusInvalid) == SimulMode.StatusInvalid ||
                                                        (mode & SimulMode.CeaseSendingStatus) == SimulMode.CeaseSendingStatus;
           // An operation error is simulated if any of the invalid-status, not-moving,
           // never-reach-target or lid-open flags is set, or the no-retainer flag.
           _simulationParameters.ThrowOperationError  = !((mode & SimulMode.StatusInvalid) != SimulMode.StatusInvalid &&
                                                          (mode & SimulMode.NotMoving) != SimulMode.NotMoving &&
                                                          (mode & SimulMode.NeverReachTarget) != SimulMode.NeverReachTarget &&
                                                          (mode & SimulMode.ThrowLidOpen) != SimulMode.ThrowLidOpen) ||
                                                         (mode & SimulMode.ThrowNoRetainer) == SimulMode.ThrowNoRetainer;
           // The simulated device always reports retainer 1.
           _simulationParameters.RetainerId           = 1;    // this indicates the slide contains its rack
           _simulationParameters.StatusReceiveInterval = _firmwareStatusCycleTime;
        }
        private void EnableStatusSimulation()
        {
           if (_statusGenerator == null)
           {
              // The interval is fixed when the timer is first created. Later changes to
              // StatusReceiveInterval do not affect it.
              _statusGenerator = new System.Timers.Timer(_simulationParameters.StatusReceiveInterval);
              _statusGenerator.Elapsed += SimulatedReceive_Status;
           }
           _statusGenerator.Enabled = _simulationParameters.Active;
           if (_simulationParameters.Active) _statusGenerator.Start(); else _statusGenerator.Stop();
        }
        private void SimulatedReceive_Status(object sender, ElapsedEventArgs e)
        {
           // simulate messages as if they had already been received by the primary low-level communication interface
           byte[] datagram = new byte[25];  // watch out! see device communication protocol "ReportStatus"
           // 0x20 has type nibble 0, the status message. Status fields are read from offset 2.
           datagram[0] = (byte)CMDTYPES_ENUM.DUMAFEEDER_STATUS;  // sample feeder status message
           datagram[1] = 26;  // feeder dma-controller's the payload fixed byte length - independently from the firmware version used
           datagram[14] = 1;  // 1: closed lid, 0: open lid (error report)
           byte retainerId;
           lock (GuardProperties)
           {
              retainerId = _simulationParameters.RetainerId;
              // The retainer id is spread over three bytes, one bit each, least significant first.
              // Id 1 gives 1, 0, 0.
              datagram[15] = (byte)(retainerId & 1); // retainer id, bit by bit
              retainerId >>= 1;
              datagram[16] = (byte)(retainerId & 1);  
              retainerId >>= 1;
              datagram[17] = (byte)(retainerId & 1);
              // Wrong datagram
              if (_simulationParameters.ThrowInvalidStatus)
              {
                 if ((SimulationMode & SimulMode.StatusInvalid) == SimulMode.StatusInvalid) datagram[0] = 0x00;  // 0x20 valid, 0x00 invalid
                 if ((SimulationMode & SimulMode.CeaseSendingStatus) == SimulMode.CeaseSendingStatus)
                 {
                    // While CeaseSendingStatus is set, each tick counts down from 7. At 0 nothing
                    // more is delivered, so the watchdog times out.
                    if (_ceaseStatusCountdown > 0)  _ceaseStatusCountdown--;
                 }
                 else _ceaseStatusCountdown = CeaseStatusCountPreset;  //this is not a corrupted datagram, so reset the cease simulation counter
              }
              else _ceaseStatusCountdown = CeaseStatusCountPreset;
              // operational status errors
              if (_simulationParameters.ThrowOperationError)
              {
                 if  ((SimulationMode & SimulMode.ThrowLidOpen) == SimulMode.ThrowLidOpen)
                 {
                    datagram[14] = 0;  // 1: closed lid, 0: open lid (error report)
                 }
                 if ((SimulationMode & SimulMode.ThrowNoRetainer) == SimulMode.ThrowNoRetainer)
                 {
                    datagram[15] = 0;  // no retainer present
                    datagram[16] = 0;  
                    datagram[17] = 0;  
                 }
              }
              if (_simulationParameters.MoveStopped)
              {
                  _moveStatusCountdown = MoveStatusCountPreset;
                  _simulationParameters.MoveStopped = false;
                  datagram[18] = 0;   // 1: moving, 0: don't care
              }
              else
              if (MovingToTarget)
              {
                  if ((SimulationMode & SimulMode.NotMoving) != SimulMode.NotMoving &&
                      (SimulationMode & SimulMode.MovingFault) != SimulMode.MovingFault)
                      datagram[18] = 1;  // 1: moving, 0: don't care
                  // A move is simulated as about three status ticks of motion before the end is
                  // reported.
                  if(--_moveStatusCountdown == 0)
                  {
                      _moveStatusCountdown = MoveStatusCountPreset;
                      if ((SimulationMode & SimulMode.MovingFault) == SimulMode.MovingFault)
                      {
                          datagram[18] = 0;
                          // Error report first, then this status. The error flag is set before the
                          // status is processed.
                          SimulatedReceive_MoveError(sender, e);
                      }
                      else
                      if ((SimulationMode & SimulMode.NeverReachTarget) == SimulMode.NeverReachTarget)
                      {
                          //target never reached: simulate timeout of the move 
                      }
                      else 
                      if ((SimulationMode & SimulMode.NotMoving) != SimulMode.NotMoving)
                      {
                          datagram[18] = 0;
                          SimulatedReceive_TargetReached(sender, e);
                      }
                  }
              }
              else
              {
                 datagram[18] = 0;
              }
           }
           // A suppressed status is simply not delivered; this is the simulated loss of contact.
           if(_ceaseStatusCountdown > 0) PayloadReceivedHandler(datagram);
        }
        private void SimulatedReceive_TargetReached(object sender, ElapsedEventArgs e)
        {
           // simulate messages as if they had already been received by the primary low-level communication interface
           byte[] datagram = new byte[10];
           datagram[0] = (byte)CMDTYPES_ENUM.DUMAFEEDER_QUERY;  // sample feeder query answer
           datagram[1] = (byte)'G';   // get sample number
           byte sampleNumber = 0;
           lock (_operationParameters)
           {
              // Reports the special target first, then the direct series target, and otherwise the
              // regular counter, mirroring what the device would have reached.
              if (_operationParameters.MoveToSpecialSample != 0)     sampleNumber = (byte)_operationParameters.MoveToSpecialSample;
                                                                else
              if (_operationParameters.MoveToSeriesSample  != 0)     sampleNumber = (byte)_operationParameters.MoveToSeriesSample;
                                                                else sampleNumber = (byte)_seriesSampleRegular;
           }
           datagram[2] = sampleNumber;
           PayloadReceivedHandler(datagram);
        }
        private void SimulatedReceive_MoveError(object sender, ElapsedEventArgs e)
        {
           // simulate messages as if they had already been received by the primary low-level communication interface
           byte[] datagram = new byte[2 * 7];
           datagram[0] = (byte)CMDTYPES_ENUM.DUMAFEEDER_ERROR;  // sample feeder error report
           datagram[1] = (byte)'K';   // error report
           byte numErrs = 0;
           // Error pairs start at index 3 after the count at index 2. Two move errors fill bytes 3
           // to 6 and give a count of 2.
           int payloadIdx = 3;
           if ((SimulationMode & SimulMode.MovingFault) == SimulMode.MovingFault)
           {
              datagram[payloadIdx++] = (byte)DUMA_FEHLER_ENUM.ERROR_MOVE_TOP;
              datagram[payloadIdx++] = 0;
              numErrs++;
              datagram[payloadIdx++] = (byte)DUMA_FEHLER_ENUM.ERROR_MOVE_BOT;
              datagram[payloadIdx++] = 0;
              numErrs++;
           }
           if ((SimulationMode & SimulMode.ThrowLidOpen) == SimulMode.ThrowLidOpen)
           {
              datagram[payloadIdx++] = (byte)DUMA_FEHLER_ENUM.ERROR_COVER_PLATE;
              datagram[payloadIdx++] = 0;
              numErrs++;
           }
           if ((SimulationMode & SimulMode.ThrowNoRetainer) == SimulMode.ThrowNoRetainer)
           {
              datagram[payloadIdx++] = (byte)DUMA_FEHLER_ENUM.ERROR_NO_RACK;
              datagram[payloadIdx++] = 0;
              numErrs++;
           }
           datagram[2] = numErrs;
           PayloadReceivedHandler(datagram);
        }
        private void SimulatedReceive_LidError(object sender, ElapsedEventArgs e)
        {
           // simulate messages as if they had already been received by the primary low-level communication interface
           byte[] datagram = new byte[2 * 7];
           datagram[0] = (byte)CMDTYPES_ENUM.DUMAFEEDER_ERROR;  // sample feeder error report
           datagram[1] = (byte)'K';   // error report
           datagram[2] = 5;
           datagram[3] = (byte)DUMA_FEHLER_ENUM.ERROR_COVER_PLATE;
           datagram[4] = 0;    // 0: always
           PayloadReceivedHandler(datagram);
        }
        private void SimulatedReceive_RetainerError(object sender, ElapsedEventArgs e)
        {
           // simulate messages as if they had already been received by the primary low-level communication interface
           byte[] datagram = new byte[2 * 7];
           datagram[0] = (byte)CMDTYPES_ENUM.DUMAFEEDER_ERROR;  // sample feeder error report
           datagram[1] = (byte)'K';   // error report
           datagram[2] = 5;
           datagram[3] = (byte)DUMA_FEHLER_ENUM.ERROR_NO_RACK;
           datagram[4] = 0;    // 0: always
           PayloadReceivedHandler(datagram);
        }
    }
}
