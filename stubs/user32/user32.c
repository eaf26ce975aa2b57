/* Stand-in for Windows' user32.dll under Mono: ShowWindow has no console window to act on here. */
int ShowWindow(void *window, int command) { return 1; }
