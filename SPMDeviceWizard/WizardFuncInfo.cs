/*
 * Pairs a function id with its FunctionInfo; both are set once in the constructor and exposed only
 * through read-only properties.
 */
using Sony.Utilities.VPM.SPMCommon;

namespace Sony.Utilities.VPM.SPMDeviceWizard
{
    public class WizardFuncInfo
    {
        private int m_FunID;
        private FunctionInfo m_FuncInfo;

        public WizardFuncInfo(int funcID, FunctionInfo funcInfo)
        {
            m_FunID = funcID;
            m_FuncInfo = funcInfo;
        }

        public int FuncID
        {
            get
            {
                return m_FunID;
            }
        }

        public FunctionInfo FuncInfo
        {
            get
            {
                return m_FuncInfo;
            }
        }
    }
}
