/*
 * Wraps a data manager loaded at run time and caches function descriptions and per-function AC/DC
 * parameter indexes in two dictionaries keyed by function id. Intial must run first: it fills both
 * caches and sets the flag that ReadScheme and WriteScheme check, so until then both do nothing.
 * Callers read or change the cached indexes, then WriteScheme sends the whole parameter dictionary
 * back for a scheme.
 */
using System;
using System.Collections.Generic;
using Sony.Utilities.VPM.SPMCommon;

namespace Sony.Utilities.VPM.SPMDeviceWizard
{
    class DataIO
    {
        private bool m_bInitialized;

        private ISPMDataManager m_DamModle;

        private Dictionary<int, FunctionInfo> m_FuncInfoLst = new Dictionary<int, FunctionInfo>();

        private Dictionary<int, FuncParamIndex> m_FuncParamLst = new Dictionary<int, FuncParamIndex>();

        public DataIO()
        {
            try
            {
                // Creates the type by name from the assembly at CommonPath.SPMDamPath; if creation
                // fails or the object is not an ISPMDataManager, m_DamModle stays null, so Intial
                // returns null and the scheme methods do nothing.
                m_DamModle = Activator.CreateInstanceFrom(CommonPath.SPMDamPath, "Sony.Utilities.VPM.SPMDam.DataManager").Unwrap() as ISPMDataManager;                
            }
            catch(Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
            }
        }


        /// <summary>
        /// Returns the function ids found in the parameter dictionary, for example {3, 7} when the
        /// manager supplies entries for ids 3 and 7.
        /// </summary>
        public int[] Intial(ref Guid guid)
        {
            int [] retArray = null;

            if (m_DamModle != null)
            {
                m_DamModle.GetFunctionInfo(m_FuncInfoLst);
                m_DamModle.GetParameter(ref guid, m_FuncParamLst);
               
                retArray = new int[m_FuncParamLst.Count];
                m_FuncParamLst.Keys.CopyTo(retArray, 0);                
                m_bInitialized = true;
            }
            else
            {
                m_bInitialized = false;
            }
            return retArray;
        }

        public FunctionInfo GetFuncInfo(int funID)
        {
            if (!m_FuncInfoLst.ContainsKey(funID))
            {
                return null;
            }
            return m_FuncInfoLst[funID];
        }


        public void ReadScheme(ref Guid schemeGuid)
        {
            if (m_bInitialized == true)
            {                
                m_DamModle.GetParameter(ref schemeGuid, m_FuncParamLst);
            }
            
        }

        public void WriteScheme(ref Guid schemeGuid)
        {
            if (m_bInitialized == true)
            {
                m_DamModle.SetParameter(ref schemeGuid, m_FuncParamLst);
            }
        }
        
        /// <summary>
        /// On a hit the list is cleared and gets exactly two items, the AC index at position 0 and
        /// the DC index at position 1; on a miss it is left untouched and false is returned.
        /// </summary>
        public bool GetFuncParamIndex(int funID, List<int> idxLst)
        {
            bool retValue = false;
            if (m_FuncParamLst.ContainsKey(funID))
            {
                idxLst.Clear();
                idxLst.Add(m_FuncParamLst[funID].ACIndex);
                idxLst.Add(m_FuncParamLst[funID].DCIndex);
                retValue = true;
            }  
            return retValue;
        }

        public bool GetFuncParamIndex(int funID, ref int acIndex, ref int dcIndex)
        {
            bool retValue = false;
            if (m_FuncParamLst.ContainsKey(funID))
            {
                acIndex = m_FuncParamLst[funID].ACIndex;
                dcIndex = m_FuncParamLst[funID].DCIndex;
                retValue = true;
            }
            return retValue;
        }
        
        /// <summary>
        /// Unknown ids are ignored, so only functions loaded by Intial can be changed.
        /// </summary>
        public void SetFuncParamIndex(int funID, int acIndex, int dcIndex)
        {
            if (m_FuncParamLst.ContainsKey(funID))
            {
                m_FuncParamLst[funID].ACIndex = acIndex;
                m_FuncParamLst[funID].DCIndex = dcIndex;
            }
        }
    }
}
