/* Stand-in for Windows' dwmapi.dll, the desktop window manager's API, which Mono cannot load
   on Linux. It holds the one call MainForm makes. No window manager here has a dark title bar
   to switch on, so the call fails with E_NOTIMPL and the title bar keeps its default look. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) {
    (void)window; (void)attribute; (void)value; (void)size;
    return (int)0x80004001; /* E_NOTIMPL */
}
