namespace QuaneVex.SmartUpdates.UpdateSplash
{
    partial class SecondUC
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecondUC));
            this.lbl_description = new System.Windows.Forms.Label();
            this.lbl_title = new System.Windows.Forms.Label();
            this.lbl_company = new System.Windows.Forms.Label();
            this.lbl_patchInfo = new System.Windows.Forms.Label();
            this.lbl_email = new System.Windows.Forms.Label();
            this.lbl_phone = new System.Windows.Forms.Label();
            this.lbl_patchProgress = new System.Windows.Forms.Label();
            this.loadingCircle1 = new MRG.Controls.UI.LoadingCircle();
            this.progressBar_patch = new CustomProgressBar();
            this.SuspendLayout();
            // 
            // lbl_description
            // 
            resources.ApplyResources(this.lbl_description, "lbl_description");
            this.lbl_description.BackColor = System.Drawing.Color.Transparent;
            this.lbl_description.ForeColor = System.Drawing.Color.White;
            this.lbl_description.Name = "lbl_description";
            this.lbl_description.UseMnemonic = false;
            // 
            // lbl_title
            // 
            resources.ApplyResources(this.lbl_title, "lbl_title");
            this.lbl_title.BackColor = System.Drawing.Color.Transparent;
            this.lbl_title.ForeColor = System.Drawing.Color.White;
            this.lbl_title.Name = "lbl_title";
            this.lbl_title.UseMnemonic = false;
            // 
            // lbl_company
            // 
            resources.ApplyResources(this.lbl_company, "lbl_company");
            this.lbl_company.BackColor = System.Drawing.Color.Transparent;
            this.lbl_company.ForeColor = System.Drawing.Color.White;
            this.lbl_company.Name = "lbl_company";
            this.lbl_company.UseMnemonic = false;
            // 
            // lbl_email
            // 
            resources.ApplyResources(this.lbl_email, "lbl_email");
            this.lbl_email.BackColor = System.Drawing.Color.Transparent;
            this.lbl_email.ForeColor = System.Drawing.Color.White;
            this.lbl_email.Name = "lbl_email";
            this.lbl_email.UseMnemonic = false;
            // 
            // lbl_phone
            // 
            resources.ApplyResources(this.lbl_phone, "lbl_phone");
            this.lbl_phone.BackColor = System.Drawing.Color.Transparent;
            this.lbl_phone.ForeColor = System.Drawing.Color.White;
            this.lbl_phone.Name = "lbl_phone";
            this.lbl_phone.UseMnemonic = false;
            // 
            // lbl_patchProgress
            // 
            resources.ApplyResources(this.lbl_patchProgress, "lbl_patchProgress");
            this.lbl_patchProgress.BackColor = System.Drawing.Color.Transparent;
            this.lbl_patchProgress.ForeColor = System.Drawing.Color.White;
            this.lbl_patchProgress.Name = "lbl_patchProgress";
            this.lbl_patchProgress.UseMnemonic = false;
            // 
            // loadingCircle1
            // 
            this.loadingCircle1.Active = false;
            resources.ApplyResources(this.loadingCircle1, "loadingCircle1");
            this.loadingCircle1.BackColor = System.Drawing.Color.Transparent;
            this.loadingCircle1.Color = System.Drawing.Color.WhiteSmoke;
            this.loadingCircle1.InnerCircleRadius = 5;
            this.loadingCircle1.Name = "loadingCircle1";
            this.loadingCircle1.InnerCircleRadius = 39;
            this.loadingCircle1.OuterCircleRadius = 40;
            this.loadingCircle1.SpokeThickness = 15;
            this.loadingCircle1.NumberSpoke = 8;
            this.loadingCircle1.RotationSpeed = 240;
            // 
            // lbl_patchInfo
            // 
            this.lbl_patchInfo.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.lbl_patchInfo, "lbl_patchInfo");
            this.lbl_patchInfo.ForeColor = System.Drawing.Color.White;
            this.lbl_patchInfo.Name = "lbl_patchInfo";
            this.lbl_patchInfo.UseMnemonic = false;
            this.lbl_patchInfo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            // 
            // progressBar_patch
            // 
            this.progressBar_patch.Name = "progressBar_patch";
            this.progressBar_patch.Size = this.lbl_patchProgress.Size;
            this.progressBar_patch.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar_patch.Visible = false;
            this.progressBar_patch.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.progressBar_patch.Location = new System.Drawing.Point(this.lbl_patchInfo.Location.X, this.lbl_patchInfo.Location.Y - this.progressBar_patch.Height - 5);
            // 
            // SecondUC
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            this.Controls.Add(this.lbl_phone);
            this.Controls.Add(this.lbl_email);
            this.Controls.Add(this.lbl_patchProgress);
            this.Controls.Add(this.progressBar_patch);
            this.Controls.Add(this.lbl_patchInfo);
            this.Controls.Add(this.loadingCircle1);
            this.Controls.Add(this.lbl_description);
            this.Controls.Add(this.lbl_title);
            this.Controls.Add(this.lbl_company);
            this.Name = "SecondUC";
            this.ResumeLayout(false);
        }

        private MRG.Controls.UI.LoadingCircle loadingCircle1;
        private System.Windows.Forms.Label lbl_description;
        private System.Windows.Forms.Label lbl_title;
        private System.Windows.Forms.Label lbl_company;
        private System.Windows.Forms.Label lbl_patchInfo;
        private System.Windows.Forms.Label lbl_email;
        private System.Windows.Forms.Label lbl_phone;
        private System.Windows.Forms.Label lbl_patchProgress;
        private CustomProgressBar progressBar_patch;
    }
}
