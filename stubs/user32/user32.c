/* Stand-in for the two user32.dll functions that ProcessManager calls, for systems without
   Windows: the window manager is left alone, and both report success. */
int ShowWindow(void *handle, unsigned int nCmdShow)
{
    return 1;
}

int SetWindowPos(void *handle, void *insertAfter, int x, int y, int cx, int cy, unsigned int flags)
{
    return 1;
}
