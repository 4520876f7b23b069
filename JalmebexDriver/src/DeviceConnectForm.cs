/*
 * A topmost dialog that waits for the tonometer during driver install, or lets the user cancel or
 * proceed without it. Windows device-change messages reach WndProc, which calls IsDeviceConnected
 * with the caller's name fragments and, when that returns true, sets the detected flag and ends
 * the message loop. The caller sets SearchedDeviceNameFragments before showing the form and reads
 * DeviceDetected and InstallCancelled once the loop ends.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Jalmebex.Driver
{
    public class DeviceConnectForm : Form
    {
        private const int WM_DEVICECHANGE = 0x219;      // 537
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        public bool deviceDetected;
        public bool installCancelled;
        /// <summary>
        /// Passed unchanged to IsDeviceConnected on every device-node change.
        /// </summary>
        private string[] nameFragments;

        private IContainer components;
        private Button cancelButton;
        private Label confirmTextLabel;
        private Button confirmButton;

        public DeviceConnectForm()
        {
            InitializeComponent();
        }

        #region Event handlers
        protected override void OnShown(EventArgs e)
        {
            BringToFront();
        }

        private void CancelButton_Click(object sender, System.EventArgs e)
        {
            deviceDetected = false;
            installCancelled = true;
            Application.Exit();
        }

        private void ConfirmButton_Click(object sender, System.EventArgs e)
        {
            // Leaves both flags false, so the caller sees neither detection nor cancellation.
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The device is checked only on DBT_DEVNODES_CHANGED.
            if (m.Msg == WM_DEVICECHANGE && (int)m.WParam == DBT_DEVNODES_CHANGED &&
                UnsafeNativeMethods.IsDeviceConnected(Handle, nameFragments))
            {
                deviceDetected = true;
                Application.Exit();
            }
        }
        #endregion

        #region Properties

        public bool DeviceDetected => deviceDetected;

        public bool InstallCancelled =>
            installCancelled;

        public string[] SearchedDeviceNameFragments
        {
            get => nameFragments;
            set => nameFragments = value;
        }

        #endregion

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DeviceConnectForm));
            cancelButton = new Button();
            confirmTextLabel = new Label();
            confirmButton = new Button();
            SuspendLayout();
            //
            // cancelButton
            //
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.Location = new System.Drawing.Point(421, 245);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(93, 36);
            cancelButton.TabIndex = 0;
            cancelButton.Text = "&Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += new EventHandler(CancelButton_Click);
            //
            // confirmTextLabel
            //
            confirmTextLabel.AutoEllipsis = true;
            confirmTextLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            confirmTextLabel.Location = new System.Drawing.Point(12, 9);
            confirmTextLabel.Name = "confirmTextLabel";
            confirmTextLabel.Size = new System.Drawing.Size(502, 233);
            confirmTextLabel.TabIndex = 1;
            confirmTextLabel.Text = resources.GetString("confirmTextLabel.Text");
            //
            // confirmButton
            //
            confirmButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            confirmButton.Location = new System.Drawing.Point(171, 245);
            confirmButton.Name = "confirmButton";
            confirmButton.Size = new System.Drawing.Size(233, 36);
            confirmButton.TabIndex = 2;
            confirmButton.Text = "Proceed without connecting the device\r\n[NOT RECOMMENDED]";
            confirmButton.UseVisualStyleBackColor = true;
            confirmButton.Click += new EventHandler(ConfirmButton_Click);
            //
            // DeviceConnectForm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(526, 293);
            Controls.Add(confirmButton);
            Controls.Add(confirmTextLabel);
            Controls.Add(cancelButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DeviceConnectForm";
            ShowIcon = false;
            Text = "Install Driver for Jalmebex Tonometer";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
