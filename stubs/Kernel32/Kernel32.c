/* Stand-in for Windows' Kernel32, which other systems lack: only SetConsoleCtrlHandler, which
   Program calls at start. It registers nothing and answers TRUE, as Windows does on success. */
int SetConsoleCtrlHandler(void *handler, int add)
{
    return 1;
}
