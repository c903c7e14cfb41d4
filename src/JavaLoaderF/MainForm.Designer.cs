namespace JavaLoaderF
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Speed = new System.Windows.Forms.Label();
            this.Counter = new System.Windows.Forms.Label();
            this.State0 = new System.Windows.Forms.Label();
            this.State1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Speed
            // 
            this.Speed.AutoSize = true;
            this.Speed.Location = new System.Drawing.Point(12, 9);
            this.Speed.Name = "Speed";
            this.Speed.TabIndex = 0;
            // 
            // Counter
            // 
            this.Counter.AutoSize = true;
            this.Counter.Location = new System.Drawing.Point(12, 30);
            this.Counter.Name = "Counter";
            this.Counter.TabIndex = 1;
            // 
            // State0
            // 
            this.State0.AutoSize = true;
            this.State0.Location = new System.Drawing.Point(12, 250);
            this.State0.Name = "State0";
            this.State0.TabIndex = 2;
            // 
            // State1
            // 
            this.State1.AutoSize = true;
            this.State1.Location = new System.Drawing.Point(12, 271);
            this.State1.Name = "State1";
            this.State1.TabIndex = 3;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(300, 300);
            this.Controls.Add(this.Speed);
            this.Controls.Add(this.Counter);
            this.Controls.Add(this.State0);
            this.Controls.Add(this.State1);
            this.Name = "MainForm";
            this.Text = "ValraVan";
            this.TransparencyKey = System.Drawing.Color.FromArgb(((int)(((byte)(8)))), ((int)(((byte)(255)))), ((int)(((byte)(0)))));
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.Label Speed;
        public System.Windows.Forms.Label Counter;
        public System.Windows.Forms.Label State0;
        public System.Windows.Forms.Label State1;
    }
}
