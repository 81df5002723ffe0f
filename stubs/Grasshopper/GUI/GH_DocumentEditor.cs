// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The editor window (a WinForms form with a main menu strip and a canvas) and the text box
// that context menus embed.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI
{
    public class GH_DocumentEditor : Form
    {
        /// <summary>
        /// Builds the menu strip and the canvas (with their window handles), becomes Instances.DocumentEditor, makes the
        /// canvas Instances.ActiveCanvas and raises Instances.CanvasCreated.
        /// </summary>
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(1000, 600);

            Canvas = new GH_Canvas { Dock = DockStyle.Fill };
            Controls.Add(Canvas);

            var menu = new MenuStrip { Dock = DockStyle.Top };
            menu.Items.Add(new ToolStripMenuItem("File"));
            menu.Items.Add(new ToolStripMenuItem("Edit"));
            menu.Items.Add(new ToolStripMenuItem("View"));
            Controls.Add(menu);
            MainMenuStrip = menu;

            // The window handles exist from here on, so callers can BeginInvoke on the canvas
            // before the editor is shown.
            CreateHandle();
            IntPtr canvasHandle = Canvas.Handle;

            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = Canvas;
            Instances.OnCanvasCreated(Canvas);
        }

        public GH_Canvas Canvas { get; }
    }

    public class GH_MenuTextBox
    {
        public delegate void KeyDownEventHandler(GH_MenuTextBox sender, KeyEventArgs e);

        public delegate void TextChangedEventHandler(GH_MenuTextBox sender, string newText);

        public event KeyDownEventHandler KeyDown;

        public event TextChangedEventHandler TextChanged;

        private string m_text;

        /// <summary>Adds a text box holding <paramref name="text"/> to <paramref name="menu"/>.</summary>
        public GH_MenuTextBox(ToolStrip menu, string text, bool lockOnFocus)
        {
            m_text = text ?? string.Empty;
            TextBoxItem = new ToolStripTextBox { Text = m_text };
            TextBoxItem.KeyDown += (s, e) => KeyDown?.Invoke(this, e);
            // Only real edits are reported, not the toolkit re-setting the same text.
            TextBoxItem.TextChanged += (s, e) =>
            {
                if (TextBoxItem.Text == m_text)
                    return;
                m_text = TextBoxItem.Text;
                TextChanged?.Invoke(this, m_text);
            };
            menu.Items.Add(TextBoxItem);
        }

        public ToolStripTextBox TextBoxItem { get; }

        public string Text
        {
            get => TextBoxItem.Text;
            set => TextBoxItem.Text = value;
        }

        /// <summary>Closes the drop-down holding the box and every drop-down above it.</summary>
        public void CloseEntireMenuStructure()
        {
            ToolStrip strip = TextBoxItem.Owner;
            while (strip is ToolStripDropDown dropDown)
            {
                dropDown.Close();
                strip = dropDown.OwnerItem?.Owner;
            }
        }
    }
}
