using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sony.Utilities.VPM.SPMCommon;

namespace Sony.Utilities.VPM.SPMDeviceWizard
{
    /// <summary>
    /// The device wizard: one page per device function of the active power scheme, each with its
    /// description and an AC and a DC choice. Finish writes the choices to the scheme.
    /// </summary>
    public class MainForm : Form
    {
        private Label lbHeader;
        private Label lbFuncDesc;
        private Label lbAC;
        private Label lbDC;
        private ComboBox cbAC;
        private ComboBox cbDC;
        private Button btPrevious;
        private Button btNext;
        private Button btCancel;
        private Button btFinish;

        private StringTable m_StringTable = new StringTable();
        private DataIO m_DataIO = new DataIO();
        private List<WizardFuncInfo> m_FuncLst = new List<WizardFuncInfo>();
        private Guid m_SchemeGuid = Guid.Empty;
        private int m_PageIndex = 0;

        public MainForm()
        {
            InitializeComponent();

            // Without an active scheme or data there are no pages, and only Cancel and Finish work.
            if (0 == PowerAPIs.PowerGetActiveScheme(IntPtr.Zero, ref m_SchemeGuid))
            {
                int[] funcIDs = m_DataIO.Intial(ref m_SchemeGuid);
                if (funcIDs != null)
                {
                    foreach (int funcID in funcIDs)
                    {
                        FunctionInfo funcInfo = m_DataIO.GetFuncInfo(funcID);
                        if (funcInfo != null)
                        {
                            m_FuncLst.Add(new WizardFuncInfo(funcID, funcInfo));
                        }
                    }
                }
            }
            ShowPage(0);
        }

        private void InitializeComponent()
        {
            lbHeader = new Label();
            lbFuncDesc = new Label();
            lbAC = new Label();
            lbDC = new Label();
            cbAC = new ComboBox();
            cbDC = new ComboBox();
            btPrevious = new Button();
            btNext = new Button();
            btCancel = new Button();
            btFinish = new Button();
            SuspendLayout();

            float fSize;
            // Falls back to 8 points when the resource size does not parse as a float.
            if (!float.TryParse(m_StringTable.GetString(StringTable.IDS_FONT_SIZE), out fSize))
            { fSize = 8; }
            Font = new Font(m_StringTable.GetString(StringTable.IDS_FONT_FAMILY), fSize);

            lbHeader.Location = new Point(12, 12);
            lbHeader.Name = "lbHeader";
            lbHeader.Size = new Size(420, 36);
            lbHeader.Text = m_StringTable.GetString(StringTable.IDS_FUNCDESC_HEADER);

            lbFuncDesc.Location = new Point(12, 56);
            lbFuncDesc.Name = "lbFuncDesc";
            lbFuncDesc.Size = new Size(420, 52);

            lbAC.Location = new Point(12, 118);
            lbAC.Name = "lbAC";
            lbAC.Size = new Size(180, 23);
            lbAC.Text = m_StringTable.GetString(StringTable.IDS_STATEDESC_AC);

            cbAC.DropDownStyle = ComboBoxStyle.DropDownList;
            cbAC.Location = new Point(200, 115);
            cbAC.Name = "cbAC";
            cbAC.Size = new Size(150, 23);
            cbAC.TabIndex = 0;

            lbDC.Location = new Point(12, 150);
            lbDC.Name = "lbDC";
            lbDC.Size = new Size(180, 23);
            lbDC.Text = m_StringTable.GetString(StringTable.IDS_STATEDESC_DC);

            cbDC.DropDownStyle = ComboBoxStyle.DropDownList;
            cbDC.Location = new Point(200, 147);
            cbDC.Name = "cbDC";
            cbDC.Size = new Size(150, 23);
            cbDC.TabIndex = 1;

            btPrevious.Location = new Point(12, 196);
            btPrevious.Name = "btPrevious";
            btPrevious.Size = new Size(96, 27);
            btPrevious.TabIndex = 2;
            btPrevious.Text = m_StringTable.GetString(StringTable.IDS_BUTTON_PREVIOUS);
            btPrevious.Click += new EventHandler(btPrevious_Click);

            btNext.Location = new Point(116, 196);
            btNext.Name = "btNext";
            btNext.Size = new Size(96, 27);
            btNext.TabIndex = 3;
            btNext.Text = m_StringTable.GetString(StringTable.IDS_BUTTON_NEXT);
            btNext.Click += new EventHandler(btNext_Click);

            btCancel.Location = new Point(232, 196);
            btCancel.Name = "btCancel";
            btCancel.Size = new Size(96, 27);
            btCancel.TabIndex = 4;
            btCancel.Text = m_StringTable.GetString(StringTable.IDS_BUTTON_CANCEL);
            btCancel.Click += new EventHandler(btCancel_Click);

            btFinish.Location = new Point(336, 196);
            btFinish.Name = "btFinish";
            btFinish.Size = new Size(96, 27);
            btFinish.TabIndex = 5;
            btFinish.Text = m_StringTable.GetString(StringTable.IDS_BUTTON_FINISH);
            btFinish.Click += new EventHandler(btFinish_Click);

            CancelButton = btCancel;
            ClientSize = new Size(444, 235);
            Controls.AddRange(new Control[] { lbHeader, lbFuncDesc, lbAC, cbAC, lbDC, cbDC, btPrevious, btNext, btCancel, btFinish });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = m_StringTable.GetString(StringTable.IDS_FORMTILE);
            ResumeLayout(false);
        }

        /// <summary>
        /// Shows the function at index with its choices as DataIO holds them.
        /// </summary>
        private void ShowPage(int index)
        {
            m_PageIndex = index;
            cbAC.Items.Clear();
            cbDC.Items.Clear();
            if (index < m_FuncLst.Count)
            {
                WizardFuncInfo page = m_FuncLst[index];
                lbFuncDesc.Text = m_StringTable.GetString(page.FuncInfo.Description);
                cbAC.Items.AddRange(page.FuncInfo.Choices);
                cbDC.Items.AddRange(page.FuncInfo.Choices);
                int acIndex = 0;
                int dcIndex = 0;
                m_DataIO.GetFuncParamIndex(page.FuncID, ref acIndex, ref dcIndex);
                cbAC.SelectedIndex = acIndex;
                cbDC.SelectedIndex = dcIndex;
            }
            btPrevious.Enabled = index > 0;
            btNext.Enabled = index + 1 < m_FuncLst.Count;
        }

        /// <summary>
        /// Keeps the shown page's choices in DataIO until Finish writes them.
        /// </summary>
        private void KeepPage()
        {
            if (m_PageIndex < m_FuncLst.Count)
            {
                m_DataIO.SetFuncParamIndex(m_FuncLst[m_PageIndex].FuncID, cbAC.SelectedIndex, cbDC.SelectedIndex);
            }
        }

        private void btPrevious_Click(object sender, EventArgs e)
        {
            KeepPage();
            ShowPage(m_PageIndex - 1);
        }

        private void btNext_Click(object sender, EventArgs e)
        {
            KeepPage();
            ShowPage(m_PageIndex + 1);
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btFinish_Click(object sender, EventArgs e)
        {
            KeepPage();
            m_DataIO.WriteScheme(ref m_SchemeGuid);
            Close();
        }
    }
}
