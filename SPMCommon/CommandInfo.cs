namespace Sony.Utilities.VPM.SPMCommon
{
    /// <summary>
    /// One setting of a scheme for one power status, as the device commander applies it.
    /// </summary>
    public class CommandInfo
    {
        /// <summary>
        /// PBT event bits on which the command runs; 64 marks one that /ClearFlag undoes.
        /// </summary>
        public uint Event { get; set; }

        /// <summary>
        /// Power status bits (1 AC, 2 battery) in which the command runs.
        /// </summary>
        public uint State { get; set; }

        /// <summary>
        /// 0 applies Value; 2 powers the drive off, 3 on; 4 to 7 are the notices of MainForm.
        /// </summary>
        public int Flag { get; set; }

        /// <summary>
        /// The driver's name of the device or video setting.
        /// </summary>
        public string Device { get; set; }

        public uint Value { get; set; }
    }

    /// <summary>
    /// The OPT names share the values of Success, Cancelled and Fail.
    /// </summary>
    public enum CommandResult
    {
        Success,
        Cancelled,
        Fail,
        SRESULT_GENERAL,
        SRESULT_POPUP_WARNING,
        SRESULT_POPUP_INFORM,
        SRESULT_OPT_ON = Success,
        SRESULT_OPT_OFF = Cancelled,
        SRESULT_OPT_BUSY = Fail,
    }
}
