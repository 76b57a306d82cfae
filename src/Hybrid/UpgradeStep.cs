namespace Hybrid
{
    /// <summary>
    /// The steps of the 485 upgrade. Upgrade_Process indexes upgradeDelegates with the value, so
    /// the order follows the delegates set up in UpgradeInit.
    /// </summary>
    enum Step : byte
    {
        FU_START,
        FU_ERASE,
        FU_PROGRAM,
        FU_VERIFY,
        FU_RESTART_END
    }

    /// <summary>
    /// The outcome of one call of a 485 upgrade step.
    /// </summary>
    enum Result
    {
        NO_ERROR,
        UPGRADE_SEND_TIME_OUT,
        ERROR_CODE
    }
}
