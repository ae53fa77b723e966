/*
 * Runs a live-caption overlay window. It joins a room by a six-digit code, keeps a WebSocket to
 * the caption server open, and renders each viewer_snapshot message as the last one or two
 * sentences of translated text. The constructor loads display settings and builds the tray menu.
 * SourceInitialized grabs the window handle, hooks window messages and registers two global
 * hotkeys. Loaded places the bar, then either connects with a saved code or asks for one.
 * Connection state lives in one CancellationTokenSource that StartConnection replaces, and the
 * click-through flag switches the window between mouse-transparent and movable.
 */
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace VelvoLia;

public partial class MainWindow
{
    /// <summary>
    /// ConnectionLoopAsync appends the room code to this address as a query parameter.
    /// </summary>
    private const string ServerUrl =
        "wss://captions.example/api/v1/realtime-view";
    /// <summary>
    /// This is the wait between a dropped or failed connection and the next attempt; the connection
    /// token also cancels the wait.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// ConnectedBrush and ActiveBrush mark idle and listening snapshots, while WaitingBrush and
    /// ErrorBrush mark connecting and reconnecting.
    /// </summary>
    private static readonly Media.Brush ConnectedBrush =
        new Media.SolidColorBrush(
            Media.Color.FromRgb(52, 211, 153));
    private static readonly Media.Brush ActiveBrush =
        new Media.SolidColorBrush(
            Media.Color.FromRgb(56, 189, 248));
    private static readonly Media.Brush WaitingBrush =
        new Media.SolidColorBrush(
            Media.Color.FromRgb(245, 158, 11));
    private static readonly Media.Brush ErrorBrush =
        new Media.SolidColorBrush(
            Media.Color.FromRgb(248, 113, 113));

    /// <summary>
    /// These are Win32 values: WS_EX_TRANSPARENT lets mouse input pass through the window,
    /// GWL_EXSTYLE selects the extended style, and WM_HOTKEY carries the registered id in wParam.
    /// </summary>
    private const int WsExTransparent = 0x00000020;
    private const int GwlExStyle = -20;
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// RegisterHotKey receives these ids and WindowProc matches them against wParam; Ctrl+Shift+L
    /// toggles the lock and Ctrl+Shift+R opens the room dialog.
    /// </summary>
    private const int HotkeyToggleLock = 0x5053;
    private const int HotkeyChangeRoom = 0x5054;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint VkL = 0x4C;
    private const uint VkR = 0x52;

    /// <summary>
    /// Both settings files sit in one folder under the user's local application data, and the room
    /// file holds only the code text.
    /// </summary>
    private static readonly string RoomSettingsPath = System.IO.Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "EVTERIX",
        "scriptbar-room.txt");
    private static readonly string DisplaySettingsPath = System.IO.Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "EVTERIX",
        "scriptbar-display.json");

    private Forms.NotifyIcon? _trayIcon;
    private Forms.ToolStripMenuItem? _lockMenuItem;
    private CancellationTokenSource? _connection;
    private IntPtr _windowHandle;
    /// <summary>
    /// _clickThrough starts true, so the overlay ignores the mouse until it is unlocked;
    /// ApplyClickThrough is its only writer.
    /// </summary>
    private bool _clickThrough = true;
    private bool _showCaptionHeader;
    private bool _showPreviousTarget = true;
    /// <summary>
    /// This is the base for the font buttons' steps of 2; SetFontSize clamps it to 18..54.
    /// </summary>
    private double _targetFontSize = 30;
    /// <summary>
    /// This is an index into Screen.AllScreens; PositionOnScreen clamps it if the screen count
    /// drops.
    /// </summary>
    private int _screenIndex;
    private string _roomCode = "";
    /// <summary>
    /// Each signature joins source and target text. When the latest signature equals the one saved
    /// by ClearCaptions, RenderSnapshot keeps the cleared text empty.
    /// </summary>
    private string _lastSnapshotSignature = "";
    private string _clearedSnapshotSignature = "";

    /// <summary>
    /// The Ptr entry points are exported only by 64-bit user32, so the helpers below call the
    /// GetWindowLong/SetWindowLong pair when IntPtr is 4 bytes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(
        IntPtr handle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(
        IntPtr handle, int index, IntPtr style);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern IntPtr GetWindowLongPtr32(
        IntPtr handle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern IntPtr SetWindowLongPtr32(
        IntPtr handle, int index, IntPtr style);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(
        IntPtr handle, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(
        IntPtr handle, int id);

    private static IntPtr GetExtendedWindowStyle(IntPtr handle)
        => IntPtr.Size == 8
            ? GetWindowLongPtr64(handle, GwlExStyle)
            : GetWindowLongPtr32(handle, GwlExStyle);

    private static void SetExtendedWindowStyle(
        IntPtr handle, IntPtr style)
    {
        if (IntPtr.Size == 8)
        {
            SetWindowLongPtr64(handle, GwlExStyle, style);
        }
        else
        {
            SetWindowLongPtr32(handle, GwlExStyle, style);
        }
    }

    /// <summary>
    /// Settings load before ApplyDisplayVisibility so the saved flags take effect, and the tray
    /// menu is built afterwards so its check marks reflect them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        LoadDisplaySettings();
        ApplyDisplayVisibility();
        SetupTrayIcon();
    }

    /// <summary>
    /// The window handle exists only from SourceInitialized on, so the message hook and both
    /// hotkeys are set up here rather than in the constructor.
    /// </summary>
    private void Window_SourceInitialized(
        object? sender,
        EventArgs e)
    {
        _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        System.Windows.Interop.HwndSource.FromHwnd(_windowHandle)?.AddHook(WindowProc);
        RegisterHotKey(_windowHandle, HotkeyToggleLock, ModControl | ModShift, VkL);
        RegisterHotKey(_windowHandle, HotkeyChangeRoom, ModControl | ModShift, VkR);
    }

    /// <summary>
    /// The constructor's earlier ApplyClickThrough ran before a handle existed and could only set
    /// the flag and the UI; this call also applies WS_EX_TRANSPARENT to the window.
    /// </summary>
    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        PositionOnScreen();
        ApplyClickThrough(true);
        _roomCode = LoadSavedRoomCode();
        // LoadSavedRoomCode returns a code only if it passes IsRoomCode, so length 6 means a valid
        // saved code; an empty string sends the user to the dialog.
        if (_roomCode.Length == 6)
        {
            StartConnection();
            return;
        }

        PromptForRoomCode();
    }

    /// <summary>
    /// Setting handled keeps WPF from processing the hotkey further; other messages pass through
    /// with handled untouched.
    /// </summary>
    private IntPtr WindowProc(
        IntPtr hwnd, int message, IntPtr wParam,
        IntPtr lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam.ToInt32() == HotkeyToggleLock)
        {
            ApplyClickThrough(!_clickThrough);
            handled = true;
        }
        else if (message == WmHotkey && wParam.ToInt32() == HotkeyChangeRoom)
        {
            PromptForRoomCode();
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// This keeps every click-through indicator in step: the flag, the WS_EX_TRANSPARENT bit, the
    /// resize mode, the edit toolbar, and the tray item's check and text. Before the handle exists,
    /// only the non-Win32 parts change.
    /// </summary>
    private void ApplyClickThrough(bool enabled)
    {
        _clickThrough = enabled;
        if (_windowHandle != IntPtr.Zero)
        {
            // For example, style 0x00080008 becomes 0x00080028 when enabled; disabling clears only
            // bit 0x20 and keeps all other bits.
            var style = GetExtendedWindowStyle(_windowHandle).ToInt64();
            style = enabled
                ? style | WsExTransparent
                : style & ~WsExTransparent;
            SetExtendedWindowStyle(_windowHandle, new IntPtr(style));
        }

        ResizeMode = enabled
            ? System.Windows.ResizeMode.NoResize
            : System.Windows.ResizeMode.CanResize;
        EditToolbar.Visibility = enabled
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        if (_lockMenuItem is not null)
        {
            _lockMenuItem.Checked = enabled;
            _lockMenuItem.Text = enabled
                ? "Đang xuyên chuột (Ctrl+Shift+L để mở khóa)"
                : "Đang mở khóa — có thể kéo/thay đổi kích thước";
        }
    }

    private void Window_MouseLeftButtonDown(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // The window can be dragged only while unlocked.
        if (!_clickThrough &&
            e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void ChangeClassButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        PromptForRoomCode();
    }

    private void LockButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        ApplyClickThrough(true);
    }

    private void ClearCaptionsButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        ClearCaptions();
    }

    private void FontDownButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        // Each step goes through SetFontSize, which clamps, so repeated presses stop at 18 or 54.
        SetFontSize(_targetFontSize - 2);
    }

    private void FontUpButton_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        SetFontSize(_targetFontSize + 2);
    }

    /// <summary>
    /// Centres the bar horizontally on the chosen screen's working area and sets it 18 units above
    /// the area's bottom. For example, a 1920-wide area at 100% scaling gives Width = min(1180,
    /// max(480, 1872)) = 1180 and Left = (1920 - 1180) / 2 = 370, while a 500-wide area gives
    /// max(480, 452) = 480.
    /// </summary>
    private void PositionOnScreen()
    {
        var screens = Forms.Screen.AllScreens;
        if (screens.Length == 0)
        {
            return;
        }

        // The clamp keeps a stale index valid after a display is removed; with one screen, the
        // index becomes 0.
        _screenIndex = Math.Clamp(_screenIndex, 0, screens.Length - 1);
        var workingArea = screens[_screenIndex].WorkingArea;
        // Screen reports physical pixels, but Left, Top and Width are device-independent units, so
        // the area goes through the window's device transform to fit under display scaling.
        var fromDevice = System.Windows.PresentationSource.FromVisual(this)
            ?.CompositionTarget?.TransformFromDevice ?? Media.Matrix.Identity;
        var area = System.Windows.Rect.Transform(
            new System.Windows.Rect(
                workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height),
            fromDevice);
        Width = Math.Min(1180, Math.Max(480, area.Width - 48));
        Left = area.Left + (area.Width - Width) / 2;
        // Top uses the current Height, which this method leaves unchanged, and the working area
        // already excludes the taskbar.
        Top = area.Bottom - Height - 18;
    }

    /// <summary>
    /// Most menu items route to the same methods as the hotkeys and toolbar buttons. The final
    /// ApplyClickThrough call gives the lock item its check and text, because the item is created
    /// without text.
    /// </summary>
    private void SetupTrayIcon()
    {
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = Drawing.SystemIcons.Information,
            Text = "EVTERIX ScriptBar — phụ đề trực tiếp",
            Visible = true
        };

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("EVTERIX ScriptBar — OpenAI ưu tiên").Enabled = false;
        menu.Items.Add("Máy chủ: captions.example").Enabled = false;
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Nhập/đổi mã lớp học… (Ctrl+Shift+R)", null,
            (_, _) => PromptForRoomCode());
        menu.Items.Add(new Forms.ToolStripSeparator());
        _lockMenuItem = new Forms.ToolStripMenuItem
        {
            CheckOnClick = true
        };
        // CheckOnClick flips Checked before Click fires, so the handler passes the new state; a
        // checked item means click-through is on.
        _lockMenuItem.Click += (_, _) =>
            ApplyClickThrough(_lockMenuItem.Checked);
        menu.Items.Add(_lockMenuItem);

        var screenMenu = new Forms.ToolStripMenuItem(
            "Hiển thị trên màn hình");
        // The screen list is read once, when the menu is built, so displays connected later are
        // not listed in the menu.
        for (var screenIndex = 0;
             screenIndex < Forms.Screen.AllScreens.Length;
             screenIndex++)
        {
            // capturedIndex gives each lambda its own copy, because a for-loop variable is shared
            // by every iteration's closure.
            var capturedIndex = screenIndex;
            var screen = Forms.Screen.AllScreens[screenIndex];
            screenMenu.DropDownItems.Add(
                $"Màn hình {screenIndex + 1} " +
                $"({screen.Bounds.Width}×{screen.Bounds.Height})",
                null,
                (_, _) =>
                {
                    _screenIndex = capturedIndex;
                    PositionOnScreen();
                });
        }

        menu.Items.Add(screenMenu);

        var visibility = new Forms.ToolStripMenuItem("Nội dung hiển thị");
        AddVisibilityOption(
            visibility, "Hiện ngôn ngữ đích", _showCaptionHeader,
            value => _showCaptionHeader = value);
        AddVisibilityOption(
            visibility, "Hiện câu dịch trước", _showPreviousTarget,
            value => _showPreviousTarget = value);
        menu.Items.Add(visibility);

        var backdrop = new Forms.ToolStripMenuItem("Nền phụ đề");
        AddOpacityOption(backdrop, "Trong suốt", 0.0);
        AddOpacityOption(backdrop, "Mờ 35%", 0.35);
        AddOpacityOption(backdrop, "Mờ 60%", 0.60);
        AddOpacityOption(backdrop, "Đậm 80%", 0.80);
        menu.Items.Add(backdrop);

        var textSize = new Forms.ToolStripMenuItem("Cỡ chữ bản dịch");
        AddFontOption(textSize, "Nhỏ", 23);
        AddFontOption(textSize, "Vừa", 30);
        AddFontOption(textSize, "Lớn", 38);
        AddFontOption(textSize, "Rất lớn", 46);
        menu.Items.Add(textSize);
        menu.Items.Add("Xóa phụ đề đang hiển thị", null,
            (_, _) => ClearCaptions());
        menu.Items.Add("Đưa phụ đề về cuối màn hình", null,
            (_, _) => PositionOnScreen());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Thoát", null, (_, _) => Close());

        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) =>
            ApplyClickThrough(!_clickThrough);
        ApplyClickThrough(true);
    }

    private void AddOpacityOption(
        Forms.ToolStripMenuItem parent,
        string label,
        double opacity)
    {
        parent.DropDownItems.Add(label, null, (_, _) =>
        {
            // For example, 0.35 × 255 = 89.25, which rounds to alpha 89; the RGB part stays the
            // same at every level, and this choice is not written to disk.
            OverlayBackdrop.Background =
                new Media.SolidColorBrush(
                    Media.Color.FromArgb(
                        (byte)Math.Round(opacity * 255),
                        15, 23, 42));
        });
    }

    /// <summary>
    /// Font size chosen here or with the buttons is kept only for the current session.
    /// </summary>
    private void AddFontOption(
        Forms.ToolStripMenuItem parent, string label, double size)
    {
        parent.DropDownItems.Add(label, null,
            (_, _) => SetFontSize(size));
    }

    /// <summary>
    /// Each toggle writes its new state through the callback, refreshes the overlay, and saves both
    /// flags together.
    /// </summary>
    private void AddVisibilityOption(
        Forms.ToolStripMenuItem parent,
        string label,
        bool isChecked,
        Action<bool> updateSetting)
    {
        var item = new Forms.ToolStripMenuItem(label)
        {
            Checked = isChecked,
            CheckOnClick = true
        };
        item.Click += (_, _) =>
        {
            updateSetting(item.Checked);
            ApplyDisplayVisibility();
            SaveDisplaySettings();
        };
        parent.DropDownItems.Add(item);
    }

    private void ApplyDisplayVisibility()
    {
        CaptionHeader.Visibility = _showCaptionHeader
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        TxtPreviousTarget.Visibility = _showPreviousTarget
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // TxtTarget is always visible, so the menu options can hide only the header and the
        // previous line.
        TxtTarget.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Any read or parse failure is swallowed and the field defaults stay. A file with Version
    /// below 2 is read, but its flags are ignored.
    /// </summary>
    private void LoadDisplaySettings()
    {
        try
        {
            if (!File.Exists(DisplaySettingsPath))
            {
                return;
            }

            // Properties missing from the JSON keep the class defaults, so ShowPreviousTarget
            // falls back to true.
            var settings = JsonSerializer.Deserialize<DisplaySettings>(
                File.ReadAllText(DisplaySettingsPath));
            if (settings is null)
            {
                return;
            }

            if (settings.Version >= 2)
            {
                _showCaptionHeader = settings.ShowCaptionHeader;
                _showPreviousTarget = settings.ShowPreviousTarget;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// This writes Version 3, which LoadDisplaySettings accepts because it needs only 2 or more.
    /// Write failures are swallowed, so a change may just not persist.
    /// </summary>
    private void SaveDisplaySettings()
    {
        try
        {
            Directory.CreateDirectory(
                Path.GetDirectoryName(DisplaySettingsPath)!);
            var settings = new DisplaySettings
            {
                Version = 3,
                ShowCaptionHeader = _showCaptionHeader,
                ShowPreviousTarget = _showPreviousTarget
            };
            File.WriteAllText(
                DisplaySettingsPath,
                JsonSerializer.Serialize(settings));
        }
        catch
        {
        }
    }

    /// <summary>
    /// This is the shape of the settings JSON; System.Text.Json writes the property names as
    /// declared.
    /// </summary>
    private sealed class DisplaySettings
    {
        public int Version { get; set; }
        public bool ShowCaptionHeader { get; set; }
        public bool ShowPreviousTarget { get; set; } = true;
    }

    private void SetFontSize(double size)
    {
        // For example, 60 clamps to 54 and the previous line gets 54 × 0.74 = 39.96; 18 gives
        // 13.32, which is raised to the floor of 15.
        _targetFontSize = Math.Clamp(size, 18, 54);
        TxtTarget.FontSize = _targetFontSize;
        TxtPreviousTarget.FontSize = Math.Max(15, _targetFontSize * 0.74);
    }

    private void ClearCaptions()
    {
        // Saving the current signature makes RenderSnapshot keep the text blank until the server
        // sends different content.
        _clearedSnapshotSignature = _lastSnapshotSignature;
        TxtPreviousTarget.Text = string.Empty;
        TxtTarget.Text = string.Empty;
    }

    /// <summary>
    /// Runs until the token is cancelled. Each pass opens a new socket for the room code read at
    /// its start, receives until the socket closes or fails, then waits ReconnectDelay before the
    /// next try. A failure other than cancellation only updates the status.
    /// </summary>
    private async Task ConnectionLoopAsync(
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The code is read once per attempt; StartConnection cancels this loop and starts
                // a fresh one when the code changes.
                var roomCode = _roomCode;
                await Dispatcher.InvokeAsync(() => SetStatus(
                    "Đang kết nối…", WaitingBrush));
                using var socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await socket.ConnectAsync(
                    new Uri(
                        $"{ServerUrl}?room={Uri.EscapeDataString(roomCode)}"),
                    cancellationToken);
                await Dispatcher.InvokeAsync(() =>
                {
                    TxtTarget.Text = "Sẵn sàng nhận phụ đề trực tiếp";
                    SetStatus("Đã kết nối", ConnectedBrush);
                });
                await ReceiveMessagesAsync(socket, cancellationToken);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation of this token by StartConnection or Window_Closing ends the loop; a
                // cancellation from any other source falls to the general catch and retries.
                break;
            }
            catch
            {
                await Dispatcher.InvokeAsync(() => SetStatus(
                    "Mất kết nối — đang thử lại…", ErrorBrush));
            }

            try
            {
                await Task.Delay(ReconnectDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reassembles fragmented frames into one message, then acts only on text messages whose JSON
    /// type is viewer_snapshot, skipping binary messages and other types. A Close frame returns
    /// normally, so the caller waits and reconnects.
    /// </summary>
    private async Task ReceiveMessagesAsync(
        ClientWebSocket socket,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();

        while (socket.State == WebSocketState.Open &&
               !cancellationToken.IsCancellationRequested)
        {
            // The stream is reused across messages, so its length is reset before each one.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(
                    new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                message.Write(buffer, 0, result.Count);
                // The check runs after each fragment, so the stream can exceed 1 MiB by up to one
                // 16 KiB buffer before the exception, which the loop treats as a lost connection.
                if (message.Length > 1024 * 1024)
                {
                    throw new InvalidDataException(
                        "WebSocket message is too large.");
                }
            }
            while (!result.EndOfMessage);

            if (result.MessageType != WebSocketMessageType.Text)
            {
                continue;
            }

            // Invalid JSON throws here and likewise ends this connection through the loop's
            // general catch.
            using var json = JsonDocument.Parse(message.ToArray());
            var root = json.RootElement;
            if (!root.TryGetProperty("type", out var type) ||
                type.GetString() != "viewer_snapshot")
            {
                continue;
            }

            var source = ReadString(root, "source_text");
            var target = ReadString(root, "translated_text");
            var targetLanguage = ReadString(
                root, "target_language").ToUpperInvariant();
            // Only a JSON true counts as active; a missing field, false, a string or a number all
            // read as inactive.
            var active = root.TryGetProperty(
                             "active",
                             out var activeElement) &&
                         activeElement.ValueKind ==
                             JsonValueKind.True;
            // Awaiting the UI update renders snapshots in arrival order before the next receive
            // starts.
            await Dispatcher.InvokeAsync(() =>
                RenderSnapshot(source, target, targetLanguage, active));
        }
    }

    /// <summary>
    /// Returns an empty string for a missing property or any non-string value such as null or a
    /// number, so callers never get null.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }

    private void RenderSnapshot(
        string source,
        string target,
        string targetLanguage,
        bool active)
    {
        // With no language given, the label falls back to an active or idle word chosen by the
        // active flag.
        TxtLanguage.Text = string.IsNullOrWhiteSpace(targetLanguage)
            ? active ? "ĐANG NGHE" : "SẴN SÀNG"
            : targetLanguage;
        // The U+001F separator keeps different splits of the same characters apart; for example,
        // "ab"+"c" and "a"+"bc" give different signatures.
        var signature = source + "\u001f" + target;
        _lastSnapshotSignature = signature;
        // A match means the user cleared exactly this content, so only the status dot updates.
        if (signature == _clearedSnapshotSignature)
        {
            StatusDot.Fill = active ? ActiveBrush : ConnectedBrush;
            return;
        }

        // Any new content ends the cleared state, so a later return to the earlier text is shown
        // again.
        _clearedSnapshotSignature = string.Empty;
        // For example, target "One. Two! Three" gives ["Two!", "Three"], so the previous line
        // shows "Two!" and the main line "Three"; a single sentence leaves the previous line
        // empty.
        var lines = LastCaptionSegments(target, 2);
        TxtPreviousTarget.Text = lines.Length > 1 ? lines[0] : string.Empty;
        TxtTarget.Text = lines.LastOrDefault() ?? string.Empty;
        // When both texts are blank, the main line shows a placeholder chosen by active.
        if (string.IsNullOrWhiteSpace(source) &&
            string.IsNullOrWhiteSpace(target))
        {
            TxtTarget.Text = active
                ? "Đang nghe…"
                : "Sẵn sàng nhận phụ đề trực tiếp";
        }
        StatusDot.Fill = active ? ActiveBrush : ConnectedBrush;
    }

    /// <summary>
    /// Joins the same segments with single spaces into one string.
    /// </summary>
    internal static string LastCaptionLines(
        string text,
        int maximumSentences)
    {
        return string.Join(
            " ", LastCaptionSegments(text, maximumSentences));
    }

    /// <summary>
    /// Collapses whitespace runs to single spaces, then matches sentences ending in ASCII or
    /// full-width . ! ? (a run such as "?!" stays with its sentence), plus a final fragment with no
    /// terminator. The last maximumSentences segments are returned, and a maximum below 1 counts as
    /// 1. For example, "  Hello   world. How are you?  Fine" with a maximum of 2 gives ["How are
    /// you?", "Fine"].
    /// </summary>
    internal static string[] LastCaptionSegments(
        string text,
        int maximumSentences)
    {
        var normalized = string.Join(
            " ",
            text.Split(null as char[],
                StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // Empty or whitespace-only text yields no segments, so both caption lines end up
            // empty.
            return Array.Empty<string>();
        }

        return Regex.Matches(
                normalized,
                @"[^.!?。！？]+(?:[.!?。！？]+|$)")
            .Select(match => match.Value.Trim())
            .Where(sentence => sentence.Length > 0)
            .TakeLast(Math.Max(1, maximumSentences))
            .ToArray();
    }

    /// <summary>
    /// TxtLanguage doubles as the status label until the next snapshot replaces it.
    /// </summary>
    private void SetStatus(string label, Media.Brush color)
    {
        TxtLanguage.Text = label;
        StatusDot.Fill = color;
    }

    internal static bool IsRoomCode(string value)
    {
        // char.IsAsciiDigit accepts only 0-9, rejecting other scripts' digits that char.IsDigit
        // would allow.
        return value.Length == 6 && value.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Any read error or invalid content yields an empty string, which Window_Loaded treats as
    /// having no saved code.
    /// </summary>
    private static string LoadSavedRoomCode()
    {
        try
        {
            if (!File.Exists(RoomSettingsPath))
            {
                return string.Empty;
            }

            var value = File.ReadAllText(RoomSettingsPath).Trim();
            return IsRoomCode(value) ? value : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Exceptions from creating the folder or writing the file are not caught here and propagate to
    /// PromptForRoomCode.
    /// </summary>
    private static void SaveRoomCode(string roomCode)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(RoomSettingsPath)!);
        File.WriteAllText(RoomSettingsPath, roomCode);
    }

    /// <summary>
    /// Cancelling the dialog keeps the current room and connection. Accepting saves the code,
    /// resets both signatures so the new room's first snapshot is not mistaken for cleared text,
    /// and restarts the connection.
    /// </summary>
    private void PromptForRoomCode()
    {
        var dialog = new RoomCodeDialog(_roomCode)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _roomCode = dialog.RoomCode;
        SaveRoomCode(_roomCode);
        _lastSnapshotSignature = string.Empty;
        _clearedSnapshotSignature = string.Empty;
        StartConnection();
    }

    /// <summary>
    /// The old token is cancelled before disposal, so the previous loop stops at its next
    /// cancellation check. The new loop runs without being awaited, and ConnectionLoopAsync catches
    /// its connection errors inside itself.
    /// </summary>
    private void StartConnection()
    {
        _connection?.Cancel();
        _connection?.Dispose();
        _connection = new CancellationTokenSource();
        TxtPreviousTarget.Text = string.Empty;
        TxtTarget.Text = "Đang chờ phụ đề từ lớp…";
        _ = ConnectionLoopAsync(_connection.Token);
    }

    /// <summary>
    /// Stops the connection loop, releases both hotkeys while the handle is still valid, and hides
    /// and disposes the tray icon so it does not linger in the notification area.
    /// </summary>
    private void Window_Closing(
        object? sender,
        System.ComponentModel.CancelEventArgs e)
    {
        _connection?.Cancel();
        if (_windowHandle != IntPtr.Zero)
        {
            UnregisterHotKey(_windowHandle, HotkeyToggleLock);
            UnregisterHotKey(_windowHandle, HotkeyChangeRoom);
        }

        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _connection?.Dispose();
    }
}
