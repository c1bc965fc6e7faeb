using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.VPM.SPMDeviceWizard;
using Xunit;

namespace SPM.Tests
{
    public class WizardTests
    {
        [Fact]
        public void FinishSavesTheChangedChoiceToTheActiveScheme()
        {
            Machine.Reset(Machine.BALANCED, 1);
            string[] before = File.ReadAllLines(Machine.DataPath);
            using (MainForm wizard = new MainForm())
            {
                wizard.Show();
                Button next = Machine.Find<Button>(wizard, "btNext");
                Assert.False(Machine.Find<Button>(wizard, "btPrevious").Enabled);
                // The first page is the optical drive: On (0) on AC and on battery.
                Assert.Equal(0, Machine.Find<ComboBox>(wizard, "cbDC").SelectedIndex);
                Machine.Find<ComboBox>(wizard, "cbDC").SelectedIndex = 1;
                next.PerformClick();
                // Previous is only enabled once the wizard has left the first page.
                Assert.True(Machine.Find<Button>(wizard, "btPrevious").Enabled);
                Machine.Find<Button>(wizard, "btFinish").PerformClick();
            }

            string[] after = File.ReadAllLines(Machine.DataPath);
            Assert.Equal(before.Length, after.Length);
            for (int i = 0; i < before.Length; i++)
            {
                // Only the record for this scheme and function 1 may change: its last field goes
                // from 0 to 1, matching the DC choice made above. Every other line must come back
                // identical.
                string expected = before[i] == "scheme|" + Machine.BALANCED + "|1|0|0" ? "scheme|" + Machine.BALANCED + "|1|0|1" : before[i];
                Assert.Equal(expected, after[i]);
            }
        }

        [Fact]
        public void CancelWritesNothing()
        {
            Machine.Reset(Machine.BALANCED, 1);
            string before = File.ReadAllText(Machine.DataPath);
            using (MainForm wizard = new MainForm())
            {
                wizard.Show();
                Machine.Find<ComboBox>(wizard, "cbAC").SelectedIndex = 1;
                Machine.Find<Button>(wizard, "btCancel").PerformClick();
            }
            // Comparing the whole text means even formatting must not change on cancel.
            Assert.Equal(before, File.ReadAllText(Machine.DataPath));
        }

        [Fact]
        public void DataIOIgnoresUnknownFunctionsAndReadsBackWhatItWrote()
        {
            Machine.Reset(Machine.POWER_SAVER, 1);
            Guid scheme = new Guid(Machine.POWER_SAVER);
            DataIO dataIO = new DataIO();
            Assert.Equal(7, dataIO.Intial(ref scheme).Length);
            Assert.Null(dataIO.GetFuncInfo(99));

            int acIndex = 5;
            int dcIndex = 6;
            // An unknown function id is ignored silently rather than throwing.
            dataIO.SetFuncParamIndex(99, 1, 1);
            Assert.False(dataIO.GetFuncParamIndex(99, ref acIndex, ref dcIndex));
            // The failed lookup must leave both ref arguments alone, so 5 and 6 act as markers.
            Assert.Equal(new[] { 5, 6 }, new[] { acIndex, dcIndex });

            dataIO.SetFuncParamIndex(2, 0, 1);
            dataIO.WriteScheme(ref scheme);
            // A fresh instance reads from the file, so this checks what was written, not cached
            // state.
            DataIO reread = new DataIO();
            reread.Intial(ref scheme);
            List<int> indexes = new List<int>();
            Assert.True(reread.GetFuncParamIndex(2, indexes));
            Assert.Equal(new[] { 0, 1 }, indexes.ToArray());
            Assert.Equal(new[] { "On", "Off" }, reread.GetFuncInfo(2).Choices);
        }

        [Fact]
        public void DataManagerKeepsOneRecordPerSchemeFunctionAndSetting()
        {
            Machine.Reset(Machine.BALANCED, 1);
            int lines = File.ReadAllLines(Machine.DataPath).Length;
            Guid custom = Guid.NewGuid();
            Dictionary<int, FuncParamIndex> paramLst = new Dictionary<int, FuncParamIndex>();
            paramLst[1] = new FuncParamIndex();
            paramLst[1].DCIndex = 1;
            string value = null;
            using (DataManager data = new DataManager())
            {
                data.SetParameter(ref custom, paramLst);
                data.SetParameter(ref custom, paramLst);
                data.SetCommonSetting("ShowOpticalDlg", "0");
                Assert.True(data.GetCommonSetting("ShowOpticalDlg", ref value));
                Assert.False(data.GetCommonSetting("Unknown", ref value));
            }
            // The value must still be "0" after the failed "Unknown" lookup, so a miss leaves it
            // untouched.
            Assert.Equal("0", value);
            // The repeated SetParameter must not append a second record; all writes together add
            // exactly one line.
            Assert.Equal(lines + 1, File.ReadAllLines(Machine.DataPath).Length);
        }
    }
}
