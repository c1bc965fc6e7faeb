using Sony.Utilities.SSL;
using Sony.Utilities.VPM.SPMgr;

namespace Sony.Utilities.VPM.SPMDrv
{
    /// <summary>
    /// What the driver says of the machine's devices.
    /// </summary>
    static class DeviceManager
    {
        /// <summary>
        /// The driver's function number of the battery driver.
        /// </summary>
        private const uint SU_FUNCTION_BATTERY = 1;

        /// <summary>
        /// False when there is no driver, or it has no battery driver.
        /// </summary>
        public static bool HasBatteryDriver()
        {
            BravafenUtilsSingleton pWrapper = BravafenUtilsSingleton.Instance;
            SuCDType cdType = new SuCDType();
            cdType.dwFunction = SU_FUNCTION_BATTERY;
            return null != pWrapper && pWrapper.SuIsSupportedFunction(ref cdType);
        }
    }
}
