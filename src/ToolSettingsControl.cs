/*
 * Windows Forms user control that shows a tool's crimp counters and the user text of its settings
 * record. UpdateSettingsControl stores the settings object and the normalized counts it is given,
 * then SettingsToForm derives the label values from them. GetUserText returns the text box
 * contents, including any edits. The Load handler recolours child controls, and
 * InitializeComponent builds the layout from the control's resources.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CrimpControlSoftware {
    public class ToolSettingsControl : UserControl {
        #region Properties
        public bool updateOnFlash;
        #endregion

        #region Definitions
        /// <summary>
        /// Holds the reference passed to UpdateSettingsControl rather than a copy, so later changes
        /// by the caller show up on the next refresh.
        /// </summary>
        private SettingsClass settingsDoc = new SettingsClass();
        /// <summary>
        /// Counters stored as normalized decimal text with no leading zeros, and reparsed as int in
        /// SettingsToForm.
        /// </summary>
        private string crimps = "00000";
        private string good = "00000";
        #endregion
        private System.ComponentModel.IContainer components;
        private Label Crimp_Good_Label;
        private Label label4;
        private Label label1;
        private Label Crimp_Maint_Cycle;
        private TextBox textBox1;
        private GroupBox groupBox17;
        private Label label46;
        private Label Crimp_Number_Label;
        private GroupBox groupBox7;
        private Label Crimp_Stop_Label;
        private Label label16;
        private Label Crimp_Service_Label;
        private Label label17;

        #region Constructor
        public ToolSettingsControl()
        {
            this.InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Метод, возвращающий настройки на UI
        /// </summary>
        /// <param name="settings">Класс, в котором хранятся все настройки для последующего использования</param>
        /// <param name="totalcrimps">Количество прессовок, полученное с блока управления</param>
        /// <param name="goodcrimps">Количество правильных прессовок, полученное с блока управления</param>
        #region UpdateSettingsTab
        public void UpdateSettingsControl(SettingsClass settings, string totalcrimps, string goodcrimps)
        {
            this.settingsDoc = settings;
            // uint.Parse strips leading zeros ("00120" → "120") and throws on a sign or non-digit
            // text. The fields must be set before SettingsToForm runs, and a null settings object
            // fails there.
            this.crimps = uint.Parse(totalcrimps).ToString();
            this.good = uint.Parse(goodcrimps).ToString();

            this.SettingsToForm();
        }
        #endregion

        /// <summary>
        /// Метод передачи текста на SettingsClass
        /// </summary>
        /// <returns>Текст заметки</returns>
        #region GetUserText 
        public string GetUserText() {
            return textBox1.Text;
        }
        #endregion

        /// <summary>
        /// Метод вывода настроек на форму
        /// </summary>
        #region SettingsToForm
        private void SettingsToForm() {
            // Adds the tool's total count to the stored service figure. For example, 120 crimps
            // and Crimps_servicing "1000" show "1120". Counts above int.MaxValue, which uint.Parse
            // accepted, throw OverflowException here.
            Crimp_Number_Label.Text = Convert.ToString(int.Parse(crimps) + int.Parse(this.settingsDoc.Crimps_servicing));
            Crimp_Maint_Cycle.Text = this.settingsDoc.Crimps_servicing;
            Crimp_Service_Label.Text = crimps;
            // Crimps left before blocking: with the default 20000 and 120 crimps the label shows
            // 19880, and it goes negative once the count passes the limit.
            Crimp_Stop_Label.Text = Convert.ToString(int.Parse(this.settingsDoc.Crimps_blocking) - int.Parse(crimps));
            Crimp_Good_Label.Text = good;

            // Shows the record's text with any trailing padding spaces kept.
            textBox1.Text = this.settingsDoc.Text;
        }

        private void ToolSettingsControlLoad(object sender, EventArgs e) {
            // Walks only direct children and one level inside each GroupBox. textBox1 sits
            // directly on the control, so it keeps the red foreground set in the next step rather
            // than the grey used for text boxes inside group boxes.
            foreach (Control control in this.Controls)
            {
                // Every direct child, group boxes included, gets a red foreground first; the
                // branches below then override this for group box contents and buttons.
                control.ForeColor = Color.FromArgb(224, 0, 0);

                GroupBox gb = control as GroupBox;
                if (gb != null)
                {
                    foreach(Control embededcontrol in gb.Controls)
                    {
                        TextBox tb = embededcontrol as TextBox;
                        if (tb != null)
                        {
                            tb.BackColor = Color.White;
                            tb.ForeColor = Color.FromArgb(80, 82, 85);
                        }

                        Label lb = embededcontrol as Label;
                        if (lb != null)
                        {
                            lb.ForeColor = Color.White;
                        }

                        CheckBox cb = embededcontrol as CheckBox;
                        if (cb != null)
                        {
                            cb.ForeColor = Color.White;
                        }

                        NumericUpDown num = embededcontrol as NumericUpDown;
                        if (num != null)
                        {
                            num.BackColor = Color.White;
                            num.ForeColor = Color.FromArgb(80, 82, 85);
                        }

                        ComboBox cbx = embededcontrol as ComboBox;
                        if (cbx != null)
                        {
                            cbx.BackColor = Color.White;
                            cbx.ForeColor = Color.FromArgb(80, 82, 85);
                        }
                    }
                }

                Button bt = control as Button;
                if (bt != null) {
                    bt.BackColor = Color.FromArgb(204, 0, 0);
                    bt.FlatAppearance.BorderColor = Color.FromArgb(204, 0, 0);
                    bt.FlatAppearance.BorderSize = 0;
                    bt.FlatStyle = FlatStyle.Flat;
                    bt.ForeColor = Color.White;
                }
            }
        }

        #endregion

        #region Dispose 
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container only on explicit disposal; the base call disposes
            // the child controls.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region InitializeComponent 
        /// <summary>
        /// Creates the labels, text box and two group boxes, applies their positions and texts from
        /// the control's resources with layout suspended, and hooks the Load handler that recolours
        /// them.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToolSettingsControl));
            this.groupBox17 = new System.Windows.Forms.GroupBox();
            this.Crimp_Maint_Cycle = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label46 = new System.Windows.Forms.Label();
            this.Crimp_Number_Label = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.Crimp_Good_Label = new System.Windows.Forms.Label();
            this.Crimp_Stop_Label = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.Crimp_Service_Label = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.groupBox17.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox17
            // 
            this.groupBox17.Controls.Add(this.Crimp_Maint_Cycle);
            this.groupBox17.Controls.Add(this.label1);
            this.groupBox17.Controls.Add(this.label46);
            this.groupBox17.Controls.Add(this.Crimp_Number_Label);
            resources.ApplyResources(this.groupBox17, "groupBox17");
            this.groupBox17.Name = "groupBox17";
            this.groupBox17.TabStop = false;
            // 
            // Crimp_Maint_Cycle
            // 
            resources.ApplyResources(this.Crimp_Maint_Cycle, "Crimp_Maint_Cycle");
            this.Crimp_Maint_Cycle.Name = "Crimp_Maint_Cycle";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            this.label1.Tag = "";
            // 
            // label46
            // 
            resources.ApplyResources(this.label46, "label46");
            this.label46.Name = "label46";
            this.label46.Tag = "";
            // 
            // Crimp_Number_Label
            // 
            resources.ApplyResources(this.Crimp_Number_Label, "Crimp_Number_Label");
            this.Crimp_Number_Label.Name = "Crimp_Number_Label";
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.label4);
            this.groupBox7.Controls.Add(this.Crimp_Good_Label);
            this.groupBox7.Controls.Add(this.Crimp_Stop_Label);
            this.groupBox7.Controls.Add(this.label16);
            this.groupBox7.Controls.Add(this.Crimp_Service_Label);
            this.groupBox7.Controls.Add(this.label17);
            resources.ApplyResources(this.groupBox7, "groupBox7");
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.TabStop = false;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            this.label4.Tag = "";
            // 
            // Crimp_Good_Label
            // 
            resources.ApplyResources(this.Crimp_Good_Label, "Crimp_Good_Label");
            this.Crimp_Good_Label.Name = "Crimp_Good_Label";
            // 
            // Crimp_Stop_Label
            // 
            resources.ApplyResources(this.Crimp_Stop_Label, "Crimp_Stop_Label");
            this.Crimp_Stop_Label.Name = "Crimp_Stop_Label";
            // 
            // label16
            // 
            resources.ApplyResources(this.label16, "label16");
            this.label16.Name = "label16";
            this.label16.Tag = "";
            // 
            // Crimp_Service_Label
            // 
            resources.ApplyResources(this.Crimp_Service_Label, "Crimp_Service_Label");
            this.Crimp_Service_Label.Name = "Crimp_Service_Label";
            // 
            // label17
            // 
            resources.ApplyResources(this.label17, "label17");
            this.label17.Name = "label17";
            this.label17.Tag = "";
            // 
            // textBox1
            // 
            resources.ApplyResources(this.textBox1, "textBox1");
            this.textBox1.Name = "textBox1";
            // 
            // ToolSettingsControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.groupBox17);
            this.Controls.Add(this.groupBox7);
            this.Name = "ToolSettingsControl";
            this.Load += new System.EventHandler(this.ToolSettingsControlLoad);
            this.groupBox17.ResumeLayout(false);
            this.groupBox17.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
