/* Stand-in for the Windows window manager's dwmapi.dll, so that SplashForm's call to
   DwmSetWindowAttribute finds a library under Mono. There is no window manager to ask here:
   it does nothing and reports success (S_OK). */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    return 0;
}
