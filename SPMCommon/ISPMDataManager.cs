using System;
using System.Collections.Generic;

namespace Sony.Utilities.VPM.SPMCommon
{
    /// <summary>
    /// The power management data: the device functions and each scheme's choices for them.
    /// </summary>
    public interface ISPMDataManager
    {
        void GetFunctionInfo(Dictionary<int, FunctionInfo> funcInfoLst);

        void GetParameter(ref Guid schemeGuid, Dictionary<int, FuncParamIndex> funcParamLst);

        void SetParameter(ref Guid schemeGuid, Dictionary<int, FuncParamIndex> funcParamLst);
    }

    /// <summary>
    /// What the wizard shows for one function: the StringTable key of its description and the
    /// labels of its choices.
    /// </summary>
    public class FunctionInfo
    {
        public string Description { get; set; }

        public string[] Choices { get; set; }
    }

    /// <summary>
    /// The chosen index of a function's choices on AC and on battery (DC) power.
    /// </summary>
    public class FuncParamIndex
    {
        public int ACIndex { get; set; }

        public int DCIndex { get; set; }
    }
}
