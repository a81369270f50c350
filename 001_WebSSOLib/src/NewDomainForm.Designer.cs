using Microsoft.VisualBasic.CompilerServices;
namespace WebSSOLib;

[DesignerGenerated()]
internal partial class NewDomainForm : System.Windows.Forms.Form
{
    // Form overrides dispose to clean up source component list.
    [System.Diagnostics.DebuggerNonUserCode()]
protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing && components is not null)
            {
                components.Dispose();
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    // Required by the Windows Form Designer
    private System.ComponentModel.IContainer components;

    // NOTE: The following procedure is required by the Windows Form Designer
    // It can be modified using the Windows Form Designer.  
    // Do not modify it using the code editor.
    [System.Diagnostics.DebuggerStepThrough()]
private void InitializeComponent()
    {
        DoneButton = new System.Windows.Forms.Button();
        Label1 = new System.Windows.Forms.Label();
        domainbox = new System.Windows.Forms.TextBox();
        exacthost = new System.Windows.Forms.CheckBox();
        domainnotesbox = new System.Windows.Forms.TextBox();
        Label2 = new System.Windows.Forms.Label();
        Cancel_Button = new System.Windows.Forms.Button();
        SuspendLayout();
        // 
        // DoneButton
        // 
        DoneButton.Location = new System.Drawing.Point(348, 432);
        DoneButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        DoneButton.Name = "DoneButton";
        DoneButton.Size = new System.Drawing.Size(112, 36);
        DoneButton.TabIndex = 4;
        DoneButton.Text = "Done";
        DoneButton.UseVisualStyleBackColor = true;
        // 
        // Label1
        // 
        Label1.AutoSize = true;
        Label1.Location = new System.Drawing.Point(33, 34);
        Label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        Label1.Name = "Label1";
        Label1.Size = new System.Drawing.Size(123, 25);
        Label1.TabIndex = 11;
        Label1.Text = "New Domain";
        // 
        // domainbox
        // 
        domainbox.Location = new System.Drawing.Point(38, 64);
        domainbox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        domainbox.Name = "domainbox";
        domainbox.Size = new System.Drawing.Size(422, 30);
        domainbox.TabIndex = 0;
        // 
        // exacthost
        // 
        exacthost.AutoSize = true;
        exacthost.Checked = true;
        exacthost.CheckState = System.Windows.Forms.CheckState.Checked;
        exacthost.Location = new System.Drawing.Point(38, 104);
        exacthost.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        exacthost.Name = "exacthost";
        exacthost.Size = new System.Drawing.Size(128, 29);
        exacthost.TabIndex = 1;
        exacthost.Text = "Exact Host";
        exacthost.UseVisualStyleBackColor = true;
        // 
        // domainnotesbox
        // 
        domainnotesbox.Location = new System.Drawing.Point(38, 177);
        domainnotesbox.Multiline = true;
        domainnotesbox.Name = "domainnotesbox";
        domainnotesbox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        domainnotesbox.Size = new System.Drawing.Size(422, 232);
        domainnotesbox.TabIndex = 2;
        // 
        // Label2
        // 
        Label2.AutoSize = true;
        Label2.Location = new System.Drawing.Point(33, 149);
        Label2.Name = "Label2";
        Label2.Size = new System.Drawing.Size(63, 25);
        Label2.TabIndex = 55;
        Label2.Text = "Notes";
        // 
        // Cancel_Button
        // 
        Cancel_Button.Location = new System.Drawing.Point(217, 432);
        Cancel_Button.Name = "Cancel_Button";
        Cancel_Button.Size = new System.Drawing.Size(112, 36);
        Cancel_Button.TabIndex = 3;
        Cancel_Button.Text = "Cancel";
        Cancel_Button.UseVisualStyleBackColor = true;
        // 
        // NewDomainForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(12.0F, 25.0F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(492, 483);
        Controls.Add(Cancel_Button);
        Controls.Add(Label2);
        Controls.Add(domainnotesbox);
        Controls.Add(exacthost);
        Controls.Add(domainbox);
        Controls.Add(Label1);
        Controls.Add(DoneButton);
        Font = new System.Drawing.Font("Microsoft Sans Serif", 12.0F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "NewDomainForm";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Domain";
        TopMost = true;
        ResumeLayout(false);
        PerformLayout();
    }

    internal virtual System.Windows.Forms.Button DoneButton
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _DoneButton;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            System.EventHandler value0 = DoneButton_Click;
            var wasDoneButton = _DoneButton;
            if (wasDoneButton is not null)
            {
                wasDoneButton.Click -= value0;
            }

            _DoneButton = value;
            if (_DoneButton is not null)
            {
                _DoneButton.Click += value0;
            }
        }
    }

    private System.Windows.Forms.Button _DoneButton;
    internal virtual System.Windows.Forms.Label Label1
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _Label1;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            _Label1 = value;
        }
    }

    private System.Windows.Forms.Label _Label1;
    internal virtual System.Windows.Forms.TextBox domainbox
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _domainbox;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            _domainbox = value;
        }
    }

    private System.Windows.Forms.TextBox _domainbox;
    internal virtual System.Windows.Forms.CheckBox exacthost
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _exacthost;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            _exacthost = value;
        }
    }

    private System.Windows.Forms.CheckBox _exacthost;
    internal virtual System.Windows.Forms.TextBox domainnotesbox
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _domainnotesbox;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            _domainnotesbox = value;
        }
    }

    private System.Windows.Forms.TextBox _domainnotesbox;
    internal virtual System.Windows.Forms.Label Label2
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _Label2;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            _Label2 = value;
        }
    }

    private System.Windows.Forms.Label _Label2;
    internal virtual System.Windows.Forms.Button Cancel_Button
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        get
        {
            return _Cancel_Button;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            System.EventHandler value0 = CancelButton_Click;
            var wasCancel_Button = _Cancel_Button;
            if (wasCancel_Button is not null)
            {
                wasCancel_Button.Click -= value0;
            }

            _Cancel_Button = value;
            if (_Cancel_Button is not null)
            {
                _Cancel_Button.Click += value0;
            }
        }
    }

    private System.Windows.Forms.Button _Cancel_Button;
}
