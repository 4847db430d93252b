/*
 * Borderless, taskbar-less pop-up holding one text box for in-place editing: Enter or Tab stores
 * the box text and closes, Escape closes with Cancelled set, and losing focus stores the text and
 * closes. The committed value lives in its own field behind Text, separate from what is being
 * typed, so callers read Text and Cancelled once the form has closed. Resizing stretches the box
 * to the client width, centres it vertically and reapplies the chosen alignment.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	/// <summary>
	/// Text entry form.
	/// </summary>
	public class EditForm : System.Windows.Forms.Form
	{
        #region Protected Data Members
		private System.Windows.Forms.TextBox textBox;
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// Committed text, copied from the box by the key and focus handlers; setting Text writes
        /// both this field and the box.
        /// </summary>
        String text = String.Empty;
        /// <summary>
        /// Caller-owned payload carried along with the edit; the form itself never reads it.
        /// </summary>
        object instanceData = null;
        /// <summary>
        /// Stored alignment; the Resize handler pushes it into the box.
        /// </summary>
        System.Windows.Forms.HorizontalAlignment halign;
        bool cancelled = false;
        #endregion

        #region Public Interface

		public EditForm()
		{
			InitializeComponent();
            // Handlers are wired after InitializeComponent because textBox is only created there.
            textBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_KeyDown);
            textBox.LostFocus += new System.EventHandler(this.textBox_LostFocus);
            Resize += new EventHandler(EditForm_Resize);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox.Location = new System.Drawing.Point(0, 16);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(168, 13);
            this.textBox.TabIndex = 0;
            this.textBox.Text = "";
            // 
            // EditForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(168, 48);
            this.ControlBox = false;
            this.Controls.Add(this.textBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditForm";
            this.ShowInTaskbar = false;
            this.Text = "EditForm";
            this.ResumeLayout(false);

        }

        public TextBox TextBox
        {
            get { return textBox; }
        }

        /// <summary>
        /// Reads the committed field rather than the box, and setting it also fills the box so
        /// editing starts from that value.
        /// </summary>
        public override String Text
        {
            get { return text; }
            set { text = value; textBox.Text = value; }
        }

        public object InstanceData
        {
            get { return instanceData; }
            set { instanceData = value; }
        }

        /// <summary>
        /// Horizontal text alignment.
        /// </summary>
        public StringAlignment HorizontalAlignment
        {
            get
            {
                // Left gives Near, Center gives Center, and Right or any other value gives Far; an
                // unset field is Left, so it reads as Near.
                switch( halign )
                {
                    default:
                    case System.Windows.Forms.HorizontalAlignment.Right: return StringAlignment.Far;
                    case System.Windows.Forms.HorizontalAlignment.Left: return StringAlignment.Near;
                    case System.Windows.Forms.HorizontalAlignment.Center: return StringAlignment.Center;
                }
            }

            set
            {
                // Values outside these three members leave the stored alignment unchanged.
                switch ( value )
                {
                    case StringAlignment.Near: halign = System.Windows.Forms.HorizontalAlignment.Left; break;
                    case StringAlignment.Far: halign = System.Windows.Forms.HorizontalAlignment.Right; break;
                    case StringAlignment.Center: halign = System.Windows.Forms.HorizontalAlignment.Center; break;
                }
                if ( textBox.Handle != IntPtr.Zero )
                    textBox.TextAlign = halign;
            }
        }
        
        /// <summary>
        /// True only after Escape; Enter or Tab reset it to false, and focus loss leaves it as it
        /// was.
        /// </summary>
        public bool Cancelled
        {
            get { return cancelled; }
        }
        #endregion

        #region Event Handlers
        private void textBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Marking the key handled keeps the box from also processing it; all other keys pass
            // through to the box.
            switch( e.KeyCode )
            {
                case Keys.Tab:
                case Keys.Enter:
                    cancelled = false;
                    text = TextBox.Text;
                    Close();
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    cancelled = true;
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        private void textBox_LostFocus(object sender, System.EventArgs e)
        {
            // Saves the text before closing, so clicking away commits just as Enter does.
            text = TextBox.Text;
            // Closing disposes the box, which loses the focus once more; that must not close again.
            if (!Disposing && !IsDisposed)
                Close();
        }

        void EditForm_Resize(object sender, EventArgs e)
        {            
            // With the initial 168 by 48 client area and a 13-high box, top = (48 - 13) / 2 = 17
            // in integer division.
            int top = ClientRectangle.Top + (ClientRectangle.Height - textBox.Size.Height) / 2;
            textBox.Location = new System.Drawing.Point( ClientRectangle.Left, top );
            textBox.Size = new System.Drawing.Size( ClientRectangle.Width, textBox.Size.Height );
            // Keeps the box in step with the HorizontalAlignment setter on each resize.
            if (textBox.TextAlign != this.halign)
                textBox.TextAlign = this.halign;
        }
        #endregion
    }
}
