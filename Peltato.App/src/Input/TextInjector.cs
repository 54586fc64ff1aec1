/*
 * Puts text at the cursor of whatever app has focus: the text goes on the clipboard, then a
 * Ctrl+V key chord is sent through SendInput. Runs on the UI (STA) thread, as the clipboard needs.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Peltato.App.Input;

public static class TextInjector
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const ushort VkControl = 0x11;
    private const ushort VkV = 0x56;

    public static void Paste(string text)
    {
        Clipboard.SetText(text);
        SendKeys((VkControl, true), (VkV, true), (VkV, false), (VkControl, false));
    }

    /// <summary>Sends each key down or up, in order, as one SendInput batch.</summary>
    internal static void SendKeys(params (ushort Vk, bool Down)[] keys)
    {
        var inputs = keys.Select(k => new INPUT
        {
            type = InputKeyboard,
            u = new InputUnion { ki = new KEYBDINPUT { wVk = k.Vk, dwFlags = k.Down ? 0 : KeyEventKeyUp } },
        }).ToArray();
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    // The union is as large as its largest member (the mouse input), which SendInput's size check needs.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }
}
