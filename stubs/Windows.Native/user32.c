/* Stand-in for the user32.dll call of 011 CommunicationDeviceDataProvider (Windows only). Mapped
   for Mono by the <dllmap> entries in Api.Services.dll.config.
   GetSystemMetrics: this machine has no Windows desktop, so no touch input (SM_MAXIMUMTOUCHES,
   95) and no other desktop metric: every metric is 0. */
int GetSystemMetrics(int index)
{
    return 0;
}
