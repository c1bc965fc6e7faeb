/*
 * Shows a fixed-size dialog with a prompt, a checkbox and an OK button. It is laid out for the
 * screen DPI at construction and relabelled from string resources on Load. The checkbox drives
 * NextPrompt, which becomes false while the box is ticked.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using Sony.Utilities.VPM.CommonMsgDef;

using System.Drawing;

using Sony.Utilities.Presentation.ResourceManager;
using Sony.Utilities.Controlling.RegistryMonitor;
using Sony.Utilities.VPM.SPMDrv;
using Sony.Utilities.VPM.SPMDam;
using Sony.Utilities.SSL;
namespace Sony.Utilities.VPM.SPMgr
{
    public class OptInformForm : Form
    {
        private IContainer components = null;
        private Button btOK;
        private Label lbPrompt;
        private CheckBox cbNextPrompt;

        public OptInformForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            btOK = new Button();
            lbPrompt = new Label();
            cbNextPrompt = new CheckBox();
            SuspendLayout();

            btOK.Location = new Point(ScaleX(110), ScaleY(95));
            btOK.Name = "btOK";
            btOK.Size = new Size(ScaleX(75), ScaleY(23));
            btOK.TabIndex = 0;
            btOK.Text = "OK";
            btOK.UseVisualStyleBackColor = true;
            btOK.Click += new EventHandler(btOK_Click);

            lbPrompt.Location = new Point(ScaleX(7), ScaleY(14));
            lbPrompt.Name = "lbPrompt";
            lbPrompt.Size = new Size(ScaleX(282), ScaleY(46));
            lbPrompt.TabIndex = 2;
            lbPrompt.Text = "It may take some time for the computer to recognize the drive when you turn on the drive next time.";

            cbNextPrompt.FlatStyle = FlatStyle.System;
            cbNextPrompt.Location = new Point(ScaleX(12), ScaleY(62));
            cbNextPrompt.Name = "cbNextPrompt";
            cbNextPrompt.Size = new Size(ScaleX(269), ScaleY(27));
            cbNextPrompt.TabIndex = 1;
            cbNextPrompt.Text = "Do not display this message again.";
            cbNextPrompt.UseVisualStyleBackColor = true;
            cbNextPrompt.CheckedChanged += new EventHandler(cbNextPrompt_CheckedChanged);

            AutoScaleMode = AutoScaleMode.Inherit;
            ClientSize = new Size(ScaleX(296), ScaleY(129));
            Controls.Add(cbNextPrompt);
            Controls.Add(lbPrompt);
            Controls.Add(btOK);
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "OptInformForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "PELVOVAN Power Management";
            Load += new EventHandler(OptInformForm_Load);
            ResumeLayout(false);
        }

        private bool m_NextPrompt = true;
        /// <summary>
        /// True until the checkbox is ticked; unticking sets it back to true.
        /// </summary>
        public bool NextPrompt
        {
            get { return m_NextPrompt; }
        }

        /// <summary>
        /// Scales a value from a 96-DPI layout to the form's DPI through PSSManager.MulDiv; at 144
        /// DPI, 110 becomes 110 × 144 / 96 = 165. Each call creates and disposes its own Graphics.
        /// </summary>
        private int ScaleX(int x)
        {
            using (Graphics graphics = CreateGraphics())
            {
                return PSSManager.MulDiv(x, (int)graphics.DpiX, 96);
            }
        }

        private int ScaleY(int y)
        {
            using (Graphics graphics = CreateGraphics())
            {
                return PSSManager.MulDiv(y, (int)graphics.DpiY, 96);
            }
        }

        private void OptInformForm_Load(object sender, EventArgs e)
        {
            float fSize;
            // A size string that does not parse falls back to 8 points; the family string is used
            // as given.
            if (!float.TryParse(ResourceLoader.GetString("IDS_FONT_SIZE"), out fSize))
            { fSize = 8; }
            // One Font instance goes to the form and to each control, replacing the Segoe UI font
            // set in InitializeComponent.
            Font newFont = new Font(ResourceLoader.GetString("IDS_FONT_FAMILY"), fSize);
            Font = newFont;
            lbPrompt.Font = newFont;
            cbNextPrompt.Font = newFont;
            btOK.Font = newFont;

            Text = ResourceLoader.GetString("IDS_PROMOPTDLG_OPT_TITLE");
            lbPrompt.Text = ResourceLoader.GetString("IDS_PROMOPTDLG_OPT_LABEL");
            cbNextPrompt.Text = ResourceLoader.GetString("IDS_PROMOPTDLG_OPT_CHECKBOX");
            btOK.Text = ResourceLoader.GetString("IDS_PROMOPTDLG_OPT_OKBUTTON");
        }

        private void cbNextPrompt_CheckedChanged(object sender, EventArgs e)
        {
            m_NextPrompt = !cbNextPrompt.Checked;
        }

        private void btOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;

            Dispose();
        }
    }
}
