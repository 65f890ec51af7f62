using System.Runtime.InteropServices;

namespace CodexUsageViewer;

/// <summary>
/// The tray icon, through Shell_NotifyIcon itself: WinForms' NotifyIcon caps the tooltip at 63
/// characters and never passes on NIN_POPUPOPEN and NIN_POPUPCLOSE, which the hover popup needs.
/// A hidden window receives the shell's callback message.
/// </summary>
internal sealed class NativeTrayIcon : IDisposable
{
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    private const int NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4;
    private const int NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04, NifInfo = 0x10, NifShowTip = 0x80;
    private const int NotifyIconVersion4 = 4;
    private const int NiifInfo = 0x01;

    private readonly CallbackWindow _window;
    /// <summary>
    /// The shell keeps each icon's settings per program and id, so the demo and the self-check get
    /// ids of their own.
    /// </summary>
    private readonly uint _id;
    private Icon? _icon;
    private string _text = "";
    private bool _visible;

    public event EventHandler? PopupOpening;
    public event EventHandler? PopupClosing;
    public event MouseEventHandler? MouseClick;

    public NativeTrayIcon(bool demo, bool verification)
    {
        _id = (demo ? 1u : 0u) | (verification ? 2u : 0u);
        _window = new CallbackWindow(this);
        // Reading Handle creates the hidden window now, on the UI thread.
        _ = _window.Handle;
    }

    public ContextMenuStrip? ContextMenuStrip { get; set; }

    /// <summary>
    /// True once the shell has taken the icon.
    /// </summary>
    public bool Registered { get; private set; }

    public Icon? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            if (Registered) Notify(NimModify, CreateData(NifIcon));
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            if (value == _text) return;
            _text = value;
            if (Registered) Notify(NimModify, CreateData(NifTip | NifShowTip));
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (value == _visible) return;
            _visible = value;
            if (value)
            {
                Registered = Notify(NimAdd, CreateData(NifMessage | NifIcon | NifTip | NifShowTip));
                if (!Registered) return;
                // Version 4 sends the popup messages and the cursor position with each callback.
                var version = CreateData(0);
                version.VersionOrTimeout = NotifyIconVersion4;
                Notify(NimSetVersion, version);
            }
            else if (Registered)
            {
                Notify(NimDelete, CreateData(0));
                Registered = false;
            }
        }
    }

    /// <summary>
    /// The icon's place on the screen; where the shell can't tell (an icon hidden in the overflow),
    /// the cursor's.
    /// </summary>
    public Rectangle GetBounds()
    {
        var identifier = new NotifyIconIdentifier { Size = Marshal.SizeOf<NotifyIconIdentifier>(), Window = _window.Handle, Id = _id };
        return Shell_NotifyIconGetRect(ref identifier, out var rectangle) == 0
            ? Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom)
            : new Rectangle(Cursor.Position, new Size(1, 1));
    }

    /// <summary>
    /// Shows a balloon; returns whether the shell accepted it.
    /// </summary>
    public bool ShowNotification(string title, string body)
    {
        if (!Registered) return false;
        var data = CreateData(NifInfo);
        data.InfoTitle = title;
        data.Info = body;
        data.InfoFlags = NiifInfo;
        return Notify(NimModify, data);
    }

    /// <summary>
    /// Handles a callback code exactly as the shell's callback message does.
    /// </summary>
    internal void DispatchNotification(int code)
    {
        switch (code)
        {
            case TrayApplicationContext.NinPopupOpen:
                PopupOpening?.Invoke(this, EventArgs.Empty);
                break;
            case TrayApplicationContext.NinPopupClose:
                PopupClosing?.Invoke(this, EventArgs.Empty);
                break;
            case TrayApplicationContext.WmLButtonUp:
                MouseClick?.Invoke(this, new MouseEventArgs(MouseButtons.Left, 1, Cursor.Position.X, Cursor.Position.Y, 0));
                break;
            case TrayApplicationContext.WmContextMenu:
                if (ContextMenuStrip is null) break;
                // The menu closes on a click elsewhere only when its owner is the foreground window.
                SetForegroundWindow(_window.Handle);
                ContextMenuStrip.Show(Cursor.Position);
                break;
        }
    }

    public void Dispose()
    {
        Visible = false;
        _window.Dispose();
    }

    private NotifyIconData CreateData(int flags) => new()
    {
        Size = Marshal.SizeOf<NotifyIconData>(),
        Window = _window.Handle,
        Id = _id,
        Flags = flags,
        CallbackMessage = CallbackMessage,
        Icon = _icon?.Handle ?? IntPtr.Zero,
        Tip = _text,
    };

    private static bool Notify(int message, NotifyIconData data) => Shell_NotifyIconW(message, ref data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(int message, ref NotifyIconData data);

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out NativeRectangle rectangle);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public uint Id;
        public int Flags;
        public int CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public int State;
        public int StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public int VersionOrTimeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public int InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyIconIdentifier
    {
        public int Size;
        public nint Window;
        public uint Id;
        public Guid Item;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRectangle
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// A Control rather than a bare NativeWindow, because Mono can't destroy the latter.
    /// </summary>
    private sealed class CallbackWindow(NativeTrayIcon owner) : Control
    {
        /// <summary>
        /// With version 4 the low word of lParam holds the event.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == CallbackMessage) owner.DispatchNotification(unchecked((int)(long)message.LParam) & 0xFFFF);
            else base.WndProc(ref message);
        }
    }
}
