using CodexUsageViewer.Core;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
    }
}

namespace CodexUsageViewer
{
    internal sealed record AppSettings
    {
        public string CodexExecutablePath { get; init; } = "";
        public int RefreshIntervalSeconds { get; init; } = 60;
        public ThemeMode Theme { get; init; } = ThemeMode.System;
        public bool NotifyFiveHourReset { get; init; } = true;
        public bool NotifyWeeklyReset { get; init; } = true;

        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CodexUsageViewer",
            "settings.json");

        /// <summary>
        /// Keys the file lacks keep their defaults, so older files still load. A value of the wrong
        /// kind, or an interval outside the dialog's 30 to 300 seconds, falls back to its default and
        /// is named in error; an unreadable file gives all defaults.
        /// </summary>
        public static AppSettings Load(out string? error, string? path = null)
        {
            error = null;
            path ??= SettingsPath;
            if (!File.Exists(path)) return new AppSettings();
            Dictionary<string, System.Text.Json.JsonElement> values;
            try
            {
                values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(path)) ?? [];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                error = $"設定ファイルを読み込めないため、既定の設定を使用します：{exception.Message}";
                return new AppSettings();
            }
            var defaults = new AppSettings();
            var invalid = new List<string>();
            T Read<T>(string name, T fallback, Func<T, bool>? valid = null)
            {
                if (!values.TryGetValue(name, out var value)) return fallback;
                try
                {
                    if (System.Text.Json.JsonSerializer.Deserialize<T>(value) is { } read && (valid is null || valid(read))) return read;
                }
                catch (System.Text.Json.JsonException)
                {
                }
                invalid.Add(name);
                return fallback;
            }
            var settings = new AppSettings
            {
                CodexExecutablePath = Read(nameof(CodexExecutablePath), defaults.CodexExecutablePath),
                RefreshIntervalSeconds = Read(nameof(RefreshIntervalSeconds), defaults.RefreshIntervalSeconds, seconds => seconds is >= 30 and <= 300),
                Theme = Read(nameof(Theme), defaults.Theme),
                NotifyFiveHourReset = Read(nameof(NotifyFiveHourReset), defaults.NotifyFiveHourReset),
                NotifyWeeklyReset = Read(nameof(NotifyWeeklyReset), defaults.NotifyWeeklyReset),
            };
            if (invalid.Count > 0) error = $"設定ファイルの次の値が不正なため、既定値を使用します：{string.Join("、", invalid)}";
            return settings;
        }

        public void Save(string? path = null)
        {
            // The full path is resolved first so the directory lookup below never gets an empty or
            // relative name, and the temporary file sits in the same folder as the target.
            path = Path.GetFullPath(path ?? SettingsPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // A unique temporary name keeps concurrent saves from writing into each other's file.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                }));
                // The settings file is replaced in one move after the complete JSON is on disk, so
                // a failed write leaves the previous settings intact.
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                // This runs only when the move did not happen, and removes the orphaned temporary
                // file.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    internal sealed class CompactUsageForm : UsagePopupForm
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

        private readonly ContextMenuStrip _menu = new();
        /// <summary>
        /// The text must end in "ON" or "OFF", because VerifyInteraction checks that suffix. It
        /// starts as OFF to match the unchecked state.
        /// </summary>
        private readonly ToolStripMenuItem _alwaysOnTop = new("常に最前面で表示：OFF") { CheckOnClick = true };
        private readonly ToolStripMenuItem _close = new("閉じる");

        public CompactUsageForm() : base(true)
        {
            MinimizeBox = false;
            MaximizeBox = false;
            _alwaysOnTop.CheckedChanged += (_, _) =>
            {
                TopMost = _alwaysOnTop.Checked;
                _alwaysOnTop.Text = "常に最前面で表示：" + (TopMost ? "ON" : "OFF");
            };
            _close.Click += (_, _) => Close();
            _menu.Items.AddRange([_alwaysOnTop, _close]);
            ContextMenuStrip = _menu;
        }

        /// <summary>
        /// The whole client area acts as a title bar, so the window can be dragged from any point.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            switch (message.Msg)
            {
                case 0x0084: // WM_NCHITTEST
                    // Answering every hit test with HTCAPTION is what makes the window draggable.
                    // As a side effect, right-clicks arrive as non-client messages, which is why
                    // WM_NCRBUTTONUP is handled below.
                    message.Result = new IntPtr(2); // HTCAPTION
                    break;
                case 0x007B: // WM_CONTEXTMENU
                case 0x00A5: // WM_NCRBUTTONUP
                    // This guard keeps a second right-click from reopening a menu that is already
                    // shown.
                    if (!_menu.Visible)
                    {
                        // An lParam of -1 means the menu was requested from the keyboard, which
                        // gives no mouse position, so the menu is centered on the window.
                        var screenPoint = message.Msg == 0x007B && message.LParam == new IntPtr(-1)
                            ? PointToScreen(new Point(Width / 2, Height / 2))
                            : Cursor.Position;
                        _menu.Show(this, PointToClient(screenPoint));
                    }
                    break;
                // Double-clicks are swallowed, so double-clicking the caption-like surface never
                // maximizes or restores the window.
                case 0x00A3: // WM_NCLBUTTONDBLCLK
                    break;
                default:
                    base.WndProc(ref message);
                    break;
            }
        }

        /// <summary>
        /// This is a self-check. It throws at the first interaction that does not behave as
        /// expected, and saves an image of the context menu into outputDirectory.
        /// </summary>
        internal void VerifyInteraction(string outputDirectory)
        {
            if (TopMost || _alwaysOnTop.Checked)
                throw new InvalidOperationException("Compact window must start with topmost OFF.");
            // These samples cover two top corners, the left edge and the bottom-right corner, to
            // prove that the entire area reports HTCAPTION.
            foreach (var sample in new[]
            {
                new Point(1, 1),
                new Point(Width - 2, 1),
                new Point(10, Height / 2),
                new Point(Width - 2, Height - 2),
            })
            {
                var point = PointToScreen(sample);
                // The screen coordinates are packed as two 16-bit words. The ushort casts keep
                // negative coordinates on monitors left of or above the primary one within their
                // word.
                var lParam = new IntPtr((ushort)point.X | ((ushort)point.Y << 16));
                if (SendMessage(Handle, 0x0084, IntPtr.Zero, lParam) != new IntPtr(2))
                    throw new InvalidOperationException("Compact window is not draggable over its entire area.");
            }

            // Sending lParam -1 exercises the keyboard path, which centers the menu.
            SendMessage(Handle, 0x007B, Handle, new IntPtr(-1));
            if (!_menu.Visible) throw new InvalidOperationException("Compact context menu did not open.");
            _menu.Update();
            using (var image = new Bitmap(_menu.Width, _menu.Height))
            {
                _menu.DrawToBitmap(image, new Rectangle(Point.Empty, _menu.Size));
                image.Save(Path.Combine(outputDirectory, "compact-menu.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            _menu.Close();

            // Each click toggles the item. The two checks confirm that TopMost, Checked and the
            // label all follow it in both directions.
            _alwaysOnTop.PerformClick();
            if (!TopMost || !_alwaysOnTop.Checked || _alwaysOnTop.Text?.EndsWith("ON", StringComparison.Ordinal) != true)
                throw new InvalidOperationException("Topmost ON failed.");
            _alwaysOnTop.PerformClick();
            if (TopMost || _alwaysOnTop.Checked || _alwaysOnTop.Text?.EndsWith("OFF", StringComparison.Ordinal) != true)
                throw new InvalidOperationException("Topmost OFF failed.");
        }

        internal void VerifyCloseCommand() => _close.PerformClick();

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The menu is not in Controls, so the base Dispose does not release it.
            if (disposing) _menu.Dispose();
        }
    }

    internal sealed class DetailsForm : ThemedForm
    {
        private UsageSnapshot? _snapshot;
        private string? _error;
        private string? _warning;
        private bool _refreshing;

        public event EventHandler? RefreshRequested;
        public event EventHandler? SettingsRequested;

        private readonly QuotaPanel _fiveHour = new("5時間枠");
        private readonly QuotaPanel _weekly = new("1週間枠");
        private readonly Label _fetched = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label _status = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
        private readonly Button _refresh = new() { Text = "今すぐ更新", Size = new Size(116, 36) };
        private readonly Icon _appIcon = IconRenderer.Create("C", null);

        public DetailsForm(bool demo, ThemeMode theme = ThemeMode.System)
        {
            Text = demo ? "Codex Usage Viewer — デモ" : "Codex Usage Viewer";
            Icon = _appIcon;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(740, 490);
            MinimumSize = new Size(740, 490);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Yu Gothic UI", 10F);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 1,
                RowCount = 5,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 272));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.Controls.Add(new Label { Text = demo ? "利用枠の残り  /  デモ表示" : "利用枠の残り", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold) }, 0, 0);

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _fiveHour.Margin = new Padding(0, 0, 8, 0);
            _weekly.Margin = new Padding(8, 0, 0, 0);
            grid.Controls.Add(_fiveHour, 0, 0);
            grid.Controls.Add(_weekly, 1, 0);
            layout.Controls.Add(grid, 0, 1);
            layout.Controls.Add(_fetched, 0, 2);
            _status.Padding = new Padding(0, 4, 0, 0);
            layout.Controls.Add(_status, 0, 3);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
            var close = new Button { Text = "閉じる", Size = new Size(100, 36) };
            close.Click += (_, _) => Close();
            var settings = new Button { Text = "設定", Size = new Size(100, 36) };
            settings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
            _refresh.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
            buttons.Controls.AddRange([close, settings, _refresh]);
            layout.Controls.Add(buttons, 0, 4);

            Controls.Add(layout);
            AcceptButton = _refresh;
            CancelButton = close;
            SetTheme(theme);
        }

        /// <summary>
        /// A non-null error replaces both per-quota errors and the status line. A warning is
        /// appended below whatever status is shown.
        /// </summary>
        public void UpdateUsage(UsageSnapshot? snapshot, string? error, string? warning, bool refreshing, DateTimeOffset now)
        {
            _snapshot = snapshot;
            _error = error;
            _warning = warning;
            _refreshing = refreshing;
            _fiveHour.UpdateUsage(snapshot?.FiveHour, error ?? snapshot?.FiveHourError, Palette, now);
            _weekly.UpdateUsage(snapshot?.Weekly, error ?? snapshot?.WeeklyError, Palette, now);
            _fetched.Text = snapshot is null ? "最終取得：未取得" : $"最終取得：{snapshot.FetchedAt.ToLocalTime():MM/dd HH:mm:ss}";
            _fetched.ForeColor = Palette.Muted;
            var status = error ?? (refreshing ? "利用状況を更新しています…" : "通知領域のアイコンには5時間枠の残りを表示します。");
            _status.Text = warning is null ? status : status + Environment.NewLine + warning;
            _status.ForeColor = error is null ? Palette.Muted : Palette.Red;
            // Refresh is disabled while a refresh runs. That also stops the Enter key, through
            // AcceptButton, from queuing another one.
            _refresh.Enabled = !refreshing;
        }

        /// <summary>
        /// A theme change re-applies the last known state so every color is taken from the new
        /// palette.
        /// </summary>
        protected override void OnPaletteChanged() => UpdateUsage(_snapshot, _error, _warning, _refreshing, DateTimeOffset.UtcNow);

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) _appIcon.Dispose();
        }

        private sealed class QuotaPanel : TableLayoutPanel
        {
            private readonly Label _percent = new();
            private readonly Label _reset = new();
            private readonly Label _countdown = new();
            private readonly Label _note = new();
            private readonly QuotaBar _bar = new();

            public QuotaPanel(string title)
            {
                Dock = DockStyle.Fill;
                Tag = "surface";
                Padding = new Padding(16, 12, 16, 10);
                ColumnCount = 1;
                RowCount = 6;
                foreach (var height in new[] { 28, 84, 14, 32, 28 })
                    RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, Font = new Font("Yu Gothic UI", 11F, FontStyle.Bold) }, 0, 0);
                _percent.Dock = DockStyle.Fill;
                _percent.Font = new Font("Segoe UI", 44F, FontStyle.Bold);
                _percent.TextAlign = ContentAlignment.MiddleLeft;
                Controls.Add(_percent, 0, 1);
                _bar.Dock = DockStyle.Fill;
                Controls.Add(_bar, 0, 2);
                foreach (var label in new[] { _reset, _countdown, _note })
                {
                    label.Dock = DockStyle.Fill;
                    label.TextAlign = ContentAlignment.MiddleLeft;
                    label.AutoEllipsis = true;
                }
                _note.TextAlign = ContentAlignment.TopLeft;
                Controls.Add(_reset, 0, 3);
                Controls.Add(_countdown, 0, 4);
                Controls.Add(_note, 0, 5);
            }

            public void UpdateUsage(UsageWindow? window, string? error, ThemePalette palette, DateTimeOffset now)
            {
                // A window that is stale, or that has an error, is shown exactly like missing
                // data. The note below still tells "never fetched" apart from "expired".
                var fresh = error is null && window?.IsFresh(now) == true ? window : null;
                _percent.Text = fresh is null ? "-- %" : $"{fresh.RemainingPercent} %";
                _percent.ForeColor = palette.QuotaColor(fresh?.RemainingPercent);
                _bar.UpdateValue(fresh?.RemainingPercent, palette);
                _reset.Text = $"リセット：{(fresh?.ResetsAt is { } resetsAt ? resetsAt.ToLocalTime().ToString("MM/dd HH:mm") : "不明")}";
                _countdown.Text = fresh?.ResetsAt is { } reset ? "あと " + FormatRemaining(reset - now) : "";
                _countdown.ForeColor = palette.Muted;
                _note.Text = error ?? (window is null ? "この利用枠のデータは未取得です。" : fresh is null ? "期限切れのため再取得が必要です。" : "使用可能な残り割合です。");
                _note.ForeColor = error is null ? palette.Muted : palette.Red;
            }

            /// <summary>
            /// For example, 1 day 3 hours shows as "1日3時間", 90 minutes as "1時間30分", and 20 seconds
            /// as "1分". Zero or negative spans also show "1分", because the minute count is at least
            /// 1.
            /// </summary>
            private static string FormatRemaining(TimeSpan remaining) =>
                remaining.TotalDays >= 1 ? $"{(int)remaining.TotalDays}日{remaining.Hours}時間"
                : remaining.TotalHours >= 1 ? $"{(int)remaining.TotalHours}時間{remaining.Minutes}分"
                : $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))}分";
        }

        private sealed class QuotaBar : Control
        {
            private int? _remaining;
            private ThemePalette _palette = ThemePalette.Light;

            public QuotaBar()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            public void UpdateValue(int? remaining, ThemePalette palette)
            {
                _remaining = remaining;
                _palette = palette;
                AccessibleDescription = remaining is null ? "取得できません" : $"残り{remaining}%";
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.Clear(_palette.Track);
                using var brush = new SolidBrush(_palette.QuotaColor(_remaining));
                // The fill width uses integer math. A 300 px bar at 37% fills 111 px, and null
                // fills nothing, leaving only the track color.
                e.Graphics.FillRectangle(brush, 0, 0, ClientSize.Width * (_remaining ?? 0) / 100, ClientSize.Height);
            }
        }
    }

    internal static class IconRenderer
    {
        /// <summary>
        /// Thresholds are inclusive: 10 or less uses the first warning color, 11 to 20 the second,
        /// and null uses the neutral color.
        /// </summary>
        public static Color Foreground(int? remaining) => remaining switch
        {
            null => Color.FromArgb(200, 210, 223),
            <= 10 => ThemePalette.DarkPalette.Red,
            <= 20 => ThemePalette.DarkPalette.Amber,
            _ => ThemePalette.DarkPalette.Green,
        };

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it.
        /// </summary>
        public static Bitmap RenderBitmap(string text, int? remaining, int size)
        {
            var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.Clear(Color.Transparent);
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // The margin and radius scale with size. At 16 px the margin is 0.5 px and the corner
            // arc is about 5.3 px.
            var margin = size / 32F;
            var radius = size / 3F;
            var rectangle = new RectangleF(margin, margin, size - 2 * margin, size - 2 * margin);
            path.AddArc(rectangle.Left, rectangle.Top, radius, radius, 180, 90);
            path.AddArc(rectangle.Right - radius, rectangle.Top, radius, radius, 270, 90);
            path.AddArc(rectangle.Right - radius, rectangle.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(rectangle.Left, rectangle.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            using var background = new SolidBrush(Color.FromArgb(25, 34, 46));
            // The border is never thinner than 0.5 px, so it stays visible at the smallest icon
            // size.
            using var border = new Pen(Color.FromArgb(117, 132, 150), Math.Max(0.5F, size / 40F));
            graphics.FillPath(background, path);
            graphics.DrawPath(border, path);
            // Text of three or more characters, such as "100", gets the smaller font so it fits
            // inside the square.
            using var font = new Font("Segoe UI", size * (text.Length >= 3 ? 0.49F : 0.65F), FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(Foreground(remaining));
            using var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The text rectangle is raised by 2.5% of the size to center the glyphs optically.
            graphics.DrawString(text, font, brush, new RectangleF(0, -size * 0.025F, size, size), format);
            return bitmap;
        }

        public static Icon Create(string text, int? remaining)
        {
            // Every size must stay at 255 or below, because each ICO directory entry stores width
            // and height in one byte.
            var sizes = new[] { 16, 20, 24, 32, 40, 48, 64 };
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                var images = new List<byte[]>();
                foreach (var size in sizes)
                {
                    using var bitmap = RenderBitmap(text, remaining, size);
                    using var image = new MemoryStream();
                    // Each image is a 32-bit DIB, which Windows and Mono both read: the header gives
                    // twice the height because the colour rows are followed by the 1-bit AND mask.
                    // Rows run bottom-up and each mask row is padded to 4 bytes.
                    var maskStride = (size + 31) / 32 * 4;
                    using (var dib = new BinaryWriter(image, Encoding.UTF8, true))
                    {
                        // BITMAPINFOHEADER: size, width, height, 1 plane, 32 bits, no compression,
                        // image size, then 16 bytes of zeros for resolution and palette.
                        dib.Write(40);
                        dib.Write(size);
                        dib.Write(size * 2);
                        dib.Write((ushort)1);
                        dib.Write((ushort)32);
                        dib.Write(0);
                        dib.Write(size * size * 4 + maskStride * size);
                        dib.Write(new byte[16]);
                        for (var y = size - 1; y >= 0; y--)
                            for (var x = 0; x < size; x++)
                                dib.Write(bitmap.GetPixel(x, y).ToArgb());
                        dib.Write(new byte[maskStride * size]);
                    }
                    images.Add(image.ToArray());
                }
                // These write the ICO header: reserved 0, type 1 for icon, then the image count.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)sizes.Length);
                // The image data starts after the 6-byte header and one 16-byte entry per image.
                // With 7 sizes, that is 6 + 112 = 118.
                var offset = 6 + 16 * sizes.Length;
                for (var index = 0; index < sizes.Length; index++)
                {
                    writer.Write((byte)sizes[index]);
                    writer.Write((byte)sizes[index]);
                    // These fields are the color count and a reserved byte, both 0 for 32-bit
                    // images, followed by 1 plane and 32 bits per pixel.
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    writer.Write(images[index].Length);
                    writer.Write(offset);
                    offset += images[index].Length;
                }
                // The DIB images must be written in the same order as the directory entries, or the
                // offsets would point at the wrong images.
                foreach (var image in images) writer.Write(image);
            }
            stream.Position = 0;
            // The icon is built at the system small-icon size. A clone is returned so the result
            // does not share anything with the instance disposed here.
            using var icon = new Icon(stream, SystemInformation.SmallIconSize);
            return (Icon)icon.Clone();
        }
    }
}
