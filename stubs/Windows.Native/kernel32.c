/* Stand-in for the kernel32.dll calls on the start-up path (Windows only). Mapped for Mono by the
   <dllmap> entries in the programs' .exe.config files.
   AllocConsole: a process started here already has the terminal it was started from as its
   console, so, as Windows does for a process that has a console, it returns FALSE. */
int AllocConsole(void)
{
    return 0;
}
