/* Stand-in for user32.dll's GetAsyncKeyState, which PttHotkeyMonitor P/Invokes: answers from the
   X server's keyboard state (XQueryKeymap), with Windows virtual-key codes mapped to X keysyms.
   Mono maps user32.dll to this library through the dllmap in App.exe.config. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

/* The X keysyms one Windows virtual-key code stands for (left and right where there are both). */
static int keysyms(int vk, KeySym out[2])
{
    static const struct { int vk; KeySym left, right; } named[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L, XK_Shift_R},
        {0x11, XK_Control_L, XK_Control_R}, {0x12, XK_Alt_L, XK_Alt_R}, {0x13, XK_Pause},
        {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next},
        {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right},
        {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x90, XK_Num_Lock},
        {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L},
        {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
    };
    out[0] = out[1] = NoSymbol;
    if (vk >= '0' && vk <= '9') out[0] = XK_0 + (vk - '0');
    else if (vk >= 'A' && vk <= 'Z') out[0] = XK_a + (vk - 'A');
    else if (vk >= 0x60 && vk <= 0x69) out[0] = XK_KP_0 + (vk - 0x60);
    else if (vk >= 0x70 && vk <= 0x87) out[0] = XK_F1 + (vk - 0x70);
    else
        for (unsigned i = 0; i < sizeof named / sizeof named[0]; i++)
            if (named[i].vk == vk) { out[0] = named[i].left; out[1] = named[i].right; }
    return out[0] != NoSymbol;
}

/* Bit 0x8000 is set while the key is down, as Windows reports it. */
short GetAsyncKeyState(int vk)
{
    KeySym syms[2];
    char keys[32];
    if (!keysyms(vk, syms) || (!display && !(display = XOpenDisplay(NULL)))) return 0;
    XQueryKeymap(display, keys);
    for (int i = 0; i < 2; i++) {
        KeyCode code = syms[i] == NoSymbol ? 0 : XKeysymToKeycode(display, syms[i]);
        if (code && (keys[code / 8] & (1 << (code % 8)))) return (short)0x8000;
    }
    return 0;
}
