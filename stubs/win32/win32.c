/*
 * Stand-in for the few Windows functions (user32.dll, dwmapi.dll) that the client calls on paths
 * that run under Mono: window dragging, the dark title-bar attribute and the session hotkeys.
 * Mono maps those DLL names to this library through the dllmap entries in the exe's .config.
 * Each function does nothing and returns what Windows returns when there is nothing to do.
 */
#include <stdint.h>

/* No mouse capture is held, so releasing it succeeds. */
int ReleaseCapture(void) { return 1; }

/* No window procedure handles the message: the result is zero. */
intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { return 0; }

/* No hotkey is registered, so neither call succeeds. */
int RegisterHotKey(intptr_t window, int id, unsigned modifiers, unsigned key) { return 0; }
int UnregisterHotKey(intptr_t window, int id) { return 0; }

/* No desktop window manager: the attribute is accepted and changes nothing (S_OK). */
int DwmSetWindowAttribute(intptr_t window, int attribute, const void *value, int size) { return 0; }
