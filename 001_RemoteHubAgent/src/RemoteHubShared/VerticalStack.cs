using System;
using System.Drawing;
using System.Windows.Forms;

namespace RemoteHubShared
{
    // Keep one authoritative width for every control and let each row
    // compute its own necessary height.
    sealed class VerticalStack : Panel
    {
        bool arranging;
        public int Gap = 10;
        public VerticalStack() { SetStyle(ControlStyles.OptimizedDoubleBuffer, true); }
        public T Add<T>(T control) where T : Control
        {
            Controls.Add(control);
            // Text and visibility changes alter row heights, so the stack re-lays out.
            control.TextChanged += delegate { PerformLayout(); };
            control.VisibleChanged += delegate { PerformLayout(); };
            return control;
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Setting child bounds and Height raises layout again; the flag stops that recursion.
            if (arranging) return;
            arranging = true;
            try
            {
                // Width never drops below 40 so the measurements keep a usable positive width.
                int available = Math.Max(40, ClientSize.Width - Padding.Horizontal);
                int y = Padding.Top;
                foreach (Control child in Controls)
                {
                    if (!child.Visible) continue;
                    int height;
                    VerticalStack stack = child as VerticalStack;
                    if (stack != null)
                    {
                        // A nested stack gets the width first, then lays itself out and reports
                        // its own height.
                        stack.Width = available;
                        stack.PerformLayout();
                        height = stack.Height;
                    }
                    else if (child is Label || child is CheckBox)
                    {
                        child.AutoSize = false;
                        // Render with GDI so the text matches the
                        // TextRenderer measurement below.
                        CheckBox checkbox = child as CheckBox;
                        if (checkbox != null) checkbox.UseCompatibleTextRendering = false;
                        Label label = child as Label;
                        if (label != null) label.UseCompatibleTextRendering = false;
                        // Empty text is measured as a space so the row keeps one line of height;
                        // checkboxes leave 28 px plus padding for the box.
                        Size text = TextRenderer.MeasureText(child.Text.Length == 0 ? " " : child.Text,
                            child.Font, new Size(Math.Max(20, available -
                                (child is CheckBox ? 28 + child.Padding.Horizontal : 0)), 0),
                            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix |
                            TextFormatFlags.TextBoxControl);
                        // The 8 px adds margin above the measured text, e.g. a 15 px line yields a
                        // 23 px row before padding.
                        height = text.Height + 8 + child.Padding.Vertical;
                        height = Math.Max(height, child.MinimumSize.Height);
                    }
                    else if (child is PictureBox)
                    {
                        height = Math.Max(32, child.MinimumSize.Height);
                    }
                    else if (child is TextBox)
                    {
                        // Multiline text boxes get at least six lines of the stack's font.
                        height = ((TextBox)child).Multiline
                            ? Math.Max(child.MinimumSize.Height, Font.Height * 6)
                            : child.PreferredSize.Height;
                    }
                    else if (child is Button)
                    {
                        // Buttons measure text 24 px narrower than the row and add 20 px for the
                        // border and padding.
                        height = Math.Max(child.MinimumSize.Height,
                            TextRenderer.MeasureText(child.Text, child.Font,
                                new Size(available - 24, 0), TextFormatFlags.WordBreak).Height + 20);
                    }
                    else
                    {
                        height = Math.Max(child.MinimumSize.Height, child.PreferredSize.Height);
                    }
                    child.SetBounds(Padding.Left, y, available, height);
                    y += height + Gap;
                }
                // The stack sizes itself to its content, without the gap after the last row,
                // which a parent stack reads after PerformLayout.
                Height = Math.Max(Padding.Top, y - Gap) + Padding.Bottom;
            }
            finally { arranging = false; }
            base.OnLayout(e);
        }
    }
}
