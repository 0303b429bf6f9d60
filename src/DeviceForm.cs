/*
 * Windows Forms window that finds a connected crimp tool over USB or a serial port, reads its
 * description, settings, crimp counters and flags, and shows them in a settings control. The
 * constructor blocks while it polls for a port through GetPort, then DeviceToForm fills the shared
 * DeviceDocument, the counters and the flags. The UpdateParameters overloads write settings back,
 * reset the device, then read everything again so the form shows what the device stored. The form
 * also themes its controls on load, keeps a serial counter and printer and folder choices in
 * application settings, and loads or saves control options from an XML file beside the executable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;

namespace CrimpControlSoftware
{
	public class DeviceForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Plain holder for one tool's description; GetToolDescription fills it from a
        /// "name|serial|firmware" style string, putting the second field into Serial and the first
        /// into Name.
        /// </summary>
        public class ToolInfo
        {
            public string Serial = "";
            public string Name = "";
            public string Firmware = "";

            public ToolInfo()
            {

            }

            public ToolInfo(string serial, string name, string firmware)
            {
                this.Serial = serial;
                this.Name = name;
                this.Firmware = firmware;
            }
        }

        /// <summary>
        /// Stays null until GetToolDescription succeeds with a three-part description; a failed
        /// parse leaves any earlier value in place.
        /// </summary>
        ToolInfo toolInfo;
        private SettingsClass toolSettings = new SettingsClass();
        /// <summary>
        /// Replaced by LoadControlOptions during construction and written back only by
        /// SaveControlOptions.
        /// </summary>
        public ControlSettingsCollection controlSettings = new ControlSettingsCollection();
        public ControlSettingsClass controlSelection = new ControlSettingsClass();
        /// <summary>
        /// Shared state for the device shown: name, ID, version and the settings object that
        /// SettingsToForm pushes into the settings control and UpdateParameters(bool) writes back.
        /// </summary>
        public DeviceDocument doc = new DeviceDocument();
        /// <summary>
        /// Counters are kept as the strings the device returns; the five-zero default stays until
        /// DeviceToForm or UpdateParameters reads real values.
        /// </summary>
        public string totalCrimp = "00000";
        public string goodCrimp = "00000";
        /// <summary>
        /// These three flags are set from the string returned by DeviceReadFlags, then passed back
        /// unchanged by UpdateParameters(bool) when settings are written.
        /// </summary>
        public bool FlagSerialized = false;
        public bool FlagCalibration = false;
        public bool FlagControl = false;

        /// <summary>
        /// Single USB manager used for every read, write and reset this form makes, including the
        /// reset on close.
        /// </summary>
        private USBManager usb = new USBManager();

        private delegate void SetTextCallback(string text);
        /// <summary>
        /// Cleared by the constructor when DeviceToForm fails; the form is still constructed, so
        /// code that creates it has to check this before showing it.
        /// </summary>
        public bool CanOpen = true;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabPage CopyTab;
        private System.Windows.Forms.Button userTextButton;
        private System.Windows.Forms.ToolStripContainer toolStripContainer1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label PortLabel;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label IndexLabel;
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.Label IDLabel;
        private System.Windows.Forms.Label NameLabel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage SettingsTab;
        private System.Windows.Forms.ImageList TabsImageList;
        private System.Diagnostics.Process FlashProcess;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label label67;
        private System.Windows.Forms.TextBox textBox23;
        private System.Windows.Forms.Label label68;
        private System.Windows.Forms.TextBox textBox24;
        private System.Windows.Forms.Label label72;
        private System.Windows.Forms.TextBox textBox25;
        private System.Windows.Forms.Label label73;
        private System.Windows.Forms.TextBox textBox26;
        private System.Windows.Forms.Label label62;
        private System.Windows.Forms.TextBox textBox20;
        private System.Windows.Forms.Label label64;
        private System.Windows.Forms.TextBox textBox21;
        private System.Windows.Forms.Label label66;
        private System.Windows.Forms.TextBox textBox22;
        private System.Windows.Forms.Label label58;
        private System.Windows.Forms.TextBox textBox17;
        private System.Windows.Forms.Label label60;
        private System.Windows.Forms.TextBox textBox18;
        private System.Windows.Forms.Label label61;
        private System.Windows.Forms.TextBox textBox19;
        private LedControl ledControl16;
        private LedControl ledControl17;
        private LedControl ledControl18;
        private LedControl ledControl19;
        private LedControl ledControl13;
        private LedControl ledControl14;
        private LedControl ledControl15;
        private LedControl ledControl10;
        private LedControl ledControl11;
        private LedControl ledControl12;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label label59;
        private System.Windows.Forms.TextBox textBox16;
        private System.Windows.Forms.TextBox textBox15;
        private System.Windows.Forms.Label label57;
        private System.Windows.Forms.TextBox textBox14;
        private System.Windows.Forms.Label label56;
        private System.Windows.Forms.TextBox textBox13;
        private System.Windows.Forms.Label label55;
        private System.Windows.Forms.TextBox textBox12;
        private LedControl ledControl9;
        private LedControl ledControl8;
        private LedControl ledControl7;
        private ToolSettingsControl toolSettingsControl1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Label lblType;
        private System.Windows.Forms.ColumnHeader TaskHeader;
        private System.Windows.Forms.ColumnHeader TimeHeader;
        private System.Windows.Forms.ColumnHeader ProgressHeader;
        private System.Windows.Forms.ColumnHeader separatorHeader;
        private System.Windows.Forms.ColumnHeader StatusHeader;
        private System.Windows.Forms.ColumnHeader ButtonHeader;
        private System.Windows.Forms.Label label71;
        private System.Windows.Forms.Label label70;
        private System.Windows.Forms.Label label69;
        private System.Windows.Forms.TextBox NameTextbox;
        private System.Windows.Forms.TextBox IDTextbox;
        private System.Windows.Forms.TextBox VersionTextbox;
        private System.Windows.Forms.RichTextBox richTextBox1;

		/// <summary>
		/// Construction talks to the hardware right away: InitializeComponent must run first so the
		/// labels and progress bar exist, then DeviceToForm blocks while it searches and reads the
		/// device.
		/// </summary>
		public DeviceForm()
		{
			InitializeComponent();
            if (DeviceToForm() == false)
            {
                CanOpen = false;
            }
            
            // Runs whether or not the device was read, so controlSettings is loaded even when
            // CanOpen ends up false.
            LoadControlOptions();
		}

        /// <summary>
        /// Disposes the designer component container, which owns the two image lists, before the
        /// base form cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer-built layout: sizes, positions and texts come from the form's resource file
        /// through ApplyResources, and the handlers for Load, Resize, FormClosed, the settings tab
        /// click and the user text button are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceForm));
            this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
            this.panel2 = new System.Windows.Forms.Panel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.PortLabel = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.IndexLabel = new System.Windows.Forms.Label();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblType = new System.Windows.Forms.Label();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.IDLabel = new System.Windows.Forms.Label();
            this.NameLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.SettingsTab = new System.Windows.Forms.TabPage();
            this.userTextButton = new System.Windows.Forms.Button();
            this.toolSettingsControl1 = new ToolSettingsControl();
            this.CopyTab = new System.Windows.Forms.TabPage();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.TabsImageList = new System.Windows.Forms.ImageList(this.components);
            this.FlashProcess = new System.Diagnostics.Process();
            this.button3 = new System.Windows.Forms.Button();
            this.label67 = new System.Windows.Forms.Label();
            this.textBox23 = new System.Windows.Forms.TextBox();
            this.label68 = new System.Windows.Forms.Label();
            this.textBox24 = new System.Windows.Forms.TextBox();
            this.label72 = new System.Windows.Forms.Label();
            this.textBox25 = new System.Windows.Forms.TextBox();
            this.label73 = new System.Windows.Forms.Label();
            this.textBox26 = new System.Windows.Forms.TextBox();
            this.label62 = new System.Windows.Forms.Label();
            this.textBox20 = new System.Windows.Forms.TextBox();
            this.label64 = new System.Windows.Forms.Label();
            this.textBox21 = new System.Windows.Forms.TextBox();
            this.label66 = new System.Windows.Forms.Label();
            this.textBox22 = new System.Windows.Forms.TextBox();
            this.label58 = new System.Windows.Forms.Label();
            this.textBox17 = new System.Windows.Forms.TextBox();
            this.label60 = new System.Windows.Forms.Label();
            this.textBox18 = new System.Windows.Forms.TextBox();
            this.label61 = new System.Windows.Forms.Label();
            this.textBox19 = new System.Windows.Forms.TextBox();
            this.button2 = new System.Windows.Forms.Button();
            this.label59 = new System.Windows.Forms.Label();
            this.textBox16 = new System.Windows.Forms.TextBox();
            this.textBox15 = new System.Windows.Forms.TextBox();
            this.label57 = new System.Windows.Forms.Label();
            this.textBox14 = new System.Windows.Forms.TextBox();
            this.label56 = new System.Windows.Forms.Label();
            this.textBox13 = new System.Windows.Forms.TextBox();
            this.label55 = new System.Windows.Forms.Label();
            this.textBox12 = new System.Windows.Forms.TextBox();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.TaskHeader = new System.Windows.Forms.ColumnHeader();
            this.TimeHeader = new System.Windows.Forms.ColumnHeader();
            this.ProgressHeader = new System.Windows.Forms.ColumnHeader();
            this.separatorHeader = new System.Windows.Forms.ColumnHeader();
            this.StatusHeader = new System.Windows.Forms.ColumnHeader();
            this.ButtonHeader = new System.Windows.Forms.ColumnHeader();
            this.label71 = new System.Windows.Forms.Label();
            this.label70 = new System.Windows.Forms.Label();
            this.label69 = new System.Windows.Forms.Label();
            this.NameTextbox = new System.Windows.Forms.TextBox();
            this.IDTextbox = new System.Windows.Forms.TextBox();
            this.VersionTextbox = new System.Windows.Forms.TextBox();
            this.ledControl16 = new LedControl();
            this.ledControl17 = new LedControl();
            this.ledControl18 = new LedControl();
            this.ledControl19 = new LedControl();
            this.ledControl13 = new LedControl();
            this.ledControl14 = new LedControl();
            this.ledControl15 = new LedControl();
            this.ledControl10 = new LedControl();
            this.ledControl11 = new LedControl();
            this.ledControl12 = new LedControl();
            this.ledControl9 = new LedControl();
            this.ledControl8 = new LedControl();
            this.ledControl7 = new LedControl();
            this.toolStripContainer1.ContentPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.SettingsTab.SuspendLayout();
            this.CopyTab.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripContainer1
            // 
            resources.ApplyResources(this.toolStripContainer1, "toolStripContainer1");
            // 
            // toolStripContainer1.BottomToolStripPanel
            // 
            resources.ApplyResources(this.toolStripContainer1.BottomToolStripPanel, "toolStripContainer1.BottomToolStripPanel");
            this.toolStripContainer1.BottomToolStripPanelVisible = false;
            // 
            // toolStripContainer1.ContentPanel
            // 
            resources.ApplyResources(this.toolStripContainer1.ContentPanel, "toolStripContainer1.ContentPanel");
            this.toolStripContainer1.ContentPanel.BackColor = System.Drawing.Color.White;
            this.toolStripContainer1.ContentPanel.Controls.Add(this.panel2);
            this.toolStripContainer1.ContentPanel.Controls.Add(this.pictureBox1);
            this.toolStripContainer1.ContentPanel.Controls.Add(this.groupBox2);
            this.toolStripContainer1.ContentPanel.Controls.Add(this.groupBox1);
            // 
            // toolStripContainer1.LeftToolStripPanel
            // 
            resources.ApplyResources(this.toolStripContainer1.LeftToolStripPanel, "toolStripContainer1.LeftToolStripPanel");
            this.toolStripContainer1.Name = "toolStripContainer1";
            // 
            // toolStripContainer1.RightToolStripPanel
            // 
            resources.ApplyResources(this.toolStripContainer1.RightToolStripPanel, "toolStripContainer1.RightToolStripPanel");
            // 
            // toolStripContainer1.TopToolStripPanel
            // 
            resources.ApplyResources(this.toolStripContainer1.TopToolStripPanel, "toolStripContainer1.TopToolStripPanel");
            // 
            // panel2
            // 
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Controls.Add(this.progressBar1);
            this.panel2.Name = "panel2";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.PortLabel);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.IndexLabel);
            this.groupBox2.Controls.Add(this.StatusLabel);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.label12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // PortLabel
            // 
            resources.ApplyResources(this.PortLabel, "PortLabel");
            this.PortLabel.Name = "PortLabel";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // IndexLabel
            // 
            resources.ApplyResources(this.IndexLabel, "IndexLabel");
            this.IndexLabel.Name = "IndexLabel";
            // 
            // StatusLabel
            // 
            resources.ApplyResources(this.StatusLabel, "StatusLabel");
            this.StatusLabel.Name = "StatusLabel";
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // label12
            // 
            resources.ApplyResources(this.label12, "label12");
            this.label12.Name = "label12";
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.lblType);
            this.groupBox1.Controls.Add(this.VersionLabel);
            this.groupBox1.Controls.Add(this.IDLabel);
            this.groupBox1.Controls.Add(this.NameLabel);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // lblType
            // 
            resources.ApplyResources(this.lblType, "lblType");
            this.lblType.Name = "lblType";
            // 
            // VersionLabel
            // 
            resources.ApplyResources(this.VersionLabel, "VersionLabel");
            this.VersionLabel.Name = "VersionLabel";
            // 
            // IDLabel
            // 
            resources.ApplyResources(this.IDLabel, "IDLabel");
            this.IDLabel.Name = "IDLabel";
            // 
            // NameLabel
            // 
            resources.ApplyResources(this.NameLabel, "NameLabel");
            this.NameLabel.Name = "NameLabel";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.SettingsTab);
            this.tabControl1.Controls.Add(this.CopyTab);
            this.tabControl1.ImageList = this.TabsImageList;
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // SettingsTab
            // 
            resources.ApplyResources(this.SettingsTab, "SettingsTab");
            this.SettingsTab.Controls.Add(this.userTextButton);
            this.SettingsTab.Controls.Add(this.toolSettingsControl1);
            this.SettingsTab.Name = "SettingsTab";
            this.SettingsTab.UseVisualStyleBackColor = true;
            this.SettingsTab.Click += new System.EventHandler(this.SettingsTab_Click);
            // 
            // userTextButton
            // 
            resources.ApplyResources(this.userTextButton, "userTextButton");
            this.userTextButton.Name = "userTextButton";
            this.userTextButton.UseVisualStyleBackColor = true;
            this.userTextButton.Click += new System.EventHandler(this.onTexttoDevice);
            // 
            // toolSettingsControl1
            // 
            resources.ApplyResources(this.toolSettingsControl1, "toolSettingsControl1");
            this.toolSettingsControl1.BackColor = System.Drawing.Color.Transparent;
            this.toolSettingsControl1.Name = "toolSettingsControl1";
            // 
            // CopyTab
            // 
            resources.ApplyResources(this.CopyTab, "CopyTab");
            this.CopyTab.Controls.Add(this.richTextBox1);
            this.CopyTab.Name = "CopyTab";
            this.CopyTab.UseVisualStyleBackColor = true;
            // 
            // richTextBox1
            // 
            resources.ApplyResources(this.richTextBox1, "richTextBox1");
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox1.Name = "richTextBox1";
            // 
            // TabsImageList
            // 
            this.TabsImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("TabsImageList.ImageStream")));
            this.TabsImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.TabsImageList.Images.SetKeyName(0, "xp212.ico");
            this.TabsImageList.Images.SetKeyName(1, "Flash.ico");
            this.TabsImageList.Images.SetKeyName(2, "copy-32.png");
            this.TabsImageList.Images.SetKeyName(3, "drill-26.png");
            this.TabsImageList.Images.SetKeyName(4, "Contact.png");
            // 
            // FlashProcess
            // 
            this.FlashProcess.StartInfo.Domain = "";
            this.FlashProcess.StartInfo.FileName = "C:\\Documents and Settings\\user\\Desktop\\Project\\Software\\CrimpControlSoftware5\\FlashTool.exe";
            this.FlashProcess.StartInfo.LoadUserProfile = false;
            this.FlashProcess.StartInfo.Password = null;
            this.FlashProcess.StartInfo.StandardErrorEncoding = null;
            this.FlashProcess.StartInfo.StandardOutputEncoding = null;
            this.FlashProcess.StartInfo.UserName = "";
            this.FlashProcess.SynchronizingObject = this;
            // 
            // button3
            // 
            resources.ApplyResources(this.button3, "button3");
            this.button3.Name = "button3";
            this.button3.UseVisualStyleBackColor = true;
            // 
            // label67
            // 
            resources.ApplyResources(this.label67, "label67");
            this.label67.Name = "label67";
            // 
            // textBox23
            // 
            resources.ApplyResources(this.textBox23, "textBox23");
            this.textBox23.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox23.Name = "textBox23";
            this.textBox23.ReadOnly = true;
            // 
            // label68
            // 
            resources.ApplyResources(this.label68, "label68");
            this.label68.Name = "label68";
            // 
            // textBox24
            // 
            resources.ApplyResources(this.textBox24, "textBox24");
            this.textBox24.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox24.Name = "textBox24";
            this.textBox24.ReadOnly = true;
            // 
            // label72
            // 
            resources.ApplyResources(this.label72, "label72");
            this.label72.Name = "label72";
            // 
            // textBox25
            // 
            resources.ApplyResources(this.textBox25, "textBox25");
            this.textBox25.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox25.Name = "textBox25";
            this.textBox25.ReadOnly = true;
            // 
            // label73
            // 
            resources.ApplyResources(this.label73, "label73");
            this.label73.Name = "label73";
            // 
            // textBox26
            // 
            resources.ApplyResources(this.textBox26, "textBox26");
            this.textBox26.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox26.Name = "textBox26";
            this.textBox26.ReadOnly = true;
            // 
            // label62
            // 
            resources.ApplyResources(this.label62, "label62");
            this.label62.Name = "label62";
            // 
            // textBox20
            // 
            resources.ApplyResources(this.textBox20, "textBox20");
            this.textBox20.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox20.Name = "textBox20";
            this.textBox20.ReadOnly = true;
            // 
            // label64
            // 
            resources.ApplyResources(this.label64, "label64");
            this.label64.Name = "label64";
            // 
            // textBox21
            // 
            resources.ApplyResources(this.textBox21, "textBox21");
            this.textBox21.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox21.Name = "textBox21";
            this.textBox21.ReadOnly = true;
            // 
            // label66
            // 
            resources.ApplyResources(this.label66, "label66");
            this.label66.Name = "label66";
            // 
            // textBox22
            // 
            resources.ApplyResources(this.textBox22, "textBox22");
            this.textBox22.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox22.Name = "textBox22";
            this.textBox22.ReadOnly = true;
            // 
            // label58
            // 
            resources.ApplyResources(this.label58, "label58");
            this.label58.Name = "label58";
            // 
            // textBox17
            // 
            resources.ApplyResources(this.textBox17, "textBox17");
            this.textBox17.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox17.Name = "textBox17";
            this.textBox17.ReadOnly = true;
            // 
            // label60
            // 
            resources.ApplyResources(this.label60, "label60");
            this.label60.Name = "label60";
            // 
            // textBox18
            // 
            resources.ApplyResources(this.textBox18, "textBox18");
            this.textBox18.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox18.Name = "textBox18";
            this.textBox18.ReadOnly = true;
            // 
            // label61
            // 
            resources.ApplyResources(this.label61, "label61");
            this.label61.Name = "label61";
            // 
            // textBox19
            // 
            resources.ApplyResources(this.textBox19, "textBox19");
            this.textBox19.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox19.Name = "textBox19";
            this.textBox19.ReadOnly = true;
            // 
            // button2
            // 
            resources.ApplyResources(this.button2, "button2");
            this.button2.Name = "button2";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // label59
            // 
            resources.ApplyResources(this.label59, "label59");
            this.label59.Name = "label59";
            // 
            // textBox16
            // 
            resources.ApplyResources(this.textBox16, "textBox16");
            this.textBox16.BackColor = System.Drawing.Color.LightYellow;
            this.textBox16.Name = "textBox16";
            // 
            // textBox15
            // 
            resources.ApplyResources(this.textBox15, "textBox15");
            this.textBox15.BackColor = System.Drawing.Color.White;
            this.textBox15.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox15.Name = "textBox15";
            this.textBox15.ReadOnly = true;
            // 
            // label57
            // 
            resources.ApplyResources(this.label57, "label57");
            this.label57.Name = "label57";
            // 
            // textBox14
            // 
            resources.ApplyResources(this.textBox14, "textBox14");
            this.textBox14.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox14.Name = "textBox14";
            this.textBox14.ReadOnly = true;
            // 
            // label56
            // 
            resources.ApplyResources(this.label56, "label56");
            this.label56.Name = "label56";
            // 
            // textBox13
            // 
            resources.ApplyResources(this.textBox13, "textBox13");
            this.textBox13.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox13.Name = "textBox13";
            this.textBox13.ReadOnly = true;
            // 
            // label55
            // 
            resources.ApplyResources(this.label55, "label55");
            this.label55.Name = "label55";
            // 
            // textBox12
            // 
            resources.ApplyResources(this.textBox12, "textBox12");
            this.textBox12.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox12.Name = "textBox12";
            this.textBox12.ReadOnly = true;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "drill.png");
            this.imageList1.Images.SetKeyName(1, "Warning_icon.png");
            // 
            // TaskHeader
            // 
            resources.ApplyResources(this.TaskHeader, "TaskHeader");
            // 
            // TimeHeader
            // 
            resources.ApplyResources(this.TimeHeader, "TimeHeader");
            // 
            // ProgressHeader
            // 
            resources.ApplyResources(this.ProgressHeader, "ProgressHeader");
            // 
            // separatorHeader
            // 
            resources.ApplyResources(this.separatorHeader, "separatorHeader");
            // 
            // StatusHeader
            // 
            resources.ApplyResources(this.StatusHeader, "StatusHeader");
            // 
            // ButtonHeader
            // 
            resources.ApplyResources(this.ButtonHeader, "ButtonHeader");
            // 
            // label71
            // 
            resources.ApplyResources(this.label71, "label71");
            this.label71.Name = "label71";
            // 
            // label70
            // 
            resources.ApplyResources(this.label70, "label70");
            this.label70.Name = "label70";
            // 
            // label69
            // 
            resources.ApplyResources(this.label69, "label69");
            this.label69.Name = "label69";
            // 
            // NameTextbox
            // 
            resources.ApplyResources(this.NameTextbox, "NameTextbox");
            this.NameTextbox.Name = "NameTextbox";
            // 
            // IDTextbox
            // 
            resources.ApplyResources(this.IDTextbox, "IDTextbox");
            this.IDTextbox.Name = "IDTextbox";
            // 
            // VersionTextbox
            // 
            resources.ApplyResources(this.VersionTextbox, "VersionTextbox");
            this.VersionTextbox.Name = "VersionTextbox";
            // 
            // ledControl16
            // 
            resources.ApplyResources(this.ledControl16, "ledControl16");
            this.ledControl16.Name = "ledControl16";
            // 
            // ledControl17
            // 
            resources.ApplyResources(this.ledControl17, "ledControl17");
            this.ledControl17.Name = "ledControl17";
            // 
            // ledControl18
            // 
            resources.ApplyResources(this.ledControl18, "ledControl18");
            this.ledControl18.Name = "ledControl18";
            // 
            // ledControl19
            // 
            resources.ApplyResources(this.ledControl19, "ledControl19");
            this.ledControl19.Name = "ledControl19";
            // 
            // ledControl13
            // 
            resources.ApplyResources(this.ledControl13, "ledControl13");
            this.ledControl13.Name = "ledControl13";
            // 
            // ledControl14
            // 
            resources.ApplyResources(this.ledControl14, "ledControl14");
            this.ledControl14.Name = "ledControl14";
            // 
            // ledControl15
            // 
            resources.ApplyResources(this.ledControl15, "ledControl15");
            this.ledControl15.Name = "ledControl15";
            // 
            // ledControl10
            // 
            resources.ApplyResources(this.ledControl10, "ledControl10");
            this.ledControl10.Name = "ledControl10";
            // 
            // ledControl11
            // 
            resources.ApplyResources(this.ledControl11, "ledControl11");
            this.ledControl11.Name = "ledControl11";
            // 
            // ledControl12
            // 
            resources.ApplyResources(this.ledControl12, "ledControl12");
            this.ledControl12.Name = "ledControl12";
            // 
            // ledControl9
            // 
            resources.ApplyResources(this.ledControl9, "ledControl9");
            this.ledControl9.Name = "ledControl9";
            // 
            // ledControl8
            // 
            resources.ApplyResources(this.ledControl8, "ledControl8");
            this.ledControl8.Name = "ledControl8";
            // 
            // ledControl7
            // 
            resources.ApplyResources(this.ledControl7, "ledControl7");
            this.ledControl7.Name = "ledControl7";
            // 
            // DeviceForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(224, 224, 224);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.toolStripContainer1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceForm";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
            this.Load += new System.EventHandler(this.OnDeviceFormLoad);
            this.Resize += new System.EventHandler(this.OnDeviceFormResize);
            this.toolStripContainer1.ContentPanel.ResumeLayout(false);
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.SettingsTab.ResumeLayout(false);
            this.CopyTab.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        #region Comm Port and Device

        /// <summary>
        /// This will search a connected device, but its a blocking method
        /// </summary>
        private string GetPort()
        {
            // The first check happens before any waiting, so a device that is already present
            // returns with no delay beyond showing and closing the progress dialog.
            string currentPort = usb.getLastSerialPort();
            // The progress dialog lives on the shared Singleton and is created only once, then
            // reused by later searches.
            Singleton single = Singleton.Instance;

            if (single.dlgProgress == null)
                single.dlgProgress = new ProgressForm();

            string msgSearch = clsLanguage.Get("ID_SEARCH_PG");
            single.dlgProgress.SetupAndShow(this, msgSearch, true, true);
            try
            {
                int counter = 0;
                // Polls at most ten times with a one-second sleep each, so the UI thread is
                // blocked for up to about ten seconds. An empty result or any text containing
                // "Failed" counts as no port. Progress goes 0.1, 0.2, and so on up to 1.0,
                // labelled "1 sec." to "10 sec.".
                while ((currentPort.Equals("") || currentPort.Contains("Failed")) && counter < 10)
                {
                    currentPort = usb.getLastSerialPort();
                    System.Threading.Thread.Sleep(1000);
                    counter++;
                    single.dlgProgress.ShowProgress(counter / 10.0, counter.ToString() + " sec.");
                }
            }
            finally
            {
                // Runs in finally so the progress dialog is closed even if a poll or a progress
                // update throws.
                single.dlgProgress.Finish();
            }

            // After the loop, a failed search is normalised to "", which is the value every caller
            // tests for. The port and status labels are reset to "-" and an error box is shown.
            if (currentPort.Equals("") || currentPort.Contains("Failed"))
            {
                currentPort = "";
                this.PortLabel.Text = "-";
                this.StatusLabel.Text = "-";
                string error_msg = clsLanguage.Get("ID_USB_ERR_MSG");
                string error = clsLanguage.Get("ID_USB_ERR");
                MessageBox.Show(error_msg, error,
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            else
            {
                this.PortLabel.Text = currentPort;
                this.StatusLabel.Text = "OK";
            }
            return currentPort;
        }

        /// <summary>
        /// Fills the form from the device in a fixed order: port, description, reset, settings,
        /// total count, good count, flags, then SettingsToForm. Each step advances progressBar1,
        /// and DoEvents lets the bar repaint while the UI thread is busy. It returns false on the
        /// first failure, after showing a message.
        /// </summary>
        private bool DeviceToForm()
        {
            Application.DoEvents();
            string currentPort = GetPort();
            if (currentPort.Equals(""))
            {
                return false;
            }
            this.panel2.Visible = true;
            this.progressBar1.Visible = true;
            progressBar1.Value = 10;
            Application.DoEvents();
            string desc = usb.GetDescription();
            // Also fills toolInfo from the same description string, so the device is not asked a
            // second time.
            GetToolDescription(desc);
            this.progressBar1.Value = 20;
            Application.DoEvents();
            // The description must hold exactly three '|'-separated fields in the order name, ID,
            // version. For example, "A|B|C" puts A in the name label, B in the ID label and C in
            // the version label. Any other count shows an error and fails the load.
            if (!desc.Equals(""))
            {
                string[] parts = desc.Split(new char[] { '|' });
                if (parts.Length == 3)
                {
                    this.doc.mName = parts[0];
                    this.NameLabel.Text = parts[0];
                    this.NameTextbox.Text = parts[0];
                    this.doc.mVersion = parts[2];
                    this.VersionLabel.Text = parts[2];
                    this.VersionTextbox.Text = parts[2];
                    // The connection type label shows "USB" only when GetPort returned exactly
                    // "USB"; any other port name, such as a COM port, shows "COM".
                    if (currentPort == "USB")
                        this.lblType.Text = "USB";
                    else
                        this.lblType.Text = "COM";
                    this.doc.mID = parts[1];
                    this.IDLabel.Text = parts[1];
                    this.IDTextbox.Text = parts[1];
                    this.progressBar1.Value = 30;
                    Application.DoEvents();
                }
                else
                {
                    this.lblType.Text = " - ";
                    string msg = clsLanguage.Get("ID_LEC_ERR_INFO");
                    string header = clsLanguage.Get("ID_LEC_ERR");
                    MessageBox.Show(msg, header,
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    this.panel2.Visible = false;
                    return false;
                }
            }
            else
            {
                string msg = clsLanguage.Get("ID_LEC_ERR_INFO");
                string header = clsLanguage.Get("ID_LEC_ERR");
                MessageBox.Show(msg, header,
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
                this.panel2.Visible = false;
                return false;
            }

            // Settings, counters and flags are read only after a reset that answers "OK".
            // Otherwise the method skips those reads and fills the form from whatever doc,
            // totalCrimp and goodCrimp already hold.
            if (this.usb.DeviceReset().Equals("OK"))
            {
                // Waits 300 ms after the reset before the first settings read.
                System.Threading.Thread.Sleep(300);
                progressBar1.Value = 40;
                Application.DoEvents();
                SettingsClass set = usb.DeviceReadSettings();
                if (set != null)
                {
                    progressBar1.Value = 60;
                    Application.DoEvents();
                    this.doc.mSettingsDoc = set;
                    this.totalCrimp = usb.DeviceReadCrimp();
                    progressBar1.Value = 70;
                    Application.DoEvents();
                    this.goodCrimp = usb.DeviceReadGoodCrimp();
                    progressBar1.Value = 80;
                    Application.DoEvents();
                    string flags = usb.DeviceReadFlags();
                    progressBar1.Value = 90;
                    Application.DoEvents();
                    // Flag string rules: a leading "2" sets FlagSerialized and a leading "0" sets
                    // FlagCalibration, so both cannot be true at once. FlagControl depends only on
                    // the last character being "0". For example, "20" gives serialized true,
                    // calibration false and control true.
                    this.FlagSerialized = flags.StartsWith("2");
                    this.FlagCalibration = flags.StartsWith("0");
                    this.FlagControl = flags.EndsWith("0");
                }
                else
                {
                    string msg = clsLanguage.Get("ID_LEC_ERR_PARA");
                    string header = clsLanguage.Get("ID_LEC_ERR");
                    MessageBox.Show(msg, header,
                            MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    this.panel2.Visible = false;
                    return false;
                }
            }
            progressBar1.Value = 100;
            Application.DoEvents();
            // The result of loading the settings control decides the return value; panel2 stays
            // visible on success, and only the bar is hidden.
            bool result =  SettingsToForm();
            this.progressBar1.Visible = false;
            return result;
        }

        /// <summary>
        /// Hands the current settings and both counter strings to the settings control. Any
        /// exception is caught, reported in a message box and turned into false.
        /// </summary>
        private bool SettingsToForm()
        {
            try
            {
                this.toolSettingsControl1.UpdateSettingsControl(this.doc.mSettingsDoc, this.totalCrimp, this.goodCrimp);
                return true;
            }
            catch
            {
                string msg = clsLanguage.Get("ID_MAJ_ERR_MSG");
                string header = clsLanguage.Get("ID_MAJ_ERR");
                MessageBox.Show(msg, header,
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            return false;
        }

        /// <summary>
        /// Copies the name, version and ID from doc into both the label and the textbox of each
        /// pair, then refreshes the settings control. It does not read from the device.
        /// </summary>
        private void DocumentToForm()
        {
            NameLabel.Text = doc.mName;
            NameTextbox.Text = doc.mName;
            VersionLabel.Text = doc.mVersion;
            VersionTextbox.Text = doc.mVersion;
            IDLabel.Text = doc.mID;
            IDTextbox.Text = doc.mID;
            SettingsToForm();
        }

        /// <summary>
        /// Writes doc.mSettingsDoc and the three current flags to the device, resets it, reads
        /// settings, counters and flags back into the form's state, then refreshes the display.
        /// resetCrimpOnUpdate is passed straight to DeviceWriteSettings.
        /// </summary>
        private void UpdateParameters(bool resetCrimpOnUpdate)
        {
            this.panel2.Visible = true;
            this.progressBar1.Visible = true;
            progressBar1.Value = 10;
            // A failed port search closes the whole form, not just this update.
            if (GetPort().Equals(""))
            {
                panel2.Visible = false;
                this.Close();
                return;
            }
            else
                progressBar1.Value = 20;
            // When the reset does not answer "OK", nothing is written and the progress panel is
            // hidden with no message.
            if (usb.DeviceReset().Equals("OK"))
            {
                progressBar1.Value = 30;
                System.Threading.Thread.Sleep(200);
                try
                {
                    progressBar1.Value = 40;
                    usb.DeviceWriteSettings(this.doc.mSettingsDoc, resetCrimpOnUpdate,this.FlagSerialized,this.FlagCalibration,this.FlagControl);
                    progressBar1.Value = 50;
                    // The three 100 ms sleeps give the device time after the write before the
                    // second reset.
                    System.Threading.Thread.Sleep(100);
                    progressBar1.Value = 60;
                    System.Threading.Thread.Sleep(100);
                    progressBar1.Value = 70;
                    System.Threading.Thread.Sleep(100);
                    progressBar1.Value = 80;
                    usb.DeviceReset();
                    progressBar1.Value = 90;
                    SettingsClass set = this.usb.DeviceReadSettings();
                    progressBar1.Value = 100;
                    if (set == null)
                    {
                        string msg = clsLanguage.Get("ID_LEC_ERR_PARA");
                        string header = clsLanguage.Get("ID_LEC_ERR");
                        MessageBox.Show(msg, header,
                                MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    else
                    {
                        // doc now holds the settings as read back from the device, not the values
                        // that were sent, so the display always reflects the stored state.
                        this.doc.mSettingsDoc = set;
                        this.totalCrimp = usb.DeviceReadCrimp();
                        this.goodCrimp = usb.DeviceReadGoodCrimp();
                        string flags = usb.DeviceReadFlags();
                        this.FlagSerialized = flags.StartsWith("2");
                        this.FlagCalibration = flags.StartsWith("0");
                        this.FlagControl = flags.EndsWith("0");
                        this.SettingsToForm();
                        string msg = clsLanguage.Get("ID_MAJ_OK");
                        string header = clsLanguage.Get("ID_PRG");
                        MessageBox.Show(msg, header,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch
                {
                    string msg = clsLanguage.Get("ID_RST_ERROR");
                    string header = clsLanguage.Get("ID_PRG_ERROR");
                    MessageBox.Show(msg, header,
                            MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    this.panel2.Visible = false;
                    return;
                }
            }
            this.panel2.Visible = false;
        }

        /// <summary>
        /// Same write, reset and read-back sequence as UpdateParameters(bool), but it writes the
        /// given settings object with false for the crimp reset and all three flags. The read-back
        /// then replaces doc.mSettingsDoc and the flags with what the device reports.
        /// </summary>
        private void UpdateParameters(SettingsClass setdoc)
        {
            this.panel2.Visible = true;
            this.progressBar1.Visible = true;
            progressBar1.Value = 10;
            if (GetPort().Equals(""))
            {
                panel2.Visible = false;
                this.Close();
                return;
            }
            else
                progressBar1.Value = 20;
            if (this.usb.DeviceReset().Equals("OK"))
            {
                progressBar1.Value = 30;
                System.Threading.Thread.Sleep(200);
                try
                {
                    progressBar1.Value = 40;
                    this.usb.DeviceWriteSettings(setdoc, false, false, false, false);
                    progressBar1.Value = 50;
                    System.Threading.Thread.Sleep(100);
                    progressBar1.Value = 60;
                    System.Threading.Thread.Sleep(100);
                    progressBar1.Value = 70;
                    System.Threading.Thread.Sleep(100);
                    progressBar1.Value = 80;
                    this.usb.DeviceReset();
                    progressBar1.Value = 90;
                    SettingsClass set = this.usb.DeviceReadSettings();
                    progressBar1.Value = 100;
                    if (set == null)
                    {
                        string msg = clsLanguage.Get("ID_LEC_ERR_PARA");
                        string header = clsLanguage.Get("ID_LEC_ERR");
                        MessageBox.Show(msg, header,
                                MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    else
                    {
                        this.doc.mSettingsDoc = set;
                        this.totalCrimp = this.usb.DeviceReadCrimp();
                        this.goodCrimp = this.usb.DeviceReadGoodCrimp();
                        string flags = usb.DeviceReadFlags();
                        this.FlagSerialized = flags.StartsWith("2");
                        this.FlagCalibration = flags.StartsWith("0");
                        this.FlagControl = flags.EndsWith("0");
                        this.SettingsToForm();
                        string msg = clsLanguage.Get("ID_MAJ_OK");
                        string header = clsLanguage.Get("ID_PRG");
                        MessageBox.Show(msg, header,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch
                {
                    string msg = clsLanguage.Get("ID_RST_ERROR");
                    string header = clsLanguage.Get("ID_PRG_ERROR");
                    MessageBox.Show(msg, header,
                            MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    this.panel2.Visible = false;
                    return;
                }
            }
            this.panel2.Visible = false;
        }

        /// <summary>
        /// Resets the device when the window closes. Failures are ignored so that closing never
        /// raises an error, even with the tool unplugged.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                usb.DeviceReset();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Force layout changes for smaller screens
        /// </summary>
        private void OnDeviceFormResize(object sender, EventArgs e)
        {
            // The tab control fills the window only when the form is taller than 860 and wider
            // than 1040. At or below either size it keeps its designed size and position, with no
            // docking.
            if (this.Height > 860 && this.Width>1040)
            {
                tabControl1.Dock = DockStyle.Fill;
            }
            else
            {
                tabControl1.Dock = DockStyle.None;
            }
        }

        /// <summary>
        /// Parses the total counter, adds one and refreshes the settings control. Padding is lost:
        /// "00000" becomes "1". Text that is not an integer makes int.Parse throw.
        /// </summary>
        public void IncrementCrimpNumber()
        {
            int int_val = int.Parse(this.totalCrimp);
            int_val++;
            this.totalCrimp = int_val.ToString();
            this.toolSettingsControl1.UpdateSettingsControl(this.doc.mSettingsDoc, totalCrimp, goodCrimp);
        }


        #endregion

        #region Events

        /// <summary>
        /// Send user text to device (this is the only way to update user text
        /// </summary>
        private void onTexttoDevice(object sender, EventArgs e)
        {
            // The change is sent only after the user answers Yes. The typed text is stored in doc
            // first, so UpdateParameters(false) writes it together with the rest of the current
            // settings.
            string msg = clsLanguage.Get("ID_ASK_MAJ_TXT");
            if (DialogResult.Yes == MessageBox.Show(msg, "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
            {
                doc.mSettingsDoc.Text = toolSettingsControl1.GetUserText();
                toolSettingsControl1.UpdateSettingsControl(doc.mSettingsDoc, totalCrimp, goodCrimp);
                UpdateParameters(false);
            }
        }

        /// <summary>
        /// Applies a dark theme at load time, overriding the designer colors. Direct children of
        /// each tab get a grey background and white text. Textboxes are switched to white with grey
        /// text, and buttons become flat red, except those named "button7" or "button8", which keep
        /// their background.
        /// </summary>
        private void OnDeviceFormLoad(object sender, EventArgs e)
        {
            this.BackColor = Color.Black;
            foreach (TabPage tab in this.tabControl1.TabPages)
            {
                tab.BackColor = Color.FromArgb(80,82,85);
                            
                foreach (Control control in tab.Controls)
                {
                    control.BackColor = Color.FromArgb(80,82,85);
                    control.ForeColor = Color.White;
                    if (control is GroupBox)
                    {
                        // Only one level inside a GroupBox is restyled; controls nested deeper
                        // keep their designer colors.
                        foreach (Control subcontrol in control.Controls)
                        {
                            subcontrol.ForeColor = Color.White;
                            TextBox tbox = subcontrol as TextBox;
                            if (tbox != null)
                            {
                                tbox.BackColor = Color.White;
                                tbox.ForeColor = Color.FromArgb(80, 82, 85);
                            }
                        }
                    }

                    TextBox tb = control as TextBox;
                    if (tb != null)
                    {
                        tb.BackColor = Color.White;
                        tb.ForeColor = Color.FromArgb(80, 82, 85);
                    }
                    Label L = control as Label;
                    if (L != null)
                    {
                        L.ForeColor = Color.White;
                    }
                    CheckBox C = control as CheckBox;
                    if (C != null)
                    {
                        C.ForeColor = Color.White;
                    }
                    Button b = control as Button;
                    if (b != null)
                    {
                        if (b.Name != "button7" && b.Name != "button8")
                        {
                            b.BackColor = Color.FromArgb(204, 0, 0);
                        }
                        b.FlatAppearance.BorderColor = Color.FromArgb(204, 0, 0);
                        b.FlatAppearance.BorderSize = 0;
                        b.FlatStyle = FlatStyle.Flat;
                        b.ForeColor = Color.White;
                    }
                }
            }

            // The header area is themed differently from the tabs: a white background with red
            // text on its direct children and black text inside the group boxes.
            this.toolStripContainer1.ContentPanel.BackColor = Color.White;
            foreach (Control control in this.toolStripContainer1.ContentPanel.Controls)
            {
                control.BackColor = Color.White;
                control.ForeColor = Color.FromArgb(224, 0, 0);
                // We end up here only having 2 groupboxes so much more elegant and simple to go find the controls in them
                if (control is GroupBox)
                {
                    foreach (var subControl in control.Controls)
                    {
                        ((Control)subControl).ForeColor = Color.Black;
                    }
                }
                // Inside a Panel only buttons are restyled, so progressBar1 in panel2 keeps the
                // white background set just above.
                Panel panelControl = control as Panel;
                if (panelControl != null)
                {
                    foreach (var subControl in panelControl.Controls)
                    {
                        Button b = subControl as Button;
                        if (b != null)
                        {
                            b.BackColor = Color.FromArgb(204, 0, 0);
                            b.FlatAppearance.BorderColor = Color.FromArgb(204, 0, 0);
                            b.FlatAppearance.BorderSize = 0;
                            b.FlatStyle = FlatStyle.Flat;
                            b.ForeColor = Color.White;
                        }
                    }
                }
            }
        }

        #endregion

        #region Utilitaries

        /// <summary>
        /// Returns the stored serial from application settings, or "" when none is stored, so
        /// callers can use Length and Substring without a null check.
        /// </summary>
        private string GetSerialNumber()
        {
            string result = Properties.Settings.Default.lastserial;
            if (result == null)
                return "";
            return result;
        }

        /// <summary>
        /// The serial is a four-digit prefix built from the year minus 2000 and the month, each as
        /// two digits, followed by a four-digit counter. When the stored prefix equals the current
        /// one, the counter goes up by one, for example P0041 becomes P0042. Otherwise the counter
        /// restarts at "0000".
        /// </summary>
        private void IncrementSerial()
        {
            string lastserial = GetSerialNumber();
            string year = "";
            // A stored value of four characters or fewer never matches, so it always restarts the
            // counter. A matching value shorter than eight characters starts from "0000" and
            // becomes "0001".
            if (lastserial.Length > 4)
                year = lastserial.Substring(0, 4);
            string newyear = string.Format("{0:00}{1:00}", DateTime.Now.Year - 2000, DateTime.Now.Month);
            string serial = "0000";
            if (year == newyear)
            {
                if(lastserial.Length>=8)
                    serial = lastserial.Substring(4, 4);
                // Counters past 9999 format with more than four digits, which would lengthen the
                // stored serial.
                int serialint = int.Parse(serial);
                serialint++;
                serial = string.Format("{0:0000}", serialint);
            }
            Properties.Settings.Default.lastserial = newyear + serial;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Writes the current four-digit prefix with a "0000" counter and saves it at once.
        /// </summary>
        private void ResetSerial()
        {
            string newyear = string.Format("{0:00}{1:00}", DateTime.Now.Year - 2000, DateTime.Now.Month);
            string serial = "0000";
            Properties.Settings.Default.lastserial = newyear + serial;
            Properties.Settings.Default.Save();
        }

        #endregion

        #region tool informations


        /// <summary>
        /// Retrieve device description, option to pass a description
        /// This description can then be used in other parts of the software
        /// </summary>
        /// <param name="_desc">If an _desc string is passed, it sill be used instead of polling device</param>
        private bool GetToolDescription(string _desc= "")
        {
           
            // A non-empty argument is parsed directly, so DeviceToForm can reuse the description
            // it already read. An empty or null argument makes the method poll USBToolManager
            // instead of the form's usb instance.
            string desc = _desc;
            if (String.IsNullOrEmpty(_desc))
            {
                desc = USBToolManager.GetDescription();
            }

            string[] parts = desc.Split(new char[] { '|' });
            if (parts.Length == 3)
            {
                // Field order in the string is name, serial, firmware, which maps parts[1] to
                // Serial and parts[0] to Name.
                toolInfo = new ToolInfo(parts[1], parts[0], parts[2]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// update tool's serial, name and version strings in eeprom
        /// </summary>
        private bool SetToolDescription(String name, String serial, String version)
        {
            // Passes version before serial to DeviceWriteInfo, which differs from this method's
            // own parameter order. Only an exact "OK" reply counts as success.
            if (USBToolManager.DeviceWriteInfo(name, version, serial).Equals("OK"))
                return true;
            return false;
        }

        #endregion

        #region FirmwareMethods

        /// <summary>
        /// Reads the file one byte at a time, appending each byte as a character, until the
        /// six-character marker "564552" appears at a position after index 0. It then reads ten
        /// more characters and builds the version from four two-character number pairs. It returns
        /// null when the marker is never found or when anything throws.
        /// </summary>
        private string ReadFirmwareVersion(String filename)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(filename, FileMode.Open);
                String firstline = "";
                String version = "";
                while (stream.CanRead)
                {
                    int value = stream.ReadByte();
                    if (value < 0)
                        break;
                    firstline += (char)value;

                    if (firstline.LastIndexOf("564552") > 0)
                    {
                        firstline = "";
                        // At end of file ReadByte returns -1, which is still appended here as a
                        // character.
                        for (int i = 0; i < 10; i++)
                        {
                            firstline += (char)stream.ReadByte();
                        }
                        version = "";
                        // Each pair is parsed as a decimal number minus 30, and characters 4–5 are
                        // skipped. For example, "3132xx3334" gives "12.34".
                        version += (Convert.ToInt32(firstline.Substring(0, 2)) - 30).ToString();
                        version += (Convert.ToInt32(firstline.Substring(2, 2)) - 30).ToString();
                        version += ".";
                        version += (Convert.ToInt32(firstline.Substring(6, 2)) - 30).ToString();
                        version += (Convert.ToInt32(firstline.Substring(8, 2)) - 30).ToString();
                        break;
                    }
                }
                stream.Close();
                if (version.Length > 0)
                    return version;
                else
                    return null;
            }
            catch
            {
                if (stream != null)
                    stream.Close();
                return null;
            }
        }

        #endregion

        #region xmlOptions

        void LoadControlOptions()
        {
            // The XML file sits in the folder of the executing assembly's first module, so the
            // path follows the program's install location, not the working directory.
            string fullfilename = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\ControlSettings.xml";
            // A missing file is created empty with CreateNew, and that empty stream is handed to
            // LoadFromXML. What comes back on empty input depends on ControlSettingsCollection.
            if (!new FileInfo(fullfilename).Exists)
            {
                FileStream fs = new FileStream(fullfilename, FileMode.CreateNew);
                this.controlSettings = ControlSettingsCollection.LoadFromXML(fs);
                fs.Close();
            }
            else
            {
                FileStream fs = new FileStream(fullfilename, FileMode.OpenOrCreate);
                this.controlSettings = ControlSettingsCollection.LoadFromXML(fs);
                fs.Close();
            }
        }

        /// <summary>
        /// Saves only when the options file already exists, as it does after LoadControlOptions has
        /// run. Truncate empties the file before the collection is written.
        /// </summary>
        void SaveControlOptions()
        {
            string fullfilename = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\ControlSettings.xml";
            if (new FileInfo(fullfilename).Exists)
            {
                FileStream fs = new FileStream(fullfilename, FileMode.Truncate);
                this.controlSettings.SaveAsXML(fs);
                fs.Close();
            }
        }

        #endregion

        #region connectContributions
        /// <summary>
        /// Show available printers and save selected printer in settings
        /// </summary>
        private void OnPrinter(object sender, EventArgs e)
        {
            // Starts from default printer settings, and stores the chosen printer name in
            // application settings only when the dialog returns OK.
            PrintDialog printdialog = new PrintDialog();
            printdialog.PrinterSettings = new System.Drawing.Printing.PrinterSettings();
            if (DialogResult.OK == printdialog.ShowDialog(this))
            {
                Properties.Settings.Default.printername = printdialog.PrinterSettings.PrinterName;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Show folder browser and save selected folder in settings
        /// </summary>
        private void OnDataStorageClick(object sender, EventArgs e)
        {
            // Saves the chosen folder path at once; cancelling leaves the stored folder unchanged.
            FolderBrowserDialog fbdlg = new FolderBrowserDialog();
            if (fbdlg.ShowDialog() == DialogResult.OK)
            {
                Properties.Settings.Default.savefolder = fbdlg.SelectedPath;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Check if a particular printer is installed
        /// </summary>
        bool CheckPrinterInstalled(string printerName)
        {
            // Compares printerName with each installed printer name using exact, case-sensitive
            // string equality. A null printerName throws on the first comparison, and an empty
            // printer list returns false.
            for (int i = 0; i < System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count; i++)
            {
                if (printerName.Equals(System.Drawing.Printing.PrinterSettings.InstalledPrinters[i]))
                    return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Handler wired to the settings tab's Click event in InitializeComponent; clicks on the
        /// tab do nothing.
        /// </summary>
        private void SettingsTab_Click(object sender, EventArgs e)
        {

        }


        #region tabletPCmods
        /// <summary>
        /// Mods tablet's form facilitation
        /// </summary>
        private class LabelEx : Label
        {
            /// <summary>
            /// Builds a right-aligned label set to 9 points in the base label's font family, with
            /// its text given at construction.
            /// </summary>
            public LabelEx(string text)
            {
                Font = new Font(base.Font.FontFamily, 9f);
                this.TextAlign = ContentAlignment.MiddleRight;
                this.Text = text;
            }
        }
        #endregion
	}
}
