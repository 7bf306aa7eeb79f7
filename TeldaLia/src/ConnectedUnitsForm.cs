/*
 * Shows a window listing connected units, reloaded by polling every three seconds, with a per-row
 * button to disconnect each one and a strip showing whether automatic sync is on and at which
 * times. ReloadUnits pulls the list from ConnectedUnits and the times from PurchaseInvUtils, and
 * rebuilds grid rows only when a signature of the list changes. A disconnect goes through a
 * hand-built confirmation dialog whose message LayoutWords wraps word by word. LayoutWords relies
 * on PieceWidth and SpaceWidth, so the widths it measures match where the separate pieces are
 * drawn. With no rows, a drawn icon and message fill the grid body instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GarveVex.Helper;

namespace TeldaLia
{
    // Lists the tax codes connected to the tool, with their connection times
    // and a button to disconnect each one.
    internal sealed class ConnectedUnitsForm : Form
    {
        /// <summary>
        /// Drawn text gets no '&amp;' mnemonic handling and no side padding, so pieces placed at
        /// PieceWidth offsets butt up against one another.
        /// </summary>
        private const TextFormatFlags WordFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        private static readonly Color HintColor = Color.FromArgb(96, 96, 96);
        /// <summary>
        /// Accent used for the "on" state, the sync times and the question-icon circle.
        /// </summary>
        private static readonly Color OnColor = Color.FromArgb(0, 103, 192);
        private const string EmptyMessage = "Chưa có MST nào kết nối với Tool";
        private static readonly Color EmptyColor = Color.FromArgb(120, 120, 120);
        /// <summary>
        /// Shows the unit count, or the load error when a reload fails.
        /// </summary>
        private readonly Label count = new Label();
        /// <summary>
        /// Painted by hand in the constructor's Paint handler instead of holding child labels.
        /// </summary>
        private readonly Panel autoSync = new Panel();
        /// <summary>
        /// Built once per form and released in Dispose.
        /// </summary>
        private readonly Bitmap emptyIcon = CreateEmptyIcon();
        /// <summary>
        /// Both fonts are derived from the form font and disposed with the form.
        /// </summary>
        private readonly Font autoSyncFont;
        private readonly Font emptyFont;
        /// <summary>
        /// Sync times from the last reload; a non-empty list is what the strip shows as "on".
        /// </summary>
        private List<string> settingTimes = new List<string>();
        private readonly DataGridView grid = new DataGridView();
        /// <summary>
        /// A Windows Forms timer, so Tick and therefore ReloadUnits run on the UI thread.
        /// </summary>
        private readonly Timer refresh = new Timer();
        /// <summary>
        /// Null before the first load and after a failed one, so the next successful load always
        /// differs from it, even for an empty list whose signature is "", and rebuilds the rows.
        /// </summary>
        private string lastSignature;

        public ConnectedUnitsForm(Icon trayIcon)
        {
            Text = "EasyInvoice - Danh sách đơn vị kết nối";
            Icon = trayIcon;
            ShowIcon = true;
            Font = SystemFonts.MessageBoxFont;
            // Created after Font is set so both derive from the message-box font rather than the
            // default.
            autoSyncFont = new Font(Font, FontStyle.Bold);
            emptyFont = new Font(Font.FontFamily, Font.Size * 1.3f);
            BackColor = Color.White;
            ClientSize = new Size(480, 320);
            MinimumSize = new Size(440, 260);
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(12, 0, 12, 0);

            count.Dock = DockStyle.Top;
            count.Height = 30;
            count.TextAlign = ContentAlignment.BottomLeft;
            count.ForeColor = HintColor;

            autoSync.Dock = DockStyle.Top;
            autoSync.Height = 26;
            // Each label is drawn trimmed, but x advances by its untrimmed width, so the trailing
            // spaces become the gap before the next piece. For example, "Bật" is followed by three
            // spaces' width before the silver bar.
            autoSync.Paint += (sender, e) =>
            {
                // The on/off state depends only on whether any sync times were read, not on a
                // separate flag.
                bool on = settingTimes.Any();
                string state = on ? "Bật" : "Tắt";
                int x = 3;
                TextRenderer.DrawText(e.Graphics, "Đồng bộ tự động: ".Trim(), Font,
                    new Point(x, 6), ForeColor, WordFlags);
                x += PieceWidth("Đồng bộ tự động: ", Font);
                TextRenderer.DrawText(e.Graphics, state, autoSyncFont,
                    new Point(x, 6), on ? OnColor : HintColor, WordFlags);
                // When off, the separator and the times are left out.
                if (!on) return;
                x += PieceWidth(state + "   ", autoSyncFont);
                TextRenderer.DrawText(e.Graphics, "|", Font, new Point(x, 6),
                    Color.Silver, WordFlags);
                x += PieceWidth("|   ", Font);
                TextRenderer.DrawText(e.Graphics, "Mốc giờ chạy: ".Trim(), autoSyncFont,
                    new Point(x, 6), ForeColor, WordFlags);
                x += PieceWidth("Mốc giờ chạy: ", autoSyncFont);
                TextRenderer.DrawText(e.Graphics, string.Join(", ", settingTimes),
                    autoSyncFont, new Point(x, 6), OnColor, WordFlags);
            };

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 26;
            grid.RowTemplate.Height = 28;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.DefaultCellStyle.SelectionBackColor = Color.White;
            grid.DefaultCellStyle.SelectionForeColor = SystemColors.ControlText;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(245, 245, 245);

            // STT is a plain text column filled with the row number by ReloadUnits, not by the
            // grid.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Number", HeaderText = "STT", Width = 38 });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TaxCode",
                HeaderText = "MST",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ConnectedAt", HeaderText = "Thời gian kết nối", Width = 135 });
            DataGridViewButtonColumn action = new DataGridViewButtonColumn
            {
                Name = "Disconnect",
                HeaderText = "Thao tác",
                Width = 105,
                Text = "Hủy kết nối",
                UseColumnTextForButtonValue = true
            };
            action.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            action.DefaultCellStyle.Padding = new Padding(10, 3, 10, 3);
            grid.Columns.Add(action);
            // Disabling sorting keeps row order equal to the list order that the STT numbers
            // follow.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // CellContentClick fires for button-cell clicks; DisconnectClick filters out every
            // other cell.
            grid.CellContentClick += DisconnectClick;

            // With no rows the grid has nothing to paint, so its empty body is
            // drawn directly, centered over the data area.
            grid.Paint += PaintEmptyMessage;
            // The empty message is centered on the current size, so a resize must repaint it; with
            // rows present the grid repaints itself.
            grid.Resize += (sender, e) => { if (grid.Rows.Count == 0) grid.Invalidate(); };

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 48 };
            Label footerText = new Label
            {
                Text = "© 2020 - " + DateTime.Now.Year + " EasyInvoice",
                AutoSize = true,
                Location = new Point(0, 17)
            };
            Button close = new Button
            {
                Text = "Đóng",
                Size = new Size(88, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Placed flush right within the panel's width at this point; the right anchor keeps
            // that distance once docking stretches the panel.
            close.Location = new Point(footer.Width - close.Width, 11);
            close.Click += (sender, e) => Close();
            footer.Controls.Add(footerText);
            footer.Controls.Add(close);

            // Docking is laid out from the last-added control first: the footer takes the bottom,
            // count the top, autoSync the strip below it, and the grid fills what remains.
            Controls.Add(grid);
            Controls.Add(autoSync);
            Controls.Add(count);
            Controls.Add(footer);
            // Enter and Escape both close the window.
            AcceptButton = close;
            CancelButton = close;

            refresh.Interval = 3000;
            refresh.Tick += (sender, e) => ReloadUnits();
            // Loading waits until the form is first shown; the timer then repeats it every 3000 ms
            // until the form is disposed.
            Shown += (sender, e) =>
            {
                ReloadUnits();
                refresh.Start();
            };
        }

        // Rebuilds the rows only when a row changed; an unconditional
        // Rows.Clear / Rows.Add every 3s would flicker and drop hover/selection.
        private void ReloadUnits()
        {
            try
            {
                List<ConnectedUnit> units = ConnectedUnits.GetAll();
                // One "code|time" entry per unit, joined by newlines, so a change in order, in any
                // code or in any time alters it. For example, two units give "A|t1\nB|t2".
                string signature = string.Join("\n",
                    units.Select(u => u.TaxCode + "|" + u.ConnectedAt));
                if (signature != lastSignature)
                {
                    lastSignature = signature;
                    // -1 when no row is displayed; it is used to restore the scroll position after
                    // the rebuild.
                    int scroll = grid.FirstDisplayedScrollingRowIndex;
                    grid.Rows.Clear(); // auto-numbered, so STT follows list order
                    foreach (ConnectedUnit unit in units)
                    {
                        // Rows.Count + 1 is read before the add, giving 1, 2, 3 in list order; a
                        // null connection time shows a placeholder text instead of a date.
                        int index = grid.Rows.Add(
                            grid.Rows.Count + 1,
                            unit.TaxCode,
                            unit.ConnectedAt == null
                                ? "Chưa có thông tin"
                                : unit.ConnectedAt.Value.ToString("dd/MM/yyyy HH:mm:ss"));
                        // DisconnectClick reads the unit back from here.
                        grid.Rows[index].Tag = unit;
                    }
                    grid.ClearSelection(); // an accidental click must not read as chosen
                    if (scroll >= 0 && grid.Rows.Count > 0)
                    {
                        // Clamped to the new last row: a saved index of 7 with only 5 rows left
                        // scrolls to row 4.
                        grid.FirstDisplayedScrollingRowIndex =
                            Math.Min(scroll, grid.Rows.Count - 1);
                    }
                }
                // The count and sync times refresh on every tick, even when the rows are
                // unchanged.
                count.Text = "Có " + units.Count + " đơn vị đang kết nối với tool.";
                settingTimes = PurchaseInvUtils.GetSettingTime();
                // The strip is repainted by hand because it reads settingTimes only when painting.
                autoSync.Invalidate();
            }
            catch (Exception exception)
            {
                lastSignature = null; // force a redraw once the cause goes away
                // The rows from the last successful load stay in place; only the label shows the
                // error.
                count.Text = "Không thể tải danh sách: " + exception.Message;
            }
        }

        // With no rows, draws the empty-state icon and message over the grid body.
        private void PaintEmptyMessage(object sender, PaintEventArgs e)
        {
            // Runs after the grid's own painting, so it draws on top of the empty body.
            if (grid.Rows.Count > 0) return;
            // The body is the area under the column headers.
            Rectangle body = Rectangle.FromLTRB(0, grid.ColumnHeadersHeight,
                grid.ClientSize.Width, grid.ClientSize.Height);
            Size textSize = TextRenderer.MeasureText(EmptyMessage, emptyFont);
            // Centers the icon, a 12px gap and the text as one group. For example, a 200px body
            // with a 72px icon and 20px-high text puts the group's top 48px below the headers.
            int groupTop = body.Top + (body.Height - emptyIcon.Height - 12 - textSize.Height) / 2;
            e.Graphics.DrawImage(emptyIcon,
                body.Left + (body.Width - emptyIcon.Width) / 2, groupTop);
            // Full body width, so the HorizontalCenter flag centers the message.
            Rectangle textRect = new Rectangle(body.Left,
                groupTop + emptyIcon.Height + 12, body.Width, textSize.Height);
            TextRenderer.DrawText(e.Graphics, EmptyMessage, emptyFont, textRect,
                EmptyColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // The document glyph for the empty state, drawn at 72px.
        private static Bitmap CreateEmptyIcon()
        {
            // The caller owns the bitmap; the form disposes its copy.
            Bitmap bitmap = new Bitmap(72, 72);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(EmptyColor, 3f))
            {
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Page outline with a folded top-right corner, drawn as one polyline so the round
                // joins connect.
                graphics.DrawLines(pen, new[] {
                    new Point(36, 4), new Point(8, 4), new Point(8, 64),
                    new Point(50, 64), new Point(50, 18),
                    new Point(36, 4), new Point(36, 18), new Point(50, 18)
                });
                // Three lines of differing length suggest text on the page.
                graphics.DrawLine(pen, 17, 24, 30, 24);
                graphics.DrawLine(pen, 17, 34, 40, 34);
                graphics.DrawLine(pen, 17, 44, 32, 44);
                // The white disc blanks the page under the badge before its circle and cross are
                // drawn.
                graphics.FillEllipse(Brushes.White, 37, 41, 30, 30);
                graphics.DrawEllipse(pen, 38, 42, 28, 28);
                graphics.DrawLine(pen, 47, 51, 57, 61);
                graphics.DrawLine(pen, 57, 51, 47, 61);
            }
            return bitmap;
        }

        private void DisconnectClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks (RowIndex -1) and clicks outside the button column are ignored.
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Disconnect")
            {
                return;
            }
            // Set in ReloadUnits for every row.
            ConnectedUnit unit = (ConnectedUnit)grid.Rows[e.RowIndex].Tag;
            if (!ConfirmDisconnect(unit)) return;
            try
            {
                ConnectedUnits.Disconnect(unit.TaxCode);
                // Reloads at once rather than waiting up to three seconds for the next tick.
                ReloadUnits();
            }
            catch (Exception exception)
            {
                // On failure the list is left as it is and the error is shown over this form.
                MessageBox.Show(this, exception.Message, "Không thể hủy kết nối");
            }
        }

        // Asks before disconnecting, with the tax code shown in bold.
        private bool ConfirmDisconnect(ConnectedUnit unit)
        {
            // The using blocks dispose the dialog, the bold font and the icon once ShowDialog
            // returns.
            using (Form dialog = new Form())
            using (Font taxCode = new Font(Font, FontStyle.Bold))
            using (Bitmap question = CreateQuestionIcon())
            {
                dialog.Text = "EasyInvoice";
                dialog.Icon = Icon;
                dialog.Font = Font;
                dialog.BackColor = Color.White;
                dialog.FormBorderStyle = FormBorderStyle.FixedSingle;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.StartPosition = FormStartPosition.CenterParent;

                PictureBox icon = new PictureBox
                {
                    Image = question,
                    Size = question.Size,
                    Location = new Point(20, 20)
                };
                // Split into three runs so the tax code alone is bold; the "\n" in the last run
                // forces the second sentence onto its own line.
                Tuple<string, Font>[] runs =
                {
                    Tuple.Create("Hủy kết nối đơn vị ", Font),
                    Tuple.Create(unit.TaxCode, taxCode),
                    Tuple.Create("?\nTool sẽ xóa thông tin kết nối của đơn vị này.", Font)
                };
                // Filled by LayoutWords with each piece's text, font and position, then replayed
                // in the panel's Paint handler.
                List<Tuple<string, Font, Point>> words = new List<Tuple<string, Font, Point>>();
                Panel message = new Panel { Location = new Point(64, 22), Width = 280 };
                // The panel's width is fixed and its height is whatever the wrapped text needs.
                message.Height = LayoutWords(runs, message.Width, words);
                message.Paint += (sender, e) =>
                {
                    foreach (Tuple<string, Font, Point> word in words)
                    {
                        TextRenderer.DrawText(e.Graphics, word.Item1, word.Item2,
                            word.Item3, ForeColor, WordFlags);
                    }
                };

                Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = SystemColors.Control };
                Button yes = new Button
                {
                    Text = "Hủy kết nối",
                    Size = new Size(96, 26),
                    DialogResult = DialogResult.Yes,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    UseVisualStyleBackColor = true
                };
                Button no = new Button
                {
                    Text = "Không",
                    Size = new Size(96, 26),
                    DialogResult = DialogResult.No,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    UseVisualStyleBackColor = true
                };
                bar.Controls.Add(yes);
                bar.Controls.Add(no);

                dialog.Controls.Add(icon);
                dialog.Controls.Add(message);
                dialog.Controls.Add(bar);
                dialog.AcceptButton = yes;
                dialog.CancelButton = no;
                // Sized from the message and icon extents plus a 22px margin and the button bar.
                dialog.ClientSize = new Size(message.Right + 16,
                    Math.Max(message.Bottom, icon.Bottom) + 22 + bar.Height);
                // Placed once the client width is known: "no" sits 12px from the right edge and
                // "yes" 8px to its left.
                no.Location = new Point(dialog.ClientSize.Width - no.Width - 12, 10);
                yes.Location = new Point(no.Left - yes.Width - 8, 10);
                dialog.ActiveControl = yes;
                // True only for Yes; closing by the title bar or Escape gives another result and
                // returns false.
                return dialog.ShowDialog(this) == DialogResult.Yes;
            }
        }

        // Breaks the runs into words and wraps them to the given width. Returns
        // the height the laid-out message needs.
        private static int LayoutWords(IEnumerable<Tuple<string, Font>> runs, int width,
            List<Tuple<string, Font, Point>> words)
        {
            // Starts with one empty line; every word lands on the last line in the list.
            List<List<Tuple<string, Font>>> lines = new List<List<Tuple<string, Font>>> { new List<Tuple<string, Font>>() };
            foreach (Tuple<string, Font> run in runs)
            {
                // A run's own '\n' starts a new line, and so does running out
                // of width. Trailing spaces ride along with the word and stay
                // measured inside it.
                string[] subLines = run.Item1.Split('\n');
                for (int sub = 0; sub < subLines.Length; sub++)
                {
                    if (sub > 0) lines.Add(new List<Tuple<string, Font>>());
                    // Each piece but the last gets its space back, so "a b" becomes "a " and "b".
                    string[] pieces = subLines[sub].Split(' ');
                    for (int i = 0; i < pieces.Length; i++)
                    {
                        string word = pieces[i] + (i < pieces.Length - 1 ? " " : "");
                        // Only the last piece can be empty, for text ending in a space or an empty
                        // sub-line.
                        if (word.Length == 0) continue;
                        List<Tuple<string, Font>> line = lines[lines.Count - 1];
                        // Built on a copy so the line stays unchanged if the word does not fit.
                        List<Tuple<string, Font>> candidate = new List<Tuple<string, Font>>(line);
                        AppendWord(candidate, word, run.Item2);
                        // The first word of a line is always kept, even if it alone is wider than
                        // the limit.
                        if (line.Count > 0 && LineWidth(candidate) > width)
                        {
                            // A lone space that overflows is dropped rather
                            // than starting a new line.
                            if (word == " ") continue;
                            line = new List<Tuple<string, Font>>();
                            lines.Add(line);
                            AppendWord(line, word, run.Item2);
                        }
                        else
                        {
                            lines[lines.Count - 1] = candidate;
                        }
                    }
                }
            }
            // Second pass: turns the wrapped lines into positioned pieces, stacking the lines top
            // to bottom.
            int y = 0;
            foreach (List<Tuple<string, Font>> line in lines)
            {
                int x = 0, lineHeight = 0;
                foreach (Tuple<string, Font> piece in line)
                {
                    // Counts the leading spaces that Trim below removes from the drawn text.
                    int spaces = piece.Item1.Length - piece.Item1.TrimStart().Length;
                    // The words are drawn separately, so a run's leading space
                    // would otherwise vanish and run the words together.
                    words.Add(Tuple.Create(piece.Item1.Trim(), piece.Item2,
                        new Point(x + spaces * SpaceWidth(piece.Item2), y)));
                    // Advances by the untrimmed width, so trailing spaces become the gap before
                    // the next piece.
                    x += PieceWidth(piece.Item1, piece.Item2);
                    // A line is as tall as its tallest font.
                    lineHeight = Math.Max(lineHeight, piece.Item2.Height);
                }
                y += lineHeight;
            }
            return y;
        }

        private static void AppendWord(List<Tuple<string, Font>> line, string word, Font font)
        {
            // Fonts are compared by reference, so consecutive words in the same Font object merge
            // into one piece: "Hủy " then "kết " becomes "Hủy kết ".
            if (line.Count > 0 && line[line.Count - 1].Item2 == font)
            {
                line[line.Count - 1] = Tuple.Create(line[line.Count - 1].Item1 + word, font);
                return;
            }
            line.Add(Tuple.Create(word, font));
        }

        // Width of a laid-out line, to the same measure PieceWidth gave each
        // piece, so the wrap decision matches what is drawn.
        private static int LineWidth(List<Tuple<string, Font>> line)
        {
            int width = 0;
            for (int i = 0; i < line.Count; i++)
            {
                // The last piece's trailing spaces are left out, so a space at the end cannot push
                // the line past the width.
                string text = i == line.Count - 1 ? line[i].Item1.TrimEnd() : line[i].Item1;
                width += PieceWidth(text, line[i].Item2);
            }
            return width;
        }

        // Keeps any trailing spaces; they are what separates one piece from the
        // next once the whole line is drawn in a single measure.
        private static int PieceWidth(string text, Font font)
        {
            string content = text.Trim();
            int spaces = text.Length - content.Length;
            // MeasureText adds the same side padding to every call, so 2*w("a") - w("aa") isolates
            // it. If "a" measures 13 and "aa" 20, the padding is 6, and that much is taken off the
            // content's width.
            int padding = 2 * TextRenderer.MeasureText("a", font).Width
                - TextRenderer.MeasureText("aa", font).Width;
            return (content.Length > 0 ? TextRenderer.MeasureText(content, font).Width - padding : 0)
                + spaces * SpaceWidth(font);
        }

        private static int SpaceWidth(Font font)
        {
            // Both texts are measured without padding; their difference is the width of one space.
            return TextRenderer.MeasureText("a a", font, Size.Empty, WordFlags).Width
                - TextRenderer.MeasureText("aa", font, Size.Empty, WordFlags).Width;
        }

        // Draws the circled '?' shown in the confirmation dialog, at 32px.
        private static Bitmap CreateQuestionIcon()
        {
            // The caller owns the bitmap; ConfirmDisconnect disposes it.
            Bitmap bitmap = new Bitmap(32, 32);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush circle = new SolidBrush(OnColor))
            using (Font glyph = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat center = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Inset by 1px inside the 32px bitmap so the antialiased edge is not clipped.
                graphics.FillEllipse(circle, 1, 1, 30, 30);
                // The layout box is shifted 1px down, in line with the circle's inset.
                graphics.DrawString("?", glyph, Brushes.White,
                    new RectangleF(0, 1, 32, 32), center);
            }
            return bitmap;
        }

        /// <summary>
        /// Releases what the form created itself: the timer, so it stops ticking, plus both derived
        /// fonts and the empty-state bitmap.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refresh.Dispose();
                autoSyncFont.Dispose();
                emptyFont.Dispose();
                emptyIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
