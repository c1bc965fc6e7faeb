using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Sony.Utilities.Presentation.ResourceManager;
using Sony.Utilities.VPM.SPMCommon;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.VPM.SPMDrv;
using Sony.Utilities.VPM.SPMgr;
using Xunit;

namespace SPM.Tests
{
    public class SPMgrTests
    {
        private const string OPTICAL = "SU_OPTICAL_DEVICE.SU_PS_HW_STATUS_CHANGE_GET";
        private const string ILINK = "SU_ILINK_DEVICE.SU_PS_HW_STATUS_CHANGE_GET";
        private const string MODEM = "SU_MODEM_DEVICE.SU_PS_HW_STATUS_CHANGE_GET";
        private const string COLOR_DEPTH = "SU_VIDEO_COLOR_DEPTH";

        /// <summary>
        /// The hidden main window as Program runs it; its Load starts PSSManager.
        /// </summary>
        private static MainForm Start()
        {
            MainForm mainForm = new MainForm();
            mainForm.Show();
            Application.DoEvents();
            return mainForm;
        }

        [Fact]
        public void StartAppliesTheActiveSchemeAndFollowsItsChanges()
        {
            // On battery, Balanced turns i.LINK and the modem off; machine 1 shows no notice.
            Machine.Reset(Machine.BALANCED, 0, "MachineID=1");
            using (MainForm mainForm = Start())
            {
                Assert.Equal("0", Machine.State(ILINK));
                Assert.Equal("0", Machine.State(MODEM));
                Assert.Equal("1", Machine.State(OPTICAL));

                Machine.SetScheme(Machine.HIGH_PERFORMANCE);
                Assert.True(Machine.WaitFor(delegate { return Machine.State(ILINK) == "1"; }));
                Assert.Equal("1", Machine.State(MODEM));
                mainForm.Close();
            }
        }

        [Fact]
        public void RefreshActiveSchemeRunsTheCommandsOfTheEventAndPowerStatus()
        {
            Machine.Reset(Machine.POWER_SAVER, 1, "MachineID=1");
            using (MainForm mainForm = Start())
            {
                // Plugged in, power saver keeps the drive on and 32 bits but turns i.LINK off.
                Assert.Equal("0", Machine.State(ILINK));
                Assert.Equal("32", Machine.State(COLOR_DEPTH));

                // A colour-depth change (4) runs only the commands whose event mask has 4.
                Machine.SetState(ILINK, "1");
                Machine.SetState(COLOR_DEPTH, "16");
                PSSManager.RefreshActiveScheme(4, 0);
                Assert.Equal("32", Machine.State(COLOR_DEPTH));
                Assert.Equal("1", Machine.State(ILINK));

                // A power status event with the status it already knows changes nothing.
                PSSManager.RefreshActiveScheme(1, 0);
                Assert.Equal("1", Machine.State(ILINK));
                // On battery the DC choices apply: the drive and the colour depth go down too.
                Machine.SetACLine(0);
                PSSManager.RefreshActiveScheme(1, 0);
                Assert.Equal("0", Machine.State(ILINK));
                Assert.Equal("0", Machine.State(OPTICAL));
                Assert.Equal("16", Machine.State(COLOR_DEPTH));

                // A caller's flag replaces the command's own: 3 powers the drive on.
                PSSManager.RefreshActiveScheme(32, 3);
                Assert.Equal("1", Machine.State(OPTICAL));
                mainForm.Close();
            }
        }

        [Fact]
        public void ColourDepthChangeReachesTheMainWindowAsABalloon()
        {
            // On battery, power saver sets 16 bits; the result is posted to the main window.
            Machine.Reset(Machine.BALANCED, 0, "MachineID=1");
            using (MainForm mainForm = Start())
            {
                Machine.SetScheme(Machine.POWER_SAVER);
                PSSManager.RefreshActiveScheme(0, 0);
                string text = ResourceLoader.GetString(StringTable.IDS_BALLOON_BPP_CHANGETO16);
                Assert.True(Machine.WaitFor(delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form.Text == text)
                        {
                            return true;
                        }
                    }
                    return false;
                }));
                mainForm.Close();
            }
        }

        [Fact]
        public void ShutdownSignalClosesTheMainWindow()
        {
            // ObserveApp's thread calls Program back when /HaltAll signals; the message closes the window.
            Machine.Reset(Machine.BALANCED, 1, "MachineID=1");
            using (MainForm mainForm = Start())
            {
                Program program = new Program();
                program.MainWndHandle = mainForm.Handle;
                // Mono makes no named events, so unnamed ones take their place.
                ObserveApp observe = (ObserveApp)typeof(Program).GetField("m_ObserveApp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
                typeof(ObserveApp).GetField("m_EventShutdownUser", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(observe, new System.Threading.ManualResetEvent(false));
                typeof(ObserveApp).GetField("m_EventShutdownAll", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(observe, new System.Threading.ManualResetEvent(false));
                observe.SetCallbackHandle(program);

                // A shutdown asked for before the watch is not seen by it, and a second start of the
                // watch still passes a shutdown on.
                observe.ShutdownOnAllSession();
                program.EnableActiveApp(true);
                System.Threading.Thread first = (System.Threading.Thread)typeof(ObserveApp).GetField("m_ThreadObservation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(observe);
                Assert.False(first.Join(500));
                program.EnableActiveApp(true);
                observe.ShutdownOnAllSession();
                Assert.True(Machine.WaitFor(delegate { return !mainForm.Visible; }));
                observe.Dispose();
            }
        }

        [Fact]
        public void ClearFlagUndoesTheBootCommandsAndDeletesTheConfigFolder()
        {
            Machine.Reset(Machine.POWER_SAVER, 1, ILINK + "=0", MODEM + "=0", OPTICAL + "=0");
            Assert.Equal(0, Machine.Run("SPMgr.exe", "/ClearFlag"));
            Assert.Equal("1", Machine.State(ILINK));
            Assert.Equal("1", Machine.State(MODEM));
            Assert.Equal("0", Machine.State(OPTICAL));
            Assert.False(Directory.Exists(Machine.ConfigFolder));
        }

        [Fact]
        public void StartExitsWithoutTheBatteryDriverOrTheConfigFolder()
        {
            Machine.Reset(Machine.BALANCED, 0, "SuCDType.1=0");
            Assert.Equal(0, Machine.Run("SPMgr.exe", "/Start"));
            Assert.Equal("1", Machine.State(ILINK));
            Machine.Reset(Machine.BALANCED, 0);
            Directory.Delete(Machine.ConfigFolder, true);
            Assert.Equal(0, Machine.Run("SPMgr.exe", "/Start"));
            Assert.Equal("1", Machine.State(ILINK));
        }

        [Fact]
        public void DataManagerGivesTheCommandsAndDifferencesOfTheShippedData()
        {
            Machine.Reset(Machine.BALANCED, 1);
            Guid balanced = new Guid(Machine.BALANCED);
            Guid powerSaver = new Guid(Machine.POWER_SAVER);
            List<CommandInfo> commands = new List<CommandInfo>();
            string curList, lastList;
            using (DataManager data = new DataManager())
            {
                data.GetCommandInfo(ref powerSaver, commands);
                Assert.True(data.GetDiffFuncList(ref balanced, ref powerSaver, 1, out curList, out lastList));
                Assert.Equal(new[] { "i.LINK", "PC Card slot", "Modem" }, lastList.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                Assert.Equal(new[] { "Off", "Off", "Off" }, curList.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                Assert.False(data.GetDiffFuncList(ref powerSaver, ref powerSaver, 2, out curList, out lastList));
            }
            Assert.Equal(14, commands.Count);
            CommandInfo depthOnBattery = commands.Find(delegate(CommandInfo c) { return c.Device == "SU_VIDEO_COLOR_DEPTH_SET" && c.State == 2; });
            Assert.Equal(16u, depthOnBattery.Value);
            Assert.Equal(0, depthOnBattery.Flag);
            Assert.Equal(1u, commands.FindAll(delegate(CommandInfo c) { return (c.Event & 32u) > 0; })[0].Value);
            Assert.Equal(8, commands.FindAll(delegate(CommandInfo c) { return (c.Event & 64u) > 0; }).Count);
        }

        [Fact]
        public void DeviceCommanderResultsFollowTheDevice()
        {
            Machine.Reset(Machine.BALANCED, 1, "SU_OPTICAL_DEVICE.BUSY=1");
            List<CommandResult> results = new List<CommandResult>();
            DeviceCommander commander = DeviceCommander.Instance;
            EventHandler handler = delegate(object sender, EventArgs e) { results.Add(((CommandEndArgs)e).LastCmdResult); };
            commander.CommandEnd += handler;
            foreach (string command in new[] { "SU_VIDEO_COLOR_DEPTH_SET=16", "SU_VIDEO_COLOR_DEPTH_SET=16", "SU_VIDEO_COLOR_DEPTH_SET=32",
                "SU_OPTICAL_DEVICE=0", "SU_MODEM_DEVICE=0", "SU_WLAN_DEVICE=0" })
            {
                CommandInfo info = new CommandInfo();
                info.Device = command.Split('=')[0];
                info.Value = uint.Parse(command.Split('=')[1]);
                commander.ExecCommand(info);
            }
            commander.CommandEnd -= handler;
            Assert.Equal(new[] { CommandResult.SRESULT_POPUP_INFORM, CommandResult.SRESULT_GENERAL, CommandResult.SRESULT_POPUP_WARNING,
                CommandResult.SRESULT_OPT_BUSY, CommandResult.SRESULT_GENERAL, CommandResult.SRESULT_GENERAL }, results.ToArray());
            Assert.Equal("1", Machine.State(OPTICAL));
        }
        [Fact]
        public void TrayMenuTurnsTheDriveOffAfterTheNoticeAndOnAgain()
        {
            Machine.Reset(Machine.BALANCED, 1, "MachineID=1");
            using (MainForm mainForm = Start())
            {
                OptTrayIcon tray = (OptTrayIcon)typeof(PSSManager).GetField("m_OptTrayIcon", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                MenuItem powerItem = (MenuItem)typeof(OptTrayIcon).GetField("m_PowerChangeMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                // The notice is answered as a user does: the box ticked, then OK.
                Timer answer = new Timer();
                answer.Interval = 100;
                answer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is OptInformForm)
                        {
                            answer.Stop();
                            Machine.Find<CheckBox>(form, "cbNextPrompt").Checked = true;
                            Machine.Find<Button>(form, "btOK").PerformClick();
                            break;
                        }
                    }
                };
                answer.Start();
                powerItem.PerformClick();
                Assert.Equal("0", Machine.State(OPTICAL));
                Assert.Equal(CommandResult.SRESULT_OPT_OFF, tray.IconState);
                Assert.Equal(ResourceLoader.GetString(StringTable.IDS_TRAYICON_OPT_ITEM_POWER_ON), powerItem.Text);
                Assert.Contains("setting|ShowOpticalDlg|0", File.ReadAllLines(Machine.DataPath));

                // A colour-depth refresh runs no drive command and leaves the icon off.
                PSSManager.RefreshActiveScheme(4, 0);
                Assert.Equal(CommandResult.SRESULT_OPT_OFF, tray.IconState);
                Assert.Equal(ResourceLoader.GetString(StringTable.IDS_TRAYICON_OPT_ITEM_POWER_ON), powerItem.Text);

                // Turning it on again asks nothing.
                powerItem.PerformClick();
                Assert.Equal("1", Machine.State(OPTICAL));
                Assert.Equal(CommandResult.SRESULT_OPT_ON, tray.IconState);

                // A drive in use stays on, and the icon turns back to on after the failure.
                Machine.SetState("SU_OPTICAL_DEVICE.BUSY", "1");
                powerItem.PerformClick();
                Assert.Equal("1", Machine.State(OPTICAL));
                Assert.Equal(CommandResult.Success, tray.IconState);
                Assert.Equal(ResourceLoader.GetString(StringTable.IDS_TRAYICON_OPT_ITEM_POWER_OFF), powerItem.Text);

                // An unlisted result is kept without changing the icon's look.
                tray.IconState = CommandResult.SRESULT_GENERAL;
                Assert.Equal(CommandResult.SRESULT_GENERAL, tray.IconState);
                Assert.Equal(ResourceLoader.GetString(StringTable.IDS_TRAYICON_OPT_ITEM_POWER_OFF), powerItem.Text);

                // "Power settings..." opens the power options through RunDLL32.
                ((MenuItem)typeof(OptTrayIcon).GetField("m_PowerSettingsMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray)).PerformClick();
                mainForm.Close();
            }
        }

        [Fact]
        public void PowerSaverNoticeListsTheFunctionsThatItChanges()
        {
            Machine.Reset(Machine.POWER_SAVER, 0);
            Guid lastGuid = new Guid(Machine.BALANCED);
            using (ChangePSSForm notice = new ChangePSSForm(ref lastGuid))
            {
                notice.Show();
                Assert.Equal(string.Join(Environment.NewLine, new[] { "Memory Stick slot", "Color quality", "Refresh rate", "Optical disc drive" }),
                    Machine.Find<Label>(notice, "nameDevLst").Text);
                Assert.Equal(string.Join(Environment.NewLine, new[] { "Off", "16 bit", "40 Hz", "Off" }), Machine.Find<Label>(notice, "labelDevLst").Text);
            }

            // Nothing differs between power saver and itself, so the notice closes at once.
            lastGuid = new Guid(Machine.POWER_SAVER);
            using (ChangePSSForm notice = new ChangePSSForm(ref lastGuid))
            {
                notice.Show();
                Assert.True(notice.IsDisposed);
            }
        }

        [Fact]
        public void LeavingPowerSaverClosesItsNotice()
        {
            // Plugged in on machine 19763, power saver turns i.LINK, the PC Card slot and the modem off.
            Machine.Reset(Machine.BALANCED, 1);
            using (MainForm mainForm = Start())
            {
                FieldInfo noticeField = typeof(PSSManager).GetField("m_ChangePSSForm", BindingFlags.NonPublic | BindingFlags.Static);
                Machine.SetScheme(Machine.POWER_SAVER);
                Assert.True(Machine.WaitFor(delegate { Form shown = (Form)noticeField.GetValue(null); return shown != null && shown.Visible; }));
                ChangePSSForm notice = (ChangePSSForm)noticeField.GetValue(null);
                Machine.SetScheme(Machine.BALANCED);
                Assert.True(Machine.WaitFor(delegate { return !notice.Visible; }));
                mainForm.Close();
            }
        }
    }
}
