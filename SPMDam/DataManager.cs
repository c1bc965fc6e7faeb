using System;
using System.Collections.Generic;
using System.IO;
using Sony.Utilities.VPM.SPMCommon;

namespace Sony.Utilities.VPM.SPMDam
{
    /// <summary>
    /// The power management data in the config folder's SPMData.txt: one record a line, fields
    /// separated by '|', '#' starting a comment. Records are "function|id|name|description
    /// key|label=value;...|device|event mask", "scheme|GUID|function id|AC choice|DC choice" and
    /// "setting|name|value". Every call reads the file again, so changes made by another program
    /// are seen; every change writes it back.
    /// </summary>
    public class DataManager : ISPMDataManager, IDisposable
    {
        private const string DATA_FILE = "SPMData.txt";

        private const uint POWER_STATUS_AC = 1;
        private const uint POWER_STATUS_DC = 2;

        private List<string> m_Lines = new List<string>();

        private string DataPath
        {
            get { return Path.Combine(CommonPath.SPMCfgFolder, DATA_FILE); }
        }

        /// <summary>
        /// The records of one kind, split into fields, each with its line number first.
        /// </summary>
        private List<string[]> Records(string kind)
        {
            m_Lines = File.Exists(DataPath) ? new List<string>(File.ReadAllLines(DataPath)) : new List<string>();
            List<string[]> records = new List<string[]>();
            for (int i = 0; i < m_Lines.Count; i++)
            {
                string[] fields = m_Lines[i].Split('|');
                if (fields[0] == kind)
                {
                    fields[0] = i.ToString();
                    records.Add(fields);
                }
            }
            return records;
        }

        /// <summary>
        /// Replaces the record that the first fields match, or adds it; then saves the file.
        /// </summary>
        private void WriteRecord(List<string[]> records, int keyFields, params string[] record)
        {
            string line = string.Join("|", record);
            string[] found = records.Find(delegate(string[] fields)
            {
                for (int i = 1; i < keyFields; i++)
                {
                    if (!string.Equals(fields[i], record[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            });
            if (found != null)
            {
                m_Lines[int.Parse(found[0])] = line;
            }
            else
            {
                m_Lines.Add(line);
            }
            File.WriteAllLines(DataPath, m_Lines.ToArray());
        }

        private List<string[]> SchemeRecords(Guid schemeGuid)
        {
            return Records("scheme").FindAll(delegate(string[] fields) { return new Guid(fields[1]) == schemeGuid; });
        }

        /// <summary>
        /// The labels and values of a function record's choices.
        /// </summary>
        private static string[][] Choices(string[] function)
        {
            string[] choices = function[4].Split(';');
            string[][] result = new string[choices.Length][];
            for (int i = 0; i < choices.Length; i++)
            {
                result[i] = choices[i].Split('=');
            }
            return result;
        }

        public void GetFunctionInfo(Dictionary<int, FunctionInfo> funcInfoLst)
        {
            funcInfoLst.Clear();
            foreach (string[] function in Records("function"))
            {
                FunctionInfo info = new FunctionInfo();
                info.Description = function[3];
                info.Choices = Array.ConvertAll(Choices(function), delegate(string[] choice) { return choice[0]; });
                funcInfoLst[int.Parse(function[1])] = info;
            }
        }

        public void GetParameter(ref Guid schemeGuid, Dictionary<int, FuncParamIndex> funcParamLst)
        {
            funcParamLst.Clear();
            foreach (string[] scheme in SchemeRecords(schemeGuid))
            {
                FuncParamIndex index = new FuncParamIndex();
                index.ACIndex = int.Parse(scheme[3]);
                index.DCIndex = int.Parse(scheme[4]);
                funcParamLst[int.Parse(scheme[2])] = index;
            }
        }

        public void SetParameter(ref Guid schemeGuid, Dictionary<int, FuncParamIndex> funcParamLst)
        {
            foreach (KeyValuePair<int, FuncParamIndex> param in funcParamLst)
            {
                WriteRecord(Records("scheme"), 3, "scheme", schemeGuid.ToString(), param.Key.ToString(),
                    param.Value.ACIndex.ToString(), param.Value.DCIndex.ToString());
            }
        }

        /// <summary>
        /// The scheme's commands: for each function one for AC power and one for battery power,
        /// in the order of the functions.
        /// </summary>
        public void GetCommandInfo(ref Guid schemeGuid, List<CommandInfo> cmdList)
        {
            Dictionary<int, FuncParamIndex> paramLst = new Dictionary<int, FuncParamIndex>();
            GetParameter(ref schemeGuid, paramLst);
            foreach (string[] function in Records("function"))
            {
                FuncParamIndex index;
                if (paramLst.TryGetValue(int.Parse(function[1]), out index))
                {
                    cmdList.Add(NewCommand(function, POWER_STATUS_AC, index.ACIndex));
                    cmdList.Add(NewCommand(function, POWER_STATUS_DC, index.DCIndex));
                }
            }
        }

        private static CommandInfo NewCommand(string[] function, uint state, int choice)
        {
            CommandInfo command = new CommandInfo();
            command.Event = uint.Parse(function[6]);
            command.State = state;
            command.Device = function[5];
            command.Value = uint.Parse(Choices(function)[choice][1]);
            return command;
        }

        public bool GetCommonSetting(string name, ref string value)
        {
            foreach (string[] setting in Records("setting"))
            {
                if (setting[1] == name)
                {
                    value = setting[2];
                    return true;
                }
            }
            return false;
        }

        public void SetCommonSetting(string name, string value)
        {
            WriteRecord(Records("setting"), 2, "setting", name, value);
        }

        /// <summary>
        /// True when some function is set differently in the two schemes for the power status.
        /// lastList names those functions, one a line, and curList gives their choice in the power
        /// saver scheme.
        /// </summary>
        public bool GetDiffFuncList(ref Guid lastGuid, ref Guid powerSaverGuid, uint powerStatus, out string curList, out string lastList)
        {
            Dictionary<int, FuncParamIndex> lastLst = new Dictionary<int, FuncParamIndex>();
            Dictionary<int, FuncParamIndex> saverLst = new Dictionary<int, FuncParamIndex>();
            GetParameter(ref lastGuid, lastLst);
            GetParameter(ref powerSaverGuid, saverLst);
            List<string> names = new List<string>();
            List<string> choices = new List<string>();
            foreach (string[] function in Records("function"))
            {
                FuncParamIndex last, saver;
                int id = int.Parse(function[1]);
                if (lastLst.TryGetValue(id, out last) && saverLst.TryGetValue(id, out saver))
                {
                    int lastChoice = powerStatus == POWER_STATUS_AC ? last.ACIndex : last.DCIndex;
                    int saverChoice = powerStatus == POWER_STATUS_AC ? saver.ACIndex : saver.DCIndex;
                    if (lastChoice != saverChoice)
                    {
                        names.Add(function[2]);
                        choices.Add(Choices(function)[saverChoice][0]);
                    }
                }
            }
            lastList = string.Join(Environment.NewLine, names.ToArray());
            curList = string.Join(Environment.NewLine, choices.ToArray());
            return names.Count > 0;
        }

        public void Dispose()
        {
            m_Lines.Clear();
        }
    }
}
