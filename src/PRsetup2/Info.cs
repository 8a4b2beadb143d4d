namespace PRsetup2
{
    /// <summary>
    /// The steps and outcomes the updaters report through IStepReporter.
    /// </summary>
    public enum Info
    {
        FileLoading,
        FileLoaded,
        OpenFileError,
        NoInstrumentComm,
        TryConnectCpu,
        TryConnectCpuBootloader,
        TryConnectBridgeBootloader,
        TryConnectVgaBootloader,
        WaitRestartInstrument,
        WaitRestartOrUpdate,
        RestartCpu,
        UpdatingCpu,
        MemoryErasing,
        MemoryWriting,
        WriteConfiguration,
        UpdateCompleted
    }

    /// <summary>
    /// The part of the instrument an update works on.
    /// </summary>
    public enum UpdateSections
    {
        CpuFirmwareUpdate,
        BridgeFirmwareUpdate,
        VgaFirmwareUpdate,
        FormatMemory
    }
}
