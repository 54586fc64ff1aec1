/*
 * Watches the keyboard through a low-level hook (WH_KEYBOARD_LL) for the hold-to-dictate chord.
 * Ctrl and Win (either side) both down is a press; either of them up is the release; Esc while
 * held cancels; Shift while held is tool use; a bound letter or digit while held is a command.
 * Events are raised on the dispatcher, after the hook has returned. Keys the chord uses (Esc,
 * Shift and command keys pressed during the hold) are swallowed, and a Win release after a chord
 * is sent again behind an unassigned key so the shell does not open the Start menu. Injected keys
 * pass untouched.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Peltato.App.Input;

namespace Peltato.App.Hotkey;

public sealed class PeltatoHotkey : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    private const uint LlkhfInjected = 0x10;
    private const int VkShift = 0x10, VkControl = 0x11, VkEscape = 0x1B;
    private const int VkLShift = 0xA0, VkRShift = 0xA1, VkLControl = 0xA2, VkRControl = 0xA3;
    private const int VkLWin = 0x5B, VkRWin = 0x5C;
    private const ushort VkUnassigned = 0xE8;

    private readonly Dispatcher _dispatcher;
    private readonly LowLevelKeyboardProc _proc;
    private readonly HashSet<int> _swallowed = new();
    private IReadOnlySet<int> _commandVks = new HashSet<int>();
    private IntPtr _hook;
    private bool _ctrlDown, _winDown, _shiftDown;
    private bool _held;
    private bool _maskWinUp;

    public event Action? OnPress;
    public event Action? OnRelease;
    public event Action? OnCancel;
    public event Action<int>? OnCommandActivated;
    public event Action? OnCommandDeactivated;
    public event Action? OnToolUseActivated;
    public event Action? OnToolUseDeactivated;

    /// <summary>Shift is held during the hold right now (the HUD's view).</summary>
    public bool ToolUseFlavorActive { get; private set; }

    /// <summary>The bound key held during the hold right now, if any (the HUD's view).</summary>
    public int? ActiveCommandFlavorVk { get; private set; }

    /// <summary>Shift went down during this hold; kept until the next press.</summary>
    public bool ToolUseActive { get; private set; }

    /// <summary>The bound key that went down during this hold, if any; kept until the next press.</summary>
    public int? ActiveCommandVk { get; private set; }

    public PeltatoHotkey(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _proc = HookProc;
    }

    /// <summary>Installs the hook; call on the UI thread, whose message loop the hook runs on.</summary>
    public void Start()
    {
        if (_hook != IntPtr.Zero) return;
        using var module = Process.GetCurrentProcess().MainModule!;
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module.ModuleName), 0);
        if (_hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>VK codes (A–Z, 0–9) that start a command while the chord is held.</summary>
    public void SetActiveCommandLetters(IReadOnlySet<int> vks) => _commandVks = vks;

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var msg = (int)wParam;
            var swallow = (info.flags & LlkhfInjected) == 0 && (msg is WmKeyDown or WmSysKeyDown
                ? KeyDown((int)info.vkCode)
                : msg is WmKeyUp or WmSysKeyUp && KeyUp((int)info.vkCode));
            if (swallow) return 1;
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <returns>True when the key is swallowed.</returns>
    private bool KeyDown(int vk)
    {
        switch (vk)
        {
            case VkLControl or VkRControl or VkControl: _ctrlDown = true; break;
            case VkLWin or VkRWin: _winDown = true; break;
        }

        if (!_held)
        {
            if (vk is VkLShift or VkRShift or VkShift) _shiftDown = true;
            if (!(_ctrlDown && _winDown)) return false;
            _held = true;
            _maskWinUp = true;
            ToolUseFlavorActive = _shiftDown;
            ToolUseActive = _shiftDown;
            ActiveCommandFlavorVk = null;
            ActiveCommandVk = null;
            Raise(() => OnPress?.Invoke());
            return false;
        }

        if (vk == VkEscape)
        {
            if (_swallowed.Add(vk)) Raise(() => OnCancel?.Invoke()); // else auto-repeat
            return true;
        }
        if (vk is VkLShift or VkRShift or VkShift)
        {
            // A Shift already down (before the press, or auto-repeat) keeps its own fate.
            if (_shiftDown) return _swallowed.Contains(vk);
            _swallowed.Add(vk);
            _shiftDown = true;
            ToolUseFlavorActive = true;
            ToolUseActive = true;
            Raise(() => OnToolUseActivated?.Invoke());
            return true;
        }
        if (_commandVks.Contains(vk))
        {
            _swallowed.Add(vk);
            if (ActiveCommandFlavorVk == vk) return true; // auto-repeat
            ActiveCommandFlavorVk = vk;
            ActiveCommandVk = vk;
            Raise(() => OnCommandActivated?.Invoke(vk));
            return true;
        }
        return _swallowed.Contains(vk);
    }

    /// <returns>True when the key is swallowed.</returns>
    private bool KeyUp(int vk)
    {
        var swallow = _swallowed.Remove(vk);
        switch (vk)
        {
            case VkLControl or VkRControl or VkControl:
                _ctrlDown = false;
                break;
            case VkLWin or VkRWin:
                _winDown = false;
                // A Win that goes up with no other key since it went down opens the Start menu, so
                // after a chord it is held back and sent again behind an unassigned key.
                if (_maskWinUp)
                {
                    _maskWinUp = false;
                    TextInjector.SendKeys((VkUnassigned, true), (VkUnassigned, false), ((ushort)vk, false));
                    swallow = true;
                }
                break;
            case VkLShift or VkRShift or VkShift:
                _shiftDown = false;
                if (_held && ToolUseFlavorActive)
                {
                    ToolUseFlavorActive = false;
                    Raise(() => OnToolUseDeactivated?.Invoke());
                }
                break;
            default:
                if (_held && ActiveCommandFlavorVk == vk)
                {
                    ActiveCommandFlavorVk = null;
                    Raise(() => OnCommandDeactivated?.Invoke());
                }
                break;
        }

        if (_held && !(_ctrlDown && _winDown))
        {
            _held = false;
            ToolUseFlavorActive = false;
            ActiveCommandFlavorVk = null;
            Raise(() => OnRelease?.Invoke());
        }
        return swallow;
    }

    private void Raise(Action raise) => _dispatcher.BeginInvoke(raise);

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);
}
