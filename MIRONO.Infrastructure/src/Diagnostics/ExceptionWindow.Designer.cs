namespace MIRONO.Infrastructure.Diagnostics
{
    internal partial class ExceptionWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose( );
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._textBox1 = new System.Windows.Forms.TextBox();
            this._menuStrip1 = new System.Windows.Forms.MenuStrip();
            this._fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._saveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this._emailMi = new System.Windows.Forms.ToolStripMenuItem();
            this._toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._closeToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this._optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._includeModulesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._createDumpFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this._pictureBox1 = new System.Windows.Forms.PictureBox();
            this._friendlyMessage = new System.Windows.Forms.Label();
            this._label2 = new System.Windows.Forms.Label();
            this._menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // _textBox1
            // 
            this._textBox1.AcceptsReturn = true;
            this._textBox1.AcceptsTab = true;
            this._textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._textBox1.BackColor = System.Drawing.SystemColors.HighlightText;
            this._textBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._textBox1.Location = new System.Drawing.Point(0, 100);
            this._textBox1.Multiline = true;
            this._textBox1.Name = "_textBox1";
            this._textBox1.ReadOnly = true;
            this._textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this._textBox1.Size = new System.Drawing.Size(492, 186);
            this._textBox1.TabIndex = 0;
            this._textBox1.WordWrap = false;
            this._textBox1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ExceptionWindowKeyUp);
            // 
            // _menuStrip1
            // 
            this._menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._fileToolStripMenuItem,
            this._optionsToolStripMenuItem});
            this._menuStrip1.Location = new System.Drawing.Point(0, 0);
            this._menuStrip1.Name = "_menuStrip1";
            this._menuStrip1.Size = new System.Drawing.Size(492, 24);
            this._menuStrip1.TabIndex = 2;
            this._menuStrip1.Text = "menuStrip1";
            // 
            // _fileToolStripMenuItem
            // 
            this._fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._saveAsToolStripMenuItem,
            this._copyToolStripMenuItem,
            this._toolStripSeparator2,
            this._emailMi,
            this._toolStripSeparator1,
            this._closeToolStripMenuItem1});
            this._fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this._fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this._fileToolStripMenuItem.Text = "File";
            // 
            // _saveAsToolStripMenuItem
            // 
            this._saveAsToolStripMenuItem.Name = "saveAsToolStripMenuItem";
            this._saveAsToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            this._saveAsToolStripMenuItem.Text = "Save As...";
            this._saveAsToolStripMenuItem.ToolTipText = "Save exception message to file.";
            this._saveAsToolStripMenuItem.Click += new System.EventHandler(this.SaveAsToolStripMenuItemClick);
            // 
            // _copyToolStripMenuItem
            // 
            this._copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this._copyToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
            this._copyToolStripMenuItem.Text = "Copy";
            this._copyToolStripMenuItem.ToolTipText = "Copy exception message to clipboard.";
            this._copyToolStripMenuItem.Click += new System.EventHandler(this.CopyButtonClick);
            // 
            // _toolStripSeparator2
            // 
            this._toolStripSeparator2.Name = "toolStripSeparator2";
            this._toolStripSeparator2.Size = new System.Drawing.Size(120, 6);
            // 
            // _emailMi
            // 
            this._emailMi.Name = "emailMI";
            this._emailMi.Size = new System.Drawing.Size(123, 22);
            this._emailMi.Text = "eMail";
            this._emailMi.Click += new System.EventHandler(this.EmailMiClick);
            // 
            // _toolStripSeparator1
            // 
            this._toolStripSeparator1.Name = "toolStripSeparator1";
            this._toolStripSeparator1.Size = new System.Drawing.Size(120, 6);
            // 
            // _closeToolStripMenuItem1
            // 
            this._closeToolStripMenuItem1.Name = "closeToolStripMenuItem1";
            this._closeToolStripMenuItem1.Size = new System.Drawing.Size(123, 22);
            this._closeToolStripMenuItem1.Text = "Close";
            this._closeToolStripMenuItem1.ToolTipText = "Close this dialog";
            this._closeToolStripMenuItem1.Click += new System.EventHandler(this.Button1Click);
            // 
            // _optionsToolStripMenuItem
            // 
            this._optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._includeModulesToolStripMenuItem,
            this._createDumpFileToolStripMenuItem});
            this._optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this._optionsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this._optionsToolStripMenuItem.Text = "Options";
            this._optionsToolStripMenuItem.ToolTipText = "Include loaded module information in exception message.";
            // 
            // _includeModulesToolStripMenuItem
            // 
            this._includeModulesToolStripMenuItem.Name = "includeModulesToolStripMenuItem";
            this._includeModulesToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this._includeModulesToolStripMenuItem.Text = "Include Modules";
            this._includeModulesToolStripMenuItem.Click += new System.EventHandler(this.IncludeModulesToolStripMenuItemClick);
            // 
            // _createDumpFileToolStripMenuItem
            // 
            this._createDumpFileToolStripMenuItem.Name = "createDumpFileToolStripMenuItem";
            this._createDumpFileToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this._createDumpFileToolStripMenuItem.Text = "Create Dump File";
            this._createDumpFileToolStripMenuItem.Click += new System.EventHandler(this.CreateDumpFileToolStripMenuItemClick);
            // 
            // _pictureBox1
            // 
            this._pictureBox1.Image = ((System.Drawing.Image)(MIRONO.Infrastructure.Properties.Resources.bullet_ball_glass_red));
            this._pictureBox1.Location = new System.Drawing.Point(0, 27);
            this._pictureBox1.Name = "_pictureBox1";
            this._pictureBox1.Size = new System.Drawing.Size(55, 50);
            this._pictureBox1.TabIndex = 3;
            this._pictureBox1.TabStop = false;
            // 
            // _friendlyMessage
            // 
            this._friendlyMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._friendlyMessage.Location = new System.Drawing.Point(61, 28);
            this._friendlyMessage.Name = "_friendlyMessage";
            this._friendlyMessage.Size = new System.Drawing.Size(419, 51);
            this._friendlyMessage.TabIndex = 5;
            this._friendlyMessage.Text = "label1";
            // 
            // _label2
            // 
            this._label2.AutoSize = true;
            this._label2.Location = new System.Drawing.Point(12, 83);
            this._label2.Name = "_label2";
            this._label2.Size = new System.Drawing.Size(39, 13);
            this._label2.TabIndex = 6;
            this._label2.Text = "Details";
            // 
            // ExceptionWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 286);
            this.Controls.Add(this._label2);
            this.Controls.Add(this._friendlyMessage);
            this.Controls.Add(this._pictureBox1);
            this.Controls.Add(this._textBox1);
            this.Controls.Add(this._menuStrip1);
            this.MainMenuStrip = this._menuStrip1;
            this.MinimizeBox = false;
            this.Name = "ExceptionWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "An error has occured";
            this.TopMost = true;
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ExceptionWindowKeyUp);
            this._menuStrip1.ResumeLayout(false);
            this._menuStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        

        #endregion

        private System.Exception _currentException;
        private System.Windows.Forms.MenuStrip _menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem _fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _saveAsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator _toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem _closeToolStripMenuItem1;
        private System.Windows.Forms.SaveFileDialog _saveFileDialog1;
        private System.Windows.Forms.PictureBox _pictureBox1;
        private System.Windows.Forms.Label _friendlyMessage;
        private System.Windows.Forms.Label _label2;
        private System.Windows.Forms.ToolStripMenuItem _copyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _includeModulesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _createDumpFileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem _emailMi;
        private System.Windows.Forms.ToolStripSeparator _toolStripSeparator2;
        private System.Windows.Forms.TextBox _textBox1;
    }
}
