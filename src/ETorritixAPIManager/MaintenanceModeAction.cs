namespace Torritix.Services.PHome.ETorritixAPIManager
{
    /// <summary>
    /// What the event-storm logic decided for the alerts just received.
    /// </summary>
    public enum MaintenanceModeAction
    {
        /// <summary>No storm: send the alerts and record them in the history.</summary>
        UPDATE_HISTORY,
        /// <summary>A storm begins: send one alert per device and enter storm mode.</summary>
        RECEIVE_START,
        /// <summary>The storm goes on: send nothing.</summary>
        RECEIVE_REINFORCE,
        /// <summary>The storm is over: send the alerts and leave storm mode.</summary>
        RECEIVE_END
    }
}
