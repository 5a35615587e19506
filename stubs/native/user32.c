/* Stand-in for Windows' user32.dll message pump, built with gcc where the OS is not Windows:
 * there is never a message to pump. */
#include <stdint.h>

int32_t PeekMessage(void *msg, void *hwnd, uint32_t filterMin, uint32_t filterMax, uint32_t removeMsg) { return 0; }
int32_t TranslateMessage(const void *msg) { return 0; }
intptr_t DispatchMessage(const void *msg) { return 0; }
