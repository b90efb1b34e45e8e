/* Stand-in for the two user32.dll functions that the card's BeginDrag calls (ReleaseCapture and
 * SendMessage), for Mono where there is no user32.dll. It does nothing but answer success; the
 * project's build makes it into libuser32stub.so where it isn't Windows, and App.config maps
 * user32.dll to it with a dllmap for Mono. On Windows the real user32 is used. */

int ReleaseCapture(void)
{
  return 1;
}

void *SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
  return 0;
}
