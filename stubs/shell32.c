/* Stand-in for Windows' shell32.dll: SHChangeNotify only tells the Windows shell to refresh its view,
   and there is no such shell here, so it does nothing. Build: see stubs/run. */
void SHChangeNotify(int eventId, int flags, void *item1, void *item2) {}
