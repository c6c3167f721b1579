namespace RDCShell
{
    partial class mainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            this.rdp = new AxMSTSCLib.AxMsRdpClient9NotSafeForScripting();
            this.SuspendLayout();
            // 
            // rdp
            // 
            this.rdp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rdp.OnConnected += new System.EventHandler(this.rdp_OnConnected);
            this.rdp.OnLoginComplete += new System.EventHandler(this.rdp_OnLoginComplete);
            this.rdp.OnDisconnected += new AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEventHandler(this.rdp_OnDisconnected);
            // 
            // mainForm
            // 
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.rdp);
            this.Name = "mainForm";
            this.Load += new System.EventHandler(this.mainForm_Load);
            this.ResumeLayout(false);

        }

        #endregion

        public AxMSTSCLib.AxMsRdpClient9NotSafeForScripting rdp;
    }
}
