// Stand-in for DiffPlex.WindowsForms' DiffViewer control (the package is not served on NuGet here). It diffs with
// the served DiffPlex (side-by-side or inline model) and draws the lines coloured as inserted, deleted or modified.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace DiffPlex.WindowsForms.Controls
{
    public class DiffViewer : UserControl
    {
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, BorderStyle = BorderStyle.None, IntegralHeight = false, HorizontalScrollbar = true };
        private readonly Label _oldHeader = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label _newHeader = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private string _oldText = "", _newText = "", _oldTextHeader = "", _newTextHeader = "";
        private bool _isSideBySide = true;
        private int _gutter, _charWidth;

        public DiffViewer()
        {
            _list.Font = new Font(FontFamily.GenericMonospace, 9f);
            _list.ItemHeight = _list.Font.Height + 2;
            _list.DrawItem += DrawLine;
            _list.SizeChanged += (s, e) => _list.Invalidate();
            var headers = new TableLayoutPanel { Dock = DockStyle.Top, Height = 22, ColumnCount = 2 };
            headers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            headers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            headers.Controls.Add(_oldHeader, 0, 0);
            headers.Controls.Add(_newHeader, 1, 0);
            Controls.Add(_list);
            Controls.Add(headers);
            Refill();
        }

        public string OldText { get => _oldText; set { _oldText = value ?? ""; Refill(); } }
        public string NewText { get => _newText; set { _newText = value ?? ""; Refill(); } }
        public string OldTextHeader { get => _oldTextHeader; set { _oldTextHeader = value ?? ""; Refill(); } }
        public string NewTextHeader { get => _newTextHeader; set { _newTextHeader = value ?? ""; Refill(); } }
        /// <summary>True: old and new text in two columns; false: one column with deleted lines above inserted ones.</summary>
        public bool IsSideBySide { get => _isSideBySide; set { _isSideBySide = value; Refill(); } }

        private void Refill()
        {
            _oldHeader.Text = (_isSideBySide ? "" : "− ") + _oldTextHeader;
            _newHeader.Text = (_isSideBySide ? "" : "+ ") + _newTextHeader;
            List<(DiffPiece Old, DiffPiece New)> rows;
            if (_isSideBySide)
            {
                // Whitespace and case always count in this stub, which hard-codes both ignore
                // flags to false and has no setting for them, unlike DiffPlex's own viewer, which
                // offers IgnoreWhiteSpace and IgnoreCase.
                var model = SideBySideDiffBuilder.Diff(_oldText, _newText, false, false);
                rows = model.OldText.Lines.Zip(model.NewText.Lines, (o, n) => (o, n)).ToList();
            }
            else rows = InlineDiffBuilder.Diff(_oldText, _newText, false, false, null).Lines.Select(l => ((DiffPiece)null, l)).ToList();
            // The font is monospaced: widths are counted in characters.
            _charWidth = Math.Max(1, TextRenderer.MeasureText(new string('x', 20), _list.Font).Width / 20);
            var maxLine = rows.Max(r => Math.Max(r.Old?.Position ?? 0, r.New?.Position ?? 0) as int?) ?? 0;
            _gutter = (Math.Max(3, maxLine.ToString().Length) + 2) * _charWidth;
            var longest = rows.Select(r => Math.Max(Expand(r.Old?.Text).Length, Expand(r.New?.Text).Length)).DefaultIfEmpty(0).Max();
            _list.HorizontalExtent = _isSideBySide ? 0 : _gutter + (longest + 1) * _charWidth;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var r in rows) _list.Items.Add(r);
            _list.EndUpdate();
        }

        private static string Expand(string text) => (text ?? "").Replace("\t", "    ");

        /// <summary>Line background per change kind, tinted over the control's own background (so dark themes work).</summary>
        private Color Tint(ChangeType type, bool strong = false)
        {
            Color c;
            switch (type)
            {
                case ChangeType.Inserted: c = Color.FromArgb(40, 200, 40); break;
                case ChangeType.Deleted: c = Color.FromArgb(230, 50, 50); break;
                case ChangeType.Modified: c = Color.FromArgb(230, 190, 20); break;
                case ChangeType.Imaginary: c = Color.Gray; break;
                default: return _list.BackColor;
            }
            double a = strong ? 0.5 : 0.22;
            var b = _list.BackColor;
            return Color.FromArgb((int)(b.R + (c.R - b.R) * a), (int)(b.G + (c.G - b.G) * a), (int)(b.B + (c.B - b.B) * a));
        }

        private void DrawLine(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            var (oldPiece, newPiece) = ((DiffPiece, DiffPiece))_list.Items[e.Index];
            if (_isSideBySide)
            {
                int half = e.Bounds.Width / 2;
                DrawPiece(e.Graphics, oldPiece, new Rectangle(e.Bounds.X, e.Bounds.Y, half - 1, e.Bounds.Height), "");
                e.Graphics.DrawLine(SystemPens.ControlDark, e.Bounds.X + half - 1, e.Bounds.Y, e.Bounds.X + half - 1, e.Bounds.Bottom);
                DrawPiece(e.Graphics, newPiece, new Rectangle(e.Bounds.X + half, e.Bounds.Y, e.Bounds.Width - half, e.Bounds.Height), "");
            }
            else DrawPiece(e.Graphics, newPiece, e.Bounds, newPiece.Type == ChangeType.Inserted ? "+" : newPiece.Type == ChangeType.Deleted ? "-" : " ");
        }

        private void DrawPiece(Graphics g, DiffPiece piece, Rectangle r, string marker)
        {
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            using (var back = new SolidBrush(Tint(piece.Type))) g.FillRectangle(back, r);
            var state = g.Save();
            g.SetClip(r);
            var fore = _list.ForeColor;
            TextRenderer.DrawText(g, (piece.Position?.ToString() ?? "") + marker, _list.Font, new Rectangle(r.X, r.Y, _gutter - 4, r.Height), SystemColors.GrayText, flags | TextFormatFlags.Right);
            var x = r.X + _gutter;
            if (piece.Type == ChangeType.Modified && piece.SubPieces.Count > 0)
            {
                // Modified lines: the words that changed get a stronger tint.
                foreach (var sub in piece.SubPieces.Where(p => p.Type != ChangeType.Imaginary))
                {
                    var text = Expand(sub.Text);
                    var w = text.Length * _charWidth;
                    if (sub.Type != ChangeType.Unchanged)
                        using (var strong = new SolidBrush(Tint(sub.Type, true))) g.FillRectangle(strong, x, r.Y, w, r.Height);
                    TextRenderer.DrawText(g, text, _list.Font, new Rectangle(x, r.Y + 1, Math.Max(0, r.Right - x), r.Height), fore, flags);
                    x += w;
                }
            }
            else TextRenderer.DrawText(g, Expand(piece.Text), _list.Font, new Rectangle(x, r.Y + 1, Math.Max(0, r.Right - x), r.Height), fore, flags);
            g.Restore(state);
        }

        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); _list.ForeColor = ForeColor; }
        protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); _list.BackColor = BackColor; _list.Invalidate(); }
    }
}
