/*
 * Exposes a sample feeder to native callers as a flat set of stdcall functions, each forwarding to
 * one shared managed instance. The entry points keep no state of their own, so anything set
 * through one export, such as simulation mode or sample numbers, is what later calls of any export
 * will see. Setters return void or the queried state, and getters read the matching property
 * directly.
 */
using DumaThermAccess;
using RGiesecke.DllExport;
using System.Runtime.InteropServices;

internal static class UnmanagedExport_SampleFeeder
{

    /// <summary>
    /// Created once, when the class is first used, and reused by every export for the life of the
    /// process.
    /// </summary>
    static ISampleFeeder TheWorkingClass = new SampleFeeder();

    [DllExport("DTSF_Initialize", CallingConvention.StdCall)]
    static DeviceState CG_DTSF_Initialize()
    {
        return TheWorkingClass.Initialize();
    }

    [DllExport("DTSF_SetSimulationMode", CallingConvention.StdCall)]
    static DeviceState CG_DTSF_SetSimulationMode(SimulMode mode)
    {
        (TheWorkingClass as ISampleFeederSimulation).SimulationMode = mode;
        // Returns the state read after the mode change, so the caller sees its effect in the same
        // call.
        return TheWorkingClass.QueryState();
    }

    [DllExport("DTSF_GetSimulationMode", CallingConvention.StdCall)]
    static SimulMode CG_DTSF_GetSimulationMode()
    {
        return (TheWorkingClass as ISampleFeederSimulation).SimulationMode;
    }

    [DllExport("DTSF_Move", CallingConvention.StdCall)]
    static DeviceState CG_DTSF_Move(MovementCommand command)
    {
        return TheWorkingClass.Move(command);
    }

    [DllExport("DTSF_QueryState", CallingConvention.StdCall)]
    static DeviceState CG_DTSF_QueryState()
    {
        return TheWorkingClass.QueryState();
    }

    [DllExport("DTSF_QueryErrors", CallingConvention.StdCall)]
    static ushort CG_DTSF_QueryErrors()
    {
        return TheWorkingClass.ErrorsSet;
    }

    [DllExport("DTSF_GetSampleCapacitySeries", CallingConvention.StdCall)]
    static ushort CG_DTSF_GetSampleCapacitySeries()
    {
        return TheWorkingClass.SampleCapacitySeries;
    }

    [DllExport("DTSF_GetSampleCapacitySpecial", CallingConvention.StdCall)]
    static ushort CG_DTSF_GetSampleCapacitySpecial()
    {
        return TheWorkingClass.SampleCapacitySpecial;
    }

    [DllExport("DTSF_GetSampleCapacityRowCount", CallingConvention.StdCall)]
    static ushort CG_DTSF_GetSampleCapacityRowCount()
    {
        return TheWorkingClass.SampleCapacityRowCount;
    }

    [DllExport("DTSF_SetSpecialSampleNumber", CallingConvention.StdCall)]
    static void CG_DTSF_SetSpecialSampleNumber(ushort num)
    {
        // Nothing is returned here; callers can read the value back through
        // DTSF_GetSpecialSampleNumber.
        TheWorkingClass.SpecialSample = num;
    }

    [DllExport("DTSF_GetSpecialSampleNumber", CallingConvention.StdCall)]
    static ushort CG_DTSF_GetSpecialSampleNumber()
    {
        return TheWorkingClass.SpecialSample;
    }

    [DllExport("DTSF_SetNextSampleNumber", CallingConvention.StdCall)]
    static void CG_DTSF_SetNextSampleNumber(ushort num)
    {
        // Paired with DTSF_GetNextSampleNumber, which reads the same SeriesSample property.
        TheWorkingClass.SeriesSample = num;
    }

    [DllExport("DTSF_GetNextSampleNumber", CallingConvention.StdCall)]
    static ushort CG_DTSF_GetNextSampleNumber()
    {
        return TheWorkingClass.SeriesSample;
    }

    [DllExport("DTSF_GetCurrentSampleZone", CallingConvention.StdCall)]
    static SampleZone CG_DTSF_GetCurrentSampleZone()
    {
        return TheWorkingClass.CurrentZone;
    }

    [DllExport("DTSF_GetCurrentSampleNumber", CallingConvention.StdCall)]
    static ushort CG_DTSF_GetCurrentSampleNumber()
    {
        return TheWorkingClass.CurrentSample;
    }

}
